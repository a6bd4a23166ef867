using System.Reflection;
using AudioGenie;
using TenTec.Windows.iGridLib;
using Xunit;

namespace RapidTagger.Tests;

/// <summary>
/// The main window's metadata cards of the selected file, and its side tag editors. Alone, as the
/// window's settings folder is the process's: a window test beside the player's full-screen test
/// can make that one miss its resize notices.
/// </summary>
[Collection(nameof(ProcessWide))]
public class ExploreTagCardsTests
{
    // An MP3 with an ID3v2.3 tag and a red cover, an ID3v1 tag and an APE tag; and a tagged FLAC.
    private static (string Mp3, string Flac) Files()
    {
        string dir = TestMedia.NewFolder();
        string mp3 = TestMedia.Ffmpeg(Path.Combine(dir, "harbour.mp3"), "-f lavfi -i \"sine=frequency=440:duration=1\" "
            + "-f lavfi -i \"color=c=red:s=32x32:d=0.04\" -map 0:a -map 1:v -c:a libmp3lame -c:v png "
            + "-id3v2_version 3 -write_id3v1 1 -metadata title=Harbour -metadata artist=Band");
        lock (AudioGenieGate.Sync)
        {
            AudioGenie4.AUDIOAnalyzeFile(mp3);
            AudioGenie4.APESetUserItem("Ixrario Track Id", "T-42");
            Assert.True(AudioGenie4.APESaveChanges());
        }
        string flac = TestMedia.Ffmpeg(Path.Combine(dir, "river.flac"), "-f lavfi -i \"sine=frequency=440:duration=1\" -metadata title=River -metadata artist=Band");
        return (mp3, flac);
    }

    private static T Field<T>(object owner, string name)
        => (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    private static string Text(ExploreHost host, string label) => host.Do(() => host.Get<Label>(label).Text);

    private static void Select(ExploreHost host, string path)
        => host.Do(() => host.Get<iGrid>("fGrid").SetCurRow(host.Form._virtualRows.FindIndex(v => v.Path == path)));

    // The field box beside a label in one of the field editors.
    private static TextBox Box(Control editor, string label)
    {
        var table = editor.Controls.OfType<TableLayoutPanel>().Single();
        var caption = table.Controls.OfType<Label>().Single(l => l.Text == label + ":");
        return (TextBox)table.GetControlFromPosition(1, table.GetRow(caption))!;
    }

    [Fact]
    public void SelectedFile_FillsItsCards()
    {
        var (mp3, flac) = Files();
        using var host = new ExploreHost(mp3, flac);
        host.WaitFor(() => host.Form._virtualRows.Count == 2);
        Select(host, mp3);

        Assert.Contains("Title: Harbour", Text(host, "lblId3v2Data"));
        Assert.Equal("ID3v2.3.0", Text(host, "lblId3v2Footer"));
        // Tag text and file names are shown as they are: an "&" is no mnemonic.
        Assert.DoesNotContain(host.Do(() => new[] { "lblId3v2Data", "lblId3v2Footer", "lblActiveFilename" }.Select(l => host.Get<Label>(l))), l => l.UseMnemonic);
        Assert.Contains("Artist: Band", Text(host, "lblId3v1Data"));
        Assert.Equal("Ixrario Track Id: T-42", Text(host, "lblApeData"));
        Assert.Contains("Bitrate: 64 kbps", Text(host, "lblMetaData"));
        // The cover is the tag's red picture, not the no-art placeholder.
        Color cover = host.Do(() => ((Bitmap)host.Get<PictureBox>("picId3v2").Image).GetPixel(10, 10));
        Assert.True(cover.R > 200 && cover.G < 50 && cover.B < 50, cover.ToString());
        Assert.False(host.Do(() => host.Get<RoundedCard>("pnlFormatTags").Visible));

        Select(host, flac);
        Assert.True(host.Do(() => host.Get<RoundedCard>("pnlFormatTags").Visible && !host.Get<Panel>("pnlId3v2").Visible));
        Assert.Contains("Title: River", Text(host, "lblFormatTagsData"));
        Assert.Equal("Vorbis comment", Text(host, "lblFormatTagsFooter"));
        Assert.Equal("FLAC", Text(host, "lblMetaFooter"));
    }

    [Fact]
    public void Editors_SaveTheFile_AndRefreshRowAndCards()
    {
        var (mp3, flac) = Files();
        TestMedia.Edit(mp3, () =>
        {
            AudioGenie4.ID3V2AddUserText("", "blankval");
            AudioGenie4.ID3V2AddUserText("Mood", "Calm");
        });
        using var host = new ExploreHost(mp3, flac);
        host.WaitFor(() => host.Form._virtualRows.Count == 2);
        Select(host, mp3);

        // ID3v2: the card's edit button opens the editor; OK saves and closes it. Both user texts'
        // values are cleared, which removes them (the one with no description too).
        host.Raise(host.Get<Label>("btnEditId3v2Card"), "OnClick", EventArgs.Empty);
        var v2 = host.Get<TagEditorId3v2>("_tagEditorV2");
        var userTexts = host.Do(() => Field<iGrid>(v2, "gridTXXX"));
        for (int row = 0; row < 2; row++)
        {
            host.Do(() => userTexts.SetCurCell(row, 1));
            host.Raise(userTexts, "OnKeyDown", new KeyEventArgs(Keys.F2));
            var cell = host.Do(() => userTexts.Controls.OfType<TextBox>().Single());
            host.Do(() => cell.Text = "");
            host.Raise(cell, "OnKeyDown", new KeyEventArgs(Keys.Enter));
        }
        host.Do(() =>
        {
            Field<TextBox>(v2, "txtTitle").Text = "Harbour Lights";
            Field<Button>(v2, "btnOK").PerformClick();
        });
        Assert.Equal("Harbour Lights", TestMedia.Read(mp3, () => AudioGenie4.ID3V2Title));
        Assert.Equal(0, TestMedia.Read(mp3, () => AudioGenie4.ID3V2GetFrameCount(ID3V2FRAMES.ID3F_TXXX)));
        Assert.Equal("Harbour Lights", host.Do(() => host.Form._virtualRows.Single(v => v.Path == mp3).Title));
        Assert.Contains("Title: Harbour Lights", Text(host, "lblId3v2Data"));
        Assert.False(host.Do(() => host.Get<Panel>("pnlTagEditor").Visible));

        // ID3v1 the same; Apply keeps the editor open on the file.
        host.Raise(host.Get<Label>("btnEditId3v1Card"), "OnClick", EventArgs.Empty);
        host.Do(() =>
        {
            var editor = host.Get<TagEditorId3v1>("_tagEditorV1");
            Box(editor, "Title").Text = "Harbour v1";
            Box(editor, "Year").Text = "1999";
            editor.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<Button>()).Single(b => b.Text == "Apply").PerformClick();
        });
        Assert.Equal("Harbour v1|1999", TestMedia.Read(mp3, () => AudioGenie4.ID3V1Title + "|" + AudioGenie4.ID3V1Year));
        Assert.Contains("Title: Harbour v1", Text(host, "lblId3v1Data"));
        Assert.Equal("Harbour Lights", TestMedia.Read(mp3, () => AudioGenie4.ID3V2Title));

        // Following the selection to the FLAC, the panel switches to the metadata editor.
        Select(host, flac);
        host.Do(() =>
        {
            var editor = host.Get<TagEditorMetadata>("_tagEditorMeta");
            Assert.True(editor.Visible);
            Box(editor, "Album").Text = "Delta";
            Assert.True(editor.Save());
        });
        Assert.Equal("Delta", TestMedia.Read(flac, () => AudioGenie4.FLACGetUserItem("ALBUM")));
        Assert.Contains("Album: Delta", Text(host, "lblFormatTagsData"));
        Assert.Equal("Delta", host.Do(() => host.Form._virtualRows.Single(v => v.Path == flac).Album));
    }

