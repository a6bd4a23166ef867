/*
 * Drives each online-search window end to end inside a running main window. A test builds its
 * files, then hands MainWindow a chain of steps, each made by When, that waits for a window of the
 * given type, and an optional condition, before acting. Every chain opens the search through
 * Search, works the search window, and accepts the confirm window through Accept. RowShows then
 * waits for the main list to show the new title, and the written ID3v2 frames are read back
 * through Tags. The tests share the process-wide collection, as they change the settings and the
 * data folder.
 */
using AudioGenie;
using Xunit;
using static RapidTagger.Tests.TestMedia;
using static RapidTagger.Tests.UiThread;

namespace RapidTagger.Tests;

// The Search Online windows against the web stand-in, opened from the main window's Search Online panel: each finds
// the stand-in's match for the selected file, writes it through the confirm window, and the file's row follows.
[Collection(nameof(ProcessWide))]
public class SearchWindowTests : FreshDataHome
{
    public SearchWindowTests()
    {
        StandInHost.Use();
        // Saved, for the main window loads the settings as it starts.
        SettingsManager.Save();
    }

    [Fact]
    public void ProgressiveSearch_ArtistReleaseTrack_WritesTheRecording()
    {
        string mp3 = ToneMp3(Path.Combine(NewFolder(), "a.mp3"), artist: "Mira Sol");
        ListBox Tracks() => Field<ListBox>(Top()!, "lstTracks");
        Button Confirm(string step) => Field<Button>(Top()!, "btnConfirm" + step);
        // Of the artist's two releases only one is on CD: CD Only lists it, and with both fetched More... is not offered.
        bool more = true;
        // more starts true, so the closing Assert.False passes only if the step that reads the
        // More link actually ran and found it hidden. Each step waits for its condition first: CD
        // Only is ticked once the artist's three tracks are listed, the artist is confirmed once
        // the count reads 1 of 2, and each later confirm waits for its button to be enabled.
        MainWindow([mp3],
            Search("Progressive Search MusicBrainz", mp3),
            When<frmSearchMBProgressive>(f => Field<Button>(f, "btnSearchArtist").PerformClick()),
            When<frmSearchMBProgressive>(f => Field<CheckBox>(f, "chkCDOnly").Checked = true, () => Tracks().Items.Count == 3),
            When<frmSearchMBProgressive>(f => { more = Field<LinkLabel>(f, "lnkMoreReleases").Visible; Confirm("Artist").PerformClick(); },
                () => Field<Label>(Top()!, "lblReleaseResults").Text == "Found 1 of 2 releases." && Tracks().Items.Count == 3),
            When<frmSearchMBProgressive>(f => Confirm("Release").PerformClick(), () => Confirm("Release").Enabled),
            When<frmSearchMBProgressive>(f => Tracks().SelectedIndex = 1, () => Confirm("Track").Enabled),
            // Confirmed once the track's cover preview has arrived, as a user sees it before confirming.
            When<frmSearchMBProgressive>(f => Confirm("Track").PerformClick(), () => Field<PictureBox>(Top()!, "picCoverArt").Image != null),
            Accept,
            RowShows("Sol de Noche"));
        // The written artist credit joins the featured artist onto the tagged one, and Pictures
        // counts APIC frames, so 1 means the cover previewed before confirming was saved with the
        // tags.
        var tags = Tags(mp3);
        Assert.Equal(("Sol de Noche", "Mira Sol feat. Kofi Adeyemi", "Noches", "2011", "flamenco", 1), (tags.Title, tags.Artist, tags.Album, tags.Year, tags.Genre, tags.Pictures));
        // The recording id lands in a TXXX frame described "MusicBrainz Recording Id", read back
        // through UserTexts.
        Assert.Equal("dddddddd-0000-4000-8000-000000000004", tags.Texts["MusicBrainz Recording Id"]);
        Assert.False(more);
    }

