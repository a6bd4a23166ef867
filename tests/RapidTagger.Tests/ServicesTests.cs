using Xunit;

namespace RapidTagger.Tests;

/// <summary>Tests that change process-wide state (the settings folder, the single-instance port) run alone.</summary>
[CollectionDefinition(nameof(ProcessWide), DisableParallelization = true)]
public class ProcessWide;

[Collection(nameof(ProcessWide))]
public class SettingsTests : IDisposable
{
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string _folder = TestMedia.NewFolder();

    // Mono takes the user's application-data folder from XDG_DATA_HOME.
    public SettingsTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _folder);

    public void Dispose() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);

    private string SettingsFile => Path.Combine(_folder, "RapidTagger", "settings.json");

    [Fact]
    public void Settings_SavedAndLoadedBack()
    {
        SettingsManager.Load();
        Assert.Equal(new[] { "Artist", "Album" }, SettingsManager.Current.TagFolders);
        SettingsManager.Current.Theme = "Dark";
        SettingsManager.Current.TagFolders = ["Year"];
        SettingsManager.Current.AcoustIdApiKey = "key-1";
        SettingsManager.Save();

        SettingsManager.Current.Theme = "Light";
        SettingsManager.Load();
        Assert.Equal("Dark", SettingsManager.Current.Theme);
        // The saved list replaces the default one rather than adding to it.
        Assert.Equal(new[] { "Year" }, SettingsManager.Current.TagFolders);
        Assert.Equal("key-1", SettingsManager.Current.AcoustIdApiKey);
        Assert.Null(SettingsManager.Current.DanceTagHebrew);
        Assert.DoesNotContain("DanceTagHebrew", File.ReadAllText(SettingsFile));
        Assert.Null(SettingsManager.TakeLoadWarning());
    }

    [Fact]
    public void CorruptSettings_LoadDefaultsAndWarnOnce_ThenSaveReplacesThem()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        File.WriteAllText(SettingsFile, "{ \"Theme\": \"Dark\", ");

        SettingsManager.Load();
        Assert.Equal("Light", SettingsManager.Current.Theme);
        Assert.Contains("default settings", SettingsManager.TakeLoadWarning());
        Assert.Null(SettingsManager.TakeLoadWarning());

        SettingsManager.Save();
        SettingsManager.Load();
        Assert.Null(SettingsManager.TakeLoadWarning());
    }

    [Fact]
    public void Save_WhenFolderCannotBeMade_ReportsInsteadOfThrowing()
    {
        SettingsManager.Load();
        // A file where the settings folder should be stops the save.
        File.WriteAllText(Path.Combine(_folder, "RapidTagger"), "");
        string? reason = null;
        Action<string> failed = r => reason = r;
        SettingsManager.SaveFailed += failed;
        try { SettingsManager.Save(); }
        finally { SettingsManager.SaveFailed -= failed; }
        Assert.False(string.IsNullOrEmpty(reason));
    }
}
