/*
 * Opens each Tools or Help window from the main window's menu and drives it like a user, through
 * chains of When steps, then checks the files and settings on disk. The Menu helper waits until
 * the main list holds the expected number of rows before clicking. Answer steps reply to message
 * boxes, and their text is collected into a list for the checks. Settings are loaded in the
 * constructor from the data folder FreshDataHome sets, and the tests share the process-wide
 * collection.
 */
using System.Reflection;
using AudioGenie;
using RapidTagger.Metadata;
using TenTec.Windows.iGridLib;
using Xunit;
using static RapidTagger.Tests.TestMedia;
using static RapidTagger.Tests.UiThread;

namespace RapidTagger.Tests;

// The Tools and Help windows, opened as the main window opens them and driven through their controls.
[Collection(nameof(ProcessWide))]
public class ToolWindowTests : FreshDataHome
{
    /// <summary>
    /// Each test loads from its own fresh data folder, so settings saved by an earlier test do not
    /// carry over.
    /// </summary>
    public ToolWindowTests() => SettingsManager.Load();

    [Fact]
    public void BpmAnalysis_AnalysesAll_SavesTheTempoIntoTbpm_AndTheRowFollows()
    {
        // Clicks at 120 BPM for 20 s: 60/120 gives a beat every 0.5 s.
        string mp3 = ClickTrack(Path.Combine(NewFolder(), "click.mp3"), 120, 20);
        // The same track with its tempo already tagged as "120.0": an estimate of 120 is no change.
        string tagged = Ffmpeg(Path.Combine(Path.GetDirectoryName(mp3)!, "tagged.mp3"), $"-i \"{mp3}\" -c copy -id3v2_version 3 -metadata TBPM=120.0");
        string[] highlighted = [];
        string saved = "";
        var grid = () => Field<iGrid>(Top()!, "gridFiles");
        MainWindow([mp3, tagged],
            Menu("mnuToolsBpm", 2),
            // Clicked once the files' tags have loaded: the status line says "Ready" before loading starts as well.
            When<frmToolBpm>(f => Field<FluentButton>(f, "btnAnalyzeAll").PerformClick(),
                () => grid().Rows.Cast<iGRow>().All(r => r.Cells[5].Value as string is "Pending" or "Tag")),
            When<frmToolBpm>(f =>
            {
                // Only rows whose estimate cell has a black background are collected. The tagged
                // copy's 120.0 already matches the estimate, and it is left out.
                highlighted = grid().Rows.Cast<iGRow>().Where(r => r.Cells[4].BackColor == Color.Black).Select(r => (string)r.Cells[0].Value).ToArray();
                Field<FluentButton>(f, "btnSaveEstimates").PerformClick();
            }, () => Status("sbStatus").StartsWith("Done")),
            When<frmToolBpm>(f => { saved = Status("sbStatus"); f.Close(); }, () => Status("sbStatus").StartsWith("Saved")),
            When<frmExplore>(m => m.Close(), () => Main()._virtualRows[0].BPM == "120"));
        Assert.Equal(new[] { "click.mp3" }, highlighted);
        // Of the two estimates only click.mp3's is written, and the tagged copy is counted as
        // already holding that BPM.
        Assert.Equal("Saved 1 BPM estimates to files. 1 already had that BPM (not rewritten).", saved);
        Assert.Equal("120", Read(mp3, () => AudioGenie4.ID3V2BeatsPerMinute));
    }

