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
internal sealed class frmCopyMoveProgress : ToolProgressFormBase
{
    private readonly IReadOnlyList<FileRelocation.Item> _items;
    private readonly FileRelocation.Options _options;

    /// <summary>The files actually moved, as (source, destination) paths. Only meaningful for a Move.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> Moved => _moved;
    private readonly List<KeyValuePair<string, string>> _moved = new();

    public frmCopyMoveProgress(IReadOnlyList<FileRelocation.Item> items, FileRelocation.Options options)
        : base(items.Select(item => item.Path).ToList(), options.Move ? "Moving Files" : "Copying Files")
    {
        _items = items;
        _options = options;
    }

    // ---------------------------------------------------------------------
    // The run
    // ---------------------------------------------------------------------

    protected override async Task RunAsync()
    {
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

        await RunGuardedAsync(Task.Run(() =>
        {
            for (int i = 0; i < _items.Count; i++)
            {
                // Cancellation is checked only between files, so the file in progress always
                // finishes.
                if (Token.IsCancellationRequested)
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

        LogSummary(started, $"{done}: {ok}, Skipped: {skipped}, Errors: {errors}"
            + (removed.Count > 0 ? $", Empty folders removed: {removed.Count}" : ""));
    }
}
