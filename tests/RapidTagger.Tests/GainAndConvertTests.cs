/*
 * Drives the MP3 gain and convert windows end to end on generated tones. Drive shows a form
 * modally on its own STA thread. On a 100 ms timer it runs one step per tick once the form is
 * visible and ready, and it closes the form after the last step or a failing one. The constructor
 * loads settings from a throwaway data folder.
 */
using System.Threading;
using AudioGenie;
using RapidTagger.Convert;
using RapidTagger.MP3Gain;
using Xunit;

namespace RapidTagger.Tests;

[Collection(nameof(ProcessWide))]
public class GainAndConvertTests
{
    public GainAndConvertTests()
    {
        // Saved so that the override lasts only for SettingsManager.Load; setting null back
        // removes the variable if it was unset.
        string? dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", TestMedia.NewFolder());
        SettingsManager.Load();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
    }

    /// <summary>Shows the window modally on a UI thread; whenever it is up and ready, runs the next step, then closes it.</summary>
    private static void Drive<T>(Func<T> make, Func<T, bool> ready, params Action<T>[] steps) where T : Form
    {
        Exception? error = null;
        var ui = new Thread(() =>
        {
            using T form = make();
            // Mono posts every WinForms await to the UI thread that first used one, which may be another test's,
            // so this window's awaits are posted to the window itself.
            form.Load += (_, _) => SynchronizationContext.SetSynchronizationContext(new PostTo(form));
            // A tick that runs a step returns at once, so ready is checked again before each
            // following step and the form closes on the tick after the last one. A throwing step
            // skips straight to closing instead of leaving the test to time out.
            int next = 0;
            using var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (_, _) =>
            {
                if (!form.Visible || !ready(form)) return;
                try { if (next < steps.Length) { steps[next++](form); return; } }
                catch (Exception ex) { error = ex; }
                timer.Stop();
                form.Close();
            };
            timer.Start();
            // ??= keeps a step's failure rather than one thrown while the dialog unwinds.
            try { form.ShowDialog(); } catch (Exception ex) { error ??= ex; }
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(ui.Join(TimeSpan.FromSeconds(60)), "the window did not close");
        // Rethrown on the test thread, because an assertion failing on the UI thread would not
        // fail the test.
        if (error != null) throw new Xunit.Sdk.XunitException(error.ToString());
    }

    private sealed class PostTo(Control control) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => control.BeginInvoke(d, state);
    }

    private static FluentButton Button(Form form, string text) => form.Controls.OfType<FluentButton>().Single(b => b.Text == text);

    [Fact]
    public void Mp3Gain_AnalysesAppliesAndUndoes_PausingThePlayerAroundWrites()
    {
        string file = TestMedia.ToneMp3(Path.Combine(TestMedia.NewFolder(), "tone.mp3"));
        byte[] original = File.ReadAllBytes(file), applied = [];
        var paused = new List<string>();
        string Status(frmMp3Gain f) => f.Controls.OfType<ListView>().Single().Items[0].SubItems[1].Text;

        // Pause returns 7 and resume asserts that 7 comes back, so each write must hand the paused
        // position through.
        Drive(() => new frmMp3Gain([file]) { PausePlayer = p => { paused.Add(p); return 7; }, ResumePlayer = (p, pos) => Assert.Equal(7, pos) },
            f => Button(f, "Analyze").Enabled,
            f => Button(f, "Analyze").PerformClick(),
            f =>
            {
                Assert.Equal("Analyzed", Status(f));
                Assert.Equal(original, File.ReadAllBytes(file));
                Button(f, "Apply Gain").PerformClick();
            },
            f =>
            {
                Assert.Equal("Applied", Status(f));
                applied = File.ReadAllBytes(file);
                Button(f, "Undo Gain").PerformClick();
            },
            f => Assert.Equal("Pending: gain undone", Status(f)));

        // The frames' global gain changed, then the file came back byte for byte.
        Assert.NotEqual(original.Skip(1000).Take(original.Length - 1200), applied.Skip(1000).Take(original.Length - 1200));
        Assert.Equal(original, File.ReadAllBytes(file));
        Assert.Equal([file, file], paused);
    }

    [Fact]
    public void Convert_WritesPlayableFlacAndOgg_CopyingTagsWhenAsked_KeepingATargetUnlessOverwrite()
    {
        string source = TestMedia.ToneMp3(Path.Combine(TestMedia.NewFolder(), "tone.mp3"), title: "Harbour Song");
        // The output folder does not exist yet, so the convert window must create it.
        string folder = Path.Combine(TestMedia.NewFolder(), "not made yet"), flac = Path.Combine(folder, "tone.flac"), ogg = Path.Combine(folder, "tone.ogg");
        var options = new Dictionary<string, string> { ["flacCompression"] = "5", ["oggQuality"] = "3" };
        void Run(string format, bool overwrite, bool copyMeta) => Drive(
            () => new frmToolConvert([source], format, options, folder, overwrite, copyMeta), f => Button(f, "Close").Visible);
        // AudioGenie4 returns results through static properties after AUDIOAnalyzeFile, hence the
        // lock on AudioGenieGate.Sync; a non-positive result reads as "unreadable".
        string Title(string path) { lock (AudioGenieGate.Sync) return AudioGenie4.AUDIOAnalyzeFile(path) > 0 ? AudioGenie4.AUDIOTitle : "unreadable"; }

        Run("FLAC", overwrite: false, copyMeta: true);
        File.WriteAllText(ogg, "kept");
        Run("OGG", overwrite: false, copyMeta: false);
        Assert.Equal("kept", File.ReadAllText(ogg));
        Run("OGG", overwrite: true, copyMeta: false);

        // With -xerror, ffmpeg stops on the first decode error, so each output must decode fully
        // to the null muxer.
        foreach (string output in new[] { flac, ogg }) TestMedia.Ffmpeg("-", $"-xerror -i \"{output}\" -f null");
        Assert.Equal("Harbour Song", Title(flac));
        // The OGG was written with copyMeta false, so it has no title.
        Assert.Equal("", Title(ogg));
        Assert.Equal(new[] { flac, ogg }, Directory.GetFiles(folder).OrderBy(f => f));
    }
}
