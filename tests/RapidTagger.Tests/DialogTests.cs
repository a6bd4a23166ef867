/*
 * Opens the tag dialogs on MP3s made with ffmpeg or built frame by frame, and drives them on the
 * UI thread. Drive gets the call that opens a window plus When steps, each naming a window type,
 * the actions to take on it and, in some steps, a condition to wait for first. Results are
 * captured into locals and asserted after Ui returns, and the file is then read back through
 * AudioGenie4 to see what was really written. The Tags, AddTxxx, Grid, SelectedValue and Select
 * helpers reach the dialogs' private controls by field name.
 */
using AudioGenie;
using TenTec.Windows.iGridLib;
using Xunit;
using static RapidTagger.Tests.TestMedia;
using static RapidTagger.Tests.UiThread;

namespace RapidTagger.Tests;

// The tag dialogs, opened as their callers open them and driven through their controls.
[Collection(nameof(ProcessWide))]
public class DialogTests : FreshDataHome
{
    /// <summary>
    /// xUnit builds a new instance for every test, so settings are loaded afresh before each one.
    /// </summary>
    public DialogTests() => SettingsManager.Load();

    [Fact]
    public void ConfirmTagWrite_WritesNothingItself_AndCancelLeavesTheFile()
    {
        // An ID3v2.4 file keeps its year in TDRC, where the write leaves a same year alone: no Year row.
        string mp3 = Ffmpeg(Path.Combine(NewFolder(), "a.mp3"), "-f lavfi -i sine=duration=3 -c:a libmp3lame -id3v2_version 4 -metadata title=Tone -metadata date=1999");
        // Filled on the UI thread and asserted only after Ui returns.
        string[][]? shown = null;
        string? titleWhileOpen = null;
        var status = new ToolStripStatusLabel();
        bool written = false;
        Ui(() =>
        {
            using var picker = new Picker(mp3);
            Drive(() => picker.Confirm(status),
                When<frmConfirmTagWrite>(d =>
                {
                    // Each confirm row as its subitems' texts; the later check expects one row of
                    // field, current value and new value.
                    shown = d.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>().Select(i => i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray()).ToArray();
                    // Read while the dialog is still up, showing the confirm step has not written
                    // anything yet.
                    titleWhileOpen = Tags(mp3).Title;
                    ((Button)d.CancelButton).PerformClick();
                }));
            Assert.Equal("Tag write cancelled by user.", status.Text);
            Assert.Equal("Tone", Tags(mp3).Title);

            // The second pass accepts; a non-null SelectedTagData afterwards is taken as the write
            // having gone ahead, and the file then holds New Title.
            Drive(() => picker.Confirm(status), When<frmConfirmTagWrite>(d => ((Button)d.AcceptButton).PerformClick()));
            written = picker.SelectedTagData != null;
        });
        Assert.Equal(new[] { new[] { "Title", "Tone", "New Title" } }, shown);
        Assert.Equal("Tone", titleWhileOpen);
        Assert.True(written);
        Assert.Equal("New Title", Tags(mp3).Title);
    }

