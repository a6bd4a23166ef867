/*
 * Tests the settings, single-instance and file services without any windows. Settings make round
 * trips through settings.json under a fresh data folder. The single-instance claim hands a later
 * launch's files to the first. An MP3's tags are parsed into a list row, and files are copied or
 * moved into folders named by their tags. The classes that touch process-wide state join the
 * ProcessWide collection, whose definition turns off parallel runs for its members.
 */
using Xunit;

namespace RapidTagger.Tests;

/// <summary>Tests that change process-wide state (the settings folder, the single-instance port) run alone.</summary>
[CollectionDefinition(nameof(ProcessWide), DisableParallelization = true)]
public class ProcessWide;

[Collection(nameof(ProcessWide))]
public class SettingsTests : FreshDataHome
{
    /// <summary>
    /// DataHome is the fresh folder that FreshDataHome points XDG_DATA_HOME at, so each test starts
    /// without a settings file.
    /// </summary>
    private string SettingsFile => Path.Combine(DataHome, "RapidTagger", "settings.json");

    [Fact]
    public void Settings_SavedAndLoadedBack()
    {
        SettingsManager.Load();
        // With no file yet, Load gives the default tag folder levels.
        Assert.Equal(new[] { "Artist", "Album" }, SettingsManager.Current.TagFolders);
        SettingsManager.Current.Theme = "Dark";
        SettingsManager.Current.TagFolders = ["Year"];
        SettingsManager.Current.AcoustIdApiKey = "key-1";
        SettingsManager.Save();

        // The value is changed after the save, so that Load visibly replaces the in-memory value
        // with the saved one.
        SettingsManager.Current.Theme = "Light";
        SettingsManager.Load();
        Assert.Equal("Dark", SettingsManager.Current.Theme);
        // The saved list replaces the default one rather than adding to it.
        Assert.Equal(new[] { "Year" }, SettingsManager.Current.TagFolders);
        Assert.Equal("key-1", SettingsManager.Current.AcoustIdApiKey);
        // A setting left null is left out of the file rather than written as null.
        Assert.Null(SettingsManager.Current.DanceTagHebrew);
        Assert.DoesNotContain("DanceTagHebrew", File.ReadAllText(SettingsFile));
        Assert.Null(SettingsManager.TakeLoadWarning());
    }

    [Fact]
    public void CorruptSettings_LoadDefaultsAndWarnOnce_ThenSaveReplacesThem()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        // Writes truncated JSON, cut off after the first property.
        File.WriteAllText(SettingsFile, "{ \"Theme\": \"Dark\", ");

        SettingsManager.Load();
        // Nothing of the broken file is kept: Theme falls back to the default Light rather than
        // the Dark the file held.
        Assert.Equal("Light", SettingsManager.Current.Theme);
        // TakeLoadWarning hands the warning out and clears it, so the second call returns null.
        Assert.Contains("default settings", SettingsManager.TakeLoadWarning());
        Assert.Null(SettingsManager.TakeLoadWarning());

        // Save overwrites the broken file, so the next load raises no warning.
        SettingsManager.Save();
        SettingsManager.Load();
        Assert.Null(SettingsManager.TakeLoadWarning());
    }

    [Fact]
    public void Save_WhenFolderCannotBeMade_ReportsInsteadOfThrowing()
    {
        SettingsManager.Load();
        // A file where the settings folder should be stops the save.
        File.WriteAllText(Path.Combine(DataHome, "RapidTagger"), "");
        string? reason = null;
        Action<string> failed = r => reason = r;
        // SaveFailed is static, so the handler is removed in finally to keep it from outliving
        // this test.
        SettingsManager.SaveFailed += failed;
        try { SettingsManager.Save(); }
        finally { SettingsManager.SaveFailed -= failed; }
        Assert.False(string.IsNullOrEmpty(reason));
    }
}

[Collection(nameof(ProcessWide))]
public class SingleInstanceTests
{
    [Fact]
    public void SecondLaunch_HandsItsFilesAsFullPaths_ToTheFirst()
    {
        // The first Claim returns an owner, and a second Claim made while that owner is held gets
        // null.
        using (var claim = SingleInstance.Claim())
        {
            Assert.NotNull(claim);
            Assert.Null(SingleInstance.Claim());
            SingleInstance.StartListening();
            // A launch before the window is ready is kept for it.
            Assert.True(SingleInstance.SendToRunning(["early.mp3"]));
            var received = new List<string>();
            SingleInstance.SetReceiver(args => { lock (received) received.AddRange(args); return Task.CompletedTask; });
            // Relative paths come back as full paths resolved against the current directory, and
            // the early launch is delivered first, once a receiver is set.
            Assert.True(SingleInstance.SendToRunning(["Music/late.mp3"]));
            Assert.Equal(new[] { Path.GetFullPath("early.mp3"), Path.GetFullPath("Music/late.mp3") }, received);

            // Once listening stops, a launch is not taken and waits for the claim instead.
            SingleInstance.StopListening();
            Assert.False(SingleInstance.SendToRunning(["closing.mp3"]));
        }
        // Once the first claim is disposed at the end of the using block, waiting for the claim
        // succeeds.
        using var next = SingleInstance.WaitToClaim(5000);
        Assert.NotNull(next);
    }
}

