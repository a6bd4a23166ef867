using System.Reflection;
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
        using var host = Open(out string mp3);
        var (play, bar) = (host.Get<FluentButton>("btnPlayStop"), host.Get<ModernProgressBar>("tbProgress"));
        (string, string) Times() => (host.Get<Label>("lblPos").Text, host.Get<Label>("lblLength").Text);

        host.Do(play.PerformClick);
        Assert.Equal(3, host.Do(() => play.ImageIndex));
        host.WaitFor(() => Times() == ("00:01", "00:10") && bar.Value >= 500);

        host.Do(play.PerformClick);
        Assert.Equal((2, 0, ("00:00", "00:00")), host.Do(() => (play.ImageIndex, bar.Value, Times())));

        // A length of a day or more keeps its days in the hours: the file's Info header now counts 25 hours of frames.
        byte[] bytes = File.ReadAllBytes(mp3);
        int frames = (int)(25 * 3600 * 44100L / 1152) + 1, at = System.Text.Encoding.ASCII.GetString(bytes).IndexOf("Info", StringComparison.Ordinal) + 8;
        for (int i = 0; i < 4; i++)
            bytes[at + i] = (byte)(frames >> (24 - 8 * i));
        File.WriteAllBytes(mp3, bytes);
        host.Do(play.PerformClick);
        host.WaitFor(() => Times().Item2 == "25:00:00");
        host.Do(play.PerformClick);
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
        // In the dark palette, whose text is white, the chosen provider stays readable on its light pill.
        var palette = typeof(Fluent).GetField("_dark", BindingFlags.NonPublic | BindingFlags.Static)!;
        object started = palette.GetValue(null)!;
        palette.SetValue(null, 1);
        using var host = Open(out _);
        palette.SetValue(null, started);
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
        Assert.True(host.Do(() => Math.Abs(selector.ForeColor.GetBrightness() - selector.PillColor.GetBrightness())) > 0.5f);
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
