using System.Text;

namespace RapidTagger;

/// <summary>
/// Works out for itself that a WAV file's data is MPEG audio, and gets it out when it is.
/// A file can already say so - WAVE_FORMAT_MPEGLAYER3, or MPEGLAYER3WAVEFORMAT /
/// WAVEFORMATEX wFormatTag 0x0055. The test is the stream: if the data chunk (or, for a
/// file with no RIFF wrapping, the whole file) is a run of MPEG sync frames covering most
/// of itself, it is one. Every frame header in the run has to carry the same version,
/// layer and sample rate, and the run has to cover at least 95% of the data. Bitrate and
/// padding are free to vary.
/// </summary>
internal static class WavMpegExtract
{
    /// <summary>wFormatTag values for "the data is MPEG audio". WAVE_FORMAT_EXTENSIBLE's
    /// real tag is read from the start of its SubFormat GUID.</summary>
    internal const int WAVE_FORMAT_MPEG = 0x0050;
    /// <summary>
    /// WAVE_FORMAT_MPEG covers MPEG Layer I/II data and MPEGLAYER3 covers Layer III. Both are
    /// accepted, and the frame walk decides which layer is really there.
    /// </summary>
    internal const int WAVE_FORMAT_MPEGLAYER3 = 0x0055;

    private const int WAVE_FORMAT_EXTENSIBLE = 0xFFFE;

    /// <summary>Fewer whole frames than this is not taken as an MPEG stream.</summary>
    private const int MinFrames = 8;

    /// <summary>How far into the data chunk the first frame is searched for, as some
    /// wrappers put other bytes before the frames.</summary>
    private const int FirstFrameSearch = 4096;

    /// <summary>MPEG <c>audio_version_id</c>, <c>layer_description</c>, <c>sampling_frequency_index</c> and <c>channel_mode</c>.</summary>
    private struct FrameHeader
    {
        public bool Valid;
        public int VersionBits;  // 11 = V1, 10 = V2, 00 = V2.5
        public int Layer;        // 1..3
        public int SampleRate;
        public int Bitrate;      // kbps
        public int Channels;     // 1 = mono
        public int Length;       // whole frame, header first
    }

    /// <summary>
    /// Rows are indexed by Layer - 1 and columns by the 4-bit bitrate index. Index 0 is never used
    /// because ParseHeader rejects br == 0 first.
    /// </summary>
    private static readonly int[][] BitratesV1 =
    {
        new[] { 0, 32, 64, 96, 128, 160, 192, 224, 256, 288, 320, 352, 384, 416, 448 },
        new[] { 0, 32, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384 },
        new[] { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 },
    };
    private static readonly int[] BitratesV2L1   = { 0, 32, 48, 56, 64, 80, 96, 112, 128, 144, 160, 176, 192, 224, 256 };
    private static readonly int[] BitratesV2L23  = { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 };
    /// <summary>
    /// MPEG-2 halves these rates and MPEG-2.5 quarters them (ParseHeader shifts right by 1 or 2).
    /// For example, 44100 becomes 22050 or 11025.
    /// </summary>
    private static readonly int[] SampleRatesV1  = { 44100, 48000, 32000 };

    /// <summary>
    /// Returns a header with Valid false, rather than throwing, when fewer than 4 bytes remain at i
    /// or the 11-bit sync pattern is missing.
    /// </summary>
    private static FrameHeader ParseHeader(byte[] b, int i)
    {
        FrameHeader f = default;
        if (i < 0 || i + 4 > b.Length) return f;
        if (b[i] != 0xFF || (b[i + 1] & 0xE0) != 0xE0) return f;
        int ver = (b[i + 1] >> 3) & 3, lay = (b[i + 1] >> 1) & 3, br = (b[i + 2] >> 4) & 15,
            sr = (b[i + 2] >> 2) & 3, pad = (b[i + 2] >> 1) & 1, ch = (b[i + 3] >> 6) & 3, emp = b[i + 3] & 3;
        if (ver == 1 || lay == 0 || br == 0 || br == 15 || sr == 3 || emp == 2) return f;  // reserved version/layer/bitrate/rate, free "bitrate"
        f.VersionBits = ver;
        f.Layer = 4 - lay;
        // VersionBits 3 is MPEG-1 (no shift), 2 is MPEG-2 (>> 1) and 0 is MPEG-2.5 (>> 2). Value 1
        // was already rejected.
        f.SampleRate = SampleRatesV1[sr] >> (ver == 3 ? 0 : ver == 2 ? 1 : 2);
        f.Bitrate = ver == 3 ? BitratesV1[f.Layer - 1][br] : (f.Layer == 1 ? BitratesV2L1[br] : BitratesV2L23[br]);
        f.Channels = ch == 3 ? 1 : 2;
        int bytesPerSec = f.Bitrate * 1000;
        f.Length = f.Layer == 1 ? ((12 * bytesPerSec / f.SampleRate) + pad) * 4
                 : (f.Layer == 3 && ver != 3) ? 72 * bytesPerSec / f.SampleRate + pad
                 : 144 * bytesPerSec / f.SampleRate + pad;
        // A frame shorter than 24 bytes cannot hold a real frame. It is rejected so the walk never
        // steps by a tiny or zero length.
        f.Valid = f.Length >= 24;
        return f;
    }

