using System;
using NWaves.Transforms;
using NWaves.Windows;

namespace bpmGenie
{
    /// <summary>
    /// CPU tempo estimator built around a complex spectral-difference onset
    /// detection function (ODF). Assumes <paramref name="signal"/> is already
    /// mono and resampled to <see cref="SampleRate"/>.
    ///
    /// The ODF is autocorrelated over the lags for 60 to 200 BPM, weighted
    /// towards 120 BPM. <see cref="EstimateTempo"/> then interpolates sub-lag
    /// peaks and refines the winning period against its 2x/4x/8x multiples
    /// before rounding.
    /// </summary>
    public static class BpmAnalyzerV2
    {
        public const int SampleRate = 11025;

        private const int FftSize = 1024;
        private const int HopSize = 256;

        private const float SilencePeak = 0.001f;

        private const float MinBpm = 60f;
        private const float MaxBpm = 200f;

        public static int Analyze(float[] signal, System.Threading.CancellationToken ct)
        {
            if (signal.Length == 0) return 0;
            ct.ThrowIfCancellationRequested();

            float peak = 0;
            foreach (float s in signal) peak = Math.Max(peak, Math.Abs(s));
            if (peak < SilencePeak) return 0;

            int framesCount = (signal.Length - FftSize) / HopSize + 1;
            // Ten frames needs at least 1024 + 9 * 256 = 3328 samples, about 0.3 seconds. One
            // second (11025 samples) gives 40 frames.
            if (framesCount < 10) return 0;

            var stft = new Stft(FftSize, HopSize, WindowType.Hann, FftSize);
            var spectrogram = stft.MagnitudePhaseSpectrogram(signal);
            // The spectrogram may hold fewer frames than the formula predicts, so the smaller
            // count is used to avoid indexing past its end.
            framesCount = Math.Min(framesCount, spectrogram.Magnitudes.Count);
            ct.ThrowIfCancellationRequested();

            float[] odf = OnsetDetectionFunction(spectrogram, framesCount, ct);
            float[] smoothed = SubtractLocalMean(odf);

            return EstimateTempo(smoothed);
        }

        private static float[] OnsetDetectionFunction(MagnitudePhaseList spectrogram, int framesCount, System.Threading.CancellationToken ct)
        {
            int binCount = FftSize / 2 + 1;

            float[] odf = new float[framesCount];
            float[] prevMagnitude = new float[binCount];
            float[] prevPhase = new float[binCount];
            float[] prev2Phase = new float[binCount];

            // Each bin's phase is predicted by linear extrapolation from the two
            // previous frames; the ODF sums the distance between the observed and
            // the predicted complex value over all bins.
            for (int i = 0; i < framesCount; i++)
            {
                // Cancellation is checked only every 100 frames to keep the per-frame overhead
                // low.
                if (i % 100 == 0) ct.ThrowIfCancellationRequested();

                float[] magnitude = spectrogram.Magnitudes[i];
                float[] phase = spectrogram.Phases[i];

                float sum = 0;
                for (int b = 0; b < binCount; b++)
                {
                    float predictedPhase = 2 * prevPhase[b] - prev2Phase[b];
                    float inst = magnitude[b] * magnitude[b]
                        + prevMagnitude[b] * prevMagnitude[b]
                        - 2 * magnitude[b] * prevMagnitude[b] * (float)Math.Cos(phase[b] - predictedPhase);
                    // Clamps rounding error before the square root, since a tiny negative value
                    // would make Sqrt return NaN and poison the whole sum.
                    sum += (float)Math.Sqrt(Math.Max(0, inst));

                    // These updates must follow the use of prev values above. On the first frame
                    // the history is all zeros, so the first ODF value is just the total
                    // magnitude. On the second, the predicted phase is only the first frame's
                    // phase.
                    prev2Phase[b] = prevPhase[b];
                    prevPhase[b] = phase[b];
                    prevMagnitude[b] = magnitude[b];
                }
                odf[i] = sum;
            }

            return odf;
        }

        /// <summary>
        /// Subtracts a centered running mean over up to 21 frames (truncated at
        /// the edges) and floors the result at zero.
        /// </summary>
        private static float[] SubtractLocalMean(float[] odf)
        {
            const int WHalf = 10;

            float[] result = new float[odf.Length];
            for (int i = 0; i < odf.Length; i++)
            {
                int lo = Math.Max(0, i - WHalf);
                int hi = Math.Min(odf.Length - 1, i + WHalf);
                float sum = 0;
                for (int j = lo; j <= hi; j++) sum += odf[j];
                float mean = sum / (hi - lo + 1);
                result[i] = Math.Max(0, odf[i] - mean);
            }
            return result;
        }

