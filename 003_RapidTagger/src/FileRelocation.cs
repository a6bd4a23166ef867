using System.ComponentModel;
using System.Text;
using System.Text.RegularExpressions;

namespace RapidTagger;

/// <summary>
/// Moves or copies files into a new place, each in a folder made from its own tags.
/// No form and no dialog: everything it needs is passed in, so what it does is easy to test.
/// </summary>
/// <remarks>
/// It changes where a file is, never what it is: the audio and the tags are left alone.
/// </remarks>
internal static class FileRelocation
{
    /// <summary>What the panel offers, in the order they read down it.</summary>
    public static readonly string[] TagFolderNames = ["Artist", "Album", "Year", "Title"];

    /// <summary>What happens when a file is already in the place it was going to.</summary>
    internal enum Conflict
    {
        /// <summary>Leave the file in place and note it.</summary>
        Skip,

        /// <summary>Put the new one there and remove the other.</summary>
        Replace,

        /// <summary>Put the new one somewhere of its own.</summary>
        KeepBoth,
    }

    /// <summary>How one file came out.</summary>
    internal enum Outcome
    {
        Done,
        AlreadyThere,
        NameTaken,

        /// <summary>Gone since the list was read.</summary>
        Missing,
        Failed,
    }

    /// <summary>Where a name may not go.</summary>
    private static readonly char[] InvalidChars = Path.GetInvalidFileNameChars();

    /// <summary>What Explorer may leave in a folder that is otherwise empty.</summary>
    private static readonly string[] ExplorerFiles = ["desktop.ini", "Thumbs.db"];

    /// <summary>Tag values can be long; a folder name is cut to this many characters.</summary>
    private const int MaxFolderNameLength = 200;