    [Fact]
    public void AddFrame_WritesATxxx_AndADuplicateDescriptionAborts()
    {
        string mp3 = ToneMp3(Path.Combine(NewFolder(), "a.mp3"));
        frmAddFrame? first = null, second = null;
        string? selectedAfterAdd = null, selectedAfterDuplicate = null;
        Ui(() =>
        {
            using var surgery = new frmSurgery(mp3, SystemColors.Control, SystemColors.ControlText, "Light");
            // Timed from the first write, so the next Add click waits past the double-click window
            // noted below.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            Drive(() => surgery.ShowDialog(),
                When<frmSurgery>(s => Field<ToolStripButton>(s, "btnAddFrame").PerformClick()),
                When<frmAddFrame>(d => { first = d; AddTxxx(d, "Mood", "Calm"); }),
                // Surgery selects the added frame once the add window's ShowDialog has returned, before it disposes it.
                When<frmSurgery>(s => { selectedAfterAdd = SelectedValue(s); clock.Restart(); }, () => first!.IsDisposed),
                // Surgery drops a second click within the double-click time of the first write.
                When<frmSurgery>(s => Field<ToolStripButton>(s, "btnAddFrame").PerformClick(), () => clock.ElapsedMilliseconds > SystemInformation.DoubleClickTime + 200),
                When<frmAddFrame>(d => { second = d; AddTxxx(d, "mood", "Other"); }),
                When<frmFancyMessage>(m => ((Button)m.AcceptButton).PerformClick()),
                When<frmSurgery>(s => { selectedAfterDuplicate = SelectedValue(s); s.Close(); }, () => second!.IsDisposed));
        });
        // The first add succeeds with its frame and description; the second, whose description
        // differs only in case, returns Abort and reports the clash instead.
        Assert.Equal((DialogResult.OK, "TXXX", "Mood"), (first!.DialogResult, first.AddedFrameId, first.AddedFrameDescription));
        Assert.Equal((DialogResult.Abort, "TXXX", "mood"), (second!.DialogResult, second.DuplicateFrameId, second.DuplicateDescription));
        // The selection stays on the Calm frame after the aborted add, as nothing new was added to
        // select.
        Assert.Equal(("Calm", "Calm"), (selectedAfterAdd, selectedAfterDuplicate));
        // Only one TXXX survives, keeping the first add's casing.
        Assert.Equal(new[] { ("Mood", "Calm") }, Tags(mp3).UserTexts);
    }

    [Fact]
    public void Surgery_EditsAFrame_ThenDeletesAnother()
    {
        // Two comments with no description: the second can go, as the first alone is written back.
        string mp3 = Mp3WithV23Tag(Path.Combine(NewFolder(), "a.mp3"), ("TIT2", Latin1("Tone")), ("TPE1", Latin1("Tester")),
            ("TSSE", Latin1("Lavf")), ("COMM", Latin1("eng", "main")), ("COMM", Latin1("deu", "alt")));
        Ui(() =>
        {
            using var surgery = new frmSurgery(mp3, SystemColors.Control, SystemColors.ControlText, "Light");
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // Steps guarded by this wait until the double-click time plus 200 ms has passed since
            // the clock's last restart, which each step does after its write.
            Func<bool> writable = () => clock.ElapsedMilliseconds > SystemInformation.DoubleClickTime + 200;
            Drive(() => surgery.ShowDialog(),
                When<frmSurgery>(s =>
                {
                    // Picks the row by frame id alone, which must match exactly one row.
                    Select(s, "TIT2");
                    Field<TextBox>(s, "txtValue").Text = "Edited";
                    Field<Button>(s, "btnUpdateValue").PerformClick();
                    clock.Restart();
                }),
                When<frmSurgery>(s => { Select(s, "TSSE"); Field<Button>(s, "btnRemoveFrame").PerformClick(); clock.Restart(); }, writable),
                When<frmSurgery>(s => { Select(s, "COMM", "alt"); Field<Button>(s, "btnRemoveFrame").PerformClick(); s.Close(); }, writable));
        });
        var tags = Tags(mp3);
        // Title edited, artist untouched, and the removed TSSE reads back as an empty encoder.
        Assert.Equal(("Edited", "Tester", ""), (tags.Title, tags.Artist, tags.Encoder));
        // The German comment is gone; the English one, with its empty description, remains.
        Assert.Equal(new[] { "main" }, Comments(mp3));

        // Of three comments, two described "Notes": the German one takes a new description, as nothing then merges.
        string notes = Mp3WithV23Tag(Path.Combine(NewFolder(), "b.mp3"), ("COMM", Latin1("eng", "main")),
            ("COMM", Latin1("engNotes", "english notes")), ("COMM", Latin1("deuNotes", "deutsche notizen")));
        Ui(() =>
        {
            using var surgery = new frmSurgery(notes, SystemColors.Control, SystemColors.ControlText, "Light");
            Drive(() => surgery.ShowDialog(), When<frmSurgery>(s =>
            {
                // Chosen by value, as all three rows share the COMM id.
                Select(s, "COMM", "deutsche notizen");
                Field<TextBox>(s, "txtDescValue").Text = "Notizen";
                Field<Button>(s, "btnUpdateValue").PerformClick();
                s.Close();
            }));
        });
        // Read in order by index 1 to 3: the strings given as engNotes and deuNotes came back with
        // description Notes, and only the edited German comment's description changed, to Notizen,
        // while its text and the other two stay.
        Assert.Equal(new[] { ("", "main"), ("Notes", "english notes"), ("Notizen", "deutsche notizen") }, Read(notes, () =>
            Enumerable.Range(1, 3).Select(i => (AudioGenie4.ID3V2GetCommentDescription((short)i), AudioGenie4.ID3V2GetComment((short)i))).ToArray()));
    }

    [Fact]
    public void ConvertTag_FromV23ToV24()
    {
        string mp3 = ToneMp3(Path.Combine(NewFolder(), "a.mp3"));
        DialogResult result = DialogResult.None;
        Ui(() =>
        {
            using var dialog = new frmConvertTag(mp3, SystemColors.Control, SystemColors.ControlText, "Light");
            // Pressing Save ends the dialog; ShowDialog's result is kept for the check.
            Drive(() => result = dialog.ShowDialog(), When<frmConvertTag>(d => Field<Button>(d, "btnSave").PerformClick()));
        });
        Assert.Equal(DialogResult.OK, result);
        // The tag now reports 2.4.0, with title and artist carried over.
        Assert.Equal(("2.4.0", "Tone", "Tester"), (Tags(mp3).Version, Tags(mp3).Title, Tags(mp3).Artist));
    }

    [Fact]
    public void EraseFingerprints_RemovesOnlyTheChosenFrames()
    {
        string mp3 = ToneMp3(Path.Combine(NewFolder(), "a.mp3"));
        Edit(mp3, () =>
        {
            // Three descriptions line up with the dialog's three erase choices; Other matches none
            // and must survive.
            foreach (var (desc, value) in new[] { ("CHROMAPRINT_FINGERPRINT", "AQAA"), ("Acoustid Id", "aid"), ("Ixrario Track Id", "7"), ("Other", "x") })
                AudioGenie4.ID3V2AddUserText(desc, value);
        });
        var paths = new List<string> { mp3 };
        Ui(() =>
        {
            using var confirm = new frmToolEraseConfirm(paths.Count);
            Drive(() => confirm.ShowDialog(), When<frmToolEraseConfirm>(d =>
            {
                // Only the AcoustID choice is unticked, found by the start of its text.
                d.Controls.OfType<CheckBox>().Single(c => c.Text.StartsWith("AcoustID")).Checked = false;
                ((Button)d.AcceptButton).PerformClick();
            }));
            Assert.Equal((DialogResult.OK, true, false, true), (confirm.DialogResult, confirm.EraseChromaprint, confirm.EraseAcoustId, confirm.EraseIxrarioId));
            // The progress window erases with the three flags read back from the confirm dialog.
            using var progress = new frmToolEraseProgress(paths, confirm.EraseChromaprint, confirm.EraseAcoustId, confirm.EraseIxrarioId);
            Drive(() => progress.ShowDialog(), CloseWhenDone<frmToolEraseProgress>());
        });
        // The unticked AcoustID text and the unrelated one remain, in their original order.
        Assert.Equal(new[] { ("Acoustid Id", "aid"), ("Other", "x") }, Tags(mp3).UserTexts);
    }

    [Fact]
    public void EraseArt_RemovesTheMp3sPictures()
    {
        string mp3 = ToneMp3(Path.Combine(NewFolder(), "a.mp3"));
        // An 8x8 red PNG from ffmpeg supplies the picture bytes.
        byte[] png = File.ReadAllBytes(Ffmpeg(Path.Combine(NewFolder(), "c.png"), "-f lavfi -i color=c=red:s=8x8 -frames:v 1"));
        Edit(mp3, () =>
        {
            // Picture types 3 and 4 are the ID3v2 front and back cover types.
            AudioGenie4.ID3V2AddPictureArray(png, "Cover front", 3);
            AudioGenie4.ID3V2AddPictureArray(png, "Back", 4);
        });
        var paths = new List<string> { mp3 };
        Ui(() =>
        {
            using var confirm = new frmEraseArt(paths);
            Drive(() => confirm.ShowDialog(), When<frmEraseArt>(d => ((Button)d.AcceptButton).PerformClick()));
            Assert.Equal(DialogResult.OK, confirm.DialogResult);
            using var progress = new frmEraseArtProgress(paths);
            Drive(() => progress.ShowDialog(), CloseWhenDone<frmEraseArtProgress>());
        });
        // No APIC frames remain and the title is untouched.
        Assert.Equal((0, "Tone"), (Tags(mp3).Pictures, Tags(mp3).Title));
    }

    [Fact]
    public void ExploreMB_LooksUpARecording_AndShowsTheJson()
    {
        string server = StandInHost.Use().MusicBrainzBaseUrl;
        string json = "", url = "";
        frmExploreMB? explorer = null;
        Ui(() =>
        {
            // Modeless, as Tools opens it: the window is shown, then pumped until it has closed.
            explorer = new frmExploreMB();
            // The loop keeps messages flowing until the form is disposed, which Close does for a
            // window opened with Show.
            Drive(() => { explorer.Show(); while (!explorer.IsDisposed) { Application.DoEvents(); Thread.Sleep(10); } },
                When<frmExploreMB>(f =>
                {
                    Field<ComboBox>(f, "cmbEntity").Text = "recording";
                    Field<TextBox>(f, "txtQuery").Text = "dddddddd-0000-4000-8000-000000000001";
                    Field<TextBox>(f, "txtInc").Text = "artists";
                    ((Button)f.AcceptButton).PerformClick();
                }),
                When<frmExploreMB>(f => { json = Field<RichTextBox>(f, "rtbJson").Text; url = Field<TextBox>(f, "txtUrl").Text; f.Close(); },
                    () => Field<Label>(Top()!, "lblStatus").Text.EndsWith("characters")));
        });
        // The request URL is the base, entity and id, then the inc list and fmt=json.
        Assert.Equal(server + "/recording/dddddddd-0000-4000-8000-000000000001?inc=artists&fmt=json", url);
        Assert.Contains("\"title\": \"Harbour Song\"", json);
        Assert.Contains("The Lanterns", json);
        // Closing the modeless window disposed it.
        Assert.True(explorer!.IsDisposed);
    }

    // ---- helpers ----

    // A dance picker as the dance dialogs are: it confirms, then writes through the shared base.
    private sealed class Picker : DanceSearchFormBase
    {
        /// <summary>
        /// Sets the file the shared base confirms and writes to.
        /// </summary>
        public Picker(string path) => SourcePath = path;
        /// <summary>
        /// The fill sets Title and Year; Year 1999 equals the file's date, so the confirm list
        /// shows only the Title change.
        /// </summary>
        public void Confirm(ToolStripStatusLabel status) => ConfirmAndWrite(null, status, null, fillWithoutDance: d => (d.Title, d.Year) = ("New Title", "1999"));
    }

    private record TagsRead(string Version, string Title, string Artist, string Encoder, int Pictures, (string, string)[] UserTexts);

    /// <summary>
    /// Opens the file through Read and collects version, title, artist, TSSE text, the APIC count
    /// and every TXXX pair, read by index from 1.
    /// </summary>
    private static TagsRead Tags(string mp3) => Read(mp3, () => new TagsRead(AudioGenie4.ID3V2GetVersion(), AudioGenie4.ID3V2Title, AudioGenie4.ID3V2Artist,
        AudioGenie4.ID3V2GetTextFrame(ID3V2FRAMES.ID3F_TSSE), AudioGenie4.ID3V2GetFrameCount(ID3V2FRAMES.ID3F_APIC),
        Enumerable.Range(1, AudioGenie4.ID3V2GetFrameCount(ID3V2FRAMES.ID3F_TXXX)).Select(i => (AudioGenie4.ID3V2GetUserTextDescription((short)i), AudioGenie4.ID3V2GetUserText((short)i))).ToArray()));

    private static void AddTxxx(frmAddFrame dialog, string description, string value)
    {
        var frames = Field<ComboBox>(dialog, "cmbFrame");
        // Selects the frame list entry starting with "TXXX "; the space means only an entry whose
        // id is exactly TXXX matches.
        frames.SelectedIndex = frames.Items.Cast<object>().ToList().FindIndex(i => i.ToString()!.StartsWith("TXXX "));
        Field<TextBox>(dialog, "txtDesc").Text = description;
        Field<TextBox>(dialog, "txtValue").Text = value;
        // Cancel must lie within the client width, so the layout has not pushed it off the window.
        Assert.InRange(Field<Button>(dialog, "btnCancel").Right, 0, dialog.ClientSize.Width);
        Field<Button>(dialog, "btnOK").PerformClick();
    }

    private static iGrid Grid(frmSurgery surgery) => Field<iGrid>(surgery, "gridFrames");

    /// <summary>
    /// Empty string when no row is current or its Value cell is null.
    /// </summary>
    private static string SelectedValue(frmSurgery surgery) => Grid(surgery).CurRow?.Cells["Value"].Value?.ToString() ?? "";

    /// <summary>
    /// Single throws unless exactly one row matches the frame id and, when given, the value, so an
    /// ambiguous pick fails the test.
    /// </summary>
    private static void Select(frmSurgery surgery, string frameId, string? value = null) =>
        Grid(surgery).CurRow = Grid(surgery).Rows.Cast<iGRow>().Single(r => r.Cells["FrameId"].Value?.ToString() == frameId
            && (value == null || r.Cells["Value"].Value?.ToString() == value));
}
