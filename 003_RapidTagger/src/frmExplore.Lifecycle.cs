/*
 * Runs the main explorer window's lifetime. The constructor builds the mode buttons, menus, player
 * and settings. OnShown registers the single-instance receiver and picks the startup load. Closing
 * cancels background loads, hands queued launch files to a new process and saves settings. Files
 * from another launch go into _pendingLaunchArgs whenever a dialog, a file command, a close or a
 * hidden window is in the way, and are opened on a later activation. Grid handlers turn row
 * indexes into _virtualRows entries, so the grid and that list must keep the same order.
 */
using RapidTagger.Metadata;
using TenTec.Windows.iGridLib;

namespace RapidTagger;

public partial class frmExplore : ZoomForm
{
    // Parallel to the grid rows.
    public List<VirtualMediaFile> _virtualRows = [];

    // Normalized file paths currently live in the list. A set keeps membership checks cheap
    // even when a whole folder is loaded, where a linear scan per file would be quadratic.
    public System.Collections.Concurrent.ConcurrentDictionary<string, byte> _loadedPaths
        = new(StringComparer.OrdinalIgnoreCase);

    // Switching between tag-file and folder modes should start from the folder
    // the user was last working in, without depending on the selected file or node.
    private string _lastFolder = "";

    // Command-line files that arrived while dialogs, file commands or the startup
    // load were still running; opened once everything settles.
    private readonly List<string> _pendingLaunchArgs = [];

    // Held-back add-to-list pass (metadata edits): its files are forgotten once they finish cataloguing.
    private readonly HashSet<string> _forgetAfterLoads = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Starts at -1, which is outside any valid row index.
    /// </summary>
    private int _gridHotRow = -1;

    // Persistent, ordered column sort — Ctrl-click adds to the stack, plain click starts it over.
    private readonly List<(string Header, bool Descending)> _sortColumns = [("Name", false)];

    // How the selected file reduced its audio, when something other than "as is" happened.
    // Empty means "as is" — the common case, and the only one that leaves the Details card alone.
    private string _audioNote = "";

    /// <summary>
    /// Controls and icons are built first, then the panels and mode controls, and LoadSettings runs
    /// last so that the theme, hidden columns and saved sort are applied to controls that already
    /// exist.
    /// </summary>
    public frmExplore(string[]? args = null)
    {
        // The arguments are only kept here; OnShown loads them once the window has been shown.
        _startupArgs = args;
        InitializeComponent();
        InitializeIcons();
        MinimumSize = new Size(600, 450);

        // The mode buttons become 40x40 icon buttons; the file button sits at x=50, so both fit
        // inside the 100-pixel panel.
        btnFolderMode.Text = "";
        btnFolderMode.Size = new Size(40, 40);
        btnFileMode.Text = "";
        btnFileMode.Size = new Size(40, 40);
        btnFileMode.Location = new Point(50, 12);
        pnlModes.Width = 100;

        var modeTips = new ToolTip();
        modeTips.SetToolTip(btnFolderMode, "Folder Mode");
        modeTips.SetToolTip(btnFileMode, "File Mode");

        // A one-pixel line in the dark control colour, docked along the top edge.
        pnlHeaderSeparator = new System.Windows.Forms.Panel();
        pnlHeaderSeparator.Dock = DockStyle.Top;
        pnlHeaderSeparator.Height = 1;
        pnlHeaderSeparator.BackColor = SystemColors.ControlDark;
        Controls.Add(pnlHeaderSeparator);

        InitializeRightPanels();
        InitializeMetadataCards();
        InitializeFileModeControls();
        InitializeFolderModeControls();
        SetFileMode();

        btnFileMode.Click += (s, e) => SetFileMode();
        btnFolderMode.Click += (s, e) => SetFolderMode();

        // ClearFileList may decline, and then nothing is reset. After a clear, the player stops
        // and the selection empties. Folder mode then reloads the folder view, while file mode
        // only refreshes the count label.
        mnuFileClearList.Click += (s, e) =>
        {
            if (!ClearFileList())
                return;
            myPlayer?.Stop();
            txtSelected.Text = "";
            ResetPlaybackUI();
            UpdateMetadataCards("");
            if (pnlFolderList.Visible)
                ReloadCurrentView();
            else
                UpdateFileInfoLabel();
            if (sbStatus != null)
                sbStatus.Text = "";
        };

        mnuFileExit.Click += (s, e) => ShutDown();

        // The two media filter items act as a pair: checking one unchecks the other, and the
        // reload applies the new filter. A refusal to leave the tag editor changes nothing.
        mnuViewMediaAll.Click += (s, e) =>
        {
            if (!ConfirmLeaveTagEditor(false))
                return;
            mnuViewMediaAll.Checked = true;
            mnuViewMediaMp3.Checked = false;
            ReloadCurrentView();
        };

        mnuViewMediaMp3.Click += (s, e) =>
        {
            if (!ConfirmLeaveTagEditor(false))
                return;
            mnuViewMediaMp3.Checked = true;
            mnuViewMediaAll.Checked = false;
            ReloadCurrentView();
        };

        mnuViewThemeDark.Click += (s, e) => ChangeTheme("Dark", true);
        mnuViewThemeLight.Click += (s, e) => ChangeTheme("Light", true);

        InitializeZoomMenu();
        InitializeNarrowLayout();

        // This does nothing until zoom is applied, and is skipped while _zoomSizing is set, so
        // resizes made by the zoom code itself do not rebalance the panels.
        Resize += (s, e) =>
        {
            if (ZoomApplied && !_zoomSizing)
                BalanceSplitPanels();
        };

        InitializeMediaPlayer();

        // An empty selection shows "..." and resets playback. Otherwise the label shows the file
        // name without its extension, and the play button gets image 2, the same image the stop
        // paths below set.
        txtSelected.TextChanged += (s, e) =>
        {
            if (string.IsNullOrEmpty(txtSelected.Text))
            {
                lblActiveFilename.Text = "...";
                ResetPlaybackUI();
                return;
            }
            lblActiveFilename.Text = Path.GetFileNameWithoutExtension(txtSelected.Text);
            btnPlayStop.ImageIndex = 2;
        };

        // The text box can still be empty here without TextChanged having fired, so the playback
        // UI is reset directly once.
        if (string.IsNullOrEmpty(txtSelected.Text))
            ResetPlaybackUI();

        LoadSettings();
    }