    /// <summary>
    /// The tags a list of saved choices names. A choice that is not a tag is dropped, and so
    /// is one named twice.
    /// </summary>
    public static List<string> KnownTagFolders(IEnumerable<string> saved)
    {
        List<string> known = [];
        foreach (string choice in saved ?? [])
        {
            // Matched without case and after trimming, so " album" is kept as "Album"; a null
            // choice matches nothing.
            string? name = Array.Find(TagFolderNames, n =>
                n.Equals((choice ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            // Keeps the first place a tag is named, so the folder order follows the saved order.
            if (name is not null && !known.Contains(name))
            {
                known.Add(name);
            }
        }

        return known;
    }

    /// <summary>The choice a saved setting names, or <see cref="Conflict.Skip"/> when it names none.</summary>
    public static Conflict ParseConflict(string saved)
    {
        // Parsing ignores case; a number string parses too, even one outside the named values.
        return Enum.TryParse(saved, true, out Conflict conflict) ? conflict : Conflict.Skip;
    }

    /// <summary>One file to put away and the tags to sort it by.</summary>
    public sealed record Item(string Path, VirtualMediaFile? Tags);

    /// <summary>What one run sorts into and how.</summary>
    /// <param name="TagFolders">The tags to sort by, the first of them the outermost folder. Possibly none, for all the files into one folder.</param>
    /// <param name="RemoveEmptyFolders">Remove the folders a move or a replace has left empty.</param>
    public sealed record Options(string Folder, bool Move, IReadOnlyList<string> TagFolders, Conflict Conflict, bool RemoveEmptyFolders);

    /// <summary>What became of one file: where it went, or where it was and what stopped it.</summary>
    public sealed record Result(Outcome Outcome, string Source, string? Target, string Reason);

    /// <summary>
    /// Where <paramref name="item"/> belongs: <paramref name="folder"/>, then one folder for each tag in
    /// the order given — whatever <paramref name="tagFolders"/> holds and no more — then the
    /// name it had. A tag the file does not carry gives a folder saying it is missing.
    /// </summary>
    public static string TargetPath(string folder, IReadOnlyList<string> tagFolders, Item item)
    {
        string path = folder;
        foreach (string level in tagFolders)
        {
            path = Path.Combine(path, FolderName(level, item.Tags));
        }

        // With no tag folders the file goes straight into the chosen folder under its own name.
        return Path.Combine(path, Path.GetFileName(item.Path));
    }

    /// <summary>The folder one tag makes: its own text, made safe (<see cref="SafeFolderName"/>), or one saying it is missing.</summary>
    public static string FolderName(string level, VirtualMediaFile? tags)
    {
        // The match is exact and case-sensitive; a level not in the list gives an empty text and
        // so its "Unknown" folder.
        string text = level switch
        {
            "Artist" => tags?.Artist ?? "",
            "Album" => tags?.Album ?? "",
            "Year" => Year(tags?.Year ?? ""),
            "Title" => tags?.Title ?? "",
            _ => "",
        };

        // The missing-tag folder reads "Unknown Artist", "Unknown Album" or "Unknown Year"; a
        // missing title gives "Untitled".
        return SafeFolderName(text, level == "Title" ? "Untitled" : "Unknown " + level);
    }

    /// <summary>A release date is not a folder: <c>2019-03-14</c> becomes <c>2019</c>. Nothing is left when there is no year.</summary>
    public static string Year(string tag)
    {
        // Takes the first four digits in a row anywhere: "14/03/2019" gives "2019", "19" gives
        // nothing and so the "Unknown Year" folder.
        Match year = Regex.Match(tag ?? "", @"\d{4}");
        return year.Success ? year.Value : "";
        
    }

    /// <summary>
    /// <paramref name="text"/> cleaned for a folder name, or <paramref name="fallback"/> when
    /// there is nothing left of it: the characters Windows will not take replaced with
    /// underscores, the space runs squashed, the length cut, a trailing dot or space
    /// dropped, and names Windows reserves prefixed.
    /// </summary>
    public static string SafeFolderName(string text, string fallback)
    {
        string name = (text ?? "").Trim();
        if (name.Length == 0)
        {
            return fallback;
        }

        StringBuilder builder = new(name.Length);
        foreach (char character in name)
        {
            // Control characters below space are replaced as well as those Windows lists as
            // invalid.
            builder.Append(character < ' ' || Array.IndexOf(InvalidChars, character) >= 0 ? '_' : character);
        }

        name = Regex.Replace(builder.ToString(), @"\s+", " ");
        if (name.Length > MaxFolderNameLength)
        {
            // Cut before the final trim, so a space or dot the cut leaves at the end is still
            // dropped.
            name = name[..MaxFolderNameLength];
        }

        // Windows drops a trailing dot or space from a folder name, so a name kept with one would
        // not match the folder made.
        name = name.Trim().TrimEnd('.', ' ');
        // A name of only punctuation, such as "..." or "_", falls back, so a tag cannot yield a
        // dot-only or meaningless folder.
        if (!name.Any(char.IsLetterOrDigit))
        {
            return fallback;
        }

        // A reserved device name like "CON" becomes "_CON", which Windows will create.
        return FileOperations.IsReservedName(name) ? "_" + name : name;
    }

    /// <summary>
    /// The first free name for <paramref name="target"/> — "name (2)", "name (3)" — in its
    /// folder. <see cref="Conflict.KeepBoth"/> means this: nothing is overwritten.
    /// </summary>
    public static string FreeName(string target)
    {
        string folder = Path.GetDirectoryName(target) ?? "";
        string name = Path.GetFileNameWithoutExtension(target);
        string extension = Path.GetExtension(target);
        // Tries "(2)" up to "(9999)"; "song.mp3" becomes "song (2).mp3", then "song (3).mp3" if
        // that is taken.
        for (int copy = 2; copy < 10000; copy++)
        {
            string candidate = Path.Combine(folder, $"{name} ({copy}){extension}");
            if (!File.Exists(candidate))
            {
                return candidate;
            }
        }

        throw new IOException("There is no free name for " + Path.GetFileName(target) + " in that folder.");
    }

    /// <summary>
    /// <paramref name="path"/> made absolute, with <c>.</c> and <c>..</c> resolved; a path
    /// Windows will not parse is given back unchanged.
    /// </summary>
    public static string FullPath(string path)
    {
        try
        {
            return Path.GetFullPath(path);
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return path;
        }
    }

    /// <summary>
    /// Put <paramref name="source"/> at <paramref name="target"/>, or say why not.
    /// </summary>
    /// <param name="source">The file being put away.</param>
    /// <param name="target">Where it is to go.</param>
    /// <param name="move">Move it, or copy it and leave the original.</param>
    /// <param name="conflict">What to do when a file is already at <paramref name="target"/>.</param>
    /// <param name="reserved">
    /// Names already taken by this run, so two files that map to one name do not overwrite
    /// each other: such a file gets a free name of its own. <c>null</c> when there are none.
    /// </param>
    public static Result Relocate(string source, string target, bool move, Conflict conflict, ISet<string>? reserved = null)
    {
        try
        {
            if (!File.Exists(source))
            {
                return new Result(Outcome.Missing, source, null, "the file is no longer there");
            }

            // Checked before the conflict step, so a file already in place is never replaced by
            // itself or given a "(2)" copy of itself.
            if (SamePlace(source, target))
            {
                return new Result(Outcome.AlreadyThere, source, null, "it is already there");
            }

            // A file this run put away takes a new name; only a file that was there
            // before is subject to the choice.
            bool replacing = false;
            string note = "";
            if (File.Exists(target))
            {
                // Only a name this run itself filled takes a free name; Skip and Replace apply
                // just to a file that was there before the run.
                if (reserved is not null && reserved.Contains(FullPath(target)))
                {
                    target = FreeName(target);
                    note = "another file in this batch has that name";
                }
                else
                {
                    switch (conflict)
                    {
                        case Conflict.Skip:
                            return new Result(Outcome.NameTaken, source, target, "a file of that name is there");
                        case Conflict.Replace:
                            // A read-only file there would stop the overwrite.
                            replacing = true;
                            note = "replaced the file there";
                            // Clears only the read-only bit, so any other attributes of the file
                            // there stay as they were.
                            File.SetAttributes(target, File.GetAttributes(target) & ~FileAttributes.ReadOnly);
                            break;
                        default:
                            target = FreeName(target);
                            note = "kept beside the file there";
                            break;
                    }
                }
            }

            // Checked after the conflict step, because FreeName can lengthen the name.
            if (FileOperations.PathTooLong(target))
            {
                return new Result(Outcome.Failed, source, target, "its path there would be too long");
            }

            string folder = Path.GetDirectoryName(target)!;
            // Creates every missing folder level; an existing one is left as it is.
            Directory.CreateDirectory(folder);
            if (move)
            {
                FileOperations.Move(source, target, replacing);
            }
            else
            {
                FileOperations.Copy(source, target, replacing);
            }

            return new Result(Outcome.Done, source, target, note);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
        {
            return new Result(Outcome.Failed, source, target, error.Message);
        }
    }

    /// <summary>Whether <paramref name="source"/> and <paramref name="target"/> are one file: by path, else by identity when a file is there; see <see cref="FileOperations.IsSameFile"/>.</summary>
    private static bool SamePlace(string source, string target)
    {
        try
        {
            // Compared without case, so "A.mp3" and "a.mp3" in one folder count as one file.
            if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A path that cannot be parsed is compared by identity below.
        }
        // Identity covers paths that differ in text but reach one file; with no file at the target
        // there is nothing to compare.
        return File.Exists(target) && FileOperations.IsSameFile(source, target);
    }

    /// <summary>
    /// Removes each of <paramref name="sourceFolders"/> that is left empty, and then its
    /// parents while they are empty, the longest paths first. <paramref name="targetFolder"/>,
    /// the folders above it and drive roots are never removed.
    /// </summary>
    /// <returns>The folders removed; those that would not go are passed to <paramref name="failed"/>.</returns>
    public static List<string> RemoveEmptyFolders(
        IEnumerable<string> sourceFolders, string targetFolder, IntPtr owner,
        Action<string, string> failed)
    {
        List<string> removed = [];
        HashSet<string> protectedFolders = new(StringComparer.OrdinalIgnoreCase);
        try
        {
            // The walk runs up to the drive root, so the target, every folder above it and the
            // root itself are kept; the trailing backslash is trimmed so "C:\" matches the "C:"
            // form used below.
            for (DirectoryInfo? folder = new(Path.GetFullPath(targetFolder)); folder is not null; folder = folder.Parent)
            {
                protectedFolders.Add(folder.FullName.TrimEnd('\\'));
            }
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException)
        {
            // A target folder that cannot be parsed protects nothing.
        }

        // Longest paths first, so a nested song folder is removed before its parent is looked at;
        // duplicates differing only in case are taken once.
        foreach (string folder in sourceFolders.Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(f => f.Length))
        {
            string? container = folder;
            while (!string.IsNullOrEmpty(container))
            {
                string point;
                try
                {
                    point = Path.GetFullPath(container).TrimEnd('\\');
                }
                catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
                {
                    break;
                }

                // Stops at a protected folder, at a drive root, or at the first folder still
                // holding something; parents above a non-empty folder are not looked at.
                if (protectedFolders.Contains(point) || string.Equals(Path.GetPathRoot(point)?.TrimEnd('\\'), point, StringComparison.OrdinalIgnoreCase) || !IsEmptyFolder(point))
                {
                    break;
                }

                // Go on to the parent only once this one is gone.
                try
                {
                    DeleteEmptyFolder(point, owner);
                    removed.Add(point);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    // A folder that would not go stops the climb here, since its parent still
                    // holds it.
                    failed(point, error.Message);
                    break;
                }

                // Climbs one level; at a root GetDirectoryName gives null and the loop ends.
                container = Path.GetDirectoryName(point);
            }
        }

        return removed;
    }

    /// <summary>Whether <paramref name="path"/> is there and holds no folders and no files but the ones Explorer leaves.</summary>
    private static bool IsEmptyFolder(string path)
    {
        try
        {
            if (!Directory.Exists(path))
            {
                return false;
            }

            foreach (string entry in Directory.EnumerateFileSystemEntries(path))
            {
                if (Directory.Exists(entry))
                {
                    return false; // A subfolder.
                }

                if (!ExplorerFiles.Contains(Path.GetFileName(entry), StringComparer.OrdinalIgnoreCase))
                {
                    return false; // Any other file.
                }
            }

            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A folder that cannot be read is not taken for empty.
            return false;
        }
    }

    /// <summary>Removes an emptied folder: to the Recycle Bin where its volume has one, else by deleting what is left in it and then the folder.</summary>
    private static void DeleteEmptyFolder(string path, nint owner)
    {
        if (FileOperations.HasRecycleBin(path))
        {
            FileOperations.RecycleResult outcome = FileOperations.Recycle(path, owner);
            // A Done that still leaves the folder there is counted as a failure too.
            if (outcome == FileOperations.RecycleResult.Done && !Directory.Exists(path))
            {
                return;
            }

            if (outcome == FileOperations.RecycleResult.Cancelled)
            {
                throw new IOException("Windows did not remove it.");
            }

            throw new IOException("Windows could not move it to the Recycle Bin. It may be in use by another program.");
        }

        // With no Recycle Bin, the Explorer files still inside are deleted first, since
        // Directory.Delete without recursion refuses a folder that is not empty.
        foreach (string file in Directory.EnumerateFiles(path))
        {
            // Normal clears read-only, which would stop File.Delete.
            File.SetAttributes(file, FileAttributes.Normal);
            File.Delete(file);
        }

        Directory.Delete(path);
    }

}
