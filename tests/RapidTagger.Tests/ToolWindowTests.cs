using AudioGenie;
using RapidTagger.Metadata;
using Xunit;
using static RapidTagger.Tests.TestMedia;
using static RapidTagger.Tests.UiThread;

namespace RapidTagger.Tests;

// The Tools and Help windows, opened as the main window opens them and driven through their controls.
[Collection(nameof(ProcessWide))]
public class ToolWindowTests : IDisposable
{
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public ToolWindowTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewFolder());
        SettingsManager.Load();
    }

    public void Dispose() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);

    [Fact]
    public void BpmAnalysis_AnalysesAll_ThenSavesTheTempoIntoTbpm()
    {
        string mp3 = ClickTrack(Path.Combine(NewFolder(), "click.mp3"), 120, 20);
        var player = new List<string>();
        List<string>? saved = null;
        Ui(() =>
        {
            using var frm = new frmToolBpm(new List<string> { mp3 })
            {
                PausePlayer = p => { player.Add("pause " + Path.GetFileName(p)); return 7; },
                ResumePlayer = (p, at) => player.Add("resume at " + at),
            };
            Drive(() => frm.ShowDialog(),
                When<frmToolBpm>(f => Field<FluentButton>(f, "btnAnalyzeAll").PerformClick(), () => Status("sbStatus") == "Ready"),
                When<frmToolBpm>(f => Field<FluentButton>(f, "btnSaveEstimates").PerformClick(), () => Status("sbStatus").StartsWith("Done")),
                When<frmToolBpm>(f => f.Close(), () => Status("sbStatus").StartsWith("Saved")));
            saved = frm.SavedFiles;
        });
        Assert.Equal(new[] { mp3 }, saved);
        Assert.Equal(new[] { "pause click.mp3", "resume at 7" }, player);
        Assert.Equal("120", Read(mp3, () => AudioGenie4.ID3V2BeatsPerMinute));
    }

    [Fact]
    public void CacheStatus_CountsAndClearsACache_AndSavesTheMirror()
    {
        string dir = Path.Combine(ApiCacheManager.BaseCacheDirectory, "Discogs");
        Directory.CreateDirectory(dir);
        foreach (string stale in Directory.GetFiles(dir)) File.Delete(stale);
        File.WriteAllText(Path.Combine(dir, "a.json"), "{}");
        File.WriteAllText(Path.Combine(dir, "b.json"), "{}");
        string before = "", after = "";
        var said = new List<string>();
        Ui(() =>
        {
            using var dialog = new frmCacheStatus();
            Drive(() => dialog.ShowDialog(),
                When<frmCacheStatus>(d => { before = Field<Label>(d, "lblDCCacheStatus").Text; Field<FluentButton>(d, "btnClearDCCache").PerformClick(); }),
                Answer("Yes", said),
                Answer("OK", said),
                When<frmCacheStatus>(d =>
                {
                    after = Field<Label>(d, "lblDCCacheStatus").Text;
                    Field<CheckBox>(d, "chkUseMBMirror").Checked = true;
                    Field<TextBox>(d, "txtMBMirrorServer").Text = " ";
                    Field<FluentButton>(d, "btnClose").PerformClick();
                }));
        });
        Assert.Equal(("2 files found (0 KB)", "0 files found (0 KB)"), (before, after));
        Assert.Equal(new[] { "Are you sure you want to clear the Discogs cache?", "Discogs cache cleared successfully." }, said);
        SettingsManager.Load();
        Assert.Equal((true, "http://localhost:5000"), (SettingsManager.Current.UseMBMirror, SettingsManager.Current.MBMirrorServer));
    }

    [Fact]
    public void ApiKeys_TestsTheAcoustIdKey_SignsInAndOut_AndSavesTheKey()
    {
        StandInHost.Use();
        var said = new List<string>();
        string signedIn = "", signedOut = "";
        var browser = IxrarioAuth.OpenBrowser;
        IxrarioAuth.OpenBrowser = url => { _ = new HttpClient().GetAsync(url); return null; };
        try
        {
            Ui(() =>
            {
                using var dialog = new frmApiKeys();
                Button Named(string text) => Buttons(dialog).Single(b => b.Text == text);
                Drive(() => dialog.ShowDialog(),
                    When<frmApiKeys>(d => { All(d).OfType<CheckBox>().First().Checked = true; Key(d).Text = "not-a-key"; Named("Test Key").PerformClick(); }),
                    Answer("OK", said),
                    When<frmApiKeys>(d => { Key(d).Text = " standin-acoustid-key "; Named("Test Key").PerformClick(); }, () => Named("Test Key").Enabled),
                    Answer("OK", said),
                    When<frmApiKeys>(d => Named("Sign in").PerformClick(), () => Named("Test Key").Enabled),
                    When<frmApiKeys>(d => { signedIn = Field<Label>(d, "lblAccount").Text; Named("Sign out").PerformClick(); }, () => Buttons(dialog).Any(b => b.Text == "Sign out")),
                    When<frmApiKeys>(d => { signedOut = Field<Label>(d, "lblAccount").Text; ((Button)d.AcceptButton).PerformClick(); }, () => Buttons(dialog).Any(b => b.Text == "Sign in")));
            });
        }
        finally { IxrarioAuth.OpenBrowser = browser; }
        Assert.Equal(new[] { "AcoustID refused the key: invalid API key", "The key works." }, said);
        Assert.Equal(("Signed in as Dana Tagger (Contributor)", "Not signed in."), (signedIn, signedOut));
        SettingsManager.Load();
        Assert.Equal((true, "standin-acoustid-key"), (SettingsManager.Current.UseOwnAcoustIdKey, SettingsManager.Current.AcoustIdApiKey));
    }

    [Fact]
    public void TagTest_LocksAFileChosenByBrowse_AndSavesTheChangedField()
    {
        string mp3 = ToneMp3(Path.Combine(NewFolder(), "a.mp3"));
        var player = new List<string>();
        string status = "";
        Ui(() =>
        {
            using var dialog = new frmTagTest(SystemColors.Control, SystemColors.ControlText, "Light",
                p => { player.Add("pause"); return 3; }, (p, at) => player.Add("resume at " + at));
            Drive(() => dialog.ShowDialog(),
                When<frmTagTest>(d => Field<FluentButton>(d, "btnBrowse").PerformClick()),
                When<Form>(open =>
                {
                    // Mono's file dialog: the file name box is the plain, empty combo box; with no file listed as selected,
                    // Open takes the name typed.
                    All(open).OfType<ListView>().Single().SelectedItems.Clear();
                    All(open).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.Text.Length == 0).Text = mp3;
                    All(open).OfType<Button>().Single(b => b.Text == "Open").PerformClick();
                }, () => Top() is not frmTagTest),
                When<frmTagTest>(d => { Field<FluentButton>(d, "btnLock").PerformClick(); Field<TextBox>(d, "txtAlbum").Text = "Test Album"; Field<FluentButton>(d, "btnApply").PerformClick(); },
                    () => Field<TextBox>(Top()!, "txtFile").Text == mp3),
                When<frmTagTest>(d => { status = Status("lblStatus"); d.Close(); }));
        });
        Assert.Equal("Save OK - a.mp3 [ID3v2.3]", status);
        Assert.Equal(new[] { "pause", "resume at 3" }, player);
        Assert.Equal(("Test Album", "Tone", "2.3"), Read(mp3, () => (AudioGenie4.ID3V2Album, AudioGenie4.ID3V2Title, AudioGenie4.ID3V2GetVersion()[..3])));
    }

    [Fact]
    public void GenerateFingerprints_SavesFingerprintAcoustIdAndIxrarioFrames()
    {
        var s = StandInHost.Use();
        s.UseOwnIxrarioKey = true;
        string dir = NewFolder(), known = Path.Combine(dir, "known.mp3");
        File.Copy(StandInHost.File("harbour-song.mp3"), known);
        string unknown = StandInHost.Tone(Path.Combine(dir, "unknown.mp3"), 740);
        var paths = new List<string> { known, unknown };
        string log = "";
        Ui(() =>
        {
            // As File Batch Tools opens them: the options, then the run.
            using var options = new frmToolAnalyze(paths.Count);
            Drive(() => options.ShowDialog(), When<frmToolAnalyze>(d =>
            {
                d.Controls.OfType<CheckBox>().Single(c => c.Text.StartsWith("Register with Ixrario")).Checked = true;
                ((Button)d.AcceptButton).PerformClick();
            }));
            Assert.Equal((DialogResult.OK, true, true, true), (options.DialogResult, options.SaveFingerprint, options.SaveAcoustId, options.UseIxrario));
            using var progress = new frmToolProgress(paths, options.SaveFingerprint, options.SaveAcoustId, options.UseIxrario);
            Drive(() => progress.ShowDialog(), When<frmToolProgress>(p => { log = Field<RichTextBox>(p, "rtbSuccess").Text; p.Close(); },
                () => Top()!.Controls.OfType<Button>().Any(b => b.Text == "Close" && b.Visible)));
        });
        Assert.Contains("known.mp3  [AID: eeeeeeee-0000-4000-8000-000000000001, DB: linked]", log);
        Assert.Contains("unknown.mp3  [AID: not found, DB: added]", log);
        var frames = new[] { known, unknown }.Select(f => Read(f, () => Enumerable.Range(1, AudioGenie4.ID3V2GetFrameCount(ID3V2FRAMES.ID3F_TXXX))
            .ToDictionary(i => AudioGenie4.ID3V2GetUserTextDescription((short)i), i => AudioGenie4.ID3V2GetUserText((short)i)))).ToArray();
        Assert.Equal(("eeeeeeee-0000-4000-8000-000000000001", "trk-1"), (frames[0]["Acoustid Id"], frames[0]["Ixrario Track Id"]));
        Assert.Equal(new[] { "CHROMAPRINT_FINGERPRINT", "Ixrario Track Id" }, frames[1].Keys.OrderBy(k => k));
        Assert.StartsWith("AQAA", frames[0]["CHROMAPRINT_FINGERPRINT"]);
    }

    // ---- helpers ----

    private static string Status(string label) => Field<ToolStripStatusLabel>(Top()!, label).Text ?? "";

    private static IEnumerable<Button> Buttons(Control form) => All(form).OfType<Button>();

    private static TextBox Key(Control form) => All(form).OfType<TextBox>().First();

    internal static T Read<T>(string file, Func<T> get)
    {
        lock (AudioGenieGate.Sync)
        {
            Assert.True(AudioGenie4.AUDIOAnalyzeFile(file) > 0);
            return get();
        }
    }
}
