using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace OBBETIX.VideoPlayer
{
    /// <summary>Full screen layout: Form only resizes the owner form; Window also moves the display control to fill it.</summary>
    public enum FullScreenMode { Form, Window }

    /// <summary>Player events, raised on the thread that created the Player (the UI thread).</summary>
    public sealed class PlayerEvents
    {
        public event EventHandler MediaPositionChanged;
        public event EventHandler MediaEnded;

        internal void RaisePositionChanged(object sender) => MediaPositionChanged?.Invoke(sender, EventArgs.Empty);
        internal void RaiseEnded(object sender) => MediaEnded?.Invoke(sender, EventArgs.Empty);
    }

    /// <summary>Media player: create it on the UI thread and assign Display.Window for video output.</summary>
    public sealed class Player : IDisposable
    {
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 100 };
        private readonly Frame _frame = new Frame();

        public Player()
        {
            Display = new Display(this);
            Media = new Media(this);
            Has = new Has(this);
            Position = new Position(this);
            Audio = new Audio(this);
            Speed = new Speed(this);
            // The timer ticks on this (UI) thread, so the events reach the handlers there.
            _timer.Tick += Timer_Tick;
            _timer.Start();
        }

        internal Session Current { get; private set; }
        /// <summary>The length given to still images.</summary>
        public TimeSpan ImageDuration { get; } = TimeSpan.FromSeconds(5);
        public Display Display { get; }
        public Media Media { get; }
        public Has Has { get; }
        public Position Position { get; }
        public Audio Audio { get; }
        public Speed Speed { get; }
        public PlayerEvents Events { get; } = new PlayerEvents();

        /// <summary>A file is loaded, not paused and not yet ended.</summary>
        public bool Playing => Current != null && !Current.Paused && !Current.Ended;
        public bool Paused => Current != null && Current.Paused;

        /// <summary>Starts playing the file from its beginning; throws IOException when it cannot be played.</summary>
        public void Play(string path)
        {
            Stop();
            Session s = Session.Open(path, _frame, ImageDuration.TotalSeconds);
            s.FrameShown = FrameShown;
            Current = s;
            ApplyVolume();
            ApplySpeed();
            s.Start();
        }

        public void Pause() { if (Current != null) Current.Paused = true; }
        public void Resume() { if (Current != null) Current.Paused = false; }

        /// <summary>Ends playback and releases the file; the last frame stays only while Display.Hold is set.</summary>
        public void Stop()
        {
            Session s = Current;
            if (s == null) return;
            Current = null;
            s.Dispose();
            if (!Display.Hold) ReleaseHeld(true);
        }

        public void FullScreen(bool on, FullScreenMode mode) => Display.SetFullScreen(on, mode);

        internal void ApplyVolume() { if (Current != null) Current.Gain = Audio.EffectiveVolume; }
        internal void ApplySpeed() { if (Current != null) Current.Speed = Speed.Effective; }

        private void Timer_Tick(object sender, EventArgs e)
        {
            Session s = Current;
            if (s == null) return;
            if (s.Ended) { Stop(); Events.RaiseEnded(this); }
            else if (!s.Paused) Events.RaisePositionChanged(this);
        }

        private void FrameShown()
        {
            Control w = Display.Window;
            try { if (w != null && w.IsHandleCreated) w.BeginInvoke(new Action(Display.Invalidate)); }
            catch (InvalidOperationException) { } // the control lost its handle meanwhile
        }

        /// <summary>Draws the current video frame fitted into the control; audio-only media draw nothing.</summary>
        internal void PaintDisplay(PaintEventArgs e, IntPtr hwnd)
        {
            Session s = Current;
            if (s != null && s.Info.HasVideo == 0) return;
            lock (_frame)
            {
                if (_frame.Data == IntPtr.Zero || Display.Window == null) return;
                using (var bmp = new Bitmap(_frame.Width, _frame.Height, _frame.Width * 4, PixelFormat.Format32bppRgb, _frame.Data))
                {
                    Rectangle c = Display.Window.ClientRectangle;
                    double k = Math.Min(c.Width / (double)_frame.Width, c.Height / (double)_frame.Height);
                    int w = (int)(_frame.Width * k), h = (int)(_frame.Height * k);
                    e.Graphics.DrawImage(bmp, c.X + (c.Width - w) / 2, c.Y + (c.Height - h) / 2, w, h);
                }
            }
        }

        internal void ReleaseHeld(bool repaint)
        {
            lock (_frame) _frame.Free();
            if (repaint) Display.Invalidate();
        }

        public void Dispose()
        {
            Stop();
            _timer.Dispose();
            ReleaseHeld(false);
        }
    }
}