    [Fact]
    public void CacheStatus_CountsAndClearsACache_AndSavesTheMirror()
    {
        string dir = Path.Combine(ApiCacheManager.BaseCacheDirectory, "Discogs");
        Directory.CreateDirectory(dir);
        // The cache folder is shared across runs, so leftover files are deleted to make the count
        // exactly the two written here.
        foreach (string stale in Directory.GetFiles(dir)) File.Delete(stale);
        File.WriteAllText(Path.Combine(dir, "a.json"), "{}");
        // Each file is 2 bytes, so the total shows as 0 KB.
        File.WriteAllText(Path.Combine(dir, "b.json"), "{}");
        string before = "", after = "";
        var said = new List<string>();
        MainWindow([],
                Menu("mnuToolsCacheStatus"),
                When<frmCacheStatus>(d => { before = Field<Label>(d, "lblDCCacheStatus").Text; Field<FluentButton>(d, "btnClearDCCache").PerformClick(); }),
                Answer("Yes", said),
                Answer("OK", said),
                When<frmCacheStatus>(d =>
                {
                    after = Field<Label>(d, "lblDCCacheStatus").Text;
                    Field<CheckBox>(d, "chkUseMBMirror").Checked = true;
                    Field<TextBox>(d, "txtMBMirrorServer").Text = " ";
                    Field<FluentButton>(d, "btnClose").PerformClick();
                }),
                When<frmExplore>(m => m.Close()));
        Assert.Equal(("2 files found (0 KB)", "0 files found (0 KB)"), (before, after));
        Assert.Equal(new[] { "Are you sure you want to clear the Discogs cache?", "Discogs cache cleared successfully." }, said);
        SettingsManager.Load();
        Assert.Equal((true, "http://localhost:5000"), (SettingsManager.Current.UseMBMirror, SettingsManager.Current.MBMirrorServer));
    }

    [Fact]
    public void ApiKeys_TestsTheAcoustIdKey_SignsInAndOut_AndSavesTheKey()
    {
        StandInHost.Use();
        // Saved, for the main window loads the settings as it starts.
        SettingsManager.Save();
        var said = new List<string>();
        string signedIn = "", signedOut = "";
        Button Named(string text) => Buttons(Top()!).Single(b => b.Text == text);
        // The first check box turns on the own-key option, as UseOwnAcoustIdKey is later saved as
        // true. Each later step waits for Test Key to be enabled again, which marks the end of the
        // previous check. The account label is read once Sign out has replaced Sign in, and again
        // once Sign in is back. The accept button then saves the settings read back below.
        MainWindow([],
                Menu("mnuToolsApiKeys"),
                When<frmApiKeys>(d => { All(d).OfType<CheckBox>().First().Checked = true; Key(d).Text = "not-a-key"; Named("Test Key").PerformClick(); }),
                Answer("OK", said),
                When<frmApiKeys>(d => { Key(d).Text = " standin-acoustid-key "; Named("Test Key").PerformClick(); }, () => Named("Test Key").Enabled),
                Answer("OK", said),
                When<frmApiKeys>(d => Named("Sign in").PerformClick(), () => Named("Test Key").Enabled),
                When<frmApiKeys>(d => { signedIn = Field<Label>(d, "lblAccount").Text; Named("Sign out").PerformClick(); }, () => Buttons(Top()!).Any(b => b.Text == "Sign out")),
                When<frmApiKeys>(d => { signedOut = Field<Label>(d, "lblAccount").Text; ((Button)d.AcceptButton).PerformClick(); }, () => Buttons(Top()!).Any(b => b.Text == "Sign in")),
                When<frmExplore>(m => m.Close()));
        Assert.Equal(new[] { "AcoustID refused the key: invalid API key", "The key works." }, said);
        Assert.Equal(("Signed in as Dana Tagger (Contributor)", "Not signed in."), (signedIn, signedOut));
        SettingsManager.Load();
        // The key was typed with spaces around it, and the saved value is trimmed.
        Assert.Equal((true, "standin-acoustid-key"), (SettingsManager.Current.UseOwnAcoustIdKey, SettingsManager.Current.AcoustIdApiKey));
    }