    [Fact]
    public void LeavingARowWithUnsavedEdits_AsksFirst()
    {
        var (mp3, flac) = Files();
        using var host = new ExploreHost(mp3, flac);
        host.WaitFor(() => host.Form._virtualRows.Count == 2);
        Select(host, mp3);
        host.Raise(host.Get<Label>("btnEditId3v2Card"), "OnClick", EventArgs.Empty);
        var editor = host.Get<TagEditorId3v2>("_tagEditorV2");
        host.Do(() => Field<TextBox>(editor, "txtTitle").Text = "Unsaved");

        // Moves to the FLAC row as a click would, and answers the question that comes up.
        void MoveAndAnswer(string button)
        {
            var move = host.Form.BeginInvoke(new Action(() => Select(host, flac)));
            host.WaitFor(() => Application.OpenForms.OfType<frmFancyMessage>().Any(f => f.Visible));
            host.Do(() => Application.OpenForms.OfType<frmFancyMessage>().Single().Controls.OfType<FluentButton>().Single(b => b.Text == button).PerformClick());
            host.Form.EndInvoke(move);
        }

        // Cancel keeps the edit, and the grid stays on the file.
        MoveAndAnswer("Cancel");
        Assert.Equal(mp3, host.Do(() => host.Get<TextBox>("txtSelected").Text));
        Assert.Equal(0, host.Do(() => host.Get<iGrid>("fGrid").CurRow.Index));
        Assert.True(host.Do(() => editor.HasUnsavedChanges));

        // Yes saves it, and the row change goes on: the metadata editor follows to the FLAC.
        MoveAndAnswer("Yes");
        Assert.Equal("Unsaved", TestMedia.Read(mp3, () => AudioGenie4.ID3V2Title));
        Assert.Equal(flac, host.Do(() => host.Get<TextBox>("txtSelected").Text));
        Assert.Equal(flac, host.Do(() => host.Get<TagEditorMetadata>("_tagEditorMeta").FilePath));
    }
}