public class MediaFileTests
{
    [Fact]
    public void Parse_ReadsTheTagsAndMarksOfAnMp3()
    {
        string folder = TestMedia.NewFolder();
        // A 16x16 red PNG becomes the attached picture, giving the MP3 one APIC frame.
        string cover = TestMedia.Ffmpeg(Path.Combine(folder, "cover.png"), "-f lavfi -i color=c=red:s=16x16 -frames:v 1");
        string mp3 = TestMedia.Ffmpeg(Path.Combine(folder, "Song One.mp3"),
            $"-f lavfi -i sine=duration=1 -i \"{cover}\" -map 0 -map 1 -c:a libmp3lame -c:v png -disposition:v attached_pic -id3v2_version 3 " +
            "-metadata title=Ttl -metadata artist=Art -metadata album=Alb -metadata date=2019 -metadata track=3/12 " +
            "-metadata TBPM=121 -metadata \"Acoustid Id=f00\" -metadata CHROMAPRINT_FINGERPRINT=AQAA");

        var file = VirtualMediaFile.Parse(mp3);

        // Name is the file name without its extension, Year comes from the date metadata, and
        // Track keeps its "3/12" form.
        Assert.Equal(("Song One", "Ttl", "Art", "Alb", "2019", "3/12", "121"),
            (file.Name, file.Title, file.Artist, file.Album, file.Year, file.Track, file.BPM));
        Assert.Equal(1, file.ArtCount);
        // The AcoustID id is a step past the fingerprint: blue, not gray.
        Assert.Equal(5, file.FingerprintIconIndex);
    }

    [Fact]
    public void Parse_FileTheLibraryCannotRead_IsListedBlank()
    {
        string path = Path.Combine(TestMedia.NewFolder(), "broken.mp3");
        // Writes 64 zero bytes, which the tag library cannot read as audio.
        File.WriteAllBytes(path, new byte[64]);
        var file = VirtualMediaFile.Parse(path);
        // The row still gets its name from the file, with an empty title and icon index -1.
        Assert.Equal(("broken", "", -1), (file.Name, file.Title, file.FingerprintIconIndex));
        // CanRead is true for this unparseable file that exists and false for a path that does
        // not.
        Assert.True(VirtualMediaFile.CanRead(path));
        Assert.False(VirtualMediaFile.CanRead(path + ".gone"));
    }
}

public class FileRelocationTests
{
    [Fact]
    public void CopyIntoTagFolders_ReservedNameGetsPrefix_SameFileAndTooLongPathAreRefused()
    {
        string folder = TestMedia.NewFolder();
        // Makes a 1-second tone with the title Live and the artist con.
        string song = TestMedia.ToneMp3(Path.Combine(folder, "song.mp3"), 1, "Live", "con");
        var item = new FileRelocation.Item(song, VirtualMediaFile.Parse(song));

        // Worked case: the artist "con" is a reserved device name, so its folder becomes "_con",
        // and the file has no album, so the second level is "Unknown Album".
        string target = FileRelocation.TargetPath(Path.Combine(folder, "out"), ["Artist", "Album"], item);
        Assert.Equal(Path.Combine(folder, "out", "_con", "Unknown Album", "song.mp3"), target);
        var copied = FileRelocation.Relocate(song, target, move: false, FileRelocation.Conflict.Skip);
        Assert.Equal(FileRelocation.Outcome.Done, copied.Outcome);
        Assert.True(File.Exists(target) && File.Exists(song));

        // Another name for the same file (a hard link) is not copied onto itself.
        string link = Path.Combine(folder, "link.mp3");
        // ln makes a hard link, a second name for the same file, so the move is refused as
        // AlreadyThere even with Replace.
        System.Diagnostics.Process.Start("ln", $"\"{song}\" \"{link}\"")!.WaitForExit();
        Assert.Equal(FileRelocation.Outcome.AlreadyThere, FileRelocation.Relocate(song, link, move: true, FileRelocation.Conflict.Replace).Outcome);

        // A 256-character name plus .mp3 gives a path too long to create, so the move fails with
        // that reason and the source stays.
        var tooLong = FileRelocation.Relocate(song, Path.Combine(folder, new string('n', 256) + ".mp3"), move: true, FileRelocation.Conflict.Skip);
        Assert.Equal((FileRelocation.Outcome.Failed, "its path there would be too long"), (tooLong.Outcome, tooLong.Reason));
        Assert.True(File.Exists(song));
    }
}
