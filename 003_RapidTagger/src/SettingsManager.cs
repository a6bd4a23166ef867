using System.Text.Json;
using System.Text.RegularExpressions;

namespace RapidTagger;

/// <summary>
/// Loads and saves the <see cref="AppSettings"/> as JSON in the user's application-data folder
/// (<c>RapidTagger\settings.json</c>, beside the Ixrario sign-in).
/// </summary>
public static class SettingsManager
{
    private static readonly object _saveLock = new();
    private static string? _loadWarning;

    /// <summary>The settings in use; null until <see cref="Load"/> has run.</summary>
    public static AppSettings Current { get; private set; }

    /// <summary>Raised with the reason when a save fails; may be raised off the UI thread.</summary>
    public static event Action<string>? SaveFailed;

    private static string SettingsFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RapidTagger", "settings.json");

    /// <summary>
    /// Reads the settings file again; a missing file gives the defaults. A file that cannot be read
    /// or parsed also gives the defaults, and leaves a warning for <see cref="TakeLoadWarning"/>.
    /// </summary>
    public static void Load()
    {
        try
        {
            Current = File.Exists(SettingsFile)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsFile)) ?? new AppSettings()
                : new AppSettings();
        }
        catch (Exception ex)
        {
            Current = new AppSettings();
            _loadWarning = "Your settings could not be read (" + ex.Message + "), so RapidTagger started with the default settings.\n\n" +
                "They replace the damaged file when settings are next saved:\n" + SettingsFile;
        }
    }

    /// <summary>The warning left by the last failed load, once; null when there is none.</summary>
    public static string? TakeLoadWarning() => Interlocked.Exchange(ref _loadWarning, null);

    /// <summary>
    /// Writes <see cref="Current"/> through a temporary file, so a crash mid-write leaves the old
    /// file whole. Never throws: a failure is passed to <see cref="SaveFailed"/>.
    /// </summary>
    public static void Save()
    {
        if (Current == null) return;
        try
        {
            lock (_saveLock)
            {
                string file = SettingsFile, temp = file + ".tmp";
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                File.WriteAllText(temp, JsonSerializer.Serialize(Current, new JsonSerializerOptions { WriteIndented = true }));
                // File.Replace needs the target to exist and File.Move needs it absent.
                if (File.Exists(file)) File.Replace(temp, file, null);
                else File.Move(temp, file);
            }
        }
        catch (Exception ex)
        {
            SaveFailed?.Invoke(ex.Message);
        }
    }

    /// <summary>Automatic trimming: no space at either end, and each run of spaces or tabs within a line made one space.</summary>
    public static string ProcessTrim(string s) => Regex.Replace(s ?? "", @"[^\S\r\n]+", " ").Trim();
}
