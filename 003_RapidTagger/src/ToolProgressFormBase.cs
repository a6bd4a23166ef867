using AudioGenie;

namespace RapidTagger;

/// <summary>
/// The File Batch Tools' progress window: a batch runs off the UI thread with a progress bar and a log, can be
/// cancelled between files, and closing the window while it runs cancels it and waits for it to stop. By default the
/// batch is the erase windows' run: file by file, it takes frames out of each MP3's ID3v2 tag under
/// AudioGenieGate.Sync and saves the file when something was removed, logging every file. frmCopyMoveProgress and
/// frmToolConvert run batches of their own in it.
/// </summary>
public abstract class ToolProgressFormBase : ZoomForm
{
    private readonly List<string> _files;
    private readonly string _what;
    private readonly Label _lblStatus;
    private readonly ModernProgressBar _progressBar;
    private readonly RichTextBox _txtLog;
    private readonly FluentButton _btnCancel;
    private readonly FluentButton _btnClose;
    private readonly CancellationTokenSource _cts = new();
    private bool _isRunning;

    /// <param name="what">What is removed, for the log ("fingerprint frame(s)", "picture(s)").</param>
    /// <param name="cancelNote">Logged when Cancel is pressed, after "Cancellation requested — ".</param>
    protected ToolProgressFormBase(List<string> files, string title, string what = "", string cancelNote = "finishing current file...")
    {
        _files = files;
        _what = what;
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(584, 361);

        _lblStatus = new Label { AutoSize = true, Location = new Point(12, 13), Text = "Starting..." };
        _progressBar = new ModernProgressBar { Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right, Bounds = new Rectangle(12, 34, 560, 6) };
        _txtLog = new RichTextBox
        {
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            Bounds = new Rectangle(12, 50, 560, 266),
            ReadOnly = true,
        };
        _btnCancel = new FluentButton { Anchor = AnchorStyles.Bottom | AnchorStyles.Right, Text = "Cancel", Bounds = new Rectangle(410, 326, 75, 23) };
        _btnClose = new FluentButton { Anchor = AnchorStyles.Bottom | AnchorStyles.Right, Text = "Close", Bounds = new Rectangle(497, 326, 75, 23), Visible = false };

        Controls.AddRange(new Control[] { _txtLog, _btnCancel, _btnClose, _progressBar, _lblStatus });
        FluentStyle.ProgressWindow(this, _btnCancel, _btnClose, _progressBar);
        FluentStyle.LogCard(_txtLog, FluentStyle.Text);

        _btnCancel.Click += (_, _) =>
        {
            _cts.Cancel();
            _btnCancel.Enabled = false;
            _btnCancel.Text = "Cancelling...";
            Log("Cancellation requested — " + cancelNote);
        };
        _btnClose.Click += (_, _) => Close();
        Shown += OnShownRun;
    }

    /// <summary>Runs under AudioGenieGate.Sync on the analysed file; removes the frames and returns how many.</summary>
    protected virtual int RemoveFrames() => 0;

    protected List<string> Files => _files;
    protected CancellationToken Token => _cts.Token;

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        FormPlacement.CenterOnOwner(this);
    }

    private async void OnShownRun(object? sender, EventArgs e)
    {
        _progressBar.Maximum = Math.Max(1, _files.Count);
        _progressBar.Value = 0;
        await RunAsync();
        _btnCancel.Visible = false;
        _btnClose.Visible = true;
    }

    /// <summary>The batch; by default the erase run, file by file with RemoveFrames.</summary>
    protected virtual async Task RunAsync()
    {
        Log($"Erasing {_what} from {_files.Count} file{(_files.Count != 1 ? "s" : "")}.");

        int started = 0, changed = 0, unchanged = 0, skipped = 0, errors = 0;
        await RunGuardedAsync(Task.Run(() =>
        {
            for (int i = 0; i < _files.Count; i++)
            {
                if (_cts.Token.IsCancellationRequested) break;
                string file = _files[i], name = Path.GetFileName(file);
                started = i + 1;
                UpdateProgress(started, file);

                if (!string.Equals(Path.GetExtension(file), ".mp3", StringComparison.OrdinalIgnoreCase))
                {
                    skipped++;
                    Log($"Skipped {name}: only MP3 files are changed");
                    continue;
                }

                string? failure = null;
                int removed = 0;
                try
                {
                    lock (AudioGenieGate.Sync)
                    {
                        if (AudioGenie4.AUDIOAnalyzeFile(file) <= 0)
                            failure = "could not be read: " + AudioGenieGate.LastError();
                        else if ((removed = RemoveFrames()) > 0 && !AudioGenieGate.Succeeded(AudioGenie4.ID3V2SaveChangesToFile(file)))
                            failure = "saving failed: " + AudioGenieGate.LastError();
                    }
                }
                catch (Exception ex) { failure = ex.Message; }

                if (failure != null) { errors++; Log($"Error on {name}: {failure}"); }
                else if (removed > 0) { changed++; Log($"Erased {removed} {_what} from {name}"); }
                else { unchanged++; Log($"{name}: nothing to erase"); }
            }
        }));

        LogSummary(started, $"Changed: {changed}, Unchanged: {unchanged}, Skipped: {skipped}, Errors: {errors}");
    }

    /// <summary>Shows where the batch stopped and logs its counts.</summary>
    protected void LogSummary(int started, string counts)
    {
        bool cancelled = _cts.Token.IsCancellationRequested;
        UpdateProgress(started, cancelled ? "Cancelled" : "Finished");
        Log($"\n{(cancelled ? "Cancelled" : "Done")}! Processed {started} of {_files.Count} files. {counts}");
    }

    private void SafeInvoke(Action action)
    {
        try
        {
            if (IsDisposed || !IsHandleCreated) return;
            if (InvokeRequired) Invoke(action);
            else action();
        }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }

    protected void UpdateProgress(int count, string text) => SafeInvoke(() =>
    {
        _progressBar.Value = count;
        _lblStatus.Text = $"{count}/{_files.Count} - {Path.GetFileName(text)}";
    });

    // A batch that crashed midway is logged rather than left to take the process down from the async handler.
    protected async Task RunGuardedAsync(Task batch)
    {
        _isRunning = true;
        try
        {
            await batch;
        }
        catch (Exception ex)
        {
            CrashLog.Write("Batch tool stopped", ex);
            Log("Stopped: " + ex.Message);
        }
        finally
        {
            _isRunning = false;
        }
    }

    protected void Log(string text) => SafeInvoke(() =>
    {
        _txtLog.AppendText(text + Environment.NewLine);
        _txtLog.SelectionStart = _txtLog.Text.Length;
        _txtLog.ScrollToCaret();
    });

    // Closing while the batch runs cancels it, and the window closes once it has stopped.
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (_isRunning)
        {
            _cts.Cancel();
            _btnCancel.Enabled = false;
            _btnCancel.Text = "Closing...";
            e.Cancel = true;
            _ = Task.Run(async () =>
            {
                while (_isRunning) await Task.Delay(100);
                SafeInvoke(() => Close());
            });
            return;
        }

        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _cts.Dispose();
        base.Dispose(disposing);
    }
}
