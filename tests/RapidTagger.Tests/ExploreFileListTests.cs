/*
 * Opens the main window through ExploreHost on generated MP3 and WAV files and checks which rows
 * are listed and in what order: files from the command line, header-click sorting with a
 * Ctrl-built stack that is saved to settings, a dropped folder, the MP3-only view, folder mode,
 * and files handed over by a second launch. Every check first waits until the window's row list
 * reaches the expected count.
 */
using System.Reflection;
using TenTec.Windows.iGridLib;
using Xunit;

namespace RapidTagger.Tests;

/// <summary>The main window's file list: what gets listed, in which order, and the two modes.</summary>
[Collection(nameof(ProcessWide))]
public class ExploreFileListTests
{
    private static string Mp3(string folder, string name, string title = "Tone", string artist = "Tester")
        => TestMedia.ToneMp3(Path.Combine(folder, name), 1, title, artist);

    /// <summary>
    /// A one-second 440 Hz WAV carrying an artist tag, the non-MP3 media in these tests.
    /// </summary>
    private static string Wav(string folder, string name)
        => TestMedia.Ffmpeg(Path.Combine(folder, name), "-f lavfi -i \"sine=frequency=440:duration=1\" -metadata artist=\"Carl Dune\"");

    [Fact]
    public void CommandLineFiles_AreListedWithTheirTags_InNaturalOrder()
    {
        string dir = TestMedia.NewFolder();
        string ten = Mp3(dir, "track10.mp3", "Ten", "Band B");
        string two = Mp3(dir, "track2.mp3", "Two", "Band A");
        // Made but not passed, so only the two named files are listed.
        Mp3(dir, "track3.mp3");

        using var host = new ExploreHost(ten, two);
        host.WaitFor(() => host.Form._virtualRows.Count == 2);

        // Natural order puts track2 before track10, where plain string order would not.
        Assert.Equal(new[] { "track2.mp3", "track10.mp3" }, host.Names());
        Assert.Equal(("Two", "Band A"), host.Do(() => (host.Form._virtualRows[0].Title, host.Form._virtualRows[0].Artist)));
        Assert.Equal(2, host.Get<iGrid>("fGrid").Rows.Count);
        // The first file given becomes the selection.
        host.WaitFor(() => host.Get<TextBox>("txtSelected").Text == ten);
    }

    [Fact]
    public void HeaderClick_SortsByThatColumn_AndCtrlClickStacks()
    {
        string dir = TestMedia.NewFolder();
        // Titles Song 10, 1 and 9 sort differently as text and as numbers, and two rows share the
        // artist Zed.
        string[] files = [Mp3(dir, "a.mp3", "Song 10", "Zed"), Mp3(dir, "b.mp3", "Song 1", "Abe"), Mp3(dir, "c.mp3", "Song 9", "Zed")];
        using var host = new ExploreHost(files);
        host.WaitFor(() => host.Form._virtualRows.Count == 3);
        var grid = host.Get<iGrid>("fGrid");
        // As the grid reports a header click: the column's index and the modifier keys held.
        void Click(string key, Keys modifiers) => host.Do(() =>
        {
            int col = grid.Cols.Cast<iGCol>().ToList().FindIndex(c => c.Key == key);
            // The grid's private ColHdrClick delegate is read by reflection and invoked directly
            // with the column and modifiers.
            var handler = (Delegate)typeof(iGrid).GetField("ColHdrClick", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(grid)!;
            handler.DynamicInvoke(grid, new iGColHdrClickEventArgs(col, modifiers));
        });

        Click("Artist", Keys.None);
        // Artist ascending: Abe's b.mp3 first, then the two Zed rows.
        Assert.Equal(new[] { "b.mp3", "a.mp3", "c.mp3" }, host.Names());
        Click("Title", Keys.Control);
        // Ctrl adds Title as a second key: among the Zed rows Song 9 comes before Song 10, a
        // numeric rather than textual comparison.
        Assert.Equal(new[] { "b.mp3", "c.mp3", "a.mp3" }, host.Names());
        // A plain click on the first sort column turns it around and drops the rest of the stack.
        Click("Artist", Keys.None);
        Assert.Equal(new[] { "a.mp3", "c.mp3", "b.mp3" }, host.Names());
        // The stack is saved as column keys, a leading minus marking descending order.
        Assert.Equal(new List<string> { "-Artist" }, SettingsManager.Current.GridSort);
    }

    [Fact]
    public void DroppedFolder_ListsItsTopLevelMediaFiles()
    {
        string dir = TestMedia.NewFolder();
        Mp3(dir, "one.mp3");
        Wav(dir, "two.wav");
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "not media");
        // A file one folder down, which the drop must not list.
        Mp3(Directory.CreateDirectory(Path.Combine(dir, "sub")).FullName, "deeper.mp3");

        using var host = new ExploreHost();
        var grid = host.Get<iGrid>("fGrid");
        // Calls the grid's protected OnDragDrop with a file drop holding just the folder path.
        host.Raise(grid, "OnDragDrop",
            new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { dir }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));

