#nullable disable warnings
#nullable enable annotations

#pragma warning disable CA1416 // WinForms front end: Windows-only, as is the rest of the project

using System.Windows.Forms;

namespace RapidTagger;

/// <summary>
/// Copies or moves the marked files off the UI thread and reports as it goes: the batch is cancellable, can be
/// long, and the log records what landed where and why something was skipped.
/// </summary>
/// <remarks>
/// Closing the window while the batch is still running cancels it and waits for it to stop before closing.
/// </remarks>
internal sealed class frmCopyMoveProgress : ZoomForm
{
    private readonly IReadOnlyList<FileRelocation.Item> _items;
    private readonly FileRelocation.Options _options;

    private readonly Label _lblStatus;
    private readonly ModernProgressBar _progressBar;
    private readonly RichTextBox _txtLog;
    private readonly FluentButton _btnCancel;
    private readonly FluentButton _btnClose;

    private readonly CancellationTokenSource _cts = new();
    private bool _isRunning;

    /// <summary>The files actually moved, as (source, destination) paths. Only meaningful for a Move.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> Moved => _moved;
    private readonly List<KeyValuePair<string, string>> _moved = new();

    public frmCopyMoveProgress(IReadOnlyList<FileRelocation.Item> items, FileRelocation.Options options)
    {
        _items = items;
        _options = options;

        Text = options.Move ? "Moving Files" : "Copying Files";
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
            Log("Cancellation requested — finishing current file...");
        };
        _btnClose.Click += (_, _) => Close();

