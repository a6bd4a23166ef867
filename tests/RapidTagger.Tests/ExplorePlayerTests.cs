using Xunit;

namespace RapidTagger.Tests;

/// <summary>The main window's player, Edit › Convert Tag, the Search Online providers and the theme choice.</summary>
[Collection(nameof(ProcessWide))]
public class ExplorePlayerTests
{
    private static ExploreHost Open(out string mp3)
    {
        mp3 = TestMedia.ToneMp3(Path.Combine(TestMedia.NewFolder(), "song.mp3"), seconds: 10);
        var host = new ExploreHost(mp3);
        string selected = mp3;
        host.WaitFor(() => host.Get<TextBox>("txtSelected").Text == selected);
        return host;
    }

    /// <summary>Clicks a menu item whose handler opens a modal window, and returns that window once shown.</summary>
    private static T Modal<T>(ExploreHost host, ToolStripMenuItem item) where T : Form
    {
        host.Form.BeginInvoke(new Action(item.PerformClick));
        T? window = null;
        host.WaitFor(() => (window = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible)) != null);
        return window!;
    }

    [Fact]
    public void Play_MovesThePosition_AndStopResets()
    {
        using var host = Open(out _);
        var (play, bar) = (host.Get<FluentButton>("btnPlayStop"), host.Get<ModernProgressBar>("tbProgress"));
        (string, string) Times() => (host.Get<Label>("lblPos").Text, host.Get<Label>("lblLength").Text);

        host.Do(play.PerformClick);
        Assert.Equal(3, host.Do(() => play.ImageIndex));
        host.WaitFor(() => Times() == ("00:01", "00:10") && bar.Value >= 500);

        host.Do(play.PerformClick);
        Assert.Equal((2, 0, ("00:00", "00:00")), host.Do(() => (play.ImageIndex, bar.Value, Times())));
    }

    [Fact]
    public void ConvertTag_OpensOnTheSelectedMp3_AndThePlayingFilePlaysOnAfterwards()
    {
        using var host = Open(out string mp3);
        var (play, bar) = (host.Get<FluentButton>("btnPlayStop"), host.Get<ModernProgressBar>("tbProgress"));
        var convert = host.Do(() => host.Get<ToolStripMenuItem>("mnuEdit").DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Text == "Convert Tag..."));

        // Stopped: the dialog opens on the selected file, and afterwards nothing starts playing.
        var dialog = Modal<frmConvertTag>(host, convert);
        Assert.Equal(mp3, host.Do(() => dialog.Controls.Find("lblFilename", true).Single().Text));
        host.Do(dialog.Close);
        Thread.Sleep(300);
        Assert.Equal(2, host.Do(() => play.ImageIndex));

        // Playing: the tag write stops it (freeing the file), then it plays on from where it was.
        host.Do(play.PerformClick);
        host.WaitFor(() => bar.Value >= 1500);
        int before = host.Do(() => bar.Value);
        dialog = Modal<frmConvertTag>(host, convert);
        Assert.Equal((2, 0), host.Do(() => (play.ImageIndex, bar.Value)));
        host.Do(dialog.Close);
        host.WaitFor(() => bar.Value > 0);
        Assert.True(host.Do(() => play.ImageIndex == 3 && bar.Value >= before));
    }

    [Fact]
    public void SearchProvider_ShowsItsSections_AndIsSaved()
    {
        using var host = Open(out _);
        var (selector, side) = (host.Get<SegmentedSelector>("segProviders"), host.Get<Panel>("pnlRightSide"));
        string[] Shown(int provider) => host.Do(() =>
        {
            side.Visible = true; // as the Search Online toggle shows it
            selector.SelectedIndex = provider;
            return side.Controls.OfType<Panel>().Where(p => p.Visible)
                .SelectMany(p => p.Controls.OfType<HeaderLabel>()).Select(h => h.Text).OrderBy(t => t).ToArray();
        });

        Assert.Equal(new[] { "MusicBrainz Search", "MusicBrainz Tools" }, Shown(1));
        Assert.Equal(new[] { "Discogs Search" }, Shown(2));
        SettingsManager.Load();
        Assert.Equal("Discogs", SettingsManager.Current.SearchProvider);
    }

    [Fact]
    public void ThemeChoice_IsSaved_AndARestartOffered()
    {
        using var host = Open(out _);
        // The window keeps the palette it started with, so choosing the other theme asks to restart.
        string other = Fluent.Dark ? "Light" : "Dark";
        var item = host.Get<ToolStripMenuItem>("mnuViewTheme" + other);
        var prompt = Modal<frmFancyMessage>(host, item);
        host.Do(() => prompt.Controls.OfType<FluentButton>().Single(b => b.Text == "No").PerformClick());

        host.WaitFor(() => item.Checked && host.Form.Visible);
        SettingsManager.Load();
        Assert.Equal(other, SettingsManager.Current.Theme);
    }
}