        host.WaitFor(() => host.Form._virtualRows.Count == 2);
        // notes.txt and sub/deeper.mp3 are left out; the WAV's artist tag is read for its row.
        Assert.Equal(new[] { "one.mp3", "two.wav" }, host.Names());
        Assert.Equal("Carl Dune", host.Do(() => host.Form._virtualRows[1].Artist));
    }

    [Fact]
    public void Mp3OnlyView_DropsOtherFiles()
    {
        string dir = TestMedia.NewFolder();
        Mp3(dir, "keep.mp3");
        Wav(dir, "drop.wav");

        using var host = new ExploreHost(dir);
        host.WaitFor(() => host.Form._virtualRows.Count == 2);
        // The view menu choice filters the rows already listed, leaving the grid with one row.
        host.Do(() => host.Get<ToolStripMenuItem>("mnuViewMediaMp3").PerformClick());

        Assert.Equal(new[] { "keep.mp3" }, host.Names());
        Assert.Equal(1, host.Get<iGrid>("fGrid").Rows.Count);
    }

    [Fact]
    public void FolderMode_ListsTheSelectedFilesFolder()
    {
        // The tree walks down from the root, listing each folder on the way; under the home folder
        // that stays short, where the temporary folder may hold hundreds of folders.
        string parent = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "rt-folder-mode");
        // A fresh GUID-named folder under a fixed parent, which the finally block removes with
        // everything in it.
        string dir = Directory.CreateDirectory(Path.Combine(parent, Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            string given = Mp3(dir, "given.mp3");
            Wav(dir, "other.wav");

            using var host = new ExploreHost(given);
            host.WaitFor(() => host.Get<TextBox>("txtSelected").Text == given);
            host.Raise(host.Get<CheckBox>("btnFolderMode"), "OnClick", EventArgs.Empty);

            // Waits for both the listed rows and the tree's selected node, whose Tag holds the
            // folder path.
            host.WaitFor(() => host.Form._virtualRows.Count == 2 && host.Get<TreeView>("tvwFolders").SelectedNode?.Tag as string == dir);
            Assert.Equal(new[] { "given.mp3", "other.wav" }, host.Names());
            Assert.True(host.Get<Panel>("pnlFolderList").Visible);
        }
        finally
        {
            Directory.Delete(parent, true);
        }
    }

    [Fact]
    public void SecondLaunch_HandsItsFilesToTheRunningWindow()
    {
        string dir = TestMedia.NewFolder();
        string first = Mp3(dir, "first.mp3"), second = Mp3(dir, "second.mp3");

        // This test takes the single-instance claim itself, so it is the running instance that
        // later launches reach.
        using var claim = SingleInstance.Claim();
        Assert.NotNull(claim);
        // Listening starts before the window opens; the window then registers itself as receiver,
        // which ExploreHost's Dispose clears.
        SingleInstance.StartListening();
        using var host = new ExploreHost(first);
        host.WaitFor(() => host.Form._virtualRows.Count == 1);

        // What Main does when another instance holds the claim.
        Assert.True(SingleInstance.SendToRunning([second]));

        host.WaitFor(() => host.Form._virtualRows.Count == 2);
        // The handed-over file is added after the one already listed.
        Assert.Equal(new[] { "first.mp3", "second.mp3" }, host.Names());
    }
}