        private static int EstimateTempo(float[] smoothedOdf)
        {
            float framesPerSecond = (float)SampleRate / HopSize;

            // At 11025 / 256 ≈ 43.07 frames per second, maxLag = 43 (about 60.1 BPM) and minLag =
            // int(12.92) = 12 (about 215 BPM).
            int maxLag = (int)(framesPerSecond * 60f / MinBpm);
            int minLag = (int)(framesPerSecond * 60f / MaxBpm);
            // On short input this can drop maxLag below minLag. The search is then empty and the
            // method returns 0.
            if (maxLag >= smoothedOdf.Length) maxLag = smoothedOdf.Length - 1;

            // Autocorrelation weighted by a log-Gaussian centered on 120 BPM.
            int bestLag = 0;
            float bestScore = -1;
            for (int lag = minLag; lag <= maxLag; lag++)
            {
                float score = 0;
                for (int i = 0; i < smoothedOdf.Length - lag; i++)
                    score += smoothedOdf[i] * smoothedOdf[i + lag];

                const double Tau = 120;
                const double Omega = 0.5;
                // delta is the tempo's distance from 120 BPM in octaves. Both 240 BPM and 60 BPM
                // give delta ±1 and weight exp(-2) ≈ 0.135.
                double delta = Math.Log(60f * framesPerSecond / lag / Tau, 2);
                double weight = Math.Exp(-0.5 * Math.Pow(delta / Omega, 2));
                score *= (float)weight;

                if (score > bestScore)
                {
                    bestScore = score;
                    bestLag = lag;
                }
            }

            // An all-zero ODF scores 0 at every lag, so bestLag becomes minLag with bestScore 0
            // and the result is 0. bestLag stays 0 only when clipping leaves maxLag below minLag
            // and the loop never runs.
            if (bestLag == 0 || bestScore <= 0) return 0;

            double refinedLag = RefineBeatPeriod(smoothedOdf, bestLag);
            double bpm = 60.0 * framesPerSecond / refinedLag;
            return (int)Math.Round(bpm);
        }

        /// <summary>
        /// Sub-lag peak refinement: the beat period is refined by a parabola
        /// fit, then successively re-estimated from the best-scoring lag near
        /// its 2x, 4x and 8x multiples (each divided back down), stopping once
        /// a multiple no longer fits within half the ODF.
        /// </summary>
        private static double RefineBeatPeriod(float[] smoothedOdf, int lag)
        {
            double refined = PeakLag(smoothedOdf, lag);

            foreach (int multiple in new[] { 2, 4, 8 })
            {
                int multipleLag = (int)Math.Round(refined * multiple);
                // Keeps the multiple and its +1 neighbour within half the ODF, so MeanProduct
                // always averages over at least half the frames.
                if (multipleLag + 2 > smoothedOdf.Length / 2) break;
                int prefLag = multipleLag;
                double prefScore = MeanProduct(smoothedOdf, multipleLag);
                foreach (int candLag in new[] { multipleLag - 1, multipleLag + 1 })
                {
                    double candScore = MeanProduct(smoothedOdf, candLag);
                    if (candScore > prefScore)
                    {
                        prefScore = candScore;
                        prefLag = candLag;
                    }
                }
                // Dividing by the multiple also divides the lag error, so each longer multiple
                // narrows the single-beat period further.
                refined = PeakLag(smoothedOdf, prefLag) / multiple;
            }

            return refined;
        }

        /// <summary>
        /// Sub-bin peak lag via parabola fit through the autocorrelation
        /// magnitudes at <c>lag-1</c>, <c>lag</c>, <c>lag+1</c> (offset of the
        /// fitted parabola's true vertex from the integer peak). Each lag's
        /// score is normalized by its pair count so the set being compared is
        /// scaled consistently even though <c>lag</c> and its neighbors have
        /// different total sizes.
        /// </summary>
        private static double PeakLag(float[] smoothedOdf, int lag)
        {
            if (lag < 2 || lag + 1 >= smoothedOdf.Length) return lag;
            double prev = MeanProduct(smoothedOdf, lag - 1);
            double peak = MeanProduct(smoothedOdf, lag);
            double next = MeanProduct(smoothedOdf, lag + 1);
            double denom = prev - 2 * peak + next;
            // A non-negative curvature means lag is not a local maximum of the three points, so no
            // vertex offset is applied.
            if (denom >= 0) return lag;
            double offset = 0.5 * (prev - next) / denom;
            // The offset is clamped so the refined peak never moves past a neighbouring lag.
            return lag + Math.Clamp(offset, -0.5, 0.5);
        }

        private static double MeanProduct(float[] smoothedOdf, int lag)
        {
            int count = smoothedOdf.Length - lag;
            double sum = 0;
            for (int i = 0; i < count; i++)
                sum += smoothedOdf[i] * smoothedOdf[i + lag];
            // Dividing by the pair count keeps longer lags, which have fewer pairs, from scoring
            // lower just for that reason.
            return sum / count;
        }
    }
}