    /// <summary>One stream has one version, one layer and one sample rate - bitrate, padding
    /// and channel mode may change freely from frame to frame, so they are not looked at.</summary>
    private static bool SameStream(FrameHeader a, FrameHeader b) =>
        b.Valid && a.VersionBits == b.VersionBits && a.Layer == b.Layer && a.SampleRate == b.SampleRate;

    /// <summary>
    /// What one WAV file holds, if anything - <see cref="IsMpeg"/>, with the geometry of the
    /// MPEG stream and its extent, or the reason there is none.
    /// </summary>
    internal sealed class MpegInWav
    {
        public bool IsMpeg;
        public int Layer, SampleRate, Channels, Bitrate;
        public bool Vbr;
        public int Frames;
        public long AudioStart, AudioEnd;  // MPEG frames run from AudioStart to AudioEnd
        public bool CopyWholeFile;          // no RIFF wrapping: the whole file is the stream
        public string Reason = "", Container = "", Version = "";

        public string Description => IsMpeg
            ? $"MPEG-{Version} Layer {new string('I', Layer)}, {(Vbr ? "VBR" : Bitrate + " kbps")}, {SampleRate} Hz, {(Channels == 1 ? "mono" : "stereo")} ({Container})"
            : Reason;
    }

    /// <summary>Share of the data that has to be whole MPEG frames; the rest allows for
    /// trailing tags and small gaps between frames.</summary>
    private const double MinCoverage = 0.95;
    /// <summary>
    /// This 1 GB cap also keeps every region length within int, which ReadAt's cast and the byte[]
    /// it allocates depend on.
    /// </summary>
    private const long MaxAudio = 1L << 30;

    /// <summary>
    /// What is in a .wav, from the bytes of the file alone. The wrapper's chunks are read
    /// one by one, then the audio region (at most 1 GB) is read and walked frame by frame.
    /// </summary>
    internal static MpegInWav Inspect(string filePath)
    {
        var r = new MpegInWav();
        try
        {
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return InspectStream(r, fs);
        }
        catch (Exception ex)
        {
            return new MpegInWav { Reason = "could not read the file: " + ex.Message };
        }
    }

    /// <summary>Reads exactly <c>count</c> bytes at an offset, or fewer at the end of the
    /// file - never throws past the end.</summary>
    private static byte[] ReadAt(FileStream fs, long offset, long count)
    {
        // Clamping to what is left of the file means a count that runs past the end yields a
        // shorter array. An offset past the end yields an empty one.
        int n = (int)Math.Max(0, Math.Min(count, fs.Length - offset));
        var b = new byte[n];
        fs.Position = offset;
        int read = 0;
        while (read < n)
        {
            int got = fs.Read(b, read, n - read);
            if (got <= 0) break;
            read += got;
        }
        if (read < n) Array.Resize(ref b, read);
        return b;
    }

