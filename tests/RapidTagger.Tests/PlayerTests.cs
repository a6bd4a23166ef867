/*
 * Tests the player against generated media from a form that PlayerUi runs on its own STA thread,
 * shared by all tests in the class. Do marshals every player call with Form.Invoke, so state is
 * read and events are attached on the UI thread. The playback test checks that position and end
 * events arrive there too. Each test's constructor stops any playback left over from the previous
 * test.
 */
using System.Diagnostics;
using OBBETIX.VideoPlayer;
using Xunit;

namespace RapidTagger.Tests;

/// <summary>A form with the player's display panel (inside a host panel), run by a message loop on its own STA thread.</summary>
public sealed class PlayerUi : IDisposable
{
    /// <summary>
    /// Assigned on the UI thread before Shown fires; the constructor waits for that signal, so
    /// these fields are set when it returns.
    /// </summary>
    public Form Form = null!;
    public Panel Host = null!, Video = null!;
    public Player Player = null!;
    public readonly Thread Thread;

    public PlayerUi()
    {
        using var shown = new ManualResetEventSlim();
        Thread = new Thread(() =>
        {
            Form = new Form { StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(30, 40, 400, 300) };
            Host = new Panel { Bounds = new Rectangle(10, 10, 300, 200) };
            // Anchored top-right at an offset inside the host, with a label as a sibling, so
            // bounds, anchor and child index each have a non-default value for the full-screen
            // round trip to restore.
            Video = new Panel { Bounds = new Rectangle(20, 30, 160, 120), BackColor = Color.Black, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            Host.Controls.Add(Video);
            Host.Controls.Add(new Label { Bounds = new Rectangle(0, 0, 50, 20) });
            Form.Controls.Add(Host);
            Player = new Player();
            Player.Display.Window = Video;
            Form.Shown += (_, _) => shown.Set();
            Application.Run(Form);
        });
        Thread.SetApartmentState(ApartmentState.STA);
        Thread.Start();
        shown.Wait();
    }

    /// <summary>
    /// Form.Invoke blocks until the delegate has run on the UI thread and rethrows its exception on
    /// the caller.
    /// </summary>
    public T Do<T>(Func<T> f) => (T)Form.Invoke(f);
    public void Do(Action a) => Form.Invoke(a);

    /// <summary>Waits (up to the timeout) until the condition, checked on the UI thread, holds.</summary>
    public bool WaitFor(Func<bool> condition, double seconds)
    {
        var sw = Stopwatch.StartNew();
        // Checks the condition on the UI thread every 20 ms and returns false on the first failed
        // check after the time limit.
        while (!Do(condition)) { if (sw.Elapsed.TotalSeconds > seconds) return false; Thread.Sleep(20); }
        return true;
    }

    /// <summary>
    /// Closing the form ends Application.Run, so Join returns once the UI thread exits.
    /// </summary>
    public void Dispose() { Do(() => { Player.Dispose(); Form.Close(); }); Thread.Join(); }
}

public class PlayerTests : IClassFixture<PlayerUi>
{
    private readonly PlayerUi _ui;
    private Player P => _ui.Player;

    public PlayerTests(PlayerUi ui) { _ui = ui; _ui.Do(() => P.Stop()); }

    /// <summary>
    /// ffmpeg muxes a sine tone with a single 32×32 red PNG frame marked attached_pic, plus ID3v2.3
    /// text tags that Mp3_GivesLengthTagsAndCover reads back.
    /// </summary>
    private static string CoverMp3(double seconds) => TestMedia.Ffmpeg(Path.Combine(TestMedia.NewFolder(), "tone.mp3"),
        $"-f lavfi -i sine=frequency=440:duration={seconds} -f lavfi -i color=c=red:s=32x32:d=0.1 -map 0:a -map 1:v -frames:v 1 " +
        "-c:a libmp3lame -c:v png -disposition:v attached_pic -id3v2_version 3 -metadata title=Tone -metadata artist=Tester " +
        "-metadata album=Album -metadata album_artist=Band -metadata genre=Pop -metadata date=2021 -metadata comment=Hi");

