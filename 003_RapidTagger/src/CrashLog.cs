using System.Text;

namespace RapidTagger;

/// <summary>
/// Writes an unhandled exception out where a crashed run can be looked at afterwards -
/// in <c>ProgramData\RapidTagger\logs\crash-&lt;date&gt;.log</c>, or under the temp folder
/// when that cannot be written.
/// </summary>
public static class CrashLog
{
    private static readonly object _lock = new object();
    private static readonly string[] Folders =
    {
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RapidTagger", "logs"),
        Path.Combine(Path.GetTempPath(), "RapidTagger", "logs"),
    };

    /// <summary>
    /// Logs <paramref name="exception"/> - and everything under it, including aggregates -
    /// under <paramref name="kind"/>, and returns the file it went into (or <c>null</c> if
    /// there was nowhere to write). Never throws.
    /// </summary>
    public static string? Write(string kind, object exception)
    {
        string text;
        // ToString on an exception can throw itself. In that case only its type name is logged, so
        // Write still produces something.
        try { text = exception?.ToString() ?? "(no exception object)"; }
        catch (Exception e) { text = "(" + exception.GetType().FullName + "; its ToString threw " + e.GetType().Name + ")"; }

        var header = new StringBuilder()
            .AppendLine($"===== {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {kind}")
            .AppendLine($"RapidTagger {typeof(CrashLog).Assembly.GetName().Version}, {Environment.OSVersion}, {(Environment.Is64BitProcess ? "64" : "32")}-bit, thread {Thread.CurrentThread.ManagedThreadId}{(Thread.CurrentThread.Name != null ? " (" + Thread.CurrentThread.Name + ")" : "")}")
            .AppendLine(text)
            .AppendLine()
            .ToString();

        // Concurrent crashes on several threads append one at a time, so their entries do not
        // interleave in the day's file.
        lock (_lock)
        {
            // The first folder that accepts the write wins. The temp folder is tried only when
            // ProgramData fails.
            foreach (var folder in Folders)
            {
                try
                {
                    Directory.CreateDirectory(folder);
                    var path = Path.Combine(folder, $"crash-{DateTime.Now:yyyy-MM-dd}.log");
                    File.AppendAllText(path, header);
                    // Pruning runs after the append, so today's file has just been written and is
                    // never older than the cutoff.
                    DeleteOldLogs(folder);
                    return path;
                }
                catch { }
            }
        }
        return null;
    }

    /// <summary>Crash logs older than 30 days are deleted.</summary>
    private static void DeleteOldLogs(string folder)
    {
        try
        {
            // The cutoff compares against last-write time, not the date in the file name. A file
            // appended to recently is kept.
            var cutoff = DateTime.Now.AddDays(-30);
            foreach (var f in Directory.EnumerateFiles(folder, "crash-*.log"))
                if (File.GetLastWriteTime(f) < cutoff) File.Delete(f);
        }
        catch { }
    }
}
