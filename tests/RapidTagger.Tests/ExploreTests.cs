using System.Diagnostics;
using Xunit;

namespace RapidTagger.Tests;

/// <summary>The main window, opened on a 10-second MP3 (the first file given, so the selected one), on its own STA thread.</summary>
public sealed class ExploreUi : IDisposable
{
    public frmExplore Form = null!;
    public readonly string Mp3;
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly Thread _thread;

    public ExploreUi()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", TestMedia.NewFolder());
        Mp3 = TestMedia.ToneMp3(Path.Combine(TestMedia.NewFolder(), "song.mp3"), seconds: 10);
        using var shown = new ManualResetEventSlim();
        _thread = new Thread(() =>
        {
            SettingsManager.Load();
            Form = new frmExplore([Mp3]);
            SynchronizationContext.SetSynchronizationContext(new UiContext(Form));
            Form.Shown += (_, _) => shown.Set();
            Application.Run(Form);
        });
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        shown.Wait();
        Assert.True(WaitFor(() => Get<TextBox>("txtSelected").Text == Mp3, 10));
    }

    public T Do<T>(Func<T> f) => (T)Form.Invoke(f);
    public void Do(Action a) => Form.Invoke(a);
    public T Get<T>(string name) where T : Control => (T)Form.Controls.Find(name, true).Single();
    public ToolStripMenuItem Menu(string name) => Do(() => Items(Form.MainMenuStrip.Items).Single(i => i.Name == name));
    private static IEnumerable<ToolStripMenuItem> Items(ToolStripItemCollection items)
        => items.OfType<ToolStripMenuItem>().SelectMany(i => Items(i.DropDownItems).Prepend(i));
    public static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(All).Prepend(c);

    public bool WaitFor(Func<bool> condition, double seconds)
    {
        var sw = Stopwatch.StartNew();
        while (!Do(condition)) { if (sw.Elapsed.TotalSeconds > seconds) return false; Thread.Sleep(20); }
        return true;
    }

    /// <summary>Clicks a menu item whose handler opens a modal window, and waits for that window.</summary>
    public T Open<T>(ToolStripMenuItem item) where T : Form
    {
        Form.BeginInvoke(new Action(item.PerformClick));
        T? window = null;
        Assert.True(WaitFor(() => (window = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible)) != null, 15));
        return window!;
    }

    public void Dispose()
    {
        Do(() => Form.Close());
        _thread.Join();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
    }
}

/// <summary>
/// Mono's WindowsFormsSynchronizationContext posts every await's continuation to the process's first UI
/// thread; a test window on a later thread needs its own.
/// </summary>
internal sealed class UiContext(Control ui) : SynchronizationContext
{
    public override void Post(SendOrPostCallback d, object? state) => ui.BeginInvoke(d, state);
    public override void Send(SendOrPostCallback d, object? state) => ui.Invoke(d, state);
}

[Collection(nameof(ProcessWide))]
public class ExploreTests : IClassFixture<ExploreUi>
{
    private readonly ExploreUi _ui;
    private FluentButton Play => _ui.Get<FluentButton>("btnPlayStop");
    private ModernProgressBar Bar => _ui.Get<ModernProgressBar>("tbProgress");

    public ExploreTests(ExploreUi ui)
    {
        _ui = ui;
        _ui.Do(() => { if (Play.ImageIndex == 3) Play.PerformClick(); });
    }

    [Fact]
    public void Play_MovesThePosition_AndStopResets()
    {
        _ui.Do(() => Play.PerformClick());
        Assert.Equal((3, "00:10"), _ui.Do(() => (Play.ImageIndex, _ui.Get<Label>("lblLength").Text)));
        Assert.True(_ui.WaitFor(() => _ui.Get<Label>("lblPos").Text == "00:01" && Bar.Value >= 500, 5));

        _ui.Do(() => Play.PerformClick());
        Assert.Equal((2, "00:00", "00:00", 0), _ui.Do(() => (Play.ImageIndex, _ui.Get<Label>("lblPos").Text, _ui.Get<Label>("lblLength").Text, Bar.Value)));
    }

    [Fact]
    public void ConvertTag_OpensOnTheSelectedMp3_AndThePlayingFilePlaysOnAfterwards()
    {
        // Stopped: the dialog opens on the selected file, and afterwards nothing starts playing.
        var dialog = _ui.Open<frmConvertTag>(_ui.Menu("mnuEditConvertTag"));
        Assert.Equal(_ui.Mp3, _ui.Do(() => dialog.Controls.Find("lblFilename", true).Single().Text));
        _ui.Do(() => dialog.Close());
        Thread.Sleep(300);
        Assert.Equal(2, _ui.Do(() => Play.ImageIndex));

        // Playing: the tag write stops it (freeing the file), and it plays on from where it was.
        _ui.Do(() => Play.PerformClick());
        Assert.True(_ui.WaitFor(() => Bar.Value >= 1500, 5));
        int before = _ui.Do(() => Bar.Value);
        dialog = _ui.Open<frmConvertTag>(_ui.Menu("mnuEditConvertTag"));
        Assert.Equal((2, 0), _ui.Do(() => (Play.ImageIndex, Bar.Value)));
        _ui.Do(() => dialog.Close());
        Assert.True(_ui.WaitFor(() => Bar.Value > 0, 3));
        Assert.True(_ui.Do(() => Play.ImageIndex == 3 && Bar.Value >= before));
    }

    [Fact]
    public void SearchProvider_ShowsItsSections_AndIsSaved()
    {
        var selector = _ui.Do(() => ExploreUi.All(_ui.Form).OfType<SegmentedSelector>().Single());
        string[] Shown(int provider) => _ui.Do(() =>
        {
            selector.Parent.Parent.Visible = true; // the Search Online panel, as its toggle shows it
            selector.SelectedIndex = provider;
            return selector.Parent.Parent.Controls.OfType<Panel>().Where(p => p.Visible)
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
        string other = Fluent.Dark ? "Light" : "Dark";
        var prompt = _ui.Open<frmFancyMessage>(_ui.Menu("mnuViewTheme" + other));
        _ui.Do(() => prompt.Controls.OfType<FluentButton>().Single(b => b.Text == "No").PerformClick());

        Assert.True(_ui.WaitFor(() => _ui.Menu("mnuViewTheme" + other).Checked && _ui.Form.Visible, 3));
        SettingsManager.Load();
        Assert.Equal(other, SettingsManager.Current.Theme);
    }
}
