/*
 * Shows a grid of audio files, fills in their title, artist and BPM tags in the background,
 * estimates BPM on request, and writes the chosen estimates back into the files. On first show,
 * placeholder rows keyed "R" plus the file index are created, then a worker reads the tags and
 * posts the results in batches through SafeInvoke. Analysis and saving look rows up by those keys
 * rather than by position. The flags _isLoading, _isAnalyzing, _isSaving, _startingAnalysis and
 * _isClosing keep loading, analysis, saving, removal and closing from overlapping, and every
 * AudioGenie call runs while holding AudioGenieGate.Sync.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TenTec.Windows.iGridLib;

namespace RapidTagger.Metadata;

// BPM analysis plus explicit "save estimates to file".
public partial class frmToolBpm : RapidTagger.ZoomForm
{
    /// <summary>
    /// Parallel to the grid rows index for index: rows are built in this order, and Remove Selected
    /// deletes from both at the same positions.
    /// </summary>
    private List<string> _files;
    private string _themeName;
    /// <summary>
    /// Analysis cancellation; null except while RunAnalysis runs, so a cancel request at other
    /// times does nothing.
    /// </summary>
    private CancellationTokenSource _cts;
    /// <summary>
    /// Loader cancellation; created at the start of LoadFilesAsync and disposed and nulled once the
    /// loader task finishes.
    /// </summary>
    private CancellationTokenSource _ctsLoader;
    /// <summary>
    /// Kept so StopLoaderAsync can wait for the worker to stop posting rows before analysis starts.
    /// </summary>
    private Task _loaderTask;
    /// <summary>
    /// Also set during a save, which makes the analyze and remove handlers back off while tags are
    /// being written.
    /// </summary>
    private bool _isAnalyzing;
    private bool _isLoading;
    private bool _isClosing;
    private bool _isSaving;
    /// <summary>
    /// Covers the gap between an analyze click and RunAnalysis setting _isAnalyzing, while
    /// StopLoaderAsync is still awaited; a second click in that gap is ignored.
    /// </summary>
    private bool _startingAnalysis;

    // The player pauses while a file is being written to (the edit would otherwise fight
    // the open reader) and resumes at the position it was paused at.
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [Browsable(false)]
    public Func<string, long> PausePlayer { get; set; }

    /// <summary>
    /// Receives the path and the position PausePlayer returned, or -1 when no PausePlayer is set.
    /// It is called after every save attempt, failed ones included.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [Browsable(false)]
    public Action<string, long> ResumePlayer { get; set; }

    // Files whose BPM tag was written by this form.
    public List<string> SavedFiles { get; } = new();

    /// <summary>
    /// The buttons stay disabled until LoadFilesAsync has built the placeholder rows, so no click
    /// can arrive before the row keys exist.
    /// </summary>
    public frmToolBpm(List<string> files)
    {
        InitializeComponent();
        // Stores the caller's list object itself, so removals made by Remove Selected are also
        // seen by the caller.
        _files = files;
        // Falls back to "Dark" when there are no settings or the theme is null.
        _themeName = SettingsManager.Current?.Theme ?? "Dark";
        InitializeGrid();
        ApplyTheme();
        btnAnalyze.Enabled = false;
        btnAnalyzeAll.Enabled = false;  // enabled again once the file list has loaded
    }

    /// <summary>
    /// Loading starts on Shown rather than in the constructor, so the form is visible and its
    /// handle exists before SafeInvoke is used.
    /// </summary>
    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        await LoadFilesAsync();
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        FormPlacement.CenterOnOwner(this);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Set before the save check, so SafeInvoke turns into a no-op even when this close is
        // cancelled.
        _isClosing = true;
        if (_isSaving)
        {
            // The save handler's finally block posts Close again once _isSaving is cleared. The
            // save loop also sees _isClosing and stops after the file it is currently writing.
            e.Cancel = true;  // let the in-flight save finish; Closing re-fires and lands here with _isSaving false
            sbStatus.Text = "Closing after the current file is saved...";
            return;
        }
        // Cancelling lets the loader or analysis loop stop at its next check, while the close goes
        // ahead without waiting for it.
        if (_isLoading)  _ctsLoader?.Cancel();
        if (_isAnalyzing) _cts?.Cancel();
        base.OnFormClosing(e);
    }

    private void InitializeGrid()
    {
        // Column order is fixed: 0 filename, 1 title, 2 artist, 3 BPM from the tag, 4 estimate, 5
        // status. Every other method addresses cells by these indices.
        gridFiles.Cols.Count = 6;
        gridFiles.Cols[0].Text = "Filename";  gridFiles.Cols[0].Width = 300;
        gridFiles.Cols[1].Text = "Title";     gridFiles.Cols[1].Width = 200;
        gridFiles.Cols[2].Text = "Artist";    gridFiles.Cols[2].Width = 200;
        gridFiles.Cols[3].Text = "BPM";       gridFiles.Cols[3].Width = 75;
        gridFiles.Cols[4].Text = "Estimate";  gridFiles.Cols[4].Width = 75;
        gridFiles.Cols[5].Text = "Status";    gridFiles.Cols[5].Width = 150;
        gridFiles.RowMode = true;
        gridFiles.DefaultRow.Height = 24;
        gridFiles.ReadOnly = true;
        gridFiles.SelectionMode = iGSelectionMode.MultiExtended;
        GridExtensions.ApplyGlobalSelectionStyle(gridFiles);
    }

    /// <summary>
    /// Runs in two phases. First, placeholder rows are built synchronously on the UI thread. Then a
    /// worker thread reads each file's tags and pushes them into the grid in batches.
    /// </summary>
    private async Task LoadFilesAsync()
    {
        _isLoading = true;
        _ctsLoader = new CancellationTokenSource();
        var ct = _ctsLoader.Token;

        // Display grid rows without tag metadata
        gridFiles.BeginUpdate();
        gridFiles.Rows.Count = _files.Count;
        for (int i = 0; i < _files.Count; i++)
        {
            var row = gridFiles.Rows[i];
            // The key holds the original index. It is never renumbered after removals, and the
            // loader finds its rows again by this key.
            row.Key = "R" + i;
            string filePath = _files[i];
            row.Cells[0].Value = Path.GetFileName(filePath);
            row.Cells[1].Value = "Loading...";
            row.Cells[2].Value = "Loading...";
            row.Cells[3].Value = "Loading...";
            row.Cells[4].Value = "";
            row.Cells[5].Value = "Loading...";
            // The full path rides on the row's Tag; analysis and saving read it from there.
            row.Tag = filePath;
        }
        gridFiles.EndUpdate();

        sbFileCount.Text = $"{_files.Count} files loaded";
        // The buttons are enabled as soon as the placeholders exist, before any tags are read;
        // starting an analysis stops the loader first.
        btnAnalyze.Enabled = _files.Count > 0;
        btnAnalyzeAll.Enabled = _files.Count > 0;

        int completed = 0;
        int total = _files.Count;
        // The worker iterates over a snapshot, so it never reads the list that Remove Selected
        // edits.
        var files = _files.ToArray();

        _loaderTask = Task.Run(() =>
        {
            var batch = new List<(int idx, string title, string artist, string bpm, string status)>();

            for (int i = 0; i < files.Length; i++)
            {
                // Cancellation is checked once per file; the file being read when cancel arrives
                // still finishes.
                if (ct.IsCancellationRequested) break;

                string filePath = files[i];
                string title = "";
                string artist = "";
                string bpm = "?";
                string status;

                try
                {
                    // The analyze call and the property reads after it must stay together under
                    // the shared lock. The ID3 values read here are whatever the last analyze left
                    // behind, so another thread analyzing a file in between would swap them.
                    lock (AudioGenieGate.Sync)
                    {
                        short result = AudioGenie.AudioGenie4.AUDIOAnalyzeFile(filePath);
                        if (result > 0)
                        {
                            // An empty ID3v2 value falls back to ID3v1. If the analyze fails, the
                            // title and artist stay empty and the BPM stays "?".
                            title = AudioGenie.AudioGenie4.ID3V2Title != "" ? AudioGenie.AudioGenie4.ID3V2Title : AudioGenie.AudioGenie4.ID3V1Title;
                            artist = AudioGenie.AudioGenie4.ID3V2Artist != "" ? AudioGenie.AudioGenie4.ID3V2Artist : AudioGenie.AudioGenie4.ID3V1Artist;
                            var tagBpm = AudioGenie.AudioGenie4.ID3V2BeatsPerMinute;
                            if (!string.IsNullOrEmpty(tagBpm))
                            {
                                bpm = tagBpm;
                            }
                        }
                    }
                    // "Tag" means the file already carries a BPM. "Pending" marks a file that
                    // Analyze Selected will pick up, and an exception marks the row "Error".
                    status = bpm != "?" ? "Tag" : "Pending";
                }
                catch (Exception)
                {
                    status = "Error";
                }

                batch.Add((i, title, artist, bpm, status));
                completed++;

                // Flushes every 50 files, at the last file, or on cancel. For example, 120 files
                // flush at i = 49, 99 and 119, giving three grid updates.
                if (batch.Count >= 50 || i == files.Length - 1 || ct.IsCancellationRequested)
                {
                    // Copied before clearing, because the posted delegate runs later on the UI
                    // thread while the worker keeps reusing the list.
                    var currentBatch = batch.ToArray();
                    batch.Clear();

                    // Captured as a local, so the posted text shows the count at the time the
                    // batch was sent, not when the post runs.
                    int reportCompleted = completed;
                    SafeInvoke(() =>
                    {
                        gridFiles.BeginUpdate();
                        try
                        {
                            // Pre-build key to row index map for O(1) lookups instead of O(N) linear search
                            var rowMap = new Dictionary<string, iGRow>();
                            // The key map is rebuilt for every batch from the rows that exist at
                            // that moment; keys that are not found are skipped.
                            for (int r = 0; r < gridFiles.Rows.Count; r++)
                            {
                                string k = gridFiles.Rows[r].Key;
                                if (k != null)
                                {
                                    rowMap[k] = gridFiles.Rows[r];
                                }
                            }

                            foreach (var item in currentBatch)
                            {
                                string rKey = "R" + item.idx;
                                if (rowMap.TryGetValue(rKey, out var row))
                                {
                                    row.Cells[1].Value = item.title;
                                    row.Cells[2].Value = item.artist;
                                    row.Cells[3].Value = item.bpm;
                                    row.Cells[5].Value = item.status;
                                }
                            }
                        }
                        finally
                        {
                            gridFiles.EndUpdate();
                        }

                        // After a cancel, the progress text is left alone, so the analysis status
                        // that caused the cancel is not overwritten.
                        if (!ct.IsCancellationRequested)
                        {
                            sbStatus.Text = $"Loading tags ({reportCompleted}/{total})...";
                        }
                    });
                }
            }
        });

        // When an analysis click has already stopped the loader, this await also completes, and
        // the cleanup below runs a second time without harm.
        await _loaderTask;
        _isLoading = false;
        _ctsLoader?.Dispose();
        _ctsLoader = null;

        SafeInvoke(() =>
        {
            // The status is reset only if it still shows loader progress, so any message set in
            // the meantime is kept.
            if (sbStatus.Text?.StartsWith("Loading tags") == true)
            {
                sbStatus.Text = "Ready";
            }
            btnAnalyze.Enabled = _files.Count > 0;
            btnAnalyzeAll.Enabled = _files.Count > 0;
        });
    }

    /// <summary>
    /// Any theme name other than Dark or Light gets system colors for the form. The ribbon, status
    /// strip and grid, however, get the non-Dark branch values for any name except "Classic"
    /// itself.
    /// </summary>
    private void ApplyTheme()
    {
        // Colors
        Color bgPrimary, fgPrimary, bgPanel, fgPanel, bgControl;
        if (_themeName == "Dark")
        {
            bgPrimary = Color.FromArgb(32, 32, 32);
            fgPrimary = Color.FromArgb(220, 220, 220);
            bgPanel = Color.FromArgb(48, 48, 48);
            fgPanel = Color.FromArgb(220, 220, 220);
            bgControl = Color.FromArgb(60, 60, 60);
        }
        else if (_themeName == "Light")
        {
            bgPrimary = Color.FromArgb(240, 240, 240);
            fgPrimary = Color.FromArgb(20, 20, 20);
            bgPanel = Color.White;
            fgPanel = Color.FromArgb(20, 20, 20);
            bgControl = Color.FromArgb(230, 230, 230);
        }
        else // Classic
        {
            bgPrimary = SystemColors.Control;
            fgPrimary = SystemColors.ControlText;
            bgPanel = SystemColors.Window;
            fgPanel = SystemColors.WindowText;
            bgControl = SystemColors.Control;
        }

        this.BackColor = bgPrimary;
        this.ForeColor = fgPrimary;

        if (_themeName != "Classic")
        {
            pnlRibbon.BackColor = _themeName == "Dark" ? Color.FromArgb(45, 45, 45) : Color.FromArgb(245, 245, 245);
        }

        ApplyThemeToControls(this, bgPrimary, fgPrimary, bgPanel, fgPanel, bgControl);

        if (_themeName != "Classic")
        {
            statusStrip.BackColor = (_themeName == "Dark") ? Color.FromArgb(45, 45, 45) : Color.FromArgb(230, 230, 230);
            statusStrip.ForeColor = fgPrimary;

            gridFiles.BackColor = _themeName == "Dark" ? Color.FromArgb(16, 16, 16) : bgPanel;
            gridFiles.ForeColor = _themeName == "Dark" ? Color.FromArgb(220, 220, 220) : fgPanel;
            gridFiles.Header.BackColor = bgPrimary;
            gridFiles.Header.ForeColor = fgPrimary;
        }
    }

    /// <summary>
    /// Only Button instances are recolored. Panels, TableLayoutPanels and FlowLayoutPanels are
    /// walked recursively, and all other controls are left as they are.
    /// </summary>
    private void ApplyThemeToControls(System.Windows.Forms.Control parent, Color bg, Color fg, Color txtBg, Color txtFg, Color btnBg)
    {
        string themeName = _themeName;
        foreach (System.Windows.Forms.Control c in parent.Controls)
        {
            if (c is Button btn)
            {
                btn.BackColor = btnBg;
                btn.ForeColor = txtFg;
                if (themeName == "Classic")
                {
                    // Classic restores native button drawing, so the colors set just above only
                    // show where the system style uses them.
                    btn.FlatStyle = FlatStyle.System;
                    btn.UseVisualStyleBackColor = true;
                }
                else
                {
                    btn.FlatStyle = FlatStyle.Flat;
                    btn.UseVisualStyleBackColor = false;
                    btn.FlatAppearance.BorderColor = themeName == "Dark" ? Color.FromArgb(80, 80, 80) : Color.FromArgb(200, 200, 200);
                    btn.FlatAppearance.MouseOverBackColor = themeName == "Dark" ? Color.FromArgb(80, 80, 80) : Color.FromArgb(210, 210, 210);
                    btn.FlatAppearance.MouseDownBackColor = themeName == "Dark" ? Color.FromArgb(100, 100, 100) : Color.FromArgb(190, 190, 190);
                }
            }
            else if (c is Panel || c is TableLayoutPanel || c is FlowLayoutPanel)
            {
                ApplyThemeToControls(c, bg, fg, txtBg, txtFg, btnBg);
            }
        }
    }

    /// <summary>
    /// Runs a UI update from any thread. It is skipped entirely once closing has begun, the form is
    /// disposed, or no handle exists yet.
    /// </summary>
    private void SafeInvoke(Action action)
    {
        if (_isClosing || IsDisposed || !IsHandleCreated) return;

        // Re-checked when the call runs; a late call on a closing form does nothing,
        // and a failing callback is swallowed.
        void Run()
        {
            // Checked again at run time, because a post queued before the close can run after it.
            if (_isClosing || IsDisposed) return;
            try { action(); } catch { }
        }

        // BeginInvoke does not wait, so the worker thread carries on before the update has been
        // drawn.
        if (InvokeRequired)
        {
            // Fire-and-forget post; the empty try swallows a refusal.
            try { BeginInvoke(new Action(Run)); } catch { }
        }
        else
        {
            Run();
        }
    }

    // ==========================================
    // Analysis (reading BPM is non-destructive)
    // ==========================================
    private async void btnAnalyze_Click(object sender, EventArgs e)
    {
        // While an analysis runs, this button is relabeled "Cancel", and a click only requests
        // cancellation.
        if (_isAnalyzing)
        {
            _cts?.Cancel();
            return;
        }
        if (_startingAnalysis) return;  // an analysis is already being started

        List<string> rowKeys = new();
        for (int i = 0; i < gridFiles.Rows.Count; i++)
        {
            if (gridFiles.Rows[i].Selected)
            {
                string curBpmStr = gridFiles.Rows[i].Cells[3].Value?.ToString() ?? "?";
                string statusStr = gridFiles.Rows[i].Cells[5].Value?.ToString() ?? "";

                // Only selected rows with no known BPM, or rows still loading, are queued.
                // Selected rows that already have a tag BPM are skipped, so a selection made only
                // of tagged files reports that nothing was selected.
                if (curBpmStr == "?" || curBpmStr == "Loading..." || statusStr == "Pending" || statusStr == "Loading...")
                {
                    rowKeys.Add(gridFiles.Rows[i].Key);
                }
            }
        }

        if (rowKeys.Count == 0)
        {
            sbStatus.Text = "No files selected for analysis";
            return;
        }

        _startingAnalysis = true;
        try
        {
            // The loader is stopped first, so its batched writes cannot overwrite cells the
            // analysis is about to update.
            await StopLoaderAsync();
            // The await gives the user time to close the form; touching controls after disposal
            // would throw.
            if (IsDisposed) return;  // the form closed while the loader stopped

            await RunAnalysis(rowKeys);
        }
        finally
        {
            _startingAnalysis = false;
        }
    }

    /// <summary>
    /// Waits for the loader to actually finish, not just for the cancel request. Any fault from the
    /// loader task is swallowed here.
    /// </summary>
    private async Task StopLoaderAsync()
    {
        if (!_isLoading) return;
        _ctsLoader?.Cancel();
        if (_loaderTask != null)
        {
            try { await _loaderTask; } catch { }
        }
        _isLoading = false;
    }

    /// <summary>
    /// Unlike Analyze Selected, every row is queued here, including files whose tag already has a
    /// BPM.
    /// </summary>
    private async void btnAnalyzeAll_Click(object sender, EventArgs e)
    {
        if (_isAnalyzing)
        {
            _cts?.Cancel();
            return;
        }
        // This button is hidden during analysis, so in practice the cancel branch above is reached
        // through btnAnalyze.
        if (_startingAnalysis) return;

        List<string> rowKeys = new();
        for (int i = 0; i < gridFiles.Rows.Count; i++)
        {
            rowKeys.Add(gridFiles.Rows[i].Key);
        }

        if (rowKeys.Count == 0)
        {
            sbStatus.Text = "No files need analysis";
            return;
        }

        _startingAnalysis = true;
        try
        {
            await StopLoaderAsync();
            if (IsDisposed) return;

            await RunAnalysis(rowKeys);
        }
        finally
        {
            _startingAnalysis = false;
        }
    }

    /// <summary>
    /// Each file is analyzed one at a time on a worker thread. The new value is put in the Estimate
    /// column and is not written to the file. Cancellation stops the loop and marks the rows that
    /// were still in progress.
    /// </summary>
    private async Task RunAnalysis(List<string> rowKeys)
    {
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _isAnalyzing = true;
        btnAnalyze.Text = "Cancel";
        // Only the cancel button and Remove stay visible; Remove's handler refuses to act while
        // _isAnalyzing is set.
        btnAnalyzeAll.Visible = false;
        btnSaveEstimates.Visible = false;
        btnClose.Visible = false;

        int completed = 0;
        int total = rowKeys.Count;
        int succeeded = 0;

        // Extract paths and previous values on main thread
        var tasksToRun = new List<(string rKey, string filePath, string fileName, string oldBpm)>();
        for (int i = 0; i < rowKeys.Count; i++)
        {
            // A row removed between queuing and this point comes back as null and is dropped, so
            // tasksToRun can be shorter than rowKeys.
            var row = gridFiles.Rows[rowKeys[i]];
            if (row != null)
            {
                string filePath = (string)row.Tag;
                string fileName = Path.GetFileName(filePath);
                string oldBpm = row.Cells[3].Value?.ToString() ?? "?";
                tasksToRun.Add((rowKeys[i], filePath, fileName, oldBpm));
            }
        }

        try
        {
            await Task.Run(async () =>
            {
                foreach (var task in tasksToRun)
                {
                    // This throw and any cancellation raised inside DetectBpmAsync both leave the
                    // loop through the OperationCanceledException handler below.
                    ct.ThrowIfCancellationRequested();

                    string rKey = task.rKey;
                    string filePath = task.filePath;
                    string fileName = task.fileName;
                    string oldBpm = task.oldBpm;

                    SafeInvoke(() =>
                    {
                        var r = gridFiles.Rows[rKey];
                        if (r != null)
                        {
                            r.Cells[5].Value = "Analyzing...";
                            sbStatus.Text = $"Analyzing ({completed + 1}/{total}): {fileName}";
                        }
                    });

                    // A row with no path is counted as completed, but its status stays
                    // "Analyzing..." because it is never sent to the analyzer.
                    if (string.IsNullOrEmpty(filePath))
                    {
                        completed++;
                        continue;
                    }

                    try
                    {
                        int detectedBpm = await BpmAnalyzer.DetectBpmAsync(filePath, ct);

                        if (detectedBpm == 0)
                        {
                            // No beat found in the default window: retry on later segments of long tracks.
                            long durMs = 0;
                            // The duration is read under the same lock used by the loader and the
                            // save, for the reason given there. If the analyze fails, durMs stays
                            // 0 and no retry runs.
                            lock (AudioGenieGate.Sync)
                            {
                                short result = AudioGenie.AudioGenie4.AUDIOAnalyzeFile(filePath);
                                if (result > 0)
                                {
                                    durMs = AudioGenie.AudioGenie4.AUDIOGetDurationMillis();
                                }
                            }

                            // The retries depend on the track length. At 100000 ms, only the first
                            // retry (arguments 60, 60) runs. At 150000 ms, the second one (120,
                            // 60) runs as well if the first also returns 0. At 70000 ms or less,
                            // neither runs.
                            if (durMs > 60000 + 10000)
                            {
                                SafeInvoke(() =>
                                {
                                    var r = gridFiles.Rows[rKey];
                                    if (r != null) r.Cells[5].Value = "Analyzing seg 1...";
                                });
                                detectedBpm = await BpmAnalyzer.DetectBpmAsync(filePath, ct, 60, 60);
                            }

                            if (detectedBpm == 0 && durMs > 130000)
                            {
                                SafeInvoke(() =>
                                {
                                    var r = gridFiles.Rows[rKey];
                                    if (r != null) r.Cells[5].Value = "Analyzing seg 2...";
                                });
                                detectedBpm = await BpmAnalyzer.DetectBpmAsync(filePath, ct, 120, 60);
                            }

                        }

                        if (detectedBpm > 0)
                        {
                            // Detected values are whole numbers in invariant digits, which is what
                            // the save's int.TryParse filter requires.
                            string newBpmStr = detectedBpm.ToString();
                            // The same numeric rule as the save, so a tag of "120.0" against an
                            // estimate of 120 is no change. A "?" tag always counts as changed.
                            bool changed = !SameBpm(oldBpm, newBpmStr);

                            SafeInvoke(() =>
                            {
                                var r = gridFiles.Rows[rKey];
                                if (r != null)
                                {
                                    r.Cells[4].Value = newBpmStr;
                                    r.Cells[5].Value = "Detected (Unsaved)";
                                    if (changed)
                                    {
                                        // Estimates that differ from the tag are highlighted in
                                        // lime on black. Saving or finding the file unchanged
                                        // clears the highlight.
                                        r.Cells[4].BackColor = Color.Black;
                                        r.Cells[4].ForeColor = Color.Lime;
                                    }
                                    // Counted only when the posted update actually ran, so a file
                                    // whose post was skipped during closing is missing from the
                                    // final count.
                                    succeeded++;
                                }
                            });
                        }
                        else
                        {
                            SafeInvoke(() =>
                            {
                                var r = gridFiles.Rows[rKey];
                                if (r != null)
                                {
                                    r.Cells[5].Value = "No beat found";
                                }
                            });
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Rethrown, so the generic catch below cannot turn a cancel into a per-row
                        // "Error".
                        throw;
                    }
                    catch (Exception)
                    {
                        SafeInvoke(() =>
                        {
                            var r = gridFiles.Rows[rKey];
                            if (r != null) r.Cells[5].Value = "Error";
                        });
                    }
                    completed++;
                }
            });

            SafeInvoke(() =>
            {
                sbStatus.Text = $"Done — {succeeded} of {total} files analyzed successfully";
            });
        }
        catch (OperationCanceledException)
        {
            SafeInvoke(() =>
            {
                sbStatus.Text = $"Cancelled — {completed} of {total} files processed";
                // Starts at the completed count and resets only rows still showing an analyzing
                // status. With 10 files and a cancel during the fourth, completed is 3, and rows
                // from index 3 onward that read "Analyzing..." become "Cancelled".
                for (int i = completed; i < rowKeys.Count; i++)
                {
                    string rKey = rowKeys[i];
                    var r = gridFiles.Rows[rKey];
                    if (r != null)
                    {
                        string st = r.Cells[5].Value?.ToString() ?? "";
                        if (st == "Analyzing..." || st.StartsWith("Analyzing seg"))
                        {
                            r.Cells[5].Value = "Cancelled";
                        }
                    }
                }
            });
        }
        finally
        {
            // The flag is cleared off the UI thread if needed. The button restore is posted, so it
            // can land slightly after analysis is reported as finished.
            _isAnalyzing = false;
            _cts?.Dispose();
            _cts = null;
            SafeInvoke(() =>
            {
                btnAnalyze.Text = "Analyze Selected";
                btnAnalyzeAll.Enabled = true;
                btnAnalyzeAll.Visible = true;
                btnSaveEstimates.Visible = true;
                btnClose.Visible = true;
                btnClose.Enabled = true;
            });
        }
    }

    // ==========================================
    // Save estimates to files
    // ==========================================

    private async void btnSaveEstimates_Click(object sender, EventArgs e)
    {
        // Refused while loading or analyzing. Setting _isAnalyzing below also makes a second save
        // click return right here.
        if (_isAnalyzing || _isLoading) return;

        // Collect the work up front, before any tags are written.
        var work = new List<(string key, string path, string estimateBpm)>();
        for (int i = 0; i < gridFiles.Rows.Count; i++)
        {
            var row = gridFiles.Rows[i];
            string filePath = row.Tag as string;
            string bpmStr = row.Cells[4].Value?.ToString();
            string key = row.Key;
            // A row qualifies only when it has a key, a path, and an estimate that parses as a
            // whole number; rows with no estimate are ignored.
            if (key != null && !string.IsNullOrEmpty(filePath) && !string.IsNullOrEmpty(bpmStr)
                && int.TryParse(bpmStr, out _))
            {
                work.Add((key, filePath, bpmStr));
            }
        }

        // Returns silently when there is nothing to save; the status bar is not updated.
        if (work.Count == 0) return;

        _isAnalyzing = true;
        // _isSaving makes a close request wait; _isAnalyzing blocks the analyze, remove and save
        // handlers. The analyze cancel has no _cts to act on here.
        _isSaving = true;
        int savedCount = 0;
        int failedCount = 0;
        int unchangedCount = 0;

        try
        {
            int done = 0;
            foreach (var (key, filePath, estimateBpm) in work)
            {
                // Stops between files when a close is pending; the finally block below then posts
                // the deferred Close.
                if (_isClosing || IsDisposed) return;

                sbStatus.Text = $"Saving BPM ({++done}/{work.Count}): {Path.GetFileName(filePath)}";
                var row = gridFiles.Rows[key];

                // Only write when the tag value actually changes — resaving is a real cost
                // on a large library. A file already carrying the estimate is marked
                // Unchanged and left alone.
                if (SameBpm(row.Cells[3].Value?.ToString(), estimateBpm))
                {
                    MarkUnchanged(row);
                    unchangedCount++;
                    continue;
                }

                long pausedPos = -1;
                bool unchanged = false;
                string error;

                try
                {
                    // The returned position is passed back to ResumePlayer, which lets the player
                    // continue from the same point.
                    if (PausePlayer != null) pausedPos = PausePlayer(filePath);

                    // The write runs off the main thread; the pause before it keeps the
                    // player's reader from holding the file.
                    error = await Task.Run(() => SaveBpm(filePath, estimateBpm, out unchanged));
                }
                catch (Exception ex)
                {
                    // Unexpected faults are reported on the row like a failed save.
                    error = ex.Message;
                }
                finally
                {
                    // Resume always runs, even after a failed save. Its exceptions are logged so
                    // they cannot end the save loop.
                    try { ResumePlayer?.Invoke(filePath, pausedPos); }
                    catch (Exception ex) { CrashLog.Write("BPM: resuming the player after a save failed", ex); }
                }

                // The save awaits, so the form may have been disposed in the meantime; stop before
                // touching its controls.
                if (IsDisposed) return;

                // Looked up again by key after the await instead of reusing the row object from
                // before it.
                row = gridFiles.Rows[key];
                if (error != null)
                {
                    // The error text itself is not shown in the row; the row only reads "Save
                    // Error".
                    row.Cells[5].Value = "Save Error";
                    failedCount++;
                }
                else if (unchanged)
                {
                    // The file already had the value, so the tag cell is synced to it without
                    // counting the file as saved.
                    row.Cells[3].Value = estimateBpm;
                    MarkUnchanged(row);
                    unchangedCount++;
                }
                else
                {
                    row.Cells[3].Value = estimateBpm;
                    row.Cells[5].Value = "Saved";
                    // Only files that were really rewritten are added, and a repeated save of the
                    // same file adds its path again.
                    SavedFiles.Add(filePath);
                    row.Cells[4].BackColor = Color.Empty;
                    row.Cells[4].ForeColor = Color.Empty;
                    savedCount++;
                }
            }
        }
        finally
        {
            _isAnalyzing = false;
            _isSaving = false;
            // This is the second Close that OnFormClosing deferred. Posting it lets the current
            // handler finish first.
            if (_isClosing && !IsDisposed && IsHandleCreated)
            {
                try { BeginInvoke(new Action(Close)); }
                catch (InvalidOperationException) { }
            }
        }

        // Reached only when the loop finished without stopping for a close.
        if (IsDisposed) return;
        sbStatus.Text = $"Saved {savedCount} BPM estimates to files.";
        if (unchangedCount > 0)
            sbStatus.Text += $" {unchangedCount} already had that BPM (not rewritten).";
        if (failedCount > 0)
            sbStatus.Text += $" {failedCount} could not be saved (see Status column).";
    }

    // Writes the BPM tag to the file. Returns an error message, or null on success;
    // unchanged is set when the file already carries that BPM.
    private static string SaveBpm(string filePath, string bpm, out bool unchanged)
    {
        // Runs on a worker thread, so the whole sequence of analyze, compare and write is held
        // under the shared lock.
        unchanged = false;
        lock (AudioGenieGate.Sync)
        {
            // A read failure returns the error text before anything is written.
            if (AudioGenie.AudioGenie4.AUDIOAnalyzeFile(filePath) <= 0)
                return "the file could not be read: " + AudioGenieGate.LastError();
            AudioGenieGate.PrepareNewId3v2();
            // Re-checked against the tag currently in the file.
            if (SameBpm(AudioGenie.AudioGenie4.ID3V2BeatsPerMinute, bpm))
            {
                unchanged = true;
                return null;
            }
            AudioGenie.AudioGenie4.ID3V2BeatsPerMinute = bpm;
            if (!AudioGenieGate.Succeeded(AudioGenie.AudioGenie4.ID3V2SaveChangesToFile(filePath)))
                return "save failed: " + AudioGenieGate.LastError();
            return null;
        }
    }

    // Numeric comparison so "120" and "120.0" read as the same value.
    private static bool SameBpm(string tagBpm, string estimate)
    {
        // Returns false when either side is null, empty or not a number. A "?" tag therefore never
        // matches, while "120.0" and "120" compare as 120 = 120 and match. Only the tag side is
        // trimmed.
        var inv = CultureInfo.InvariantCulture;
        return double.TryParse(tagBpm?.Trim(), NumberStyles.Float, inv, out var current)
            && double.TryParse(estimate, NumberStyles.Float, inv, out var target)
            && current == target;
    }

    /// <summary>
    /// Resets the lime highlight, because the estimate no longer differs from the file.
    /// </summary>
    private static void MarkUnchanged(iGRow row)
    {
        row.Cells[5].Value = "Unchanged";
        row.Cells[4].BackColor = Color.Empty;
        row.Cells[4].ForeColor = Color.Empty;
    }

    // ==========================================
    // Remove and Close
    // ==========================================
    private void btnRemoveSelected_Click(object sender, EventArgs e)
    {
        // Refused while work is running, because loader and analysis results are tied to rows that
        // removal would delete.
        if (_isAnalyzing || _isLoading) return;

        List<int> toRemove = new();
        for (int i = 0; i < gridFiles.Rows.Count; i++)
        {
            if (gridFiles.Rows[i].Selected)
            {
                toRemove.Add(i);
            }
        }

        if (toRemove.Count == 0) return;
        // Removing from the highest index down keeps the lower indices valid. Removing rows 2 and
        // 5 in ascending order would delete the wrong row the second time.
        toRemove.Sort();
        toRemove.Reverse();

        gridFiles.BeginUpdate();
        foreach (int idx in toRemove)
        {
            gridFiles.Rows.RemoveAt(idx);
            // Keeps _files in step with the grid. Remaining row keys keep their old numbers, which
            // is harmless because rows are always looked up by key.
            _files.RemoveAt(idx);
        }
        gridFiles.EndUpdate();
        sbFileCount.Text = $"{_files.Count} files loaded";

        if (_files.Count == 0)
        {
            // With nothing left to work on, the form closes itself.
            Close();
        }
    }

    private void btnClose_Click(object sender, EventArgs e)
    {
        Close();
    }
}
