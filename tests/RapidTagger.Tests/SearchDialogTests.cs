/*
 * Opens each Search Online dialog modally on a UI thread and runs a list of steps against it. It
 * then checks the dialog result, the rows listed, the player's pause and resume calls and the tags
 * written to a generated MP3. Each step pairs a ready check with an action: Click waits for the
 * named button to be enabled and visible, and Accept presses the AcceptButton of a
 * frmConfirmTagWrite. Bound gives the one-file forms pause and resume callbacks that record into
 * _player, while the cover wizard test supplies its own per-file ones.
 */
using System.Reflection;
using AudioGenie;
using Xunit;
using static RapidTagger.Tests.UiThread;

namespace RapidTagger.Tests;

// The Search Online panel's windows, opened as frmExplore.UI.cs opens them, against the web stand-in.
[Collection(nameof(ProcessWide))]
public class SearchDialogTests : FreshDataHome
{
    /// <summary>
    /// Records the pause and resume calls in order; each test asserts the exact sequence, such as
    /// "pause" then "resume 5".
    /// </summary>
    private readonly List<string> _player = new();

    public SearchDialogTests() => StandInHost.Use();

    [Fact]
    public void QuickMusicBrainz_ListsTheRecordingOnEachRelease_AndWritesThePickedOne()
    {
        string mp3 = Mp3("Harbour Song", "The Lanterns");
        string[] listed = [];
        // The first step waits until results are listed, keeping a copy for the assertion, then
        // selects a row; Write Tags is clicked only once a cover image has loaded.
        var result = Show(() => Bound(new frmSearchMBQuick(mp3)), f => new[]
        {
            Ready(() => (listed = Items(List(f, "lstResults"))).Length > 0, () => Pick(List(f, "lstResults"), "Harbour Song by The Lanterns [Night Lights] (2004)")),
            Click(f, "Write Tags", () => Field<PictureBox>(f, "picCoverArt").Image != null), Accept
        });

        Assert.Equal(DialogResult.OK, result);
        Assert.Equal(new[] { "Harbour Song by The Lanterns [Night Lights] (2004)", "Harbour Song by The Lanterns [Harbour Song] (2003)" }, listed);
        // Bound's pause returns 5, so the write resumed the player at that position after one
        // pause.
        Assert.Equal(new[] { "pause", "resume 5" }, _player);
        HasTags(mp3, ("Title", "Harbour Song"), ("Artist", "The Lanterns"), ("Album", "Night Lights"), ("Year", "2004"), ("Track", "1"), ("Genre", "indie pop"),
            ("MusicBrainz Recording Id", "dddddddd-0000-4000-8000-000000000001"), ("MusicBrainz Release Id", "bbbbbbbb-0000-4000-8000-000000000001"), ("Cover", "front"));
    }

    [Fact]
    public void DiscogsSearches_ListReleasesAndTracks_AndWriteTheTrackWithItsRelease()
    {
        // Quick: releases holding the file's title by its artist; the cover is the release's primary image.
        string mp3 = Mp3("Harbour Song", "The Lanterns");
        string[] releases = [], tracks = [];
        var result = Show(() => Bound(new frmSearchDCQuick(mp3)), f => new[]
        {
            Ready(() => (releases = Items(List(f, "lstReleases"))).Length > 0 && (tracks = Items(List(f, "lstTracks"))).Length > 0,
                () => Pick(List(f, "lstTracks"), "1. Harbour Song")),
            Click(f, "Write Tags"), Accept
        });
        Assert.Equal(DialogResult.OK, result);
        Assert.Equal(new[] { "Night Lights by The Lanterns (2004)" }, releases);
        Assert.Equal(new[] { "1. Harbour Song", "2. Paper Moon", "3. Low Tide" }, tracks);
        HasTags(mp3, ("Title", "Harbour Song"), ("Artist", "Lanterns"), ("Album", "Night Lights"), ("Year", "2004"), ("Track", "1"), ("Genre", "Rock"),
            ("Discogs Release Id", "2001"), ("Cover", "front"));

        // Progressive: artist, release, then a movement of a work (titled with the work) on a release without images.
        // The file's old track number goes, as position A2 gives none.
        mp3 = Mp3("Sol de Noche", "Mira Sol", track: "7");
        string link = "";
        result = Show(() => Bound(new frmSearchDCProgressive(mp3) { LinkImage = new Bitmap(16, 16) }), f => new[]
        {
            Click(f, "Confirm Artist", () => Items(StepList(f, "releases")).Length > 0),
            Click(f, "Confirm Release"),
            Ready(() => (tracks = Items(StepList(f, "tracks"))).Length > 0, () =>
            {
                // The releases step's Header LinkLabel carries the release page address as the
                // LinkData of its first link.
                link = (string)Field<LinkLabel>(Field<object>(f, "releases"), "Header").Links[0].LinkData;
                Pick(StepList(f, "tracks"), "A2. Suite de Noche: II. Sol de Noche");
            }),
            Click(f, "Write Tags"), Accept
        });
        Assert.Equal(DialogResult.OK, result);
        Assert.Equal(new[] { "A1. Suite de Noche: I. Alegrías", "A2. Suite de Noche: II. Sol de Noche", "B1. Accra Morning" }, tracks);
        Assert.Equal("https://www.discogs.com/release/2002", link);
        HasTags(mp3, ("Title", "Suite de Noche: II. Sol de Noche"), ("Artist", "Mira Sol & Kofi Adeyemi"), ("Album", "Noches"), ("Year", "2011"),
            ("Track", ""), ("Genre", "Latin"), ("Discogs Release Id", "2002"), ("Cover", ""));
        // Two dialogs, each pausing once and resuming at 5.
        Assert.Equal(new[] { "pause", "resume 5", "pause", "resume 5" }, _player);
    }