    [Fact]
    public void TagTest_LocksAFileChosenByBrowse_AndSavesTheChangedField()
    {
        // Two comments with no description: the second can go, as the first alone is written back.
        string mp3 = Mp3WithV23Tag(Path.Combine(NewFolder(), "a.mp3"), ("TIT2", Latin1("Tone")), ("COMM", Latin1("eng", "main")), ("COMM", Latin1("deu", "alt")));
        // The file holds TIT2 plus two COMM frames that have no description, one eng and one deu.
        string status = "", removed = "";
        // The step after Browse waits until the file dialog, not the Tag Test window, is on top.
        // The next step waits until the chosen path shows in txtFile, so that Lock and Apply act
        // on the loaded file.
        MainWindow([],
                Menu("mnuHelpCompatibility"),
                When<frmTagTest>(d => Field<FluentButton>(d, "btnBrowse").PerformClick()),
                When<Form>(open =>
                {
                    // Mono's file dialog: the file name box is the plain, empty combo box; with no file listed as selected,
                    // Open takes the name typed.
                    All(open).OfType<ListView>().Single().SelectedItems.Clear();
                    // The exact ComboBox type check leaves out subclasses, and the empty text
                    // picks the name box.
                    All(open).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.Text.Length == 0).Text = mp3;
                    All(open).OfType<Button>().Single(b => b.Text == "Open").PerformClick();
                }, () => Top() is not frmTagTest),
                When<frmTagTest>(d => { Field<FluentButton>(d, "btnLock").PerformClick(); Field<TextBox>(d, "txtAlbum").Text = "Test Album"; Field<FluentButton>(d, "btnApply").PerformClick(); },
                    () => Field<TextBox>(Top()!, "txtFile").Text == mp3),
                When<frmTagTest>(d =>
                {
                    status = Status("lblStatus");
                    var grid = Field<iGrid>(d, "dgvTagData");
                    // Rows are found by the value in their third cell, the frame's text.
                    grid.CurRow = grid.Rows.Cast<iGRow>().Single(r => r.Cells[2].Value?.ToString() == "alt");
                    Field<FluentButton>(d, "btnRemoveFrame").PerformClick();
                    removed = Status("lblStatus");
                    // The fields follow the file: with the title frame removed, the title typed again is a change and is saved.
                    grid.CurRow = grid.Rows.Cast<iGRow>().Single(r => r.Cells[2].Value?.ToString() == "Tone");
                    Field<FluentButton>(d, "btnRemoveFrame").PerformClick();
                    Field<TextBox>(d, "txtTitle").Text = "Tone";
                    Field<FluentButton>(d, "btnApply").PerformClick();
                    d.Close();
                }),
                When<frmExplore>(m => m.Close()));
        // The status after the removal names the frame by the numeric value of ID3F_COMM.
        Assert.Equal(("Save OK - a.mp3 [ID3v2.3]", "Removed frame ID " + (uint)ID3V2FRAMES.ID3F_COMM), (status, removed));
        // The removed and retyped title is saved as Tone, the album from the first apply stays,
        // and the tag remains version 2.3.
        Assert.Equal(("Test Album", "Tone", "2.3"), Read(mp3, () => (AudioGenie4.ID3V2Album, AudioGenie4.ID3V2Title, AudioGenie4.ID3V2GetVersion()[..3])));
        Assert.Equal(new[] { "main" }, Comments(mp3));
    }

    [Fact]
    public void FileBatchTools_GenerateFingerprints_SavesTheFrames_AndDetailsAndIconsFollow()
    {
        // The settings object returned by Use has the own-key option switched on before it is
        // saved, so the main window starts with it.
        StandInHost.Use().UseOwnIxrarioKey = true;
        SettingsManager.Save();
        string dir = NewFolder(), known = Path.Combine(dir, "known.mp3");
        File.Copy(StandInHost.File("harbour-song.mp3"), known);
        // A 740 Hz tone gives the lookup's "not found" branch, seen in the log below.
        string unknown = StandInHost.Tone(Path.Combine(dir, "unknown.mp3"), 740);
        string log = "";
        string[] details = [];
        // The analyse dialog's register option is found by the start of its label. The details are
        // read once the pane shows the current file's catalogue track id, and the main window
        // closes only once every row has reached icon index 6.
        MainWindow([known, unknown],
            Menu("mnuToolsUtilities", 2),
            When<frmFileTools>(f => Field<FluentButton>(f, "btnFingerprints").PerformClick()),
            When<frmToolAnalyze>(d =>
            {
                d.Controls.OfType<CheckBox>().Single(c => c.Text.StartsWith("Register with Ixrario")).Checked = true;
                ((Button)d.AcceptButton).PerformClick();
            }),
            When<frmToolProgress>(p => { log = Field<RichTextBox>(p, "rtbSuccess").Text; p.Close(); }, ShowsClose),
            // The details pane of the current file (the first) is read again once the run has changed it.
            When<frmFileTools>(f => { details = Details(f); f.Close(); }, () => Details(Top()!).Contains("Ixrario: trk-1")),
            When<frmExplore>(m => m.Close(), () => Main()._virtualRows.All(v => v.FingerprintIconIndex == 6)));
        Assert.Contains("known.mp3  [AID: eeeeeeee-0000-4000-8000-000000000001, DB: linked]", log);
        // known is linked to an existing AcoustID entry, while unknown is added as new.
        Assert.Contains("unknown.mp3  [AID: not found, DB: added]", log);
        Assert.Contains("AcoustID: eeeeeeee-0000-4000-8000-000000000001", details);
        var frames = new[] { known, unknown }.Select(f => Read(f, UserTexts)).ToArray();
        Assert.Equal(("eeeeeeee-0000-4000-8000-000000000001", "trk-1"), (frames[0]["Acoustid Id"], frames[0]["Ixrario Track Id"]));
        // unknown has no Acoustid Id frame: only its fingerprint and its catalogue track id were
        // written.
        Assert.Equal(new[] { "CHROMAPRINT_FINGERPRINT", "Ixrario Track Id" }, frames[1].Keys.OrderBy(k => k));
        Assert.StartsWith("AQAA", frames[0]["CHROMAPRINT_FINGERPRINT"]);
    }

    [Fact]
    public void FileBatchTools_MoveIntoTagFolders_KeepsBothOnAConflict_AndTheRowsFollow()
    {
        string from = NewFolder(), to = NewFolder(), band = Path.Combine(to, "Band");
        // Both tracks carry the artist Band, so both go to the same Band folder.
        string[] files = [ToneMp3(Path.Combine(from, "a.mp3"), 1, "A", "Band"), ToneMp3(Path.Combine(from, "b.mp3"), 1, "B", "Band")];
        Directory.CreateDirectory(band);
        // A plain text file already named a.mp3 in the target makes the conflict.
        File.WriteAllText(Path.Combine(band, "a.mp3"), "there before");
        string[] rows = [];
        MainWindow(files,
            Menu("mnuToolsUtilities", 2),
            When<frmFileTools>(f => Field<FluentButton>(f, "btnMoveFiles").PerformClick()),
            When<frmCopyMoveFiles>(d =>
            {
                Field<TextBox>(d, "_txtFolder").Text = to;
                Field<CheckBox>(d, "_chkTagFolders").Checked = true;
                // With the second level unchecked, only the artist folder is used, as the expected
                // paths under Band show.
                Field<CheckedListBox>(d, "_lstLevels").SetItemChecked(1, false);
                Field<RadioButton>(d, "_rbKeepBoth").Checked = true;
                Field<CheckBox>(d, "_chkRemoveEmpty").Checked = true;
                ((Button)d.AcceptButton).PerformClick();
            }),
            CloseWhenDone<frmCopyMoveProgress>(),
            When<frmFileTools>(f => f.Close()),
            When<frmExplore>(m => { rows = m._virtualRows.Select(v => v.Path).ToArray(); m.Close(); }, () => Main()._virtualRows.All(v => v.Path.StartsWith(to))));
        // Worked case: a.mp3 meets the existing file and, with Keep both, becomes "a (2).mp3",
        // while b.mp3 keeps its name.
        Assert.Equal(new[] { Path.Combine(band, "a (2).mp3"), Path.Combine(band, "b.mp3") }, rows);
        Assert.Equal("there before", File.ReadAllText(Path.Combine(band, "a.mp3")));
        Assert.Equal("A", Read(rows[0], () => AudioGenie4.ID3V2Title));
        // Both files left the source folder, so with Remove empty ticked the folder is deleted.
        Assert.False(Directory.Exists(from));
    }

    [Fact]
    public void UnhandledUiException_IsLogged_AndTheErrorDialogSaysWhere()
    {
        string failure = "Test failure " + Guid.NewGuid().ToString("N"), said = "";
        // Main's handlers stay for the process; they are put back as they were afterwards.
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        // The handlers live in private event fields, static ones plus the one on the current
        // AppDomain, and are read and written through reflection.
        var handlers = new (FieldInfo Field, object? Owner)[]
        {
            (typeof(Application).GetField("ThreadException", Private)!, null),
            (typeof(AppDomain).GetField("UnhandledException", Private)!, AppDomain.CurrentDomain),
            (typeof(TaskScheduler).GetField("_unobservedTaskException", Private)!, null),
        };
        var before = handlers.Select(h => h.Field.GetValue(h.Owner)).ToArray();
        try
        {
            // frmExplore.Main is invoked through reflection on a thread of its own, so its
            // exception handlers are set up as at startup.
            OwnThread(() => Drive(() => typeof(frmExplore).GetMethod("Main", Private)!.Invoke(null, [Array.Empty<string>()]),
                // A paint handler that fails once, as a fault in the window's own code would.
                When<frmExplore>(m =>
                {
                    var body = Field<Panel>(m, "pnlBody");
                    PaintEventHandler fail = null!;
                    // The handler removes itself before throwing, so the next repaint does not
                    // fail again.
                    fail = (_, _) => { body.Paint -= fail; throw new InvalidOperationException(failure); };
                    body.Paint += fail;
                    body.Invalidate();
                }),
                When<frmFancyMessage>(d => { said = Field<Control>(d, "body").Text; ((Button)d.AcceptButton).PerformClick(); }),
                When<frmExplore>(m => m.Close())));
        }
        finally
        {
            for (int i = 0; i < handlers.Length; i++) handlers[i].Field.SetValue(handlers[i].Owner, before[i]);
            SingleInstance.SetReceiver(null!);
        }
        Assert.StartsWith("An unexpected error occurred: " + failure + "\n\nDetails were saved to:\n", said);
        // The dialog's last line is the path of the log file.
        string log = File.ReadAllText(said.Split('\n').Last());
        Assert.Contains("Unhandled UI exception", log);
        Assert.Contains("System.InvalidOperationException: " + failure, log);
    }

    // ---- helpers ----

    // Once the main window has listed its files, clicks the menu item.
    private static (Func<bool>, Action) Menu(string item, int files = 0) =>
        When<frmExplore>(m => Field<ToolStripMenuItem>(m, item).PerformClick(), () => Main()._virtualRows.Count == files);

    // The File Batch Tools details pane, as "Label: Value" lines.
    private static string[] Details(Form tools) => Field<System.Collections.IEnumerable>(tools, "_rows").Cast<object>()
        .Select(r => r.GetType().GetProperty("Label")!.GetValue(r) + ": " + r.GetType().GetProperty("Value")!.GetValue(r)).ToArray();

    /// <summary>
    /// The ?? "" keeps StartsWith and EndsWith in the wait conditions from throwing while the label
    /// has no text.
    /// </summary>
    private static string Status(string label) => Field<ToolStripStatusLabel>(Top()!, label).Text ?? "";

    private static IEnumerable<Button> Buttons(Control form) => All(form).OfType<Button>();

    /// <summary>
    /// The first TextBox on the form is taken to be the key box.
    /// </summary>
    private static TextBox Key(Control form) => All(form).OfType<TextBox>().First();
}