    [Fact]
    public void AudioSearch_FingerprintsTheFile_AndWritesTheChosenRecording()
    {
        string mp3 = Path.Combine(NewFolder(), "track.mp3");
        // The fingerprint search matches the audio, so a recording from StandInHost is copied in
        // place of a generated tone.
        File.Copy(StandInHost.File("sol-de-noche.mp3"), mp3);
        // found is filled inside a step and checked only once MainWindow has returned.
        string[] found = [];
        ListBox Results() => Field<ListBox>(Top()!, "lstMBResults");
        MainWindow([mp3],
            Search("Audio Search MusicBrainz", mp3),
            When<frmSearchMBAudio>(f =>
            {
                // The chosen result is picked by its title rather than by its position, as the
                // order of the list is not relied on.
                found = Results().Items.Cast<MBResultAudio>().Select(r => r.Title).ToArray();
                Results().SelectedIndex = Array.IndexOf(found, "Alegrías");
                Field<Button>(f, "btnConfirmTrack").PerformClick();
            }, () => Field<Button>(Top()!, "btnConfirmTrack").Enabled),
            Accept,
            RowShows("Alegrías"));
        // Two recordings match the fingerprint, and sorting keeps the check independent of the
        // order they were listed in.
        Assert.Equal(new[] { "Alegrías", "Sol de Noche" }, found.OrderBy(t => t));
        var tags = Tags(mp3);
        Assert.Equal(("Alegrías", "Mira Sol", "Noches", "flamenco"), (tags.Title, tags.Artist, tags.Album, tags.Genre));
        // The fingerprint computed during the search is stored as its own TXXX frame, alongside
        // the chosen recording's id.
        Assert.StartsWith("AQAA", tags.Texts["CHROMAPRINT_FINGERPRINT"]);
        Assert.Equal("dddddddd-0000-4000-8000-000000000005", tags.Texts["MusicBrainz Recording Id"]);
    }

    [Fact]
    public void BatchAudioSearch_FingerprintsAll_ThenTagsTheFirstAndMovesOn()
    {
        string dir = NewFolder(), first = Path.Combine(dir, "1.mp3"), second = Path.Combine(dir, "2.mp3");
        File.Copy(StandInHost.File("harbour-song.mp3"), first);
        File.Copy(StandInHost.File("paper-moon.mp3"), second);
        string secondFile = "";
        Button Named(string name) => Field<Button>(Top()!, name);
        // Process fingerprints both files, and the first result is confirmed for 1.mp3. After
        // Accept the window moves on, so the later step, waiting for Process to be enabled again,
        // reads the next file's name before closing.
        MainWindow([first, second],
            Search("Batch Audio Search", first),
            When<frmSearchMBAudioBatch>(f => Named("btnProcess").PerformClick(), () => Named("btnProcess").Enabled),
            When<frmSearchMBAudioBatch>(f => { Field<ListBox>(f, "lstMBResults").SelectedIndex = 0; Named("btnConfirmTrack").PerformClick(); }, () => Named("btnConfirmTrack").Enabled),
            Accept,
            When<frmSearchMBAudioBatch>(f => { secondFile = Field<Label>(f, "lblCurrentFile").Text; f.Close(); }, () => Named("btnProcess").Enabled),
            RowShows("Harbour Song"));
        Assert.Equal("2.mp3", secondFile);
        var tags = Tags(first);
        Assert.Equal(("Harbour Song", "The Lanterns", "eeeeeeee-0000-4000-8000-000000000001"), (tags.Title, tags.Artist, tags.Texts["Acoustid Id"]));
        // Only the fingerprint frame reaches the second file: the batch fingerprinted it, but the
        // window was closed before any recording was confirmed for it.
        Assert.Equal(new[] { "CHROMAPRINT_FINGERPRINT" }, Tags(second).Texts.Keys);
    }

