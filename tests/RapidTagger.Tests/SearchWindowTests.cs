using AudioGenie;
using Xunit;
using static RapidTagger.Tests.TestMedia;
using static RapidTagger.Tests.UiThread;

namespace RapidTagger.Tests;

// The Search Online windows against the web stand-in, opened as the main window's buttons open them: each finds the
// stand-in's match for a file and writes it through the confirm window.
[Collection(nameof(ProcessWide))]
public class SearchWindowTests : IDisposable
{
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly List<string> _player = new();

    public SearchWindowTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewFolder());
        StandInHost.Use();
    }

    public void Dispose() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);

    [Fact]
    public void ProgressiveSearch_ArtistReleaseTrack_WritesTheRecording()
    {
        string mp3 = ToneMp3(Path.Combine(NewFolder(), "a.mp3"), artist: "Mira Sol");
        DialogResult result = DialogResult.None;
        Ui(() =>
        {
            using var frm = new frmSearchMBProgressive(mp3) { LinkImage = new Bitmap(16, 16), PausePlayer = Pause, ResumePlayer = Resume };
            ListBox Tracks() => Field<ListBox>(Top()!, "lstTracks");
            Button Confirm(string step) => Field<Button>(Top()!, "btnConfirm" + step);
            Drive(() => result = frm.ShowDialog(),
                When<frmSearchMBProgressive>(f => Field<Button>(f, "btnSearchArtist").PerformClick()),
                When<frmSearchMBProgressive>(f => Confirm("Artist").PerformClick(), () => Tracks().Items.Count == 3),
                When<frmSearchMBProgressive>(f => Confirm("Release").PerformClick(), () => Confirm("Release").Enabled),
                When<frmSearchMBProgressive>(f => { Tracks().SelectedIndex = 1; Confirm("Track").PerformClick(); }, () => Confirm("Track").Enabled),
                When<frmConfirmTagWrite>(d => ((Button)d.AcceptButton).PerformClick()));
        });
        Assert.Equal(DialogResult.OK, result);
        Assert.Equal(new[] { "pause", "resume at 5" }, _player);
        var tags = Tags(mp3);
        Assert.Equal(("Sol de Noche", "Mira Sol feat. Kofi Adeyemi", "Noches", "2011", "flamenco", 1), (tags.Title, tags.Artist, tags.Album, tags.Year, tags.Genre, tags.Pictures));
        Assert.Equal("dddddddd-0000-4000-8000-000000000004", tags.Texts["MusicBrainz Recording Id"]);
    }

    [Fact]
    public void AudioSearch_FingerprintsTheFile_AndWritesTheChosenRecording()
    {
        string mp3 = Path.Combine(NewFolder(), "track.mp3");
        File.Copy(StandInHost.File("sol-de-noche.mp3"), mp3);
        var posted = new List<string>();
        string[] found = [];
        Ui(() =>
        {
            ListBox Results() => Field<ListBox>(Top()!, "lstMBResults");
            Drive(() => AudioFingerprintWorkflow.RunAudioSearch(mp3, null!, Pause, Resume, posted.Add),
                When<frmSearchMBAudio>(f =>
                {
                    found = Results().Items.Cast<MBResultAudio>().Select(r => r.Title).ToArray();
                    Results().SelectedIndex = Array.IndexOf(found, "Alegrías");
                    Field<Button>(f, "btnConfirmTrack").PerformClick();
                }, () => Field<Button>(Top()!, "btnConfirmTrack").Enabled),
                When<frmConfirmTagWrite>(d => ((Button)d.AcceptButton).PerformClick()));
        });
        Assert.Equal(new[] { "Alegrías", "Sol de Noche" }, found.OrderBy(t => t));
        Assert.Equal(new[] { mp3 }, posted);
        // Paused for the fingerprint, the AcoustID and the tags it saves.
        Assert.Equal("pause, resume at 5, pause, resume at 5, pause, resume at 5", string.Join(", ", _player));
        var tags = Tags(mp3);
        Assert.Equal(("Alegrías", "Mira Sol", "Noches", "flamenco"), (tags.Title, tags.Artist, tags.Album, tags.Genre));
        Assert.StartsWith("AQAA", tags.Texts["CHROMAPRINT_FINGERPRINT"]);
        Assert.Equal("dddddddd-0000-4000-8000-000000000005", tags.Texts["MusicBrainz Recording Id"]);
    }

    [Fact]
    public void BatchAudioSearch_FingerprintsAll_ThenTagsTheFirstAndMovesOn()
    {
        string dir = NewFolder(), first = Path.Combine(dir, "1.mp3"), second = Path.Combine(dir, "2.mp3");
        File.Copy(StandInHost.File("harbour-song.mp3"), first);
        File.Copy(StandInHost.File("paper-moon.mp3"), second);
        var paused = new List<string>();
        string secondFile = "";
        List<string>? updated = null;
        Ui(() =>
        {
            using var frm = new frmSearchMBAudioBatch(new List<string> { first, second }, p => { paused.Add(Path.GetFileName(p)); return -1; }, (_, _) => { });
            Button Named(string name) => Field<Button>(Top()!, name);
            Drive(() => frm.ShowDialog(),
                When<frmSearchMBAudioBatch>(f => Named("btnProcess").PerformClick(), () => Named("btnProcess").Enabled),
                When<frmSearchMBAudioBatch>(f => { Field<ListBox>(f, "lstMBResults").SelectedIndex = 0; Named("btnConfirmTrack").PerformClick(); }, () => Named("btnConfirmTrack").Enabled),
                When<frmConfirmTagWrite>(d => ((Button)d.AcceptButton).PerformClick()),
                When<frmSearchMBAudioBatch>(f => { secondFile = Field<Label>(f, "lblCurrentFile").Text; f.Close(); }, () => Named("btnProcess").Enabled));
            updated = frm.UpdatedFiles;
        });
        Assert.Equal("2.mp3", secondFile);
        Assert.Equal(new[] { first, second }, updated);
        Assert.Equal(new[] { "1.mp3", "2.mp3", "1.mp3", "1.mp3" }, paused);
        var tags = Tags(first);
        Assert.Equal(("Harbour Song", "The Lanterns", "eeeeeeee-0000-4000-8000-000000000001"), (tags.Title, tags.Artist, tags.Texts["Acoustid Id"]));
        Assert.Equal(new[] { "CHROMAPRINT_FINGERPRINT" }, Tags(second).Texts.Keys);
    }

    [Fact]
    public void SearchDances_FindsTheTitlesDance_AndWritesItInHebrew()
    {
        string mp3 = ToneMp3(Path.Combine(NewFolder(), "a.mp3"), title: "hora");
        DialogResult result = DialogResult.None;
        Ui(() =>
        {
            using var frm = new frmSearchDances(mp3) { PausePlayer = Pause, ResumePlayer = Resume };
            ListBox Versions() => Field<ListBox>(Top()!, "lstVersions");
            Drive(() => result = frm.ShowDialog(),
                When<frmSearchDances>(f =>
                {
                    Field<CheckBox>(f, "chkHebrew").Checked = true;
                    Versions().SelectedIndex = 0;
                    Field<RoundedButton>(f, "btnConfirm").PerformClick();
                }, () => Versions().Items.Count == 2),
                When<frmConfirmTagWrite>(d => ((Button)d.AcceptButton).PerformClick()));
        });
        Assert.Equal(DialogResult.OK, result);
        Assert.Equal(new[] { "pause", "resume at 5" }, _player);
        var tags = Tags(mp3);
        Assert.Equal(("הורה מדורה", "רבקה שטורמן", "1951", "101"), (tags.Title, tags.Artist, tags.Year, tags.Texts["ID_DK"]));
    }

    [Fact]
    public void AudioSearchIxrario_IdentifiesTheFile_AndWritesItsDanceAndTrack()
    {
        string mp3 = Path.Combine(NewFolder(), "track.mp3");
        File.Copy(StandInHost.File("sol-de-noche.mp3"), mp3);
        string summary = "";
        DialogResult result = DialogResult.None;
        Ui(() =>
        {
            using var frm = new frmSearchIxrarioAudio(mp3) { PausePlayer = Pause, ResumePlayer = Resume };
            Drive(() => result = frm.ShowDialog(),
                When<frmSearchIxrarioAudio>(f => { summary = Field<Label>(f, "lblSummary").Text; Field<RoundedButton>(f, "btnConfirm").PerformClick(); },
                    () => Field<RoundedButton>(Top()!, "btnConfirm").Enabled),
                When<frmConfirmTagWrite>(d => ((Button)d.AcceptButton).PerformClick()));
        });
        Assert.Equal((DialogResult.OK, "Ixrario knows this track."), (result, summary));
        var tags = Tags(mp3);
        Assert.Equal(("Mayim Mayim (line)", "102+1022", "trk-2"), (tags.Title, tags.Texts["ID_DK"], tags.Texts["Ixrario Track Id"]));
    }

    // ---- helpers ----

    private long Pause() { _player.Add("pause"); return 5; }

    private void Resume(long at) => _player.Add("resume at " + at);

    private record Written(string Title, string Artist, string Album, string Year, string Genre, int Pictures, Dictionary<string, string> Texts);

    private static Written Tags(string mp3) => ToolWindowTests.Read(mp3, () => new Written(AudioGenie4.ID3V2Title, AudioGenie4.ID3V2Artist,
        AudioGenie4.ID3V2Album, AudioGenie4.ID3V2Year, AudioGenie4.ID3V2Genre, AudioGenie4.ID3V2GetFrameCount(ID3V2FRAMES.ID3F_APIC),
        Enumerable.Range(1, AudioGenie4.ID3V2GetFrameCount(ID3V2FRAMES.ID3F_TXXX)).ToDictionary(i => AudioGenie4.ID3V2GetUserTextDescription((short)i), i => AudioGenie4.ID3V2GetUserText((short)i))));
}
