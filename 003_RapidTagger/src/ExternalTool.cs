using System.Diagnostics;

namespace RapidTagger;

/// <summary>
/// Runs a command-line program kept beside RapidTagger (mp3gain.exe, ffmpeg.exe), found and started the way
/// FingerprintServices runs fpcalc.exe.
/// </summary>
internal static class ExternalTool
{
    /// <summary>The program's path in the application folder, or null when it is not there.</summary>
    public static string? Find(string exeName)
    {
        string exe = Path.Combine(AppContext.BaseDirectory, exeName);
        return File.Exists(exe) ? exe : null;
    }

    /// <summary>Runs the program to its end; cancelling stops it and throws OperationCanceledException.</summary>
    public static async Task<(int ExitCode, string Output, string Errors)> RunAsync(string exe, IEnumerable<string> args, CancellationToken ct = default)
    {
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in args) psi.ArgumentList.Add(arg);
        // Mono re-splits Arguments shell-style: each argument goes in double quotes so a quote or space in the path stays in one.
        if (Environment.OSVersion.Platform == PlatformID.Unix) psi.Arguments = string.Join(" ", psi.ArgumentList.Select(a => "\"" + System.Text.RegularExpressions.Regex.Replace(a, @"[\\""$`]", @"\$0") + "\""));
        using var process = new Process { StartInfo = psi };
        process.Start();
        // Both streams are read while the program runs, so a full pipe cannot stall it.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        try { await process.WaitForExitAsync(ct); }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); process.WaitForExit(5000); } catch { }
            throw;
        }
        return (process.ExitCode, await stdout, await stderr);
    }

    /// <summary>The first non-empty line of a program's messages, for a log or status cell.</summary>
    public static string FirstLine(string text) => text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";
}
