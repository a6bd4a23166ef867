/*
 * Runs ffprobe once to learn a media file's streams, duration and tags, then starts up to two
 * ffmpeg processes from the current base time. One process streams interleaved 32-bit float stereo
 * audio at 44100 Hz into the SilentOutput. The other streams raw BGRA frames, which a background
 * thread copies into the shared Frame under its lock. The SilentOutput clock paces both pumps, and
 * when there is no audio the video pump extends that clock itself. Seek halts both processes and
 * threads, moves the base and starts again, while a generation counter keeps a superseded pump
 * from publishing a frame; Dispose kills whatever is running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace OBBETIX.VideoPlayer
{
    /// <summary>Stream facts of the loaded media (flags are 0 or 1).</summary>
    internal struct SessionInfo
    {
        internal int HasVideo, HasAudio, IsImage, HasCoverArt;
        internal double Duration;
    }

    /// <summary>
    /// One loaded media file, decoded by Debian's ffmpeg programs: ffprobe reads the streams and tags, ffmpeg decodes
    /// audio (to the silent output) and video frames (into the player's Frame) from the current position.
    /// </summary>
    internal sealed class Session : IDisposable
    {
        /// <summary>
        /// Audio is requested from ffmpeg at this rate and channel count, so one sample frame is
        /// Channels * 4 = 8 bytes of f32le.
        /// </summary>
        private const int Rate = 44100, Channels = 2;
        /// <summary>
        /// Seconds go into ffmpeg arguments and come out of ffprobe with a dot decimal separator
        /// whatever the UI culture is.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        internal readonly string Path;
        internal readonly SessionInfo Info;
        internal readonly bool IsImage;
        /// <summary>
        /// When StopAt is above zero, Start limits decoding with -t so it ends at that absolute
        /// time.
        /// </summary>
        internal double StopAt, ClipStart;
        /// <summary>
        /// The probed duration; 0 when ffprobe reported none or it did not parse.
        /// </summary>
        internal double ClipEnd => Info.Duration;
        /// <summary>
        /// Both are constant false: decoding is never hardware-assisted and no sound device is
        /// driven, and AudioError passes on SilentOutput's fixed message.
        /// </summary>
        internal bool HardwareDecoding => false;
        internal bool AudioOutput => false;
        internal string AudioError => SilentOutput.Error;
        /// <summary>
        /// Written by the pump threads and read by the UI timer in Player, hence volatile.
        /// </summary>
        internal volatile bool Ended;
        /// <summary>Called from the decoding thread after a new video frame was copied into the Frame.</summary>
        internal Action FrameShown;

        private readonly Dictionary<string, string> _tags = new Dictionary<string, string>();
        /// <summary>
        /// An index of -1 means no such stream; width and height are only set together with
        /// _videoIndex.
        /// </summary>
        private readonly int _videoIndex = -1, _coverIndex = -1, _width, _height;
        /// <summary>
        /// _fps keeps 25 when neither frame-rate field gives a rate between 0 and 1000.
        /// </summary>
        private readonly double _fps = 25, _imageSeconds;
        private readonly Frame _frame;
        private readonly SilentOutput _out = new SilentOutput();
        /// <summary>
        /// Absolute media time in seconds at which the current decoding began; the clock and frame
        /// times are relative to it.
        /// </summary>
        private double _base;
        /// <summary>
        /// Incremented by each Start; a video pump keeps its own value and stops publishing once
        /// they differ.
        /// </summary>
        private int _gen;
        private volatile bool _stop;
        private Process _audio, _video;
        private Thread _audioThread, _videoThread;
        /// <summary>
        /// Cached cover bytes after the first successful extraction.
        /// </summary>
        private byte[] _cover;

        private Session(string path, JsonElement root, Frame frame, double imageSeconds)
        {
            Path = path;
            _frame = frame;
            _imageSeconds = imageSeconds;
            JsonElement format = root.GetProperty("format");
            string name = format.TryGetProperty("format_name", out var fn) ? fn.GetString() : "";
            // image2 and the format names ending in _pipe are ffmpeg's demuxers for single still
            // images.
            IsImage = name == "image2" || name.EndsWith("_pipe");
            Info.IsImage = IsImage ? 1 : 0;
            // TryParse leaves Duration at 0 when the string does not parse.
            if (format.TryGetProperty("duration", out var d)) double.TryParse(d.GetString(), NumberStyles.Float, Inv, out Info.Duration);
            // Format tags go in first, and AddTags keeps the first value per key, so container
            // tags win over stream tags.
            AddTags(format);
            // Without a streams array no stream flag is set, and Start then marks the session
            // Ended at once.
            if (!root.TryGetProperty("streams", out var streams)) return;
            foreach (JsonElement st in streams.EnumerateArray())
            {
                string type = st.GetProperty("codec_type").GetString();
                int index = st.GetProperty("index").GetInt32();
                bool picture = st.TryGetProperty("disposition", out var disp) && disp.TryGetProperty("attached_pic", out var ap) && ap.GetInt32() == 1;
                // Only the first audio stream counts; later audio streams add no tags.
                if (type == "audio" && Info.HasAudio == 0) { Info.HasAudio = 1; AddTags(st); }
                // An attached picture is cover art, not video.
                else if (type == "video" && picture) { if (_coverIndex < 0) { _coverIndex = index; Info.HasCoverArt = 1; } }
                else if (type == "video" && _videoIndex < 0)
                {
                    _videoIndex = index;
                    Info.HasVideo = 1;
                    _width = st.GetProperty("width").GetInt32();
                    _height = st.GetProperty("height").GetInt32();
                    // A zero size would give an empty frame buffer, so ReadFull would succeed
                    // without reading and the video pump would never reach end of stream.
                    if (_width <= 0 || _height <= 0) throw new IOException("ffprobe: the video stream has no picture size");
                    double fps = FrameRate(st, "avg_frame_rate");
                    // Example: avg_frame_rate "30000/1001" gives 29.97; "0/0" gives 0, so
                    // r_frame_rate is tried, and if that fails too the rate is 25.
                    _fps = fps > 0 && fps < 1000 ? fps : FrameRate(st, "r_frame_rate") is double r && r > 0 && r < 1000 ? r : 25;
                }
            }
        }

        /// <summary>Reads the file's streams and tags with ffprobe; throws IOException when it is not playable media.</summary>
        internal static Session Open(string path, Frame frame, double imageSeconds)
        {
            // The true argument redirects stderr as UTF-8 text so the error message can be
            // reported.
            using (Process p = Run("ffprobe", "-v error -show_format -show_streams -of json " + Input(path), true))
            {
                // stderr is drained asynchronously while stdout is read to its end, so neither
                // full pipe can block ffprobe.
                var err = p.StandardError.ReadToEndAsync();
                string json = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new IOException("ffprobe: " + err.Result.Trim());
                // The document is disposed on return; the constructor keeps only copied strings
                // and numbers, no JsonElement.
                using (JsonDocument doc = JsonDocument.Parse(json))
                    return new Session(path, doc.RootElement, frame, imageSeconds);
            }
        }

        private void AddTags(JsonElement e)
        {
            if (!e.TryGetProperty("tags", out var tags)) return;
            foreach (JsonProperty t in tags.EnumerateObject())
            {
                // Keys are lowercased, so Tag lookups must use lowercase names; "TITLE" and
                // "title" count as one key.
                string key = t.Name.ToLowerInvariant();
                if (!_tags.ContainsKey(key)) _tags[key] = t.Value.GetString();
            }
        }

        private static double FrameRate(JsonElement st, string name)
        {
            if (!st.TryGetProperty(name, out var v)) return 0;
            // Example: "25/1" gives 25; a value without a slash, an unparsable part or a zero
            // denominator gives 0.
            string[] q = v.GetString().Split('/');
            return q.Length == 2 && double.TryParse(q[0], NumberStyles.Float, Inv, out double a) && double.TryParse(q[1], NumberStyles.Float, Inv, out double b) && b > 0 ? a / b : 0;
        }

        /// <summary>A tag under ffmpeg's key name, "" when absent.</summary>
        internal string Tag(string key) => _tags.TryGetValue(key, out string v) ? v : "";

        /// <summary>The attached picture's bytes as stored (JPEG/PNG), null when there is none.</summary>
        internal byte[] CoverArt()
        {
            // Returns null when there is no cover stream; a failed extraction also caches null, so
            // it is simply tried again on the next call.
            if (_coverIndex < 0 || _cover != null) return _cover;
            // -c copy passes the picture through unencoded, written to stdout by the image2pipe
            // muxer.
            using (Process p = Run("ffmpeg", $"-nostdin -v error -i {Input(Path)} -map 0:{_coverIndex} -c copy -f image2pipe -", false))
            using (var ms = new MemoryStream())
            {
                // stdout is read to its end before waiting, so ffmpeg is never blocked on a full
                // pipe.
                p.StandardOutput.BaseStream.CopyTo(ms);
                p.WaitForExit();
                return _cover = p.ExitCode == 0 && ms.Length > 0 ? ms.ToArray() : null;
            }
        }

        /// <summary>
        /// Absolute playback time: the start offset plus the output's played seconds.
        /// </summary>
        internal double Position => _base + _out.Clock;
        internal float Gain { get => _out.Gain; set => _out.Gain = value; }
        /// <summary>
        /// Only the clock rate changes; ffmpeg keeps decoding, and the pumps are consumed faster or
        /// slower because they wait on the clock.
        /// </summary>
        internal double Speed { set => _out.Rate = value; }
        /// <summary>
        /// While paused the clock is frozen, so both pumps block in their waits.
        /// </summary>
        internal bool Paused { get => _out.Paused; set => _out.Paused = value; }

        /// <summary>Restarts decoding at the given absolute time.</summary>
        internal void Seek(double seconds)
        {
            // Halt joins the pump threads first, because they read _base and write the Frame.
            Halt();
            double end = IsImage ? _imageSeconds : Info.Duration;
            // Example: duration 120 and a seek to 150 give 120; -3 gives 0; with unknown duration
            // (0) any non-negative time is used as is.
            _base = Math.Max(0, end > 0 ? Math.Min(seconds, end) : seconds);
            Start();
        }

        internal void Start()
        {
            // The flags are reset before any thread starts, and _out.Reset puts the clock and the
            // written time back to 0 relative to the new _base.
            _stop = false;
            Ended = false;
            _out.Reset();
            int gen = Interlocked.Increment(ref _gen);
            bool audio = Info.HasAudio != 0, video = _videoIndex >= 0;
            // A still is not seeked into: with -ss before -i, ffmpeg reads no packet from an image2 (e.g. JPEG) file.
            string from = $"-nostdin -v error {(IsImage ? "" : $"-ss {_base.ToString("0.###", Inv)} ")}-i {Input(Path)} ";
            // Example: StopAt 90 and _base 30 give "-t 60"; a base past StopAt gives "-t 0".
            string to = StopAt > 0 ? $"-t {Math.Max(0, StopAt - _base).ToString("0.###", Inv)} " : "";
            if (audio)
            {
                // The first audio stream is converted to raw float samples at the fixed rate and
                // channel count.
                _audio = Run("ffmpeg", from + $"-map 0:a:0 -vn -sn {to}-f f32le -ac {Channels} -ar {Rate} -", false);
                // Background threads do not keep the process alive on exit.
                _audioThread = new Thread(() => PumpAudio(_audio)) { IsBackground = true, Name = "ffmpeg audio" };
                _audioThread.Start();
            }
            if (video)
            {
                // -r forces a constant frame rate, so frame k falls at k / _fps; bgra gives the 4
                // bytes per pixel the Frame and the painter expect.
                _video = Run("ffmpeg", from + $"-map 0:{_videoIndex} -an -sn {to}-r {_fps.ToString("0.###", Inv)} -f rawvideo -pix_fmt bgra -", false);
                // Without audio, the video pump is the one that advances and finishes the clock.
                _videoThread = new Thread(() => PumpVideo(_video, gen, !audio)) { IsBackground = true, Name = "ffmpeg video" };
                _videoThread.Start();
            }
            // With nothing to decode the session ends at once, and the Player's timer then stops
            // it.
            if (!audio && !video) Ended = true;
        }

        private void PumpAudio(Process p)
        {
            // 4096 sample frames × 2 channels × 4 bytes = 32768 bytes, read as 8192 floats.
            var bytes = new byte[4096 * Channels * 4];
            var samples = new float[bytes.Length / 4];
            int have = 0;
            try
            {
                Stream s = p.StandardOutput.BaseStream;
                int n;
                while (!_stop && (n = s.Read(bytes, have, bytes.Length - have)) > 0)
                {
                    have += n;
                    // Only whole sample frames go on; e.g. with have = 32765, whole is 32760 and
                    // the 5 leftover bytes move to the front for the next read.
                    int whole = have - have % (Channels * 4);
                    Buffer.BlockCopy(bytes, 0, samples, 0, whole);
                    Buffer.BlockCopy(bytes, whole, bytes, 0, have - whole);
                    have -= whole;
                    // 32768 bytes are 4096 frames, that is 32768 / (8 × 44100) ≈ 0.093 s; Write
                    // returns once the clock is within Ahead of the written time.
                    _out.Write(samples, whole / 4, whole / (Channels * 4.0 * Rate), () => _stop);
                }
                // At end of stream, Finish lets the clock reach the end; after a stop the loop
                // exits and Finish sets nothing.
                Finish();
            }
            catch (Exception) when (_stop) { }
        }

        private void PumpVideo(Process p, int gen, bool drivesClock)
        {
            int size = _width * _height * 4;
            var buf = new byte[size];
            try
            {
                Stream s = p.StandardOutput.BaseStream;
                for (long k = 0; !_stop && ReadFull(s, buf); k++)
                {
                    // Frame time relative to _base; e.g. at 25 fps frame 50 is at 2 s.
                    double t = k / _fps;
                    // Without audio the frames themselves are the decoded media the clock plays off; a still
                    // lasts to its length, counted from the start of the media as the position is.
                    if (drivesClock) _out.Extend(IsImage ? _imageSeconds - _base : t + 1 / _fps);
                    // A frame is held back until the clock reaches its time.
                    _out.WaitUntil(t, () => _stop);
                    lock (_frame)
                    {
                        // Checked under the Frame lock, so a halted or superseded pump never
                        // overwrites the frame being painted.
                        if (_stop || gen != _gen) return;
                        _frame.Ensure(_width, _height);
                        Marshal.Copy(buf, 0, _frame.Data, size);
                        _frame.Pts = _base + t;
                        _frame.Gen = gen;
                    }
                    // Invoked outside the lock so the callback cannot hold up painting.
                    FrameShown?.Invoke();
                }
                // With audio present, only PumpAudio marks the end.
                if (drivesClock) Finish();
            }
            catch (Exception) when (_stop) { }
        }

        private static bool ReadFull(Stream s, byte[] buf)
        {
            // A short last frame counts as end of stream and is dropped.
            for (int got = 0, n; got < buf.Length; got += n)
                if ((n = s.Read(buf, got, buf.Length - got)) <= 0) return false;
            return true;
        }

        /// <summary>Lets the output play what was decoded, then marks the session ended.</summary>
        private void Finish()
        {
            // The clock never passes the written time, so waiting for it lets playback run through
            // everything decoded.
            _out.WaitUntil(_out.Written, () => _stop);
            // A halted session is not marked Ended.
            if (!_stop) Ended = true;
        }

        /// <summary>Ends decoding: the ffmpeg processes are killed, so nothing holds the file.</summary>
        private void Halt()
        {
            // _stop is set first so the loops and waits exit, and the exception filters swallow
            // errors from the killed pipes.
            _stop = true;
            foreach (Process p in new[] { _audio, _video })
            {
                if (p == null) continue;
                try { p.Kill(); } catch (InvalidOperationException) { } // already exited
                catch (System.ComponentModel.Win32Exception) { }
            }
            // After the joins no pump touches _base, _out or the Frame; Seek relies on this.
            _audioThread?.Join();
            _videoThread?.Join();
            _audio?.Dispose();
            _video?.Dispose();
            // Cleared so a later Halt, such as Dispose after a Seek, has nothing left to kill.
            _audio = _video = null;
            _audioThread = _videoThread = null;
        }

        public void Dispose() => Halt();

        /// <summary>
        /// Example: C:\a"b.mp3 becomes "file:C:\\a\"b.mp3": backslashes doubled, quotes escaped,
        /// the whole wrapped in quotes behind ffmpeg's file: protocol.
        /// </summary>
        private static string Input(string path) => "\"file:" + path.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        private static Process Run(string program, string args, bool text)
        {
            // Shell execution must be off for the streams to be redirected.
            var psi = new ProcessStartInfo(program, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = text,
            };
            // Only text runs decode stdout and stderr as UTF-8; the binary runs read stdout's base
            // stream directly.
            if (text) psi.StandardOutputEncoding = psi.StandardErrorEncoding = Encoding.UTF8;
            return Process.Start(psi);
        }
    }
}