    private static MpegInWav InspectStream(MpegInWav r, FileStream fs)
    {
        long size = fs.Length;
        byte[] head = ReadAt(fs, 0, 12);
        long region, regionEnd;
        int searchLimit;

        if (head.Length >= 12 && Encoding.ASCII.GetString(head, 0, 4) == "RIFF")
        {
            if (Encoding.ASCII.GetString(head, 8, 4) != "WAVE")
            {
                r.Reason = "a RIFF file, but not WAVE";
                return r;
            }
            int tag = -1;
            long data = -1, dataEnd = -1;
            long pos = 12;
            while (pos + 8 <= size)
            {
                byte[] chunk = ReadAt(fs, pos, 8);
                string id = Encoding.ASCII.GetString(chunk, 0, 4);
                // The size is read as unsigned, so a chunk can claim up to 4 GB. The data branch below
                // clamps that, and an oversized size for any other chunk simply ends the loop.
                long len = BitConverter.ToUInt32(chunk, 4);
                long body = pos + 8;
                if (id == "fmt " && len >= 2)
                {
                    byte[] f = ReadAt(fs, body, Math.Min(len, 26));
                    if (f.Length >= 2) tag = BitConverter.ToUInt16(f, 0);
                    // For WAVE_FORMAT_EXTENSIBLE, offset 24 of the fmt body is the start of the
                    // SubFormat GUID. Its first two bytes carry the real format tag.
                    if (tag == WAVE_FORMAT_EXTENSIBLE && f.Length >= 26) tag = BitConverter.ToUInt16(f, 24);
                }
                else if (id == "data")
                {
                    data = body;
                    // A data size of zero, or one that overruns the file, is taken to mean the
                    // data runs to the end of the file.
                    dataEnd = len == 0 || body + len > size ? size : body + len;
                    // Once the data reaches the end of the file, no chunk can follow, so scanning
                    // stops.
                    if (dataEnd == size) break;
                }
                // RIFF chunks are word-aligned. An odd length has a pad byte, so len 5 advances
                // pos by 8 + 5 + 1 = 14.
                pos = body + len + (len & 1);
            }
            if (tag < 0) { r.Reason = "WAV without a fmt chunk"; return r; }
            if (tag != WAVE_FORMAT_MPEGLAYER3 && tag != WAVE_FORMAT_MPEG)
            {
                r.Reason = $"WAV format tag 0x{tag:X4}{(tag == 0x0001 ? " (PCM)" : "")}, not MPEG";
                return r;
            }
            if (data < 0) { r.Reason = "MPEG WAV without a data chunk"; return r; }
            r.Container = $"RIFF, format tag 0x{tag:X4}";
            region = data;
            regionEnd = dataEnd;
            searchLimit = FirstFrameSearch;
        }
        else
        {
            r.Container = "no RIFF header";
            r.CopyWholeFile = true;
            region = 0;
            // Skip a leading ID3v2 tag so the first frame is looked for after it. A trailing
            // APE/ID3v1 needs nothing - the walk stops at the first thing that is not the
            // same stream.
            byte[] id3Header = ReadAt(fs, 0, 10);
            // The ID3v2 size is synchsafe: every size byte must have its top bit clear, or the tag
            // is not trusted.
            if (id3Header.Length == 10 && id3Header[0] == 'I' && id3Header[1] == 'D' && id3Header[2] == '3' && (id3Header[6] | id3Header[7] | id3Header[8] | id3Header[9]) < 0x80)
            {
                // The size is four 7-bit groups. For example, bytes 00 00 02 01 give (2 << 7) | 1
                // = 257.
                long id3Size = ((long)id3Header[6] << 21) | ((long)id3Header[7] << 14) | ((long)id3Header[8] << 7) | id3Header[9];
                // The size excludes the 10-byte header, and bit 4 of the flags adds a 10-byte
                // footer. So a size of 257 with no footer puts region at 267.
                region = 10 + id3Size + (((id3Header[5] & 16) != 0) ? 10 : 0);
            }
            var first = ParseHeader(ReadAt(fs, region, 4), 0);
            if (!first.Valid) { r.Reason = "no MPEG frames at the start of the file"; return r; }
            regionEnd = size;
            if (regionEnd - region >= 128 && Encoding.ASCII.GetString(ReadAt(fs, regionEnd - 128, 3)) == "TAG")
                regionEnd -= 128;  // don't count the ID3v1 as lost audio coverage
            // Without a RIFF wrapper the stream must start exactly at region, so only offset 0 is
            // tried.
            searchLimit = 0;
        }

        if (regionEnd - region > MaxAudio) { r.Reason = "too big to check (over 1 GB)"; return r; }
        return Walk(r, ReadAt(fs, region, regionEnd - region), region, searchLimit);
    }

