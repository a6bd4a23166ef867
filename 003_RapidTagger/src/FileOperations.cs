using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace RapidTagger;

/// <summary>File-system rules and operations for copying, moving, renaming and removing files.</summary>
public static class FileOperations
{
    public enum RecycleResult { Done, Cancelled, Failed }

    /// <summary>A device name Windows reserves (CON, PRN, AUX, NUL, COM1-9, LPT1-9), with or without an extension.</summary>
    public static bool IsReservedName(string name) =>
        Regex.IsMatch(name ?? "", @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])\s*(\..*)?$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Whether the system would refuse <paramref name="path"/> for its length: a name over 255
    /// characters (bytes on Linux), or a whole path over 259 characters on Windows and 4095 bytes elsewhere.
    /// </summary>
    public static bool PathTooLong(string path)
    {
        bool windows = Path.DirectorySeparatorChar == '\\';
        Func<string, int> length = windows ? s => s.Length : Encoding.UTF8.GetByteCount;
        return length(path) > (windows ? 259 : 4095) || path.Split(Path.DirectorySeparatorChar).Any(part => length(part) > 255);
    }

    /// <summary>Why <paramref name="name"/> + <paramref name="extension"/> cannot be a file name, or null when it can.</summary>
    public static string? NameProblem(string name, string extension)
    {
        if (string.IsNullOrWhiteSpace(name))
            return "Type a name for the file.";
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return "A file name can't contain any of these characters: " + string.Join(" ", Path.GetInvalidFileNameChars().Where(c => c > ' ')) + ".";
        if (IsReservedName(name + extension))
            return name + " is a name Windows keeps for a device.";
        return null;
    }

    /// <summary>Moves a file, to another volume too; <paramref name="replacing"/> overwrites the file at the target.</summary>
    public static void Move(string source, string target, bool replacing) => File.Move(source, target, replacing);

    public static void Copy(string source, string target, bool replacing) => File.Copy(source, target, replacing);

    /// <summary>Whether two paths reach one file (the same device and inode), such as through a link.</summary>
    public static bool IsSameFile(string a, string b)
    {
        byte[] first = new byte[256], second = new byte[256];
        try
        {
            // struct stat begins with the device and inode numbers (8 bytes each on 64-bit Linux).
            return stat(a, first) == 0 && stat(b, second) == 0 && first.Take(16).SequenceEqual(second.Take(16));
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int stat(string path, byte[] buffer);

    /// <summary>Linux has no Recycle Bin to hand a folder to, so folders are deleted instead.</summary>
    public static bool HasRecycleBin(string path) => false;

    public static RecycleResult Recycle(string path, nint owner) => RecycleResult.Failed;
}