    [Fact]
    public void Mp3_GivesLengthTagsAndCover()
    {
        string mp3 = CoverMp3(2);
        var md = _ui.Do(() => { P.Play(mp3); return P.Media.GetMetadata(); });

        Assert.InRange(_ui.Do(() => P.Media.Length.TotalSeconds), 1.9, 2.2);
        Assert.Equal(new[] { "Tone", "Tester", "Album", "Band", "Pop", "2021", "Hi" }, new[] { md.Title, md.Artist, md.Album, md.AlbumArtist, md.Genre, md.Year, md.Comment });
        Assert.Equal(new Size(32, 32), md.Image.Size);
        Assert.True(_ui.Do(() => P.Has.AudioOnly && P.Has.CoverArt && !P.Has.Video && !P.Has.AudioOutput && P.Has.AudioError != ""));
    }

    [Fact]
    public void Playback_AdvancesSeeksPausesResumesAndEnds()
    {
        string mp3 = CoverMp3(3);
        var onUi = new List<bool>();
        bool ended = false;
        _ui.Do(() =>
        {
            // Each handler records whether it ran on the UI thread; the last assertion needs every
            // entry to be true.
            P.Events.MediaPositionChanged += (_, _) => onUi.Add(Thread.CurrentThread == _ui.Thread);
            P.Events.MediaEnded += (_, _) => { ended = true; onUi.Add(Thread.CurrentThread == _ui.Thread); };
            P.Play(mp3);
        });

        Assert.True(_ui.WaitFor(() => P.Position.FromBegin.TotalSeconds > 0.4, 3));
        Assert.True(_ui.Do(() => P.Playing && onUi.Count > 0));

        _ui.Do(() => P.Position.FromBegin = TimeSpan.FromSeconds(2));
        Assert.InRange(_ui.Do(() => P.Position.FromBegin.TotalSeconds), 2.0, 2.2);

        double paused = _ui.Do(() => { P.Pause(); return P.Position.FromBegin.TotalSeconds; });
        Thread.Sleep(300);
        Assert.True(_ui.Do(() => P.Paused && !P.Playing));
        Assert.Equal(paused, _ui.Do(() => P.Position.FromBegin.TotalSeconds), 2);

        _ui.Do(() => P.Resume());
        Assert.True(_ui.WaitFor(() => P.Position.FromBegin.TotalSeconds > paused + 0.2, 2));

        Assert.True(_ui.WaitFor(() => ended, 3));
        Assert.True(_ui.Do(() => !P.Playing && !P.Has.Media && onUi.All(x => x)));
    }

    [Fact]
    public void Stills_AFileNamedLikeAnImageThrows_AndASeekedStillEndsAtItsLength()
    {
        string folder = TestMedia.NewFolder(), broken = Path.Combine(folder, "notimage.jpg");
        File.WriteAllText(broken, "not an image");
        // A .jpg that does not decode must throw IOException out of Play; Record.Exception catches
        // it on the UI thread so that Invoke returns it.
        Assert.IsType<IOException>(_ui.Do(() => Record.Exception(() => P.Play(broken))));

        string jpg = TestMedia.Ffmpeg(Path.Combine(folder, "still.jpg"), "-f lavfi -i color=c=red:s=1280x720 -frames:v 1");
        bool ended = false;
        _ui.Do(() => { P.Events.MediaEnded += (_, _) => ended = true; P.Play(jpg); });
        Assert.True(_ui.WaitFor(() => P.Position.FromBegin.TotalSeconds > 0.5, 3));
        _ui.Do(() => P.Position.FromBegin = TimeSpan.FromSeconds(2));
        var seeked = Stopwatch.StartNew();
        Assert.InRange(_ui.Do(() => P.Position.FromBegin.TotalSeconds), 2.0, 2.2);
        Assert.True(_ui.WaitFor(() => ended, 6));
        Assert.InRange(seeked.Elapsed.TotalSeconds, 2.5, 4.2);
    }