    private static MpegInWav Walk(MpegInWav r, byte[] region, long regionStart, int searchLimit)
    {
        if (region.Length < 4) { r.Reason = "no audio data"; return r; }

        FrameHeader first = default;
        int start = -1;
        for (int i = 0; i <= Math.Min(searchLimit, region.Length - 4); i++)
        {
            var h = ParseHeader(region, i);
            // One header alone can be chance bytes. A start is accepted only when a second header
            // of the same stream sits exactly one frame length later.
            if (h.Valid && i + h.Length + 4 <= region.Length && SameStream(h, ParseHeader(region, i + h.Length)))
            {
                first = h;
                start = i;
                break;
            }
        }
        if (start < 0) { r.Reason = "no MPEG frames at the start of the " + (r.CopyWholeFile ? "file" : "data chunk"); return r; }

        int extractStart = start, extractEnd = start;
        int frames = 0;
        long mpegBytes = 0;
        bool vbr = false;
        while (start + 4 <= region.Length)
        {
            var f = ParseHeader(region, start);
            if (SameStream(first, f))
            {
                // A truncated last frame is neither counted nor copied, so extractEnd stays at the
                // last whole frame.
                if (start + f.Length > region.Length) break;  // last frame runs past the end
                frames++;
                mpegBytes += f.Length;
                // Any bitrate change from the first frame marks the stream as VBR. Description
                // then shows "VBR" instead of a bitrate.
                if (f.Bitrate != first.Bitrate) vbr = true;
                start += f.Length;
                extractEnd = start;
                continue;
            }
            // Off the grid: search onward for the next header of the same stream that is
            // itself followed by another at its own frame length, or ends the data exactly.
            int next = -1;
            // Resynchronising re-parses every following byte offset. A large unaligned region can
            // make this slow, but frames outside the grid are never counted.
            for (int i = start + 1; i <= region.Length - 4; i++)
            {
                var h = ParseHeader(region, i);
                if (!SameStream(first, h)) continue;
                // A candidate ending exactly at the region end is accepted without a follower, so
                // a clean final frame after a gap is still found.
                if (i + h.Length == region.Length || (i + h.Length + 4 <= region.Length && SameStream(first, ParseHeader(region, i + h.Length))))
                {
                    next = i;
                    break;
                }
            }
            if (next < 0) break;
            start = next;
        }

        r.Version = first.VersionBits == 3 ? "1" : first.VersionBits == 2 ? "2" : "2.5";
        r.Layer = first.Layer;
        r.SampleRate = first.SampleRate;
        r.Channels = first.Channels;
        r.Bitrate = first.Bitrate;
        r.Vbr = vbr;
        r.Frames = frames;
        r.AudioStart = regionStart + extractStart;
        r.AudioEnd = regionStart + extractEnd;

        // Coverage is measured against the whole region, including bytes before the first frame
        // and in gaps. For example, 960,000 frame bytes in a 1,000,000-byte region is 96%, which
        // passes.
        double coverage = (double)mpegBytes / region.Length;
        // Geometry and extent are filled in even when the verdict is negative, so a caller can see
        // what was found.
        if (frames < MinFrames) r.Reason = $"only {frames} MPEG frame(s)";
        else if (coverage < MinCoverage) r.Reason = $"only {(int)(coverage * 100)}% of the audio is in MPEG frames";
        else r.IsMpeg = true;
        return r;
    }

    /// <summary>
    /// Writes the MPEG frames out as <paramref name="outPath"/>, unwrapped, so the player
    /// that looks at the file's header (rather than its filename) plays it properly.
    /// Returns an error, or "" on success - and removes its own half-written file on
    /// any failure, so the folder is never left with a bad extract in it.
    /// </summary>
    internal static string Extract(string sourcePath, MpegInWav found, string outPath)
    {
        if (found == null || !found.IsMpeg) return "not an MPEG WAV";
        try
        {
            if (found.CopyWholeFile)
            {
                // Only reached when there is no RIFF wrapper, so leading ID3v2 and trailing tags
                // are copied along with the frames.
                File.Copy(sourcePath, outPath, true);  // no wrapper: the file is the stream
            }
            else
            {
                using var src = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var dst = new FileStream(outPath, FileMode.Create, FileAccess.Write, FileShare.None);
                src.Position = found.AudioStart;
                long left = found.AudioEnd - found.AudioStart;
                var buf = new byte[81920];
                while (left > 0)
                {
                    int n = src.Read(buf, 0, (int)Math.Min(buf.Length, left));
                    // The source shrank since Inspect ran. The catch then removes the partial
                    // output.
                    if (n <= 0) throw new EndOfStreamException("the file ended early");
                    dst.Write(buf, 0, n);
                    left -= n;
                }
            }
            // The output has no RIFF header, so it is re-checked on the no-wrapper path. Fewer
            // frames than the source means frames were lost in the copy.
            var check = Inspect(outPath);
            if (!check.IsMpeg || check.Frames < found.Frames)
            {
                TryDeleteOut(outPath);
                return "the extracted file did not check out (" + check.Description + ")";
            }
            return "";
        }
        catch (Exception ex)
        {
            TryDeleteOut(outPath);
            return ex.Message;
        }
    }

    private static void TryDeleteOut(string filePath)
    {
        try { if (File.Exists(filePath)) File.Delete(filePath); }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
    }
}