    [Fact]
    public void DjTrackSearch_FindsTheCatalogueTrack_AndWritesItsDanceKeyAndTrackId()
    {
        string mp3 = Mp3("Sol de Noche", "Mira Sol");
        string[] listed = [];
        var result = Show(() => Bound(new frmSearchIxrario(mp3)), f => new[]
        {
            Click(f, "Write Tags", () => (listed = Items(List(f, "lstTracks"))).Length > 0), Accept
        });

        Assert.Equal(DialogResult.OK, result);
        Assert.Equal(new[] { "Sol de Noche by Mira Sol feat. Kofi Adeyemi [Noches]" }, listed);
        Assert.Equal(new[] { "pause", "resume 5" }, _player);
        HasTags(mp3, ("Title", "Sol de Noche"), ("Artist", "Mira Sol feat. Kofi Adeyemi"), ("Album", "Noches"), ("ID_DK", "102+1022"), ("Ixrario Track Id", "trk-2"));
    }

    [Fact]
    public void AudioSearch_OffersGetIdAgain_AfterTheIdFailedToSave()
    {
        // A fingerprint in the tag and no AcoustID ID: the lookup adopts the ID, but the file is away while it is saved.
        string mp3 = Path.Combine(TestMedia.NewFolder(), "track.mp3"), away = mp3 + ".away";
        File.Copy(StandInHost.File("sol-de-noche.mp3"), mp3);
        string print = StandInHost.Print(mp3).GetAwaiter().GetResult().Fingerprint;
        TestMedia.Edit(mp3, () => AudioGenie4.ID3V2AddUserText("CHROMAPRINT_FINGERPRINT", print));
        bool moved = false;
        var said = new List<string>();
        // The callback moves the file away on its first call only and returns -1 each time. The
        // first save therefore finds no file, and the retry after the file is moved back finds it.
        Show(() => new frmSearchMBAudio(mp3, true, () => { if (!moved) File.Move(mp3, away); moved = true; return -1; }), f => new[]
        {
            Answer("OK", said),
            // Back in place, Get ID fetches the ID again and saves it.
            Ready(() => Button(f, "Get ID").Visible, () => { File.Move(away, mp3); Button(f, "Get ID").PerformClick(); }),
            Ready(() => Field<ToolStripStatusLabel>(f, "sbStatus").Text == "Acoustid ID saved to tag.", f.Close)
        });

        // said holds the one message answered with OK, which names the file whose ID could not be
        // saved.
        Assert.StartsWith("Could not save Acoustid ID to track.mp3", said.Single());
        HasTags(mp3, ("Acoustid Id", "eeeeeeee-0000-4000-8000-000000000003"));
    }

    [Fact]
    public void CoverWizard_WritesEachFilesFrontCover_PausingThatFile_AndReportsArtUpdated()
    {
        var files = new List<string> { Mp3("Harbour Song", "The Lanterns", "Night Lights"), Mp3("Paper Moon", "The Lanterns", "Night Lights") };
        frmCoverWizard wizard = null!;
        // Kept in a local so that ArtUpdated can be read after the window has closed and been
        // disposed.
        Show(() => wizard = new frmCoverWizard(files, 0)
        {
            PausePlayer = p => { _player.Add("pause " + Path.GetFileName(p)); return 7L; },
            ResumePlayer = (p, pos) => _player.Add($"resume {Path.GetFileName(p)} {pos}")
        }, f => new[]
        {
            Click(f, "Write Cover", () => Field<Label>(f, "lblFile").Text.StartsWith("File 1 of 2")),
            // The next file finds the same release and is offered its cover.
            Click(f, "Write Cover", () => Field<Label>(f, "lblFile").Text.StartsWith("File 2 of 2")),
            Click(f, "Close", () => !Button(f, "Write Cover").Enabled)
        });

        Assert.True(wizard.ArtUpdated);
        Assert.Equal(new[] { "pause Harbour-Song.mp3", "resume Harbour-Song.mp3 7", "pause Paper-Moon.mp3", "resume Paper-Moon.mp3 7" }, _player);
        // Each file's title is rebuilt from its name with hyphens turned back to spaces, as Mp3
        // built the name from the title.
        foreach (var file in files)
            HasTags(file, ("Title", Path.GetFileNameWithoutExtension(file).Replace('-', ' ')), ("Cover", "front"));
    }

    // ---- opening and driving a window (DialogTests' UI thread and steps) -------------------

