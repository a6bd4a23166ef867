using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NLayer;
using NWaves.Operations;
using NWaves.Signals;

namespace BpmGenie.Core
{
    /// <summary>
    /// File-level entry point of bpmGenie: decodes a window of an MP3 to mono 11025 Hz
    /// and hands it to <see cref="bpmGenie.BpmAnalyzerV2"/>.
    /// </summary>
    public static class BpmAnalyzer
    {
        /// <summary>
        /// Tempo of the window [startSeconds, startSeconds + lengthSeconds) of the MP3; 0 when no beat is found.
        /// </summary>
        public static Task<int> DetectBpmAsync(string path, CancellationToken ct, int startSeconds = 0, int lengthSeconds = 60)
        {
            return Task.Run(() =>
            {
                float[] mono = DecodeMono(path, ct, startSeconds, lengthSeconds, out int rate);
                if (mono.Length == 0) return 0;
                float[] signal = rate == bpmGenie.BpmAnalyzerV2.SampleRate
                    ? mono
                    : new Resampler().Resample(new DiscreteSignal(rate, mono), bpmGenie.BpmAnalyzerV2.SampleRate).Samples;
                return bpmGenie.BpmAnalyzerV2.Analyze(signal, ct);
            }, ct);
        }

        /// <summary>The analysis decodes in memory and leaves no temp files behind, so there is nothing to remove.</summary>
        public static void DeleteLeftoverTempFiles()
        {
        }

        private static float[] DecodeMono(string path, CancellationToken ct, int startSeconds, int lengthSeconds, out int rate)
        {
            // Shared for writers and deleters, so a tag write is never blocked by an analysis.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var mpeg = new MpegFile(stream);
            rate = mpeg.SampleRate;
            int channels = Math.Max(1, mpeg.Channels);
            if (startSeconds > 0)
            {
                if (mpeg.Duration.TotalSeconds <= startSeconds) return Array.Empty<float>();
                mpeg.Time = TimeSpan.FromSeconds(startSeconds);
            }
            int wanted = rate * Math.Max(0, lengthSeconds);
            var mono = new float[wanted];
            var block = new float[4096 * channels];
            int count = 0;
            while (count < wanted)
            {
                ct.ThrowIfCancellationRequested();
                int read = mpeg.ReadSamples(block, 0, Math.Min(block.Length, (wanted - count) * channels));
                if (read <= 0) break;
                for (int i = 0; i + channels <= read; i += channels)
                {
                    float sum = 0;
                    for (int c = 0; c < channels; c++) sum += block[i + c];
                    mono[count++] = sum / channels;
                }
            }
            Array.Resize(ref mono, count);
            return mono;
        }
    }
}