    [Fact]
    public void SearchDances_FindsTheTitlesDance_AndWritesItInHebrew()
    {
        string mp3 = ToneMp3(Path.Combine(NewFolder(), "a.mp3"), title: "hora");
        ListBox Versions() => Field<ListBox>(Top()!, "lstVersions");
        // The search comes from the cache of an earlier one while the catalogue is down, so the versions fail;
        // once it is up, searching again with the same text loads them.
        int port = StandInHost.FreePort();
        var catalogue = WebStandIn.StandIn.Start(port);
        SettingsManager.Current.IxrarioCatalogUrl = catalogue.Url;
        SettingsManager.Save();
        // Blocking on the async call makes sure the cache is filled before the server is disposed
        // on the next line.
        IxrarioDances.SearchAsync("hora", 0, default).GetAwaiter().GetResult();
        catalogue.Dispose();
        MainWindow([mp3],
            Search("Search Dances", mp3),
            When<frmSearchDances>(f =>
            {
                // The catalogue is restarted on the same port, then Enter is sent to the name box.
                // OnKeyDown is protected on Control, hence the call through reflection.
                catalogue = WebStandIn.StandIn.Start(port);
                typeof(Control).GetMethod("OnKeyDown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                    .Invoke(Field<TextBox>(f, "txtName"), [new KeyEventArgs(Keys.Enter)]);
            }, () => Field<ToolStripStatusLabel>(Top()!, "sbStatus").Text.EndsWith("search again.")),
            When<frmSearchDances>(f =>
            {
                // Hebrew is ticked before confirming, and the written title and artist come out in
                // Hebrew, as the assertions below check.
                Field<CheckBox>(f, "chkHebrew").Checked = true;
                Versions().SelectedIndex = 0;
                Field<RoundedButton>(f, "btnConfirm").PerformClick();
            }, () => Versions().Items.Count == 2),
            Accept,
            RowShows("הורה מדורה"));
        // Stops the second server, which would otherwise keep the port.
        catalogue.Dispose();
        var tags = Tags(mp3);
        // ID_DK holds the dance's catalogue number as a user text frame.
        Assert.Equal(("הורה מדורה", "רבקה שטורמן", "1951", "101"), (tags.Title, tags.Artist, tags.Year, tags.Texts["ID_DK"]));
    }

    [Fact]
    public void AudioSearchIxrario_IdentifiesTheFile_AndWritesItsDanceAndTrack()
    {
        string mp3 = Path.Combine(NewFolder(), "track.mp3");
        File.Copy(StandInHost.File("sol-de-noche.mp3"), mp3);
        string summary = "";
        MainWindow([mp3],
            Search("Audio Search Ixrario", mp3),
            When<frmSearchIxrarioAudio>(f => { summary = Field<Label>(f, "lblSummary").Text; Field<RoundedButton>(f, "btnConfirm").PerformClick(); },
                () => Field<RoundedButton>(Top()!, "btnConfirm").Enabled),
            Accept,
            RowShows("Mayim Mayim (line)"));
        // The summary label is read before Confirm is clicked, while the window is still open.
        Assert.Equal("Ixrario knows this track.", summary);
        var tags = Tags(mp3);
        // The dance id and the track id go into separate TXXX frames, and ID_DK is compared as the
        // whole stored string.
        Assert.Equal(("102+1022", "trk-2"), (tags.Texts["ID_DK"], tags.Texts["Ixrario Track Id"]));
    }

    // ---- helpers ----

    // Once the main window has selected the file, opens the Search Online panel and clicks the button.
    private static (Func<bool>, Action) Search(string button, string file) => When<frmExplore>(m =>
    {
        // btnSearchOnline is a CheckBox used as a toggle: pressing it opens the panel, and the
        // RoundedButton is then found by its text. Single fails the step if no button, or more
        // than one, carries that text.
        Press(Field<CheckBox>(m, "btnSearchOnline"));
        Press(All(m).OfType<RoundedButton>().Single(b => b.Text == button));
    }, () => Field<TextBox>(Main(), "txtSelected").Text == file);

    /// <summary>
    /// Confirms the write through the confirm window's default button, as pressing Enter would.
    /// </summary>
    private static (Func<bool>, Action) Accept => When<frmConfirmTagWrite>(d => ((Button)d.AcceptButton).PerformClick());

    // Once the main window's row shows the title written, closes it.
    private static (Func<bool>, Action) RowShows(string title) => When<frmExplore>(m => m.Close(), () => Main()._virtualRows.Any(v => v.Title == title));

    /// <summary>
    /// Holds the tag values read back after the chain: Pictures is the APIC frame count, and Texts
    /// maps each TXXX description to its value.
    /// </summary>
    private record Written(string Title, string Artist, string Album, string Year, string Genre, int Pictures, Dictionary<string, string> Texts);

    /// <summary>
    /// Read analyses the file under AudioGenieGate's lock, and the AudioGenie4 getters are read
    /// inside its callback. UserTexts uses ToDictionary, which throws if two TXXX frames share a
    /// description.
    /// </summary>
    private static Written Tags(string mp3) => Read(mp3, () => new Written(AudioGenie4.ID3V2Title, AudioGenie4.ID3V2Artist,
        AudioGenie4.ID3V2Album, AudioGenie4.ID3V2Year, AudioGenie4.ID3V2Genre, AudioGenie4.ID3V2GetFrameCount(ID3V2FRAMES.ID3F_APIC), UserTexts()));
}