        Shown += OnShownRun;
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        FormPlacement.CenterOnOwner(this);
    }

    // ---------------------------------------------------------------------
    // The run
    // ---------------------------------------------------------------------

    private async void OnShownRun(object? sender, EventArgs e)
    {
        _btnClose.Enabled = false;
        // At least 1, so an empty batch still gives the bar a valid range.
        _progressBar.Maximum = Math.Max(1, _items.Count);
        _progressBar.Value = 0;

        bool move = _options.Move;
        string done = move ? "Moved" : "Copied";
        Log($"{(move ? "Moving" : "Copying")} {_items.Count} file{(_items.Count != 1 ? "s" : "")} to {_options.Folder}"
            + (_options.TagFolders.Count > 0
                ? ", in " + string.Join("\\", _options.TagFolders) + " folders"
                : "")
            + ".");

        // started, the counters and the lists below are written inside Task.Run and read only
        // after it has been awaited, so no UI code touches them while the loop runs.
        int started = 0;
        int ok = 0, skipped = 0, errors = 0;
        // Folders the moved files came out of, remembered so they can be tidied once every file is out.
        var sourceFolders = new List<string>();
        // Destinations this batch has already used, so a Keep Both working a pile of identically-named
        // files gives each one its own target.
        var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The source paths are reserved up front, so no target can be handed a name that belongs
        // to a file still waiting to be processed.
        foreach (FileRelocation.Item item in _items) reserved.Add(FileRelocation.FullPath(item.Path));
        _isRunning = true;

        await RunGuardedAsync(Task.Run(() =>
        {
            for (int i = 0; i < _items.Count; i++)
            {
                // Cancellation is checked only between files, so the file in progress always
                // finishes.
                if (_cts.Token.IsCancellationRequested)
                {
                    break;
                }

                FileRelocation.Item item = _items[i];
                started = i + 1;
                UpdateProgress(started, item.Path);

                string name = Path.GetFileName(item.Path);

                FileRelocation.Result outcome;
                try
                {
                    string target = FileRelocation.TargetPath(_options.Folder, _options.TagFolders, item);
                    outcome = FileRelocation.Relocate(item.Path, target, move, _options.Conflict, reserved);
                }
                catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
                {
                    // One unusable path cannot be allowed to end the whole batch and strand every file behind it.
                    outcome = new FileRelocation.Result(FileRelocation.Outcome.Failed, item.Path,
                        Target: null, ex.Message);
                }

                switch (outcome.Outcome)
                {
                    case FileRelocation.Outcome.Done:
                        ok++;
                        // The actual landing path is reserved, so a later Keep Both in this batch
                        // numbers past it.
                        reserved.Add(FileRelocation.FullPath(outcome.Target));
                        if (move)
                        {
                            _moved.Add(new KeyValuePair<string, string>(item.Path, outcome.Target));
                            // Every moved file's folder is recorded, duplicates included;
                            // RemoveEmptyFolders receives the whole list.
                            sourceFolders.Add(Path.GetDirectoryName(item.Path) ?? "");
                        }

                        string landed = Path.GetFileName(outcome.Target);
                        // A "." result means the file landed directly in the destination folder,
                        // so no subfolder is logged.
                        string folder = Path.GetRelativePath(_options.Folder, Path.GetDirectoryName(outcome.Target) ?? "");
                        Log(done + " " + name + (folder != "." ? " → " + folder : "")
                            + (landed != name ? " as " + landed : "")
                            + (outcome.Reason.Length > 0 ? " (" + outcome.Reason + ")" : ""));
                        break;

                    case FileRelocation.Outcome.Failed:
                        errors++;
                        Log("Error on " + name + ": " + outcome.Reason);
                        break;

                    default:
                        skipped++;
                        Log("Skipped " + name + ": " + outcome.Reason);
                        break;
                }
            }
        }));

        bool cancelled = _cts.Token.IsCancellationRequested;

        var removed = new List<string>();
        // The cleanup also runs after a cancel, for the folders emptied so far, but is skipped
        // once the window is disposed because it needs Handle.
        if (move && _options.RemoveEmptyFolders && sourceFolders.Count > 0 && !IsDisposed)
        {
            UpdateProgress(started, "Removing empty folders");
            removed = FileRelocation.RemoveEmptyFolders(sourceFolders, _options.Folder, Handle,
                (folder, why) => Log("Could not remove " + folder + ": " + why));
            foreach (string folder in removed)
            {
                Log("Removed empty folder " + folder);
            }
        }

        UpdateProgress(started, cancelled ? "Cancelled" : "Finished");
        Log($"\n{(cancelled ? "Cancelled" : "Done")}! Processed {started} of {_items.Count} files. {done}: {ok}, Skipped: {skipped}, Errors: {errors}"
            + (removed.Count > 0 ? $", Empty folders removed: {removed.Count}" : ""));
        // Cleared here as well as in RunGuardedAsync because the cleanup above runs after the
        // batch, and a close during it must still wait.
        _isRunning = false;
        _btnCancel.Visible = false;
        _btnClose.Visible = true;
        _btnClose.Enabled = true;
    }

    /// <summary>
    /// Runs an update on the UI thread, and does nothing once the window has been disposed or its handle is
    /// gone.
    /// </summary>
    private void SafeInvoke(Action action)
    {
        try
        {
            // Progress and log calls arrive from the worker after the window may be closing, so a
            // missing handle makes them no-ops rather than throws.
            if (IsDisposed || !IsHandleCreated) return;
            if (InvokeRequired) Invoke(action);
            else action();
        }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }

    private void UpdateProgress(int count, string text) =>
        SafeInvoke(() =>
        {
            _progressBar.Value = count;
            // Path.GetFileName also returns status words such as "Finished" unchanged, since they
            // contain no separator.
            _lblStatus.Text = $"{count}/{_items.Count} - {Path.GetFileName(text)}";
        });

    /// <summary>
    /// Awaits the batch, logging a fault, and always clears <c>_isRunning</c> so that
    /// <see cref="OnFormClosing"/> does not wait forever.
    /// </summary>
    private async Task RunGuardedAsync(Task batch)
    {
        try
        {
            await batch;
        }
        catch (Exception ex)
        {
            // Faults other than the path errors caught per file end the batch; they are logged and
            // the summary still follows.
            CrashLog.Write("Batch tool stopped", ex);
            Log("Stopped: " + ex.Message);
        }
        finally
        {
            _isRunning = false;
        }
    }

    private void Log(string text) => SafeInvoke(() =>
    {
        _txtLog.AppendText(text + Environment.NewLine);
        // The caret is moved to the end before scrolling so the newest line stays in view.
        _txtLog.SelectionStart = _txtLog.Text.Length;
        _txtLog.ScrollToCaret();
    });

    // ---------------------------------------------------------------------
    // Window lifecycle
    // ---------------------------------------------------------------------

    /// <remarks>
    /// A batch that is still in flight is asked to cancel and the window closes once it has stopped.
    /// </remarks>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (_isRunning)
        {
            _cts.Cancel();
            _btnCancel.Enabled = false;
            _btnCancel.Text = "Closing...";
            // The close is refused for now and a poll retries it every 100 ms; the retry passes
            // once _isRunning is false and closes the window for real.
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
        // The token source lives as long as the window because the Cancel button and closing both
        // signal it.
        if (disposing) _cts.Dispose();
        base.Dispose(disposing);
    }
}