    static string Mp3(string title, string artist, string album = "", string track = "") => TestMedia.Ffmpeg(Path.Combine(TestMedia.NewFolder(), title.Replace(' ', '-') + ".mp3"),
        $"-f lavfi -i sine=frequency=440:duration=2 -c:a libmp3lame -id3v2_version 3 -metadata title=\"{title}\" -metadata artist=\"{artist}\" -metadata album=\"{album}\" -metadata track=\"{track}\"");

    // The one-file windows get the player's pause and resume bound to the file, as frmExplore binds them.
    T Bound<T>(T form) where T : Form
    {
        // Set by reflection so that one generic helper serves each form type; a form without the
        // property throws at SetValue. Pause records "pause" and returns 5, and resume records the
        // position it gets back.
        form.GetType().GetProperty("PausePlayer")!.SetValue(form, (Func<long>)(() => { _player.Add("pause"); return 5L; }));
        form.GetType().GetProperty("ResumePlayer")!.SetValue(form, (Action<long>)(p => _player.Add("resume " + p)));
        return form;
    }

    // Opens the window modally, as frmExplore does, and runs the steps.
    static DialogResult Show<T>(Func<T> open, Func<T, (Func<bool> Ready, Action Act)[]> steps) where T : Form
    {
        var result = DialogResult.None;
        Ui(() =>
        {
            using var form = open();
            // The steps are built from the created form before ShowDialog runs, and the dialog
            // result is captured inside the driven call.
            Drive(() => result = form.ShowDialog(), steps(form));
        });
        return result;
    }

    static (Func<bool>, Action) Ready(Func<bool> ready, Action act) => (ready, act);
    static (Func<bool>, Action) Click(Form f, string text, Func<bool>? also = null) =>
        (() => Button(f, text) is { Enabled: true, Visible: true } && (also?.Invoke() ?? true), () => Button(f, text).PerformClick());
    static (Func<bool>, Action) Accept => When<frmConfirmTagWrite>(d => ((Button)d.AcceptButton).PerformClick());
    /// <summary>
    /// Searches all descendants, not just top-level controls; Single throws if no button or more
    /// than one has that text.
    /// </summary>
    static Button Button(Form f, string text) => FluentStyle.Descendants(f).OfType<Button>().Single(b => b.Text == text);

    static T Field<T>(object o, string name)
    {
        // Walks the base types, because private fields declared on a base class are not found
        // through the derived type.
        for (var t = o.GetType(); t != null; t = t.BaseType)
            if (t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly) is { } f) return (T)f.GetValue(o)!;
        throw new MissingFieldException(o.GetType().Name, name);
    }

    static ListBox List(Form f, string name) => Field<ListBox>(f, name);
    // A list of frmSearchDCProgressive's steps.
    static ListBox StepList(Form f, string step) => Field<ListBox>(Field<object>(f, step), "List");
    static string[] Items(ListBox list) => list.Items.Cast<object>().Select(i => i.ToString()!).ToArray();
    /// <summary>
    /// An item text not in the list gives index -1, which clears the selection rather than
    /// throwing.
    /// </summary>
    static void Pick(ListBox list, string item) => list.SelectedIndex = Array.IndexOf(Items(list), item);

    /// <summary>The file's tags: the ID3v2 text fields, "Cover" ("front" with a front cover) and each TXXX by its description.</summary>
    static void HasTags(string path, params (string Key, string Value)[] expected)
    {
        // Keys absent from the file read as "" in the comparison, so expecting "" also passes when
        // the frame is absent.
        var tags = new Dictionary<string, string>();
        lock (AudioGenieGate.Sync)
        {
            Assert.True(AudioGenie4.AUDIOAnalyzeFile(path) > 0);
            tags["Title"] = AudioGenie4.ID3V2Title;
            tags["Artist"] = AudioGenie4.ID3V2Artist;
            tags["Album"] = AudioGenie4.ID3V2Album;
            tags["Year"] = AudioGenie4.ID3V2Year;
            tags["Track"] = AudioGenie4.ID3V2Track;
            tags["Genre"] = AudioGenie4.ID3V2Genre;
            // Picture type 3 is the ID3v2 front cover; frames are numbered from 1.
            short pictures = AudioGenie4.ID3V2GetFrameCount(ID3V2FRAMES.ID3F_APIC);
            tags["Cover"] = Enumerable.Range(1, pictures).Any(i => AudioGenie4.ID3V2GetPictureType((short)i) == 3) ? "front" : "";
            // A later TXXX frame with the same description overwrites an earlier one in the
            // dictionary.
            for (short f = 1; f <= AudioGenie4.ID3V2GetFrameCount(ID3V2FRAMES.ID3F_TXXX); f++)
                tags[AudioGenie4.ID3V2GetUserTextDescription(f)] = AudioGenie4.ID3V2GetUserText(f);
        }
        // Compares whole lists of pairs, so a failure shows every expected key beside the value
        // actually read.
        Assert.Equal(expected, expected.Select(e => (e.Key, tags.TryGetValue(e.Key, out var v) ? v : "")));
    }
}
