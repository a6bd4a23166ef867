using System.Collections.Concurrent;
using TenTec.Windows.iGridLib;

namespace RapidTagger;

/// <summary>
/// The file list: its grid and buttons, loading, rows kept in sort order, and the file and folder modes.
/// </summary>
public partial class frmExplore : ZoomForm
{
    // Roots whose existence check timed out (CheckWithin); read and written from worker threads.
    private static readonly ConcurrentDictionary<string, byte> _stalledRoots = new(StringComparer.OrdinalIgnoreCase);

    // Vorbis comment and WMA attribute keys shown first on the Metadata card, in this order, under
    // the labels the MP4 tags use.
    private static readonly (string Field, string Label)[] KnownFields =
    [
        ("TITLE", "Title"), ("ARTIST", "Artist"), ("Author", "Artist"),
        ("ALBUMARTIST", "Album Artist"), ("WM/AlbumArtist", "Album Artist"),
        ("ALBUM", "Album"), ("WM/AlbumTitle", "Album"), ("DATE", "Date"), ("WM/Year", "Date"),
        ("TRACKNUMBER", "Track"), ("WM/TrackNumber", "Track"), ("DISCNUMBER", "Disc"), ("WM/PartOfSet", "Disc"),
        ("GENRE", "Genre"), ("WM/Genre", "Genre"), ("COMPOSER", "Composer"), ("WM/Composer", "Composer"),
        ("BPM", "BPM"), ("WM/BeatsPerMinute", "BPM"), ("COMMENT", "Comment"), ("DESCRIPTION", "Comment"),
        ("ENCODER", "Encoder"), ("WM/EncodedBy", "Encoder"),
    ];