    [Fact]
    public void VolumeMuteAndSpeed_ReachTheOutput()
    {
        string mp3 = CoverMp3(4);
        _ui.Do(() => { P.Audio.Volume = 0.5f; P.Play(mp3); });
        Assert.Equal(0.5f, _ui.Do(() => P.Current.Gain));
        Assert.Equal(0f, _ui.Do(() => { P.Audio.Mute = true; return P.Current.Gain; }));
        Assert.Equal(0.5f, _ui.Do(() => { P.Audio.Mute = false; return P.Current.Gain; }));

        // Frequency x Tempo = 3: the position runs three times as fast as the wall clock.
        Assert.True(_ui.WaitFor(() => P.Position.FromBegin.TotalSeconds > 0.05, 3));
        var sw = Stopwatch.StartNew();
        double from = _ui.Do(() => { P.Speed.Frequency = 2; P.Speed.Tempo = 1.5; return P.Position.FromBegin.TotalSeconds; });
        Thread.Sleep(500);
        // Position gained over the sleep divided by elapsed time. At 3×, about 1.5 s of media in
        // 0.5 s gives 3; the 2.0–3.2 range leaves room for timing slack.
        double rate = (_ui.Do(() => P.Position.FromBegin.TotalSeconds) - from) / sw.Elapsed.TotalSeconds;
        // Reset before asserting so that a failing rate does not leave the shared player sped up
        // or at half volume for the next test.
        _ui.Do(() => { P.Speed.Reset(); P.Audio.Volume = 1; });
        Assert.InRange(rate, 2.0, 3.2);
    }

    [Fact]
    public void Video_FillsTheDisplay_AndTitleFallsBackToFileName()
    {
        // A 1 s, 10 fps red 64×48 clip with no audio track, so Has.Audio is false.
        string mp4 = TestMedia.Ffmpeg(Path.Combine(TestMedia.NewFolder(), "clip.mp4"), "-f lavfi -i color=c=red:s=64x48:d=1:r=10 -c:v mpeg4");
        _ui.Do(() => P.Play(mp4));

        Assert.True(_ui.Do(() => P.Has.Video && !P.Has.Audio));
        Assert.Equal("clip", _ui.Do(() => P.Media.GetMetadata().Title));
        Assert.True(_ui.WaitFor(() =>
        {
            // Renders the panel and tests its centre pixel for red, retrying until a frame shows
            // or 3 s pass.
            using var bmp = new Bitmap(_ui.Video.Width, _ui.Video.Height);
            _ui.Video.DrawToBitmap(bmp, new Rectangle(Point.Empty, bmp.Size));
            Color c = bmp.GetPixel(bmp.Width / 2, bmp.Height / 2);
            return c.R > 200 && c.G < 60 && c.B < 60;
        }, 3));
    }

    [Fact]
    public void FullScreen_OnAndOff_RestoresFormAndControl()
    {
        var (form, video) = (_ui.Form, _ui.Video);
        // Snapshots the form bounds, border style, and the panel's bounds, anchor and z-order in
        // the host, to compare after leaving full screen.
        var before = _ui.Do(() => (form.Bounds, form.FormBorderStyle, video.Bounds, video.Anchor, _ui.Host.Controls.GetChildIndex(video)));

        _ui.Do(() => P.FullScreen(true, FullScreenMode.Window));
        Assert.True(_ui.Do(() => form.FormBorderStyle == FormBorderStyle.None && form.Bounds == Screen.FromControl(form).Bounds
            && video.Parent == form && video.Dock == DockStyle.Fill));
        // Lets the X server's resize notices arrive, as between a user's two clicks: the full-screen layout holds for 1 s.
        var full = _ui.Do(() => (form.Bounds, video.Bounds));
        // Waits until ten 100 ms samples in a row match (1 s), giving up after 100 samples (10 s);
        // the loop does not fail the test either way.
        for (int stable = 0, i = 0; stable < 10 && i < 100; i++)
        {
            Thread.Sleep(100);
            var now = _ui.Do(() => (form.Bounds, video.Bounds));
            stable = now == full ? stable + 1 : 0;
            full = now;
        }

        _ui.Do(() => P.FullScreen(false, FullScreenMode.Window));
        var after = before;
        // Polls for up to 2 s for the restored state to equal the snapshot, since the new bounds
        // may take effect later.
        for (int i = 0; i < 20 && (after = _ui.Do(() => (form.Bounds, form.FormBorderStyle, video.Bounds, video.Anchor, _ui.Host.Controls.GetChildIndex(video)))) != before; i++)
            Thread.Sleep(100);
        Assert.Equal(before, after);
        Assert.True(_ui.Do(() => video.Parent == _ui.Host && video.Dock == DockStyle.None));
    }
}