    /// <summary>
    /// Runs on the UI thread through the receiver set in OnShown. It first brings a window forward:
    /// the last visible modal form or batch tools window found, or else this form. Arguments that
    /// arrive with no blocker while this form is hidden are queued. Empty arguments only bring a
    /// window forward. A blocker, a close in progress or a running file command also queues them
    /// for OnActivated. Otherwise the files open at once.
    /// </summary>
    private async void OnAnotherLaunch(string[] args)
    {
        if (IsDisposed)
            return;

        if (WindowState == FormWindowState.Minimized)
            WindowState = FormWindowState.Normal;

        // A modal dialog or the batch tools window takes the launch's focus instead of this one.
        Form? blocker = null;
        // OpenForms is scanned to the end, so when several forms qualify, the last one listed
        // becomes the blocker.
        foreach (Form form in Application.OpenForms)
        {
            if (form != this && form.Visible && (form.Modal || form is frmFileTools))
                blocker = form;
        }
        (blocker ?? this).Activate();

        if (blocker == null && !Visible)
        {
            if (args.Length != 0)
                _pendingLaunchArgs.AddRange(args);
            return;
        }

        if (args.Length == 0)
            return;

        if (blocker != null || _closing || _fileCommandRunning)
        {
            _pendingLaunchArgs.AddRange(args);
            return;
        }

        await OpenLaunchFilesAsync(args);
    }

    /// <summary>
    /// Unlike the blocker check in OnAnotherLaunch, this ignores a non-modal batch tools window.
    /// </summary>
    private bool ModalDialogOpen()
    {
        foreach (Form form in Application.OpenForms)
        {
            if (form != this && form.Visible && form.Modal)
                return true;
        }
        return false;
    }

    /// <summary>
    /// A deferred close takes priority over queued launches. Close is posted with BeginInvoke so it
    /// runs after activation handling returns, and only once fingerprinting has ended and no modal
    /// dialog is open.
    /// </summary>
    protected override async void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        if (_closing)
            return;

        if (_closeAfterFingerprint && !_generatingFingerprint && !ModalDialogOpen())
        {
            BeginInvoke(new Action(Close));
            return;
        }