    private void InitializeFileModeControls()
    {
        fGrid = new iGrid();
        PrepareGrid();
        fGrid.ImageList = imgPngNew16;
        fGrid.CurRowChanged += FGrid_CurRowChanged;
        fGrid.RequestEdit += FGrid_RequestEdit;
        fGrid.CellDoubleClick += FGrid_CellDoubleClick;
        fGrid.CellDynamicContents += FGrid_CellDynamicContents;
        fGrid.ColHdrClick += (s, e) => SortBy(fGrid.Cols[e.ColIndex].Key, (e.ModifierKeys & Keys.Control) != 0);
        // Files and folders dropped on the list open as a launch's would.
        fGrid.DragEnter += (s, e) =>
            e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        fGrid.DragDrop += async (s, e) =>
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] dropped)
                await OpenLaunchFilesAsync(dropped);
        };
        pnlFileList.Controls.Add(fGrid);
        lblFileInfo = new PaneHeader { Dock = DockStyle.Top, Height = ListRowHeight };
        pnlFileList.Controls.Add(lblFileInfo);
        lblFileInfo.SendToBack();
        fGrid.BringToFront();

        btnAddFiles = ActionButton("Add.png", "Add Files", 0);
        btnAddFiles.Click += BtnAddFiles_Click;
        btnAddFolder = ActionButton("Find in folder.png", "Add Folder", 50);
        btnAddFolder.Click += BtnAddFolder_Click;
    }

    private FluentButton ActionButton(string imageKey, string tip, int left)
    {
        var button = new FluentButton
        {
            Variant = FluentButtonVariant.Subtle, ImageList = imgPng32, ImageKey = imageKey,
            Size = new Size(40, 40), Location = new Point(left, 12), Cursor = Cursors.Hand
        };
        new ToolTip().SetToolTip(button, tip);
        pnlActions.Controls.Add(button);
        return button;
    }

    private void FGrid_CellDynamicContents(object sender, iGCellDynamicContentsEventArgs e)
    {
        if (e.RowIndex < 0 || e.RowIndex >= _virtualRows.Count)
            return;
        VirtualMediaFile file = _virtualRows[e.RowIndex];
        string key = fGrid.Cols[e.ColIndex].Key;
        // A negative index means no icon.
        int image = key == "icon" ? file.IconIndex : key == "fingerprint" ? file.FingerprintIconIndex : -1;
        if (image >= 0)
            e.ImageIndex = image;
        else
            e.Value = CellText(file, key);
    }

    private static string? CellText(VirtualMediaFile file, string key) => key switch
    {
        "Name" => file.Name,
        "Title" => file.Title,
        "Artist" => file.Artist,
        "Year" => file.Year,
        "Album" => file.Album,
        "Track" => file.Track,
        "Comments" => file.Comments,
        "BPM" => file.BPM,
        _ => null
    };

    // --- List --------------------------------------------------------------------------------------

    /// <summary>
    /// Empties the list and stops any load still filling it. False when a file command is running
    /// or the tag editor may not be left; then nothing changes.
    /// </summary>
    private bool ClearFileList()
    {
        if (_fileCommandRunning || !ConfirmLeaveTagEditor(false))
            return false;
        _fileLoadCts?.Cancel();
        _virtualRows.Clear();
        _loadedPaths.Clear();
        ResetGridHotRow();
        // Callers update the panes that show the selection themselves.
        fGrid.CurRowChanged -= FGrid_CurRowChanged;
        try
        {
            fGrid.Rows.Count = 0;
        }
        finally
        {
            fGrid.CurRowChanged += FGrid_CurRowChanged;
        }
        _loadTotal = _loadAdded = 0;
        fGrid.Invalidate();
        UpdateFileInfoLabel();
        return true;
    }

    private Task LoadFilesBackground(string folder, SearchOption option, CancellationToken token)
        => LoadPathsBackground(() => Directory.EnumerateFiles(folder, "*", option).Where(IsMediaFile).ToList(), token);

    /// <summary>
    /// Reads the tags of the listed paths on a worker thread and adds them to the grid in batches.
    /// </summary>
    private async Task LoadPathsBackground(Func<List<string>> listFiles, CancellationToken token)
    {
        var job = new FileLoadJob { owner = this, token = token, listFiles = listFiles };
        _activeLoads++;
        try
        {
            await Task.Run(job.Run);
        }
        finally
        {
            _activeLoads--;
        }
        if (token.IsCancellationRequested || IsDisposed)
            return;
        UpdateFileInfoLabel();
        if (_activeLoads == 0 && sbStatus != null)
            sbStatus.Text = $"{_virtualRows.Count:N0} files listed";
    }

    /// <summary>
    /// Adds launch, dropped or chosen items to the list: media files as they are, folders with the
    /// media files at their top level. The first file given becomes the current row.
    /// </summary>
    private async Task ProcessDroppedFilesAsync(string[] paths)
    {
        var files = new List<string>();
        var folders = new List<string>();
        foreach (string given in paths)
        {
            string path;
            try { path = Path.GetFullPath(given); }
            catch { continue; }
            if (DirectoryExistsWithin(path))
                folders.Add(path);
            else if (IsMediaFile(path) && FileExistsWithin(path))
                files.Add(path);
        }
        if (files.Count + folders.Count == 0)
            return;
        _lastFolder = folders.Count > 0 ? folders[0] : Path.GetDirectoryName(files[0]) ?? _lastFolder;
        if (_fileLoadCts == null || _fileLoadCts.IsCancellationRequested)
            _fileLoadCts = new CancellationTokenSource();
        CancellationToken token = _fileLoadCts.Token;
        try
        {
            if (files.Count > 0)
                await LoadPathsBackground(() => files, token);
            foreach (string folder in folders)
                await LoadFilesBackground(folder, SearchOption.TopDirectoryOnly, token);
        }
        catch
        {
        }
        int first = files.Count > 0 ? FindRow(files[0]) : -1;
        if (first >= 0 && !token.IsCancellationRequested)
        {
            fGrid.SetCurRow(first);
            fGrid.Rows[first].EnsureVisible();
        }
    }

    private async void OpenFilesDialog()
    {
        string media = string.Join(";", MediaExtensions.Select(e => "*" + e));
        using var dialog = new OpenFileDialog
        {
            Title = "Add Files",
            Multiselect = true,
            InitialDirectory = _lastFolder,
            Filter = mnuViewMediaMp3.Checked ? "MP3 files|*.mp3" : $"Media files|{media}|All files|*.*"
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            await ProcessDroppedFilesAsync(dialog.FileNames);
    }

    private async Task OpenFolderDialog()
    {
        using var dialog = new FolderBrowserDialog { Description = "Add Folder", SelectedPath = _lastFolder };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            await ProcessDroppedFilesAsync([dialog.SelectedPath]);
    }

    /// <summary>
    /// The file pane's header: how many files are listed, how far a load has got, and in folder mode
    /// the folder they come from.
    /// </summary>
    private void UpdateFileInfoLabel()
    {
        if (lblFileInfo == null)
            return;
        string count = $"{_virtualRows.Count:N0} file{(_virtualRows.Count == 1 ? "" : "s")}";
        if (_activeLoads > 0 && _loadAdded < _loadTotal)
            count += $", reading {_loadAdded:N0} of {_loadTotal:N0}";
        string folder = pnlFolderList.Visible && _listedFolderNode?.Tag is string p && p != "ROOT" ? p : "";
        lblFileInfo.Title = count;
        lblFileInfo.Detail = folder;
        ttFolderInfo?.SetToolTip(lblFileInfo, folder);
    }

    private void ForgetLoadedPath(string path) => _loadedPaths.TryRemove(path, out _);

    private string? SelectedRowPath()
        => fGrid.CurRow != null && fGrid.CurRow.Index < _virtualRows.Count ? _virtualRows[fGrid.CurRow.Index].Path : null;

    private int FindRow(string path)
        => _virtualRows.FindIndex(v => string.Equals(v.Path, path, StringComparison.OrdinalIgnoreCase));

    // --- Rows and sorting ----------------------------------------------------------------------------

    // Rows compare column by column along _sortColumns in Explorer's order; the path settles ties.
    private int CompareRows(VirtualMediaFile a, VirtualMediaFile b)
    {
        foreach (var (key, descending) in _sortColumns)
        {
            int c = StrCmpLogicalW(CellText(a, key) ?? "", CellText(b, key) ?? "");
            if (c != 0)
                return descending ? -c : c;
        }
        return StrCmpLogicalW(a.Path, b.Path);
    }

    private int SortedIndex(VirtualMediaFile file)
    {
        int index = _virtualRows.BinarySearch(file, Comparer<VirtualMediaFile>.Create(CompareRows));
        return index < 0 ? ~index : index;
    }

    /// <summary>
    /// Inserts the batch at its sorted positions. Rows are bound by index, so the current row is set
    /// again on the file it held.
    /// </summary>
    private void AddRowsSorted(List<VirtualMediaFile> batch)
    {
        string? current = SelectedRowPath();
        foreach (VirtualMediaFile file in batch)
            _virtualRows.Insert(SortedIndex(file), file);
        ResetGridHotRow();
        KeepCurrentRow(current, () => fGrid.Rows.Count = _virtualRows.Count);
    }

    // Runs the change with the row-change handler detached, then puts the current row back on path.
    private void KeepCurrentRow(string? path, Action change)
    {
        fGrid.CurRowChanged -= FGrid_CurRowChanged;
        try
        {
            change();
            int index = path != null ? FindRow(path) : -1;
            if (index >= 0 && index < fGrid.Rows.Count)
                fGrid.SetCurRow(index);
        }
        finally
        {
            fGrid.CurRowChanged += FGrid_CurRowChanged;
        }
        fGrid.Invalidate();
    }

    private void ResortRow(int index)
    {
        string? current = SelectedRowPath();
        KeepCurrentRow(current, () =>
        {
            VirtualMediaFile file = _virtualRows[index];
            _virtualRows.RemoveAt(index);
            _virtualRows.Insert(SortedIndex(file), file);
        });
        int at = current != null ? FindRow(current) : -1;
        if (at >= 0 && at < fGrid.Rows.Count)
            fGrid.Rows[at].EnsureVisible();
    }

    /// <summary>Re-reads the tags of a listed file after something wrote them; no-op when not listed.</summary>
    private void UpdateGridRow(string path)
    {
        int index = FindRow(path);
        if (index < 0)
            return;
        _virtualRows[index] = VirtualMediaFile.Parse(_virtualRows[index].Path);
        ResortRow(index);
    }

    private async Task UpdateGridRowsAsync(IEnumerable<string> paths)
    {
        var listed = paths.Where(p => FindRow(p) >= 0).ToList();
        var files = await Task.Run(() => listed.Select(VirtualMediaFile.Parse).ToList());
        foreach (VirtualMediaFile file in files)
        {
            int index = FindRow(file.Path);
            if (index < 0)
                continue;
            _virtualRows[index] = file;
            ResortRow(index);
        }
    }

    /// <summary>
    /// A plain header click sorts by that column alone (a second click turns it around); a Ctrl-click
    /// adds the column to the stack, or turns it around when it is already there.
    /// </summary>
    private void SortBy(string key, bool stack)
    {
        if (!IsDataColumn(key))
            return;
        int at = _sortColumns.FindIndex(s => s.Header == key);
        if (stack && at >= 0)
            _sortColumns[at] = (key, !_sortColumns[at].Descending);
        else if (stack)
            _sortColumns.Add((key, false));
        else
        {
            bool descending = at == 0 && !_sortColumns[0].Descending;
            _sortColumns.Clear();
            _sortColumns.Add((key, descending));
        }
        // Saved as keys, a descending one with a leading "-".
        SettingsManager.Current.GridSort = _sortColumns.Select(s => (s.Descending ? "-" : "") + s.Header).ToList();
        ShowSortGlyphs();
        KeepCurrentRow(SelectedRowPath(), () => _virtualRows.Sort(CompareRows));
    }

    private void ApplySavedSort(List<string> saved)
    {
        _sortColumns.Clear();
        foreach (string entry in saved)
        {
            string key = entry.TrimStart('-');
            if (IsDataColumn(key) && !_sortColumns.Exists(s => s.Header == key))
                _sortColumns.Add((key, entry.StartsWith("-")));
        }
        if (_sortColumns.Count == 0)
            _sortColumns.Add(("Name", false));
        ShowSortGlyphs();
    }

    // The columns that hold text, as against the icon strips.
    private bool IsDataColumn(string key)
    {
        foreach (iGCol col in fGrid.Cols)
        {
            if (col.Key == key)
                return key != "icon" && key != "fingerprint";
        }
        return false;
    }

    private void ShowSortGlyphs()
    {
        foreach (iGCol col in fGrid.Cols)
        {
            int at = _sortColumns.FindIndex(s => s.Header == col.Key);
            if (IsDataColumn(col.Key))
                col.Text = at < 0 ? col.Key : col.Key + (_sortColumns[at].Descending ? " ▼" : " ▲");
        }
    }

    private void ApplyHiddenColumns(List<string> keys)
    {
        foreach (iGCol col in fGrid.Cols)
        {
            if (IsDataColumn(col.Key))
                col.Visible = !keys.Contains(col.Key);
        }
    }

    // --- Modes -----------------------------------------------------------------------------------------

    private void SetFileMode()
    {
        // Stops a tree walk that is still on its way.
        ++_treeWalkRequest;
        btnFileMode.Checked = true;
        btnFolderMode.Checked = false;
        pnlFolderList.Visible = splitter2.Visible = false;
        btnAddFiles.Visible = btnAddFolder.Visible = true;
        btnRefreshFolder.Visible = false;
        UpdateFileInfoLabel();
        BalanceSplitPanels();
    }

    /// <summary>
    /// Shows the folder tree (read once, the first time) and lists the folder of the selected file,
    /// or the last folder.
    /// </summary>
    private async void SetFolderMode()
    {
        btnFolderMode.Checked = true;
        if (pnlFolderList.Visible)
            return;
        btnFileMode.Checked = false;
        pnlFolderList.Visible = splitter2.Visible = true;
        btnAddFiles.Visible = btnAddFolder.Visible = false;
        btnRefreshFolder.Visible = true;
        BalanceSplitPanels();
        if (!_drivesLoaded)
        {
            _drivesLoaded = true;
            await LoadDrivesAsync();
        }
        SyncTreeToSelectedFile();
    }
}
