// Stand-in for the sound device (none is driven here): takes the decoded audio silently, paced by a clock.
using System;
using System.Diagnostics;
using System.Threading;

namespace OBBETIX.VideoPlayer
{
    /// <summary>
    /// Silent audio output. Decoded samples are written with the gain applied and then dropped; a Stopwatch clock,
    /// scaled by the playback rate and frozen while paused, plays them off in real time. The clock never runs past the
    /// samples written so far, so the position only advances over really decoded media.
    /// </summary>
    internal sealed class SilentOutput
    {
        internal const string Error = "No sound device: audio is decoded to a silent output (stand-in).";
        private const double Ahead = 0.2; // seconds of decoded media buffered, as a device queue would hold

        private readonly object _lock = new object();
        private readonly Stopwatch _watch = new Stopwatch();
        private double _base, _rate = 1, _written;
        private bool _paused;

        internal volatile float Gain = 1f;

        /// <summary>Seconds played since the last Reset.</summary>
        internal double Clock
        {
            get
            {
                lock (_lock)
                {
                    double t = _base + _watch.Elapsed.TotalSeconds * _rate;
                    if (t <= _written) return t;
                    // Starved: the clock waits at the end of what was decoded.
                    _base = _written;
                    _watch.Reset();
                    if (!_paused) _watch.Start();
                    return _written;
                }
            }
        }

        internal double Written { get { lock (_lock) return _written; } }

        internal double Rate
        {
            set { lock (_lock) { Rebase(); _rate = value; } }
        }

        internal bool Paused
        {
            get { lock (_lock) return _paused; }
            set { lock (_lock) { Rebase(); _paused = value; if (value) _watch.Stop(); else _watch.Start(); } }
        }

        private void Rebase()
        {
            _base = Math.Min(_written, _base + _watch.Elapsed.TotalSeconds * _rate);
            _watch.Reset();
            if (!_paused) _watch.Start();
        }

        internal void Reset()
        {
            lock (_lock) { _base = 0; _written = 0; _watch.Reset(); if (!_paused) _watch.Start(); }
        }

        /// <summary>Plays count interleaved samples lasting the given seconds; returns when the output has room again.</summary>
        internal void Write(float[] samples, int count, double seconds, Func<bool> stop)
        {
            float gain = Gain;
            for (int i = 0; i < count; i++) samples[i] *= gain;
            Extend(Written + seconds);
            WaitUntil(Written - Ahead, stop);
        }

        /// <summary>Marks media up to the given time as decoded (used for sessions without audio).</summary>
        internal void Extend(double seconds)
        {
            lock (_lock) _written = Math.Max(_written, seconds);
        }

        internal void WaitUntil(double seconds, Func<bool> stop)
        {
            while (!stop() && Clock < seconds - 1e-6) Thread.Sleep(5);
        }
    }
}