        if (_pendingLaunchArgs.Count > 0 && !_fileCommandRunning)
        {
            // The queue is copied and cleared before the await, so an activation that arrives
            // during the open finds the queue empty and does not open the same files twice.
            string[] pending = _pendingLaunchArgs.ToArray();
            _pendingLaunchArgs.Clear();
            await OpenLaunchFilesAsync(pending);
        }
    }

    /// <summary>
    /// Called during close. Queued files go to a fresh process, and _handedOff stops the restart
    /// path in OnFormClosing from starting a second one.
    /// </summary>
    private void HandOffPendingLaunches()
    {
        if (_pendingLaunchArgs.Count == 0)
            return;
        StartNewRapidTagger(_pendingLaunchArgs.ToArray());
        _handedOff = true;
        _pendingLaunchArgs.Clear();
    }

    /// <summary>
    /// Each argument goes through ArgumentList, so paths with spaces reach the new process as
    /// single arguments without manual quoting. The process handle is released at once, and a
    /// failure to start is logged, not thrown.
    /// </summary>
    private static void StartNewRapidTagger(string[] args)
    {
        try
        {
            var startInfo = new System.Diagnostics.ProcessStartInfo(Application.ExecutablePath) { UseShellExecute = false };
            foreach (string arg in args)
                startInfo.ArgumentList.Add(arg);
            System.Diagnostics.Process.Start(startInfo)?.Dispose();
        }
        catch (Exception ex)
        {
            CrashLog.Write("Starting a new RapidTagger failed", ex);
        }
    }

    /// <summary>
    /// In folder mode the list is cleared and the window switches to file mode first. If the clear
    /// is declined, the files are not opened.
    /// </summary>
    private async Task OpenLaunchFilesAsync(string[] args)
    {
        if (pnlFolderList.Visible)
        {
            if (!ClearFileList())
                return;
            SetFileMode();
        }
        await ProcessDroppedFilesAsync(args);
    }

    /// <summary>
    /// Startup load priority: command-line files first, then the saved folder mode, and otherwise
    /// the last folder in file mode, but only if it answers within 3000 ms.
    /// </summary>
    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);

        SingleInstance.SetReceiver(args =>
        {
            // The task completes once OnAnotherLaunch returns, which for an async void method is
            // at its first await. It also completes if BeginInvoke throws, so a failed post still
            // completes it. TrySetResult keeps a second completion from throwing.
            var taken = new TaskCompletionSource();
            try
            {
                BeginInvoke(new Action(() =>
                {
                    try
                    {
                        OnAnotherLaunch(args);
                    }
                    finally
                    {
                        taken.TrySetResult();
                    }
                }));
            }
            catch
            {
                taken.TrySetResult();
            }
            return taken.Task;
        });

        if (_startupArgs != null && _startupArgs.Length != 0)
        {
            await ProcessDroppedFilesAsync(_startupArgs);
        }
        else if (SettingsManager.Current.FolderMode)
        {
            SetFolderMode();
        }
        else if (!string.IsNullOrEmpty(_lastFolder) && DirectoryExistsWithin(_lastFolder, 3000))
        {
            if (btnFileMode != null && !btnFileMode.Checked)
                SetFileMode();
            if (!ClearFileList())
                return;

            // Stored in _fileLoadCts so that closing the form can cancel this load.
            _fileLoadCts = new CancellationTokenSource();
            CancellationToken token = _fileLoadCts.Token;
            // Any exception from the load, including cancellation, is swallowed. The info label is
            // updated only when the load finishes.
            try
            {
                await LoadFilesBackground(_lastFolder, SearchOption.TopDirectoryOnly, token);
                UpdateFileInfoLabel();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// A walk is stale once the form is disposed, a newer walk has bumped _treeWalkRequest, or the
    /// folder panel is hidden.
    /// </summary>
    private bool TreeWalkSuperseded(int walk)
    {
        return IsDisposed || walk != _treeWalkRequest || !pnlFolderList.Visible;
    }

    /// <summary>
    /// Picks a folder: the selected file's directory if that file exists, else _lastFolder, else
    /// the selected node's tag. It then finds the drive under the first top node and descends one
    /// path segment at a time. For C:\Music\Rock the root is "C:\" and the parts are "Music" and
    /// "Rock". A missing segment stops the walk at the deepest match.
    /// </summary>
    private async void SyncTreeToSelectedFile()
    {
        // Each call takes a new number. An earlier walk sees the mismatch after its next await and
        // stops.
        int walk = ++_treeWalkRequest;

        string folder = "";
        if (!string.IsNullOrEmpty(txtSelected.Text) && FileExistsWithin(txtSelected.Text, 3000))
            folder = Path.GetDirectoryName(txtSelected.Text) ?? "";
        else if (!string.IsNullOrEmpty(_lastFolder) && DirectoryExistsWithin(_lastFolder, 3000))
            folder = _lastFolder;

        if (string.IsNullOrEmpty(folder))
            folder = tvwFolders.SelectedNode?.Tag as string ?? "";

        if (string.IsNullOrEmpty(folder) || folder == "ROOT")
            return;

        string root = Path.GetPathRoot(folder) ?? "";
        TreeNode? currentNode = null;
        if (tvwFolders.Nodes.Count > 0)
        {
            TreeNode top = tvwFolders.Nodes[0];
            top.Expand();
            foreach (TreeNode drive in top.Nodes)
            {
                if (string.Equals(drive.Tag as string ?? "", root, StringComparison.OrdinalIgnoreCase))
                {
                    currentNode = drive;
                    break;
                }
            }
        }

        if (currentNode == null)
            return;

        string[] parts = folder.Substring(root.Length).Split(
            new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
            StringSplitOptions.RemoveEmptyEntries);

        foreach (string part in parts)
        {
            // Children are filled in before they are searched. A node whose TreeView is null has
            // been removed from the tree during the await.
            await PopulateFolderNodeAsync(currentNode);
            if (TreeWalkSuperseded(walk) || currentNode.TreeView == null)
                return;

            currentNode.Expand();
            bool found = false;
            foreach (TreeNode child in currentNode.Nodes)
            {
                if (string.Equals(child.Text, part, StringComparison.OrdinalIgnoreCase))
                {
                    currentNode = child;
                    found = true;
                    break;
                }
            }
            if (!found)
                break;
        }

        if (TreeWalkSuperseded(walk))
            return;

        currentNode.Expand();
        // The handler is detached so that setting SelectedNode does not run
        // TvwFolders_AfterSelect. The list is loaded explicitly below instead.
        tvwFolders.AfterSelect -= TvwFolders_AfterSelect;
        tvwFolders.SelectedNode = currentNode;
        tvwFolders.Select();
        currentNode.EnsureVisible();
        tvwFolders.AfterSelect += TvwFolders_AfterSelect;

        string nodeFolder = currentNode.Tag as string ?? "";
        if (nodeFolder != "ROOT" && DirectoryExistsWithin(nodeFolder, 3000))
        {
            // If the clear is declined, the method stops here and the selected file's row is not
            // reselected.
            if (!ClearFileList())
                return;
            _listedFolderNode = currentNode;
            UpdateFileInfoLabel();

            _fileLoadCts = new CancellationTokenSource();
            CancellationToken token = _fileLoadCts.Token;
            try
            {
                await LoadFilesBackground(nodeFolder, SearchOption.TopDirectoryOnly, token);
            }
            catch
            {
            }
        }

        // After the load, the row whose path matches the selection becomes current. The Rows.Count
        // check skips an index that the grid has not reached.
        string selected = txtSelected.Text;
        for (int i = 0; i < _virtualRows.Count; i++)
        {
            if (string.Equals(_virtualRows[i].Path, selected, StringComparison.OrdinalIgnoreCase))
            {
                if (i >= fGrid.Rows.Count)
                    break;
                fGrid.Rows[i].Selected = true;
                fGrid.SetCurCell(i, 1);
                fGrid.SetCurRow(i);
                fGrid.Focus();
                break;
            }
        }
    }

    private void ShutDown()
    {
        Close();
    }

    /// <summary>
    /// Cancels in-place editing for every cell, so the grid is read-only.
    /// </summary>
    private void FGrid_RequestEdit(object sender, iGRequestEditEventArgs e)
    {
        e.DoDefault = false;
    }

    /// <summary>
    /// DoubleClickBehavior as the code uses it: 0 opens the surgery dialog for MP3 only, 1 edits, 2
    /// plays then edits, 3 only plays. For example, with 2 on a non-MP3 file that is a media type
    /// the editor handles, it plays and then OpenMetadataEditor runs. With 3 on an MP3 it only
    /// plays.
    /// </summary>
    private void FGrid_CellDoubleClick(object sender, iGCellDoubleClickEventArgs e)
    {
        if (e.RowIndex < 0 || e.RowIndex >= _virtualRows.Count)
            return;

        fGrid.SetCurCell(e.RowIndex, e.ColIndex);
        string path = e.RowIndex < _virtualRows.Count ? _virtualRows[e.RowIndex].Path : string.Empty;
        if (string.IsNullOrEmpty(path) || !FileExistsWithin(path, 3000))
            return;

        // While a tag editor is open on another file, the double-click is ignored.
        if (TagEditorOpen && _activeTagEditor!.FilePath != path)
            return;

        string ext = Path.GetExtension(path).ToLowerInvariant();
        bool isMp3 = ext == ".mp3";
        bool hasEditor = TagEditorMetadata.Handles(path);
        int behavior = SettingsManager.Current.DoubleClickBehavior;
        bool plays = (behavior == 2 || behavior == 3) && MediaExtensions.Contains(ext);
        bool edits = (behavior == 1 || behavior == 2) && hasEditor;

        if (!(isMp3 || plays || edits))
            return;

        // DoEvents lets pending messages run, such as the row change from the click. The checks
        // afterwards drop the double-click if the form was disposed, the row changed, or the
        // selection no longer matches the clicked path.
        Application.DoEvents();
        if (IsDisposed || e.RowIndex >= _virtualRows.Count || _virtualRows[e.RowIndex].Path != path
            || !string.Equals(txtSelected.Text, path, StringComparison.OrdinalIgnoreCase))
            return;

        if (behavior == 2 || behavior == 3)
        {
            if (myPlayer != null)
            {
                if (myPlayer.Playing)
                    myPlayer.Stop();
                // Image 2 is set before BtnPlayStop_Click is called as if the button were pressed.
                btnPlayStop.ImageIndex = 2;
                BtnPlayStop_Click(null, EventArgs.Empty);
            }
            if (behavior == 2 && isMp3)
            {
                ExecuteEditTag(path);
                return;
            }
            if (behavior == 2 && hasEditor)
            {
                OpenMetadataEditor(path);
                return;
            }
        }
        else if (behavior == 1)
        {
            if (isMp3)
            {
                ExecuteEditTag(path);
                return;
            }
            OpenMetadataEditor(path);
        }
        else if (behavior == 0 && isMp3)
        {
            if (!ReachableOrSay(path))
                return;
            string theme = CurrentThemeName;
            if (!SettleTagEditorBefore(path))
                return;

            // The dialog gets the pause and resume callbacks for its writes. Afterwards the row is
            // refreshed, and the cards only if the file is still selected.
            using (var surgery = new frmSurgery(path, BackColor, ForeColor, theme, PauseForTagWrite, ResumeAfterTagWrite))
            {
                surgery.ShowDialog(this);
            }
            UpdateGridRow(path);
            if (txtSelected.Text == path)
                UpdateMetadataCards(path);
        }
    }

    /// <summary>
    /// If the tag editor vetoes the move, the selection text and cards stay as they were. Otherwise
    /// playback stops, the cover clears and txtSelected changes, which fires the label handler in
    /// the constructor. TagEditorFollowSelection runs last so it sees the new selection.
    /// </summary>
    private void FGrid_CurRowChanged(object sender, EventArgs e)
    {
        string nextPath = fGrid.CurRow != null && fGrid.CurRow.Index < _virtualRows.Count
            ? _virtualRows[fGrid.CurRow.Index].Path
            : string.Empty;
        if (!TagEditorAllowsRowChange(nextPath))
            return;

        if (myPlayer != null && myPlayer.Playing)
        {
            myPlayer.Stop();
            ResetPlaybackUI();
        }
        SetPlayerCover(null);

        if (fGrid.CurRow != null)
        {
            string path = fGrid.CurRow != null && fGrid.CurRow.Index < _virtualRows.Count
                ? _virtualRows[fGrid.CurRow.Index].Path
                : string.Empty;
            txtSelected.Text = path;
            UpdateMetadataCards(path);
        }
        else
        {
            txtSelected.Text = string.Empty;
            UpdateMetadataCards(string.Empty);
        }

        TagEditorFollowSelection(nextPath);
    }

    private void BtnAddFiles_Click(object sender, EventArgs e)
    {
        OpenFilesDialog();
    }

    private async void BtnAddFolder_Click(object sender, EventArgs e)
    {
        await OpenFolderDialog();
    }

    /// <summary>
    /// Saves the media filter, the last folder and the mode. Exceptions are swallowed, and the null
    /// checks let this run even if those menu and button controls are absent.
    /// </summary>
    private void SaveSettings()
    {
        try
        {
            SettingsManager.Current.Mp3Only = mnuViewMediaMp3 != null && mnuViewMediaMp3.Checked;
            SettingsManager.Current.LastFolder = _lastFolder;
            SettingsManager.Current.FolderMode = btnFolderMode != null && btnFolderMode.Checked;
            SettingsManager.Save();
        }
        catch
        {
        }
    }

    /// <summary>
    /// The MP3-only check is applied only when true; a false setting leaves both menu checks as
    /// they were. _lastFolder is restored here for OnShown and SyncTreeToSelectedFile.
    /// </summary>
    private void LoadSettings()
    {
        try
        {
            SettingsManager.Load();
            AppSettings settings = SettingsManager.Current;
            if (settings == null)
                return;

            if (settings.Mp3Only && mnuViewMediaMp3 != null)
            {
                mnuViewMediaMp3.Checked = true;
                if (mnuViewMediaAll != null)
                    mnuViewMediaAll.Checked = false;
            }
            ChangeTheme(settings.Theme, false);
            _lastFolder = settings.LastFolder ?? "";
            ApplyHiddenColumns(settings.HiddenGridColumns);
            ApplySavedSort(settings.GridSort);
            SelectSavedSearchProvider();
        }
        catch
        {
        }
    }

    /// <summary>
    /// A running file command silently blocks the close, except at Windows shutdown. During
    /// fingerprinting the close is deferred through _closeAfterFingerprint and later done by
    /// OnActivated.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (_fileCommandRunning && e.CloseReason != CloseReason.WindowsShutDown)
        {
            e.Cancel = true;
            return;
        }

        if (_generatingFingerprint && e.CloseReason != CloseReason.WindowsShutDown)
        {
            e.Cancel = true;
            _closeAfterFingerprint = true;
            sbStatus.Text = "Closing once the fingerprint is saved...";
            return;
        }

        _closeAfterFingerprint = false;
        // Set before the tag editor prompt, so launches that arrive during the prompt are queued
        // by OnAnotherLaunch.
        _closing = true;

        if (!ConfirmLeaveTagEditor(false))
            e.Cancel = true;
        else
            base.OnFormClosing(e);

        // On a cancel, _closing is reset and any launches queued meanwhile are replayed through a
        // posted OnActivated.
        if (e.Cancel)
        {
            _closing = false;
            if (_pendingLaunchArgs.Count > 0)
                BeginInvoke(new Action(() => OnActivated(EventArgs.Empty)));
            return;
        }

        _fileLoadCts?.Cancel();
        _fingerprintRefreshCts?.Cancel();
        // The receiver stops listening before the hand-off, so no new launch can be queued after
        // the queue has been given away.
        SingleInstance.StopListening();
        HandOffPendingLaunches();
        if (_restartAfterClose && !_handedOff)
            StartNewRapidTagger(Array.Empty<string>());
        SaveSettings();
        StopPlayer();
    }

    /// <summary>
    /// The event handlers are removed before stopping, so no position or end events reach the form
    /// during disposal. Errors from Stop are ignored. myPlayer is then null, and the null checks
    /// elsewhere skip it.
    /// </summary>
    private void StopPlayer()
    {
        if (myPlayer == null)
            return;

        myPlayer.Events.MediaPositionChanged -= MyPlayer_MediaPositionChanged;
        myPlayer.Events.MediaEnded -= MyPlayer_MediaEnded;
        try
        {
            myPlayer.Stop();
        }
        catch
        {
        }
        myPlayer.Dispose();
        myPlayer = null!;
        SetPlayerCover(null);
    }

    /// <summary>
    /// May be raised off the UI thread, so it reposts itself. An InvalidOperationException from
    /// BeginInvoke is ignored. _settingsSaveFailureShown makes the warning appear at most once.
    /// </summary>
    private void OnSettingsSaveFailed(string reason)
    {
        if (InvokeRequired)
        {
            try
            {
                BeginInvoke(new Action(() => OnSettingsSaveFailed(reason)));
            }
            catch (InvalidOperationException)
            {
            }
            return;
        }

        if (_settingsSaveFailureShown || IsDisposed)
            return;

        _settingsSaveFailureShown = true;
        frmFancyMessage.Show(
            "Settings could not be saved, so changes (including API keys) will not be kept after RapidTagger closes.\n\n" + reason,
            "Settings Not Saved", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
    }

    /// <summary>
    /// Subscribes to SaveFailed, and starts the deletion of leftover BPM temp files in the
    /// background without awaiting it. It then waits 50 ms before showing any warning that
    /// TakeLoadWarning returns. Errors go to the console only.
    /// </summary>
    private async void frmExplore_Load(object sender, EventArgs e)
    {
        try
        {
            SettingsManager.Load();
            SettingsManager.SaveFailed += OnSettingsSaveFailed;
            _ = Task.Run(() => BpmAnalyzer.DeleteLeftoverTempFiles());
            await Task.Delay(50);

            string? warning = SettingsManager.TakeLoadWarning();
            if (warning != null)
                frmFancyMessage.Show(warning, "Settings Recovered", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
        }
        catch (Exception ex)
        {
            Console.WriteLine("CRASH_LOG: " + ex.ToString());
        }
    }

    private void pnlBody_Paint(object sender, PaintEventArgs e)
    {
    }

    private void mnuToolsCacheStatus_Click(object sender, EventArgs e)
    {
        using (var dialog = new frmCacheStatus())
        {
            dialog.ShowDialog(this);
        }
    }

    private void mnuToolsMBExplorer_Click(object sender, EventArgs e)
    {
        // Shown non-modally and without an owner, so this window stays usable.
        new frmExploreMB().Show();
    }

    /// <summary>
    /// Needs a reachable selected file and a settled tag editor. The player is paused and the
    /// returned position is passed back in the finally block, so playback resumes even if the
    /// dialog throws. The row and cards refresh only on OK.
    /// </summary>
    private void mnuEditConvertTag_Click(object sender, EventArgs e)
    {
        if (string.IsNullOrEmpty(txtSelected.Text))
            return;

        string path = txtSelected.Text;
        if (!ReachableOrSay(path))
            return;
        string theme = CurrentThemeName;
        if (!SettleTagEditorBefore(path))
            return;

        long position = PauseForTagWrite(path);
        try
        {
            using (var dialog = new frmConvertTag(path, BackColor, ForeColor, theme))
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    UpdateGridRow(path);
                    UpdateMetadataCards(path);
                }
            }
        }
        finally
        {
            ResumeAfterTagWrite(path, position);
        }
    }

    private void mnuHelpCompatibility_Click(object sender, EventArgs e)
    {
        string theme = CurrentThemeName;
        // Passes null because the test dialog is not tied to one selected file.
        if (!SettleTagEditorBefore(null))
            return;

        using (var dialog = new frmTagTest(BackColor, ForeColor, theme, PauseForTagWrite, ResumeAfterTagWrite))
        {
            dialog.ShowDialog(this);
        }
    }

    private void mnuAbout_Click(object sender, EventArgs e)
    {
        using (var dialog = new frmAbout())
        {
            dialog.ShowDialog(this);
        }
    }

    private void mnuToolsApiKeys_Click(object sender, EventArgs e)
    {
        using (var dialog = new frmApiKeys())
        {
            dialog.ShowDialog(this);
        }
    }

    /// <summary>
    /// Collects the loaded files in grid-row order, skipping indexes beyond _virtualRows. The batch
    /// window opens while this form is hidden. The FormClosed handler then shows the form again and
    /// reconciles the list with what the tools moved, replaced and wrote.
    /// </summary>
    private void mnuToolsUtilities_Click(object sender, EventArgs e)
    {
        if (!ConfirmLeaveTagEditor(false))
            return;

        if (myPlayer != null && (myPlayer.Playing || myPlayer.Paused))
        {
            myPlayer.Stop();
            ResetPlaybackUI();
            btnPlayStop.ImageIndex = 2;
        }

        var files = new List<VirtualMediaFile>();
        foreach (iGRow row in fGrid.Rows)
        {
            if (row.Index >= 0 && row.Index < _virtualRows.Count && !string.IsNullOrEmpty(_virtualRows[row.Index].Path))
                files.Add(_virtualRows[row.Index]);
        }

        if (files.Count == 0)
        {
            frmFancyMessage.Show(this, "No files are loaded. Please load a folder or file list first.", "File Batch Tools",
                MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
            return;
        }

        var frm = new frmFileTools();
        frm.LoadFiles(files, imgPngNew16);
        frm.OpenOver(this);
        frm.FormClosed += (s, args) =>
        {
            if (IsDisposed)
                return;

            Show();
            // Launches queued while the batch window blocked this form are replayed.
            if (_pendingLaunchArgs.Count > 0)
                BeginInvoke(new Action(() => OnActivated(EventArgs.Empty)));

            foreach (KeyValuePair<string, string> moved in frm.MovedFiles)
                MovePendingGain(moved.Key, moved.Value);

            foreach (string replaced in frm.ReplacedFiles)
            {
                // In folder mode a replaced file that still exists is refreshed. In file mode, or
                // when the file is gone, its row is removed.
                if (pnlFolderList.Visible && FileExistsWithin(replaced, 3000))
                    UpdateGridRow(replaced);
                else
                    RemoveFileRow(replaced);
            }

            // Folder mode drops the rows of moved files, because they have left the listed folder.
            // File mode repoints those rows to the new paths.
            if (pnlFolderList.Visible)
            {
                var movedAway = new List<string>();
                foreach (KeyValuePair<string, string> moved in frm.MovedFiles)
                    movedAway.Add(moved.Key);
                RemoveFileRows(movedAway);
            }
            else
            {
                foreach (KeyValuePair<string, string> moved in frm.MovedFiles)
                    RepointFileRow(moved.Key, moved.Value);
            }

            RefreshFingerprintIconsAsync();

            if (!string.IsNullOrEmpty(txtSelected.Text))
            {
                UpdateGridRow(txtSelected.Text);
                UpdateMetadataCards(txtSelected.Text);
            }

            // Output folders are shown in the tree, and the current folder is reloaded if the
            // tools wrote into it.
            if (pnlFolderList.Visible)
            {
                foreach (string outputFolder in frm.OutputFolders)
                    ShowFolderInTree(outputFolder);

                if (_lastFolder.Length > 0 && frm.OutputFolders.Any(f => SamePath(f, _lastFolder)))
                    ReloadCurrentView();
            }
        };
        frm.Show();
        Hide();
    }

    /// <summary>
    /// Only paths ending in .mp3, compared case-insensitively, are passed, in list order. After the
    /// modal dialog, the rows of saved files are refreshed, then the selected file's row and cards.
    /// </summary>
    private async void mnuToolsBpm_Click(object sender, EventArgs e)
    {
        var mp3Files = new List<string>();
        foreach (VirtualMediaFile file in _virtualRows)
        {
            if (!string.IsNullOrEmpty(file.Path) && Path.GetExtension(file.Path).Equals(".mp3", StringComparison.OrdinalIgnoreCase))
                mp3Files.Add(file.Path);
        }

        if (mp3Files.Count == 0)
        {
            frmFancyMessage.Show(this, "No MP3 files are loaded. BPM Analysis operates on MP3 files.", "BPM Analysis",
                MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
            return;
        }

        using (var frm = new frmToolBpm(mp3Files))
        {
            frm.PausePlayer = PauseForTagWrite;
            frm.ResumePlayer = ResumeAfterTagWrite;
            frm.ShowDialog(this);
            await UpdateGridRowsAsync(frm.SavedFiles);
            if (!string.IsNullOrEmpty(txtSelected.Text))
            {
                UpdateGridRow(txtSelected.Text);
                UpdateMetadataCards(txtSelected.Text);
            }
        }
    }
}
