using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace RapidTagger;

/// <summary>
/// Copies an mp3's tags from one file onto another ("Copy tags from..").
///
/// Only the tags are copied — the audio is the target's own and is never
/// decoded or re-encoded.  The delivered file is rebuilt in one sequential
/// pass: the source's leading ID3v2 tags (with their ReplayGain/MP3Gain
/// TXXX frames taken out), then the target's audio bytes exactly as they
/// are, then the source's trailing tags (with the gain items taken out of
/// each APE tag).  It is written beside the target, verified against the
/// expected size and tag layout, and moved over the target with
/// write-through, so a failed run leaves the target as it was.
/// </summary>
internal static class Mp3TagClone
{
    /// <summary>What CloneTags did, and what to say about it.</summary>
    internal sealed class CloneResult { public bool Ok; public string Message = ""; public int GainItemsDropped; public int TagBlocks; }

    private const int SyncSearch = 65536;

    private static readonly HashSet<string> GainKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "REPLAYGAIN_TRACK_GAIN", "REPLAYGAIN_TRACK_PEAK", "REPLAYGAIN_ALBUM_GAIN", "REPLAYGAIN_ALBUM_PEAK",
        "REPLAYGAIN_REFERENCE_LOUDNESS", "R128_TRACK_GAIN", "R128_ALBUM_GAIN",
        "MP3GAIN_UNDO", "MP3GAIN_MINMAX", "MP3GAIN_ALBUM_MINMAX",
    };

    /// <summary>
    /// Puts the source's tags, without their gain items, around the target's
    /// audio and replaces the target with the result.
    /// </summary>
    public static CloneResult CloneTags(string source, string target)
    {
        var result = new CloneResult();
        Layout s, t;
        List<Block> trailing;

        try
        {
            s = ReadLayout(source);
            if (s.Problem != "") { result.Message = "the source's tags could not be read safely (" + s.Problem + ")"; return result; }
            t = ReadLayout(target);
            if (t.Problem != "") { result.Message = "the converted file is not a plain MP3 stream (" + t.Problem + ")"; return result; }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            result.Message = "the files could not be read: " + ex.Message;
            return result;
        }

        try
        {
            using var sourceFs = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            trailing = FilterTail(sourceFs, s.Trailing, out int dropped);
            // Both passes run over the same open stream before anything is written, so a broken
            // APE tag stops the run with the target untouched.
            result.GainItemsDropped = dropped + StripLeadingGainFrames(sourceFs, s.Leading);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            result.Message = "the source's APE tag could not be read: " + ex.Message;
            return result;
        }

        result.TagBlocks = s.Leading.Count + trailing.Count;
        // A target with tags, or with stray bytes before its first frame, still has to be rebuilt
        // even when the source brings no tags.
        bool targetHasTags = t.Leading.Count > 0 || t.Trailing.Count > 0 || t.AudioStart > 0;
        if (result.TagBlocks == 0 && !targetHasTags)
        {
            result.Ok = true;
            return result;
        }

        // The target's leading and trailing tags are left out; only its audio from AudioStart to
        // AudioEnd is kept.
        long expected = t.AudioEnd - t.AudioStart + s.Leading.Sum(b => b.Length) + trailing.Sum(b => b.Length);
        var temp = TempBeside(target);
        try
        {
            using (var sourceFs = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var targetFs = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var outFs = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.WriteThrough))
            {
                foreach (var block in s.Leading)
                    if (block.Bytes != null) outFs.Write(block.Bytes, 0, block.Bytes.Length);
                    else CopyRange(sourceFs, block.Offset, block.Length, outFs);
                CopyRange(targetFs, t.AudioStart, t.AudioEnd - t.AudioStart, outFs);
                foreach (var block in trailing)
                    if (block.Bytes != null) outFs.Write(block.Bytes, 0, block.Bytes.Length);
                    else CopyRange(sourceFs, block.Offset, block.Length, outFs);
                // Flush(true) forces the bytes to disk before the size check and move, so the move
                // cannot publish a file that was only partly written.
                outFs.Flush(true);
            }

            // The size check catches short or extra bytes that the layout check alone might miss.
            if (new FileInfo(temp).Length != expected) { result.Message = "the rebuilt file has the wrong size"; return result; }
            // Passing -1 means the audio must start right after the new leading tags.
            string error = Compare(ReadLayout(temp), s.Leading, trailing, -1);
            if (error != "") { result.Message = "the rebuilt file did not check out (" + error + ")"; return result; }
            // The temp file sits beside the target, on the same volume, so the move replaces the
            // target whole in one step.
            if (!MoveFileEx(temp, target, MOVEFILE_REPLACE_EXISTING | MOVEFILE_WRITE_THROUGH))
            {
                result.Message = "the converted file could not be replaced: " + new Win32Exception(Marshal.GetLastWin32Error()).Message;
                return result;
            }
            result.Ok = true;
            return result;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            result.Message = "the tags could not be written: " + ex.Message;
            return result;
        }
        finally
        {
            // Whatever happened, a temp file that is left over is removed; a failed delete is
            // ignored so it cannot hide the result.
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
        }
    }

    /// <summary>
    /// Removes the gain items from the APE tags and the gain TXXX frames from
    /// the leading ID3v2 tags of target, in place.  The file is rebuilt
    /// beside the target, verified and moved over it; a file with nothing
    /// dropped is left untouched.
    /// </summary>
    /// <returns>Gain items dropped, or -1 when <paramref name="problem"/>
    /// says why the file's tags could not be read or the rebuild could not
    /// be verified or moved (target left intact).</returns>
    public static int RemoveGainItems(string target, out string problem)
    {
        problem = "";
        Layout t;
        List<Block> trailing;
        int dropped;

        try
        {
            t = ReadLayout(target);
            if (t.Problem != "") { problem = t.Problem; return -1; }
            using var targetFs = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            trailing = FilterTail(targetFs, t.Trailing, out dropped);
            dropped += StripLeadingGainFrames(targetFs, t.Leading);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            problem = ex.Message;
            return -1;
        }

        // With nothing dropped the file is never rewritten.
        if (dropped == 0) return 0;

        var temp = TempBeside(target);
        try
        {
            long targetLeading = t.Leading.Sum(b => b.Length);
            using (var targetFs = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var outFs = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.WriteThrough))
            {
                foreach (var block in t.Leading)
                    if (block.Bytes != null) outFs.Write(block.Bytes, 0, block.Bytes.Length);
                    else CopyRange(targetFs, block.Offset, block.Length, outFs);
                // The copy starts right after the leading tags, not at AudioStart, so any bytes
                // between the tags and the first frame carry over and the audio keeps its offset.
                CopyRange(targetFs, targetLeading, t.AudioEnd - targetLeading, outFs);
                foreach (var block in trailing)
                    if (block.Bytes != null) outFs.Write(block.Bytes, 0, block.Bytes.Length);
                    else CopyRange(targetFs, block.Offset, block.Length, outFs);
                outFs.Flush(true);
            }

            string error = Compare(ReadLayout(temp), t.Leading, trailing, t.AudioStart);
            if (error != "") { problem = error; return -1; }
            if (!MoveFileEx(temp, target, MOVEFILE_REPLACE_EXISTING | MOVEFILE_WRITE_THROUGH))
            {
                problem = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                return -1;
            }
            return dropped;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            problem = ex.Message;
            return -1;
        }
        finally
        {
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
        }
    }

    private static string TempBeside(string target)
        => Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(target)) ?? ".",
            Path.GetFileNameWithoutExtension(target) + ".tagclone-" + Guid.NewGuid().ToString("N")[..8] + ".tmp");

    /// <summary>
    /// The trailing blocks with the gain items taken out of each APE tag; an
    /// APE tag that is left with no items at all is dropped.
    /// </summary>
    private static List<Block> FilterTail(FileStream fs, List<Block> trailing, out int dropped)
    {
        dropped = 0;
        var kept = new List<Block>();
        foreach (var block in trailing)
        {
            if (block.Kind == BlockKind.Ape)
            {
                var replaced = WithoutGainItems(ReadAt(fs, block.Offset, (int)block.Length), out int n);
                dropped += n;
                // null means every item was a gain item, so the whole APE tag is left out.
                if (replaced is null) continue;
                // A rebuilt tag is shorter, so it carries its own bytes; Offset is used only when
                // Bytes is null.
                if (n > 0) { kept.Add(new Block { Kind = block.Kind, Offset = block.Offset, Length = replaced.Length, Bytes = replaced }); continue; }
            }
            kept.Add(block);
        }
        return kept;
    }

    /// <summary>
    /// Takes the gain TXXX frames out of each leading ID3v2 tag, keeping the
    /// tag's size; returns how many frames went.
    /// </summary>
    private static int StripLeadingGainFrames(FileStream fs, List<Block> leading)
    {
        int dropped = 0;
        foreach (var block in leading)
        {
            // Tags over MaxBlock are copied as they are, since ReadAt takes an int count.
            if (block.Length > MaxBlock) continue;
            var replaced = WithoutGainFrames(ReadAt(fs, block.Offset, (int)block.Length), out int n);
            if (n > 0) { block.Bytes = replaced; dropped += n; }
        }
        return dropped;
    }

    /// <summary>
    /// Takes the TXXX gain frames out of one ID3v2.3/2.4 tag, growing the
    /// padding behind them by the same number of bytes so the tag keeps its
    /// size and, with it, everything that positions the audio.  The tag as
    /// handed in when nothing changes, when it is unsynchronised or has a
    /// footer, or when anything but zeros follows its frames.
    /// </summary>
    private static byte[] WithoutGainFrames(byte[] block, out int dropped)
    {
        dropped = 0;
        if (block.Length < 10 || !StartsWith(block, "ID3")) return block;
        var version = block[3];
        var flags = block[5];
        // Unsynchronised tags are left alone because their frame bytes are not laid out plainly,
        // and v2.4 footers repeat the size; both make a byte-for-byte rewrite risky.
        if ((version is not 3 and not 4) || (flags & 0x80) != 0 || (flags & 0x10) != 0) return block;
        int tagEnd = 10 + Syncsafe(block, 6);
        if (tagEnd > block.Length) return block;
        int walk = 10;
        if ((flags & 0x40) != 0)
        {
            // Extended header: v2.3's size excludes itself, v2.4's includes.
            if (tagEnd < 14) return block;
            long ext = version == 3 ? 4 + BigEndian(block, 10) : Syncsafe(block, 10);
            if (ext < 4 || walk + ext > tagEnd) return block;
            walk += (int)ext;
        }

        var frames = new MemoryStream();
        frames.Write(block, 0, walk);
        while (walk + 10 <= tagEnd && block[walk] != 0)
        {
            for (int i = 0; i < 4; i++)
            {
                byte c = block[walk + i];
                if ((c < 'A' || c > 'Z') && (c < '0' || c > '9')) return block;
            }
            long size = version == 4 ? FrameSize24(block, walk, tagEnd) : BigEndian(block, walk + 4);
            long next = walk + 10 + size;
            if (next > tagEnd) return block;
            // Frames with compression, encryption or similar flags are kept as they are, because
            // their contents cannot be read as plain TXXX text.
            bool defined = (version == 4 ? (block[walk + 9] & 0x4F) == 0 : (block[walk + 9] & 0xE0) == 0);
            if (defined && ASCIIEncoding.ASCII.GetString(block, walk, 4) == "TXXX"
                && GainKeys.Contains(TxxxDescription(block, walk + 10, (int)size)))
                dropped++;
            else
                frames.Write(block, walk, (int)(next - walk));
            walk = (int)next;
        }
        if (dropped == 0) return block;
        // Padding is extended by the dropped bytes; if the tail holds anything but zeros, growing
        // it would overwrite data, so the tag is returned unchanged.
        for (int i = walk; i < tagEnd; i++) if (block[i] != 0) { dropped = 0; return block; }

        var rebuilt = new byte[block.Length];
        var keptFrames = frames.ToArray();
        Array.Copy(keptFrames, rebuilt, keptFrames.Length);
        // Everything at or past tagEnd (a v2.4 footer is already excluded by the flag check) is
        // copied to the same offset, and the bytes freed by dropped frames stay zero.
        Array.Copy(block, tagEnd, rebuilt, tagEnd, block.Length - tagEnd);
        return rebuilt;
    }

    private static string TxxxDescription(byte[] b, int start, int size)
    {
        if (size < 2) return "";
        byte kind = b[start];
        int text = start + 1;
        int end = start + size;
        int delimiter = text;
        if (kind == 1 || kind == 2)
            while (delimiter + 1 < end && (b[delimiter] != 0 || b[delimiter + 1] != 0)) delimiter += 2;
        else
            while (delimiter < end && b[delimiter] != 0) delimiter++;
        // An example: kind 0 and "abc\0..." gives a delimiter 4 bytes past start; text is start+1,
        // so length is 3.
        int length = Math.Min(delimiter, end) - text;
        switch (kind)
        {
            case 0: return Encoding.Latin1.GetString(b, text, length).Trim();
            case 2: return Encoding.BigEndianUnicode.GetString(b, text, length).Trim();
            case 3: return Encoding.UTF8.GetString(b, text, length).Trim();
            default:
                // A BOM says which byte order the encoder actually wrote;
                // without one little-endian is assumed.
                if (length >= 2 && b[text] == 0xFE && b[text + 1] == 0xFF) return Encoding.BigEndianUnicode.GetString(b, text + 2, length - 2).Trim();
                if (length >= 2 && b[text] == 0xFF && b[text + 1] == 0xFE) return Encoding.Unicode.GetString(b, text + 2, length - 2).Trim();
                return Encoding.Unicode.GetString(b, text, length).Trim();
        }
    }

    // A v2.4 frame size should be syncsafe, but some writers store it plain.
    // When the two readings differ, the one that walks to a frame boundary
    // wins; when neither does, the syncsafe reading is kept.
    private static long FrameSize24(byte[] b, int p, int tagEnd)
    {
        long plain = BigEndian(b, p + 4);
        // A byte with the high bit set cannot be syncsafe, so only the plain reading fits.
        if ((b[p + 4] | b[p + 5] | b[p + 6] | b[p + 7]) >= 0x80) return plain;
        long syncsafe = Syncsafe(b, p + 4);
        // An example: bytes 00 00 01 00 read syncsafe as 128 and plain as 256; whichever lands on
        // a frame id or padding wins.
        if (syncsafe == plain || FrameBoundary(b, p + 10 + syncsafe, tagEnd)) return syncsafe;
        if (!FrameBoundary(b, p + 10 + plain, tagEnd)) return syncsafe;
        return plain;
    }

    private static bool FrameBoundary(byte[] b, long at, int tagEnd)
    {
        if (at < 0 || at > tagEnd) return false;
        // The end of the tag or a zero byte (padding) counts as a boundary as well as the start of
        // a frame.
        if (at == tagEnd || b[at] == 0) return true;
        if (at + 4 > tagEnd) return false;
        for (long i = at; i < at + 4; i++)
            if ((b[i] < 'A' || b[i] > 'Z') && (b[i] < '0' || b[i] > '9')) return false;
        return true;
    }

    private static int Syncsafe(byte[] b, int i)
        => ((b[i] & 0x7F) << 21) | ((b[i + 1] & 0x7F) << 14) | ((b[i + 2] & 0x7F) << 7) | (b[i + 3] & 0x7F);

    private static uint BigEndian(byte[] b, int i)
        => (uint)((b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3]);

    private enum BlockKind { Id3v2, Id3v2Appended, Ape, Lyrics3v1, Lyrics3v2, TagPlus, Id3v1 }

    private sealed class Block
    {
        public BlockKind Kind;
        public long Offset;
        public long Length;
        public byte[] Bytes; // null: copy `Length` bytes at `Offset` from the file itself
    }

    private sealed class Layout
    {
        public readonly List<Block> Leading = new(); // in file order
        public readonly List<Block> Trailing = new(); // in file order
        public long AudioStart;
        public long AudioEnd;
        public string Problem = "";
    }

    /// <summary>The largest tag block that is accepted (64 MiB).</summary>
    private const long MaxBlock = 1L << 26;

    /// <summary>
    /// Reads where a file's tags and its audio lie; <c>Problem</c> says why
    /// the layout could not be read safely.
    /// </summary>
    private static Layout ReadLayout(string file)
    {
        var layout = new Layout();
        using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        long length = fs.Length;

        long pos = 0;
        // A file may hold several ID3v2 tags one after another; each is taken until the bytes are
        // no longer "ID3".
        while (pos + 10 <= length)
        {
            var header = ReadAt(fs, pos, 10);
            if (!StartsWith(header, "ID3")) break;
            long total = Id3v2Total(header, ref layout.Problem);
            if (total < 0) return layout;
            if (pos + total > length) { layout.Problem = "an ID3v2 tag is bigger than the file"; return layout; }
            // The footer has to mirror the header, or the computed total would place the audio
            // wrongly.
            if (header[3] == 4 && (header[5] & 0x10) != 0)
            {
                var footer = ReadAt(fs, pos + total - 10, 10);
                if (!StartsWith(footer, "3DI") || !SameSize(header, footer)) { layout.Problem = "an ID3v2.4 footer does not match its header"; return layout; }
            }
            layout.Leading.Add(new Block { Kind = BlockKind.Id3v2, Offset = pos, Length = total });
            pos += total;
        }
        layout.AudioStart = FindFrameSync(fs, pos, length);
        if (layout.AudioStart < 0) { layout.Problem = "no MPEG audio frame after the tags"; return layout; }

        // Walk the tail: each pass peels one outermost trailing tag, so the
        // list ends up in file order.
        long end = length;
        bool peeled = true;
        while (peeled)
        {
            peeled = false;

            if (end - 128 >= layout.AudioStart && StartsWith(ReadAt(fs, end - 128, 3), "TAG"))
            {
                layout.Trailing.Insert(0, new Block { Kind = BlockKind.Id3v1, Offset = end - 128, Length = 128 });
                end -= 128;
                // TAG+ (227 bytes) is only looked for directly in front of an ID3v1 tag.
                if (end - 227 >= layout.AudioStart && StartsWith(ReadAt(fs, end - 227, 4), "TAG+"))
                {
                    layout.Trailing.Insert(0, new Block { Kind = BlockKind.TagPlus, Offset = end - 227, Length = 227 });
                    end -= 227;
                }
                peeled = true;
                continue;
            }
            if (end - 15 >= layout.AudioStart)
            {
                var lyricsV2 = ReadAt(fs, end - 15, 15);
                if (Encoding.ASCII.GetString(lyricsV2, 6, 9) == "LYRICS200")
                {
                    // The Lyrics3v2 size is six ASCII digits and excludes the 15-byte
                    // size-and-marker trailer.
                    if (!int.TryParse(Encoding.ASCII.GetString(lyricsV2, 0, 6), NumberStyles.None, CultureInfo.InvariantCulture, out int size))
                    { layout.Problem = "a Lyrics3v2 size is not a number"; return layout; }
                    long start = end - 15 - size;
                    if (start < layout.AudioStart || !StartsWith(ReadAt(fs, start, 11), "LYRICSBEGIN"))
                    { layout.Problem = "a Lyrics3v2 block does not start where its size says"; return layout; }
                    layout.Trailing.Insert(0, new Block { Kind = BlockKind.Lyrics3v2, Offset = start, Length = size + 15 });
                    end = start;
                    peeled = true;
                    continue;
                }
            }
            if (end - 9 >= layout.AudioStart && StartsWith(ReadAt(fs, end - 9, 9), "LYRICSEND"))
            {
                // Lyrics3v1 is unsized: find its beginning at the last
                // "LYRICSBEGIN" in the 5,120 bytes before the end tag.
                int window = (int)Math.Min(5120, end - layout.AudioStart);
                int found = LastIndexOf(ReadAt(fs, end - window, window), "LYRICSBEGIN");
                if (found < 0) { layout.Problem = "a Lyrics3 block has no beginning"; return layout; }
                long start = end - window + found;
                layout.Trailing.Insert(0, new Block { Kind = BlockKind.Lyrics3v1, Offset = start, Length = end - start });
                end = start;
                peeled = true;
                continue;
            }
            if (end - 32 >= layout.AudioStart && StartsWith(ReadAt(fs, end - 32, 8), "APETAGEX"))
            {
                var footer = ReadAt(fs, end - 32, 32);
                int version = BitConverter.ToInt32(footer, 8);
                long size = BitConverter.ToUInt32(footer, 12);
                long items = BitConverter.ToUInt32(footer, 16);
                uint apeFlags = BitConverter.ToUInt32(footer, 20);
                // Bit 29 set would mean this is a header, not a footer, so a footer with that bit
                // fails.
                if (version is not (1000 or 2000) || size < 32 || size > MaxBlock || items > (1 << 16) || (apeFlags & 0x2000_0000) != 0)
                { layout.Problem = "an APE tag footer is not valid"; return layout; }
                // Only v2.0 tags can have a header; the footer's size leaves that header out, so
                // it is added here.
                long prefix = version == 2000 && (apeFlags & 0x8000_0000) != 0 ? 32 : 0;
                long start = end - size - prefix;
                if (start < layout.AudioStart) { layout.Problem = "an APE tag is bigger than the space before it"; return layout; }
                if (prefix > 0)
                {
                    var header = ReadAt(fs, start, 32);
                    if (!StartsWith(header, "APETAGEX") || BitConverter.ToInt32(header, 8) != version
                        || BitConverter.ToUInt32(header, 12) != size || BitConverter.ToUInt32(header, 16) != items
                        || (BitConverter.ToUInt32(header, 20) & 0x2000_0000) == 0)
                    { layout.Problem = "an APE tag header does not match its footer"; return layout; }
                }
                layout.Trailing.Insert(0, new Block { Kind = BlockKind.Ape, Offset = start, Length = size + prefix });
                end = start;
                peeled = true;
                continue;
            }
            if (end - 10 >= layout.AudioStart)
            {
                var footer = ReadAt(fs, end - 10, 10);
                if (StartsWith(footer, "3DI"))
                {
                    var footerProblem = "";
                    long size = Id3v2Total(footer, ref footerProblem);
                    if (size < 0 || footer[3] != 4) { layout.Problem = "an appended ID3v2 footer is not valid" + (footerProblem != "" ? ": " + footerProblem : ""); return layout; }
                    long start = end - size;
                    if (start < layout.AudioStart) { layout.Problem = "an appended ID3v2 tag is bigger than the space before it"; return layout; }
                    var header = ReadAt(fs, start, 10);
                    if (!StartsWith(header, "ID3") || header[3] != 4 || (header[5] & 0x10) == 0 || !SameSize(header, footer))
                    { layout.Problem = "an appended ID3v2 header does not match its footer"; return layout; }
                    layout.Trailing.Insert(0, new Block { Kind = BlockKind.Id3v2Appended, Offset = start, Length = size });
                    end = start;
                    peeled = true;
                    continue;
                }
            }
        }
        layout.AudioEnd = end;
        // An empty audio range means the tags cover the whole file.
        if (layout.AudioEnd <= layout.AudioStart) layout.Problem = "no audio between the tags";
        return layout;
    }

    /// <summary>The total size of an ID3v2 tag from its 10-byte header, or -1.</summary>
    private static long Id3v2Total(byte[] h, ref string problem)
    {
        byte version = h[3], revision = h[4], flags = h[5];
        if (version < 2 || version > 4 || revision == 0xFF) { problem = "an ID3v2 version is not valid"; return -1; }
        for (int i = 6; i <= 9; i++) if ((h[i] & 0x80) != 0) { problem = "an ID3v2 size is not a valid syncsafe number"; return -1; }
        // Flag bits the version does not define mark the header as bogus.
        byte undefined = version switch { 2 => 0x3F, 3 => 0x1F, _ => 0x0F };
        if ((flags & undefined) != 0) { problem = "an ID3v2 header has undefined flags set"; return -1; }
        long size = ((long)h[6] << 21) | ((long)h[7] << 14) | (h[8] << 7) | h[9];
        if (size > MaxBlock) { problem = "an ID3v2 tag is implausibly big"; return -1; }
        // An example: size bytes 00 00 02 01 give 257, so a v2.4 tag with a footer takes 10 + 257
        // + 10 = 277 bytes.
        return 10 + size + (version == 4 && (flags & 0x10) != 0 ? 10 : 0);
    }

    private static bool SameSize(byte[] header, byte[] footer)
        => header[3] == footer[3] && header[6] == footer[6] && header[7] == footer[7] && header[8] == footer[8] && header[9] == footer[9];

    /// <summary>
    /// Finds the first real MPEG frame at or after pos: an 0xFF frame header,
    /// a plausible frame length, and — if there are bytes enough — another
    /// frame header in the expected place.
    /// </summary>
    private static long FindFrameSync(FileStream fs, long pos, long len)
    {
        const int window = SyncSearch + 4;
        int count = (int)Math.Min(window, len - pos);
        if (count < 4) return -1;
        var bytes = ReadAt(fs, pos, count);
        for (int i = 0; i <= count - 4; i++)
        {
            if (bytes[i] != 0xFF || (bytes[i + 1] & 0xE0) != 0xE0) continue;
            int frameLength = MpegFrameLength(bytes, i);
            if (frameLength <= 0) continue;
            long next = pos + i + frameLength;
            // A lone frame near the end cannot be checked against a next one, so it is accepted.
            if (next + 4 > len) return pos + i; // ran off the end of the file: good enough
            var nextFrame = ReadAt(fs, next, 4);
            if (nextFrame[0] == 0xFF && (nextFrame[1] & 0xE0) == 0xE0 && MpegFrameLength(nextFrame, 0) > 0
                && (nextFrame[1] & 0x1E) == (bytes[i + 1] & 0x1E) && (nextFrame[2] & 0x0C) == (bytes[i + 2] & 0x0C))
                return pos + i;
            // A frame followed directly by a trailing tag also counts.
            if (StartsWith(nextFrame, "TAG") || StartsWith(nextFrame, "APET") || StartsWith(nextFrame, "LYRI") || StartsWith(nextFrame, "3DI"))
                return pos + i;
        }
        return -1;
    }

    private static readonly int[][] BitratesV1 =
    [
        [ 0, 32, 64, 96, 128, 160, 192, 224, 256, 288, 320, 352, 384, 416, 448 ],
        [ 0, 32, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384 ],
        [ 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 ],
    ];
    private static readonly int[][] BitratesV2 =
    [
        [ 0, 32, 48, 56, 64, 80, 96, 112, 128, 144, 160, 176, 192, 224, 256 ],
        [ 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 ],
        [ 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 ],
    ];

    /// <summary>The length of the MPEG frame starting at bytes[i] (which holds enough bytes), or 0.</summary>
    private static int MpegFrameLength(byte[] b, int i)
    {
        int versionBits = (b[i + 1] >> 3) & 0x03;
        int layerBits = (b[i + 1] >> 1) & 0x03;
        int bitrateBits = (b[i + 2] >> 4) & 0x0F;
        int sampleBits = (b[i + 2] >> 2) & 0x03;
        int padding = (b[i + 2] >> 1) & 0x01;
        // Reserved version, layer, bitrate and sample-rate values, and the free-format bitrate 0,
        // return 0 (not a frame).
        if (versionBits == 1 || layerBits == 0 || bitrateBits == 0 || bitrateBits == 15 || sampleBits == 3) return 0;
        int layer = 4 - layerBits; // 1..3
        var bitrates = versionBits == 3 ? BitratesV1[layer - 1] : BitratesV2[layer - 1];
        int[] rates = versionBits == 3 ? [ 44100, 48000, 32000 ] : versionBits == 2 ? [ 22050, 24000, 16000 ] : [ 11025, 12000, 8000 ];
        int rate = rates[sampleBits];
        int kbps = bitrates[bitrateBits];
        // An example: layer 3, MPEG-1, 128 kbps at 44100 gives 144*128000/44100 = 417, or 418 with
        // padding.
        if (layer == 1) return (((12 * kbps * 1000) / rate) + padding) * 4;
        // MPEG-2 and 2.5 layer 3 frames hold half as many samples, hence 72.
        if (layer == 3 && versionBits != 3) return ((72 * kbps * 1000) / rate) + padding;
        return ((144 * kbps * 1000) / rate) + padding;
    }

    /// <summary>Whether a re-read layout matches what was written: sizes and block kinds throughout.</summary>
    private static string Compare(Layout check, List<Block> leading, List<Block> tail, long audioAt)
    {
        if (check.Problem != "") return check.Problem;
        if (check.Leading.Count != leading.Count) return "the leading tags differ";
        long offset = 0;
        for (int i = 0; i < leading.Count; i++)
        {
            if (check.Leading[i].Length != leading[i].Length) return "a leading tag's size differs";
            offset += leading[i].Length;
        }
        if (check.AudioStart != (audioAt < 0 ? offset : audioAt)) return "the audio does not start right after the tags";
        if (check.Trailing.Count != tail.Count) return "the trailing tags differ";
        for (int i = 0; i < tail.Count; i++)
            if (check.Trailing[i].Kind != tail[i].Kind || check.Trailing[i].Length != tail[i].Length)
                return "a trailing tag differs";
        return "";
    }

    /// <summary>
    /// Takes the gain items out of one APE tag, shrinking it by their bytes
    /// and updating the size and item count in its footer (and header, when
    /// it has one).  The tag as handed in when no item goes; <c>null</c>
    /// when no item is left.
    /// </summary>
    private static byte[] WithoutGainItems(byte[] block, out int dropped)
    {
        dropped = 0;
        int foot = block.Length - 32;

        // Items start after the 32-byte header when there is one.
        bool hasHeader = BitConverter.ToInt32(block, foot + 8) == 2000 && (BitConverter.ToUInt32(block, foot + 20) & 0x8000_0000) != 0;
        int itemPos = hasHeader ? 32 : 0;
        var keptItems = new MemoryStream();
        int kept = 0;
        // The item count is read from the footer on every pass; the loop stops after that many
        // items.
        for (int n = 0; n < (int)BitConverter.ToUInt32(block, foot + 16); n++)
        {
            if (itemPos + 8 > foot) throw new InvalidDataException("an APE item runs past the tag");
            long size = BitConverter.ToUInt32(block, itemPos);
            int p = itemPos + 8;
            int z = Array.IndexOf(block, (byte)0, p, foot - p);
            if (z < 0) throw new InvalidDataException("an APE item key has no end");
            long next = z + 1 + size;
            if (next > foot) throw new InvalidDataException("an APE item value runs past the tag");
            string key = Encoding.ASCII.GetString(block, p, z - p);
            if (GainKeys.Contains(key)) dropped++;
            else { keptItems.Write(block, itemPos, (int)(next - itemPos)); kept++; }
            itemPos = (int)next;
        }
        if (dropped == 0) return block;
        if (kept == 0) return null;

        var keptBytes = keptItems.ToArray();
        // An APE size counts the items plus the footer, never the header.
        uint itemsSize = (uint)(keptBytes.Length + 32);
        var trimmed = new MemoryStream();
        if (hasHeader)
        {
            byte[] header = block.AsSpan(0, 32).ToArray();
            BitConverter.GetBytes(itemsSize).CopyTo(header, 12);
            BitConverter.GetBytes((uint)kept).CopyTo(header, 16);
            trimmed.Write(header, 0, 32);
        }
        trimmed.Write(keptBytes, 0, keptBytes.Length);
        byte[] newFooter = block.AsSpan(foot).ToArray();
        BitConverter.GetBytes(itemsSize).CopyTo(newFooter, 12);
        BitConverter.GetBytes((uint)kept).CopyTo(newFooter, 16);
        trimmed.Write(newFooter, 0, 32);
        return trimmed.ToArray();
    }

    private static byte[] ReadAt(FileStream fs, long offset, int count)
    {
        var buffer = new byte[count];
        fs.Seek(offset, SeekOrigin.Begin);
        fs.ReadExactly(buffer, 0, count);
        return buffer;
    }

    private static void CopyRange(FileStream fs, long offset, long length, Stream outFs)
    {
        var buffer = new byte[1 << 20];
        fs.Seek(offset, SeekOrigin.Begin);
        long remaining = length;
        while (remaining > 0)
        {
            // Read may return fewer bytes than asked, so it loops; 0 before the range is done
            // means the file is shorter than the layout said.
            int got = fs.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
            if (got <= 0) throw new IOException("the file ended early");
            outFs.Write(buffer, 0, got);
            remaining -= got;
        }
    }

    private static bool StartsWith(byte[] b, string text)
    {
        if (b.Length < text.Length) return false;
        for (int i = 0; i < text.Length; i++) if (b[i] != text[i]) return false;
        return true;
    }

    private static int LastIndexOf(byte[] b, string text)
    {
        for (int i = b.Length - text.Length; i >= 0; i--)
        {
            bool match = true;
            for (int j = 0; j < text.Length; j++) if (b[i + j] != text[j]) { match = false; break; }
            if (match) return i;
        }
        return -1;
    }

    // MoveFileEx, used for the final move of the rebuilt file.
    private const int MOVEFILE_REPLACE_EXISTING = 0x1;
    private const int MOVEFILE_WRITE_THROUGH = 0x8;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileEx(string existingFileName, string newFileName, int flags);
}
