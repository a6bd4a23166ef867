/*
 * Gives the public API views over the player's current session. Most members reread
 * _player.Current on every access, so they return zero, empty or false values when nothing is
 * loaded. Clip timing follows one rule: a positive StopAt is the end point; otherwise the media
 * length is used, measured from ClipStart. Volume and speed settings are kept here, clamped on
 * assignment, and pushed to the player through ApplyVolume and ApplySpeed after each change.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace OBBETIX.VideoPlayer
{
    /// <summary>Currently loaded media info.</summary>
    public sealed class Media
    {
        private readonly Player _player;

        internal Media(Player player) { _player = player; }

        /// <summary>Entire length. Image items return a virtual duration.</summary>
        public TimeSpan Length
        {
            get
            {
                Session s = _player.Current;
                if (s == null) return TimeSpan.Zero;
                // Image items have no length of their own and use the player's ImageDuration.
                if (s.IsImage) return _player.ImageDuration;
                return TimeSpan.FromSeconds(Math.Max(0, s.Info.Duration));
            }
        }

        /// <summary>Playable duration from clip start to the stop point.</summary>
        public TimeSpan Duration
        {
            get
            {
                Session s = _player.Current;
                if (s == null) return TimeSpan.Zero;
                // Example: Length 120 s and ClipStart 10 give 110 s when StopAt is 0, and 40 s
                // when StopAt is 50.
                double end = s.StopAt > 0 ? s.StopAt : Length.TotalSeconds;
                return TimeSpan.FromSeconds(Math.Max(0, end - s.ClipStart));
            }
        }

        public TimeSpan StartTime => TimeSpan.FromSeconds(_player.Current?.ClipStart ?? 0);
        public TimeSpan StopTime => TimeSpan.FromSeconds(_player.Current?.ClipEnd ?? 0);

        /// <summary>Media file path.</summary>
        public string GetName() => _player.Current?.Path ?? "";

        /// <summary>Tags and cover art of the loaded media.</summary>
        public Metadata GetMetadata()
        {
            Session s = _player.Current;
            if (s == null) return null;
            var md = new Metadata
            {
                Title = s.Tag("title"),
                Artist = s.Tag("artist"),
                Album = s.Tag("album"),
                AlbumArtist = s.Tag("album_artist"),
                Genre = s.Tag("genre"),
                Year = s.Tag("date"),
                Comment = s.Tag("comment")
            };
            // An empty title tag falls back to the file name without its extension.
            if (md.Title == "") md.Title = Path.GetFileNameWithoutExtension(s.Path);
            byte[] art = s.CoverArt();
            if (art != null)
            {
                try
                {
                    // The Bitmap copy is made because an image from Image.FromStream needs its
                    // stream kept open; the copy lets both be disposed here.
                    using (var ms = new MemoryStream(art))
                    using (var img = System.Drawing.Image.FromStream(ms))
                        md.Image = new System.Drawing.Bitmap(img);
                }
                catch (ArgumentException) { } // invalid image data: no artwork available
                catch (OutOfMemoryException) { } // unsupported image format: no artwork available
                catch (ExternalException) { } // GDI+ could not decode cover art
            }
            // Image stays null when there is no cover art or it could not be decoded.
            return md;
        }
    }

    /// <summary>Playable media availability flags.</summary>
    public sealed class Has
    {
        private readonly Player _player;
        internal Has(Player player) { _player = player; }

        public bool Media => _player.Current != null;
        /// <summary>
        /// Image items are excluded even when they report a video stream.
        /// </summary>
        public bool Video => _player.Current != null && _player.Current.Info.HasVideo != 0 && !Image;
        public bool Audio => _player.Current != null && _player.Current.Info.HasAudio != 0;
        /// <summary>
        /// Audio being true guarantees Current is non-null before Info is read.
        /// </summary>
        public bool AudioOnly => Audio && _player.Current.Info.HasVideo == 0;
        public bool Image => _player.Current != null && _player.Current.Info.IsImage != 0;
        public bool CoverArt => _player.Current != null && _player.Current.Info.HasCoverArt != 0;
        public bool HardwareDecoding => _player.Current != null && _player.Current.HardwareDecoding;
        public bool AudioOutput => _player.Current != null && _player.Current.AudioOutput;
        public string AudioError => _player.Current?.AudioError ?? "";
    }

    /// <summary>Playback position. FromBegin=absolute, FromStart=relative to clip start.</summary>
    public sealed class Position
    {
        private readonly Player _player;
        internal Position(Player player) { _player = player; }

        /// <summary>Absolute position (from file start).</summary>
        public TimeSpan FromBegin
        {
            get => TimeSpan.FromSeconds(_player.Current?.Position ?? 0);
            // Assigning while nothing is loaded does nothing.
            set => _player.Current?.Seek(value.TotalSeconds);
        }

        /// <summary>Relative position from clip start.</summary>
        public TimeSpan FromStart
        {
            get
            {
                Session s = _player.Current;
                // Clamped at zero, so a position before the clip start reads as 0.
                return s == null ? TimeSpan.Zero : TimeSpan.FromSeconds(Math.Max(0, s.Position - s.ClipStart));
            }
            set
            {
                Session s = _player.Current;
                // The value is relative: ClipStart 10 and 5 s seek to 15 s absolute.
                s?.Seek(s.ClipStart + value.TotalSeconds);
            }
        }

        /// <summary>Remaining time until clip end.</summary>
        public TimeSpan ToStop
        {
            get
            {
                Session s = _player.Current;
                if (s == null) return TimeSpan.Zero;
                // Example: StopAt 50 and Position 30 leave 20 s.
                double end = s.StopAt > 0 ? s.StopAt : _player.Media.Length.TotalSeconds;
                return TimeSpan.FromSeconds(Math.Max(0, end - s.Position));
            }
        }
    }

    /// <summary>Volume / mute (float 0.0~1.0).</summary>
    public sealed class Audio
    {
        private readonly Player _player;
        private bool _mute;
        private float _volume = 1f;
        private bool _enabled = true;

        internal Audio(Player player) { _player = player; }

        /// <summary>0.0 (silence) ~ 1.0 (100%).</summary>
        public float Volume
        {
            get => _volume;
            // NaN resets to full volume; other values are clamped, so 1.5 becomes 1 and -0.2
            // becomes 0.
            set { _volume = float.IsNaN(value) ? 1f : Math.Max(0f, Math.Min(1f, value)); _player.ApplyVolume(); }
        }

        public bool Mute
        {
            get => _mute;
            set { _mute = value; _player.ApplyVolume(); }
        }

        /// <summary>Enables or disables audio output.</summary>
        public bool Enabled
        {
            get => _enabled;
            set { _enabled = value; _player.ApplyVolume(); }
        }

        /// <summary>
        /// Mute or disabled output gives 0 while _volume is kept, so unmuting restores the earlier
        /// level.
        /// </summary>
        internal float EffectiveVolume => _enabled && !_mute ? _volume : 0f;
    }

    /// <summary>Playback speed. [<see cref="Frequency"/>]=video speed, [<see cref="Tempo"/>]=audio tempo, [<see cref="PitchShift"/>]=pitch in semitones.</summary>
    public sealed class Speed
    {
        private readonly Player _player;
        private double _frequency = 1.0, _tempo = 1.0, _pitchShift;

        public const double Minimum = 0.25, Maximum = 4.0, MaxSemitones = 24.0;

        internal Speed(Player player) { _player = player; }

        /// <summary>Video playback speed (0.25~4.0).</summary>
        public double Frequency
        {
            get => _frequency;
            set { _frequency = Clamp(value, Minimum, Maximum); _player.ApplySpeed(); }
        }

        /// <summary>Audio tempo (0.25~4.0).</summary>
        public double Tempo
        {
            get => _tempo;
            set { _tempo = Clamp(value, Minimum, Maximum); _player.ApplySpeed(); }
        }

        /// <summary>Pitch shift (semitones, -24~+24). 0=none.</summary>
        public double PitchShift
        {
            get => _pitchShift;
            set { _pitchShift = Clamp(value, -MaxSemitones, MaxSemitones); _player.ApplySpeed(); }
        }

        /// <summary>Tempo as float.</summary>
        public float Rate
        {
            get => (float)_tempo;
            // Routed through Tempo so the value is clamped and ApplySpeed runs.
            set => Tempo = value;
        }

        /// <summary>Effective speed = [<see cref="Frequency"/>] × [<see cref="Tempo"/>].</summary>
        public double Effective => _frequency * _tempo;

        /// <summary>
        /// All three values are clamped and stored before a single ApplySpeed call, rather than one
        /// call per setter.
        /// </summary>
        public void Set(double frequency, double tempo, double pitchShift)
        {
            _frequency = Clamp(frequency, Minimum, Maximum);
            _tempo = Clamp(tempo, Minimum, Maximum);
            _pitchShift = Clamp(pitchShift, -MaxSemitones, MaxSemitones);
            _player.ApplySpeed();
        }

        public void Reset() => Set(1, 1, 0);

        private static double Clamp(double v, double lo, double hi)
        {
            // NaN maps to the neutral value: 0 for the pitch range, whose lower bound is negative,
            // and 1 for the speed ranges. Clamp(5, 0.25, 4) gives 4.
            if (double.IsNaN(v)) return lo < 0 ? 0.0 : 1.0;
            return Math.Max(lo, Math.Min(hi, v));
        }
    }
}
