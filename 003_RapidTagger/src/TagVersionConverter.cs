using System.Collections.Concurrent;
using System.Text;
using AudioGenie;

namespace RapidTagger;

// Changes a tag's ID3v2 version (2.3 <-> 2.4). The file is backed up first, the frames are compared
// before and after saving, and if the save failed or anything was lost the original file is put back.
// Text frames holding several values are found by reading the tag directly; when converting to
// ID3v2.3 they are joined with "/", and those that cannot be joined safely stop the conversion.
public static class TagVersionConverter
{
    public sealed class Result
    {
        public bool Success { get; init; }
        public string Message { get; init; } = "";

        // Frames whose values could not be kept - the original file is then restored.
        public List<string> Lost { get; init; } = new();
        // Frames whose several values were joined into one, in the way ID3v2.3 does it.
        public List<string> Joined { get; init; } = new();
        // Dates that cannot be written under the new version and were cut down to what it holds.
        public List<string> DatesCut { get; init; } = new();
    }

    // Date frames, compared separately through ReadDates / DatesKept.
    private static readonly HashSet<string> DateFrames = new()
    {
        "TYER", "TDAT", "TIME", "TRDA", "TDRC", "TORY", "TDOR"
    };

    // Frames renamed between versions, so the comparison looks for them under the new name.
    private static readonly Dictionary<string, string> To24 = new()
    {
        ["RVAD"] = "RVA2", ["EQUA"] = "EQU2", ["IPLS"] = "TIPL"
    };

    private static readonly Dictionary<string, string> To23 =
        To24.ToDictionary(kv => kv.Value, kv => kv.Key);

    private sealed class MultiValues
    {
        public readonly Dictionary<string, string> Text = new();     // frame id -> joined value
        public readonly Dictionary<string, string> User = new(StringComparer.OrdinalIgnoreCase);
        public readonly List<string> Refused = new();
        public readonly List<string> Joined = new();
    }

    public static Result Convert(string path, short targetFormat)
    {
        if (targetFormat != 3 && targetFormat != 4)
            return new Result { Message = $"Unsupported target version 2.{targetFormat}." };

        if (!File.Exists(path))
            return new Result { Message = "The file no longer exists." };

        // Catch what cannot be saved now, before anything is copied aside or removed.
        if (new FileInfo(path).IsReadOnly)
            return new Result { Message = "The file is read-only, so nothing was changed." };

        // Work on a copy so the file can be restored if anything goes wrong.
        string backup = Path.Combine(Path.GetTempPath(),
            $"RapidTagger-convert-{Guid.NewGuid():N}{Path.GetExtension(path)}");
        // Set by Restore only when the backup is the last copy of the original, so the finally
        // block keeps it.
        bool keepBackup = false;

        try
        {
            // A read-only file is copied as read-only, which would leave the restore below failing too.
            File.Copy(path, backup, false);
            // Clearing attributes here lets the backup be copied over the file or deleted without
            // an access error.
            File.SetAttributes(backup, FileAttributes.Normal);
        }
        catch (Exception ex)
        {
            return new Result { Message = "Could not back up the file before converting, so nothing was changed:\n" + ex.Message };
        }

        try
        {
            // The binary look is ours and plain I/O; everything through AudioGenie is serialized.
            var multi = targetFormat == 3 ? ReadMultiValues(path) : new MultiValues();

            List<string> lost, cut = new();
            string failed = "";
            // Every AudioGenie call from analysing to saving and reading back sits under one lock,
            // since AudioGenie works on the last file it analysed.
            lock (AudioGenieGate.Sync)
            {
                if (AudioGenie4.AUDIOAnalyzeFile(path) <= 0)
                    return new Result { Message = "The file could not be read." };

                // Taken with the joined values so that, once saved as one "/"-joined value, a
                // frame compares equal and is not reported lost.
                var before = Snapshot(multi);
                var dates = ReadDates();

                // Computed from the tag as read, before anything is written, so it describes what
                // the conversion drops.
                cut = DatesCut(dates, Text(ID3V2FRAMES.ID3F_TRDA), targetFormat);

                // Frames whose several values cannot be joined safely stop the conversion.
                lost = new List<string>(multi.Refused);
                if (lost.Count == 0)
                {
                    // The version is set before any frame is written, so dates and joined values
                    // are written in the target version.
                    AudioGenie4.ID3V2SetFormatAndEncoding(targetFormat, 1);

                    // Dates are rewritten in the target version's frames, then the joined values.
                    WriteDates(dates, targetFormat);
                    WriteJoined(multi);

                    failed = AudioGenie4.ID3V2SaveChangesToFile(path) == 0
                        ? "Saving failed: " + AudioGenie4.AUDIOGetLastErrorText() : "";
                    if (failed.Length == 0)
                    {
                        // Read it back through AudioGenie and compare.
                        if (AudioGenie4.AUDIOAnalyzeFile(path) <= 0)
                            failed = "The converted file could not be read back.";
                        else
                        {
                            string version = AudioGenie4.ID3V2GetVersion() ?? "";
                            // The reported version must start with "2.3" or "2.4" as requested; a
                            // tag left at the old version counts as failed.
                            if (!version.StartsWith("2." + targetFormat))
                                failed = $"The tag is still version {version} after saving.";

                            // Snapshot(null) reads values as stored, so joined values are compared
                            // with what was actually saved.
                            lost = Compare(before, Snapshot(null), targetFormat);
                            var after = ReadDates();
                            if (!DatesKept(dates, after, targetFormat))
                                lost.Add("Year/date (" + dates.Describe() + ")");
                        }
                    }
                }
            }

            // Both a failed save and any lost frame restore the file, so a conversion never half
            // succeeds.
            if (failed.Length > 0 || lost.Count > 0)
            {
                string restored = Restore(backup, path, out keepBackup);
                string why = failed.Length > 0 ? failed
                    : multi.Refused.Count > 0
                        ? $"Some frames can't be kept in ID3v2.{targetFormat}."
                        : "Some frames would have been lost.";
                return new Result { Message = why + "\n" + restored, Lost = lost };
            }

            return new Result
            {
                Success = true,
                Message = multi.Joined.Count > 0
                    ? $"Converted to ID3v2.{targetFormat}. ID3v2.{targetFormat} holds one value per frame, so frames with several values were joined with \"/\"."
                    : $"Converted to ID3v2.{targetFormat}.",
                Joined = multi.Joined,
                DatesCut = cut
            };
        }
        catch (Exception ex)
        {
            return new Result
            {
                Message = "Conversion failed: " + ex.Message + "\n" + Restore(backup, path, out keepBackup)
            };
        }
        finally
        {
            // Runs on every return, including the early ones inside the lock.
            if (!keepBackup)
            {
                try { File.Delete(backup); } catch { }
            }
        }
    }

    // Puts the original file back. If even that fails, the original is copied next to the file and
    // the copy's location is reported.
    private static string Restore(string backup, string path, out bool keepBackup)
    {
        keepBackup = false;
        try
        {
            // Skipped when the file was not touched at all.
            if (SameContent(backup, path))
                return "The file was not changed.";

            // Taken so the copy does not race AudioGenie work on the same file in other threads.
            lock (AudioGenieGate.Sync)
            {
                File.Copy(backup, path, true);
            }
            return "The original file was restored; nothing was changed.";
        }
        catch (Exception ex)
        {
            string dir = Path.GetDirectoryName(path) ?? Path.GetTempPath();
            string name = Path.GetFileNameWithoutExtension(path) + ".before-convert";
            string kept = Path.Combine(dir, name + Path.GetExtension(path));
            // Tries names ending -2 to -99; once the loop stops the last name is used even if it
            // exists, and the copy below then fails.
            for (int i = 2; File.Exists(kept) && i < 100; i++)
                kept = Path.Combine(dir, $"{name}-{i}{Path.GetExtension(path)}");
            try
            {
                File.Copy(backup, kept, false);
            }
            catch
            {
                // Cannot write beside the file either, so the backup is the only copy left.
                kept = backup;
                // The caller's finally block then leaves the temp backup in place, since it is the
                // only copy of the original.
                keepBackup = true;
            }
            return $"Restoring the original failed ({ex.Message}). A copy of the original is at:\n{kept}";
        }
    }

    private static bool SameContent(string a, string b)
    {
        var fa = new FileInfo(a);
        var fb = new FileInfo(b);
        // Files of different length differ; the equal length also lets ReadExactly below never run
        // past the end of b.
        if (fa.Length != fb.Length) return false;

        using var sa = fa.OpenRead();
        using var sb = fb.OpenRead();
        var ba = new byte[81920];
        var bb = new byte[81920];
        int read;
        while ((read = sa.Read(ba, 0, ba.Length)) > 0)
        {
            sb.ReadExactly(bb, 0, read);
            if (!ba.AsSpan(0, read).SequenceEqual(bb.AsSpan(0, read))) return false;
        }
        return true;
    }

    // ---------- the tag as AudioGenie reads it -----------------------------------------------

    // Values of every frame present, keyed by frame id; user text, comment, URL and picture frames
    // carry their description.
    private static Dictionary<string, List<string>> Snapshot(MultiValues? multi)
    {
        var map = new Dictionary<string, List<string>>();
        foreach (ID3V2FRAMES id in Enum.GetValues<ID3V2FRAMES>())
        {
            int count = AudioGenie4.ID3V2GetFrameCount(id);
            // A frame count of zero or less means the frame is absent, and it is left out of the
            // map.
            if (count <= 0) continue;

            string name = id.ToString().Replace("ID3F_", "");
            var values = new List<string>();
            for (short i = 1; i <= count; i++)
            {
                string v = id switch
                {
                    ID3V2FRAMES.ID3F_TXXX => UserText(i, multi),
                    ID3V2FRAMES.ID3F_COMM => $"[{AudioGenie4.ID3V2GetCommentDescription(i)}] {AudioGenie4.ID3V2GetComment(i)}",
                    ID3V2FRAMES.ID3F_WXXX => $"[{AudioGenie4.ID3V2GetUserURLDescription(i)}] {AudioGenie4.ID3V2GetUserURL(i)}",
                    ID3V2FRAMES.ID3F_APIC => $"[{AudioGenie4.ID3V2GetPictureDescription(i)}] picture",
                    _ when name.StartsWith("T") && count == 1 && !To23.ContainsKey(name) =>
                        multi != null && multi.Text.TryGetValue(name, out string? joined)
                            ? joined                               // the value after joining, not what it held
                            : (AudioGenie4.ID3V2GetTextFrame(id) ?? ""),
                    _ => ""
                };
                values.Add(v);
            }
            map[name] = values;
        }
        return map;
    }

    private static string UserText(short index, MultiValues? multi)
    {
        string description = AudioGenie4.ID3V2GetUserTextDescription(index) ?? "";
        string value = multi != null && multi.User.TryGetValue(description, out string? joined)
            ? joined
            : (AudioGenie4.ID3V2GetUserText(index) ?? "");
        return $"[{description}] {value}";
    }

    private static List<string> Compare(Dictionary<string, List<string>> before,
        Dictionary<string, List<string>> after, short targetFormat)
    {
        var named = targetFormat == 4 ? To24 : To23;
        var missing = new List<string>();
        foreach ((string id, List<string> values) in before)
        {
            // Dates change frames between versions (TYER/TDAT/TIME against TDRC), so they are
            // compared as dates instead.
            if (DateFrames.Contains(id)) continue;           // handled by ReadDates / DatesKept
            string other = named.TryGetValue(id, out string? renamed) ? renamed : id;
            after.TryGetValue(other, out List<string>? got);
            got ??= new List<string>();

            // A frame appears once per value, so the same value held twice counts twice.
            var remaining = new List<string>(got);
            foreach (string v in values)
            {
                int at = remaining.IndexOf(v);
                if (at >= 0) remaining.RemoveAt(at);
                else missing.Add(string.IsNullOrEmpty(v) ? id : id + " " + Shorten(v));
            }
        }
        return missing;
    }

    /// <summary>
    /// Keeps at most 60 characters: 57 plus "...".
    /// </summary>
    private static string Shorten(string v) => v.Length <= 60 ? v : v[..57] + "...";

    private static void WriteJoined(MultiValues multi)
    {
        foreach (var kv in multi.Text)
            AudioGenie4.ID3V2SetTextFrame(Enum.Parse<ID3V2FRAMES>("ID3F_" + kv.Key), kv.Value);
        foreach (var kv in multi.User)
            AudioGenieGate.SetUserText(kv.Key, kv.Value);
    }

    // ---------- our own look at the tag ------------------------------------------------------

    // Reads an ID3v2.3/2.4 tag directly and finds the text frames holding several values. Those that
    // cannot be joined into one value are refused; the others are joined with "/".
    private static MultiValues ReadMultiValues(string path)
    {
        var result = new MultiValues();
        byte[] head = new byte[10];
        byte[] tag;

        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            if (stream.ReadAtLeast(head, 10, false) < 10) return result;
            if (head[0] != 0x49 || head[1] != 0x44 || head[2] != 0x33) return result;  // "ID3"
            if (head[3] != 3 && head[3] != 4) return result;

            // The tag size in the header is synchsafe and excludes the 10-byte header.
            int size = SyncSafe(head, 6);
            if (size <= 0) return result;

            tag = new byte[size];
            int got = stream.ReadAtLeast(tag, size, false);
            // A file shorter than its declared tag is parsed only as far as it goes.
            if (got < size) Array.Resize(ref tag, got);
        }

        int major = head[3];
        byte flags = head[5];

        if (major == 3 && (flags & 0x80) != 0)
            tag = Resync(tag);
        bool unsynchronised = major == 4 && (flags & 0x80) != 0;

        int pos = 0;
        if ((flags & 0x40) != 0)                       // extended header
        {
            if (tag.Length < 4) return result;
            // A v2.3 extended header size excludes its own four size bytes, so 4 is added; a v2.4
            // size is synchsafe and already includes them.
            pos = major == 3 ? 4 + BigEndian(tag, 0) : SyncSafe(tag, 0);
            if (pos < 0 || pos > tag.Length) return result;
        }

        var frames = new List<(string Id, string Key, byte Encoding, List<string> Values)>();
        var occurrences = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        // A frame header takes 10 bytes, so fewer remaining bytes can only be padding or a
        // truncated tag.
        while (pos + 10 <= tag.Length)
        {
            if (tag[pos] == 0) break;                  // padding

            string id = Encoding.ASCII.GetString(tag, pos, 4);
            int size = !IsFrameId(tag, pos) ? -1 : major == 4 ? FrameSize24(tag, pos) : BigEndian(tag, pos + 4);
            int flagPos = pos + 8, body = pos + 10;

            if (size < 0 || size > tag.Length - body)
            {
                // In a v2.4 tag the frames after a damaged one cannot be checked, so they are refused.
                if (major == 4)
                    result.Refused.Add("The frames after a damaged one could not be read");
                break;
            }

            byte frameFlags = tag[flagPos + 1];
            // The position moves on before any "continue" below, so skipped frames never stall the
            // loop.
            pos = body + size;

            if (!id.StartsWith("T")) continue;

            // Compressed or encrypted frames are not decoded here.
            int extra = 0;
            bool unsyncFrame = false;
            if (major == 3)
            {
                // In v2.3, 0x80 marks compression and 0x40 encryption.
                if ((frameFlags & 0xC0) != 0) continue;
                if ((frameFlags & 0x20) != 0) extra++;      // group id
            }
            else
            {
                // In v2.4, 0x08 marks compression and 0x04 encryption; 0x02 marks this frame as
                // unsynchronised.
                if ((frameFlags & 0x0C) != 0) continue;
                if ((frameFlags & 0x40) != 0) extra++;      // group id
                if ((frameFlags & 0x01) != 0) extra += 4;   // data length indicator
                unsyncFrame = unsynchronised || (frameFlags & 0x02) != 0;
            }
            // A frame holding only its extra header bytes has no text to read.
            if (extra >= size) continue;

            byte[] data = tag.AsSpan(body + extra, size - extra).ToArray();
            if (unsyncFrame) data = Resync(data);

            // Needs the encoding byte plus at least one byte of text.
            if (data.Length < 2) continue;
            byte enc = data[0];

            var values = SplitText(data, enc);
            string key = id;
            if (id == "TXXX")
            {
                if (values.Count == 0) continue;
                // A TXXX frame is keyed by its description, so two TXXX frames with different
                // descriptions are counted separately.
                key = "TXXX" + "\0" + values[0];       // description
            }
            occurrences[key] = occurrences.TryGetValue(key, out int n) ? n + 1 : 1;
            frames.Add((id, key, enc, values));
        }

        foreach (var (id, key, enc, values) in frames)
        {
            // Values in any of the four text encodings are split here; a frame with an unknown
            // encoding byte is left out of the joining and refusals.
            if (enc > 3) continue;                          // only the four known encodings

            bool user = id == "TXXX";
            // The first string of a TXXX frame is its description, not a value.
            var list = user ? values.Skip(1).ToList() : values;
            if (list.Count < 2) continue;                   // one value: nothing to do

            string label = user ? $"TXXX [{values[0]}]" : id;
            string joined = string.Join("/", list);

            // Values spread over several frames with the same key cannot be joined into one frame
            // without guessing their order, so they are refused.
            if (occurrences[key] > 1)
                result.Refused.Add(label + " (several values, and more than one such frame)");
            else if (PairFrames.Contains(id))
                result.Refused.Add(label + " (a role/name list ID3v2.3 can't hold as one value)");
            else if (DateFrames.Contains(id))
                result.Refused.Add(label + " (several dates: " + Shorten(joined) + ")");
            else if (user)
            {
                result.User[values[0]] = joined;
                result.Joined.Add(label + " " + Shorten(joined));
            }
            else if (Enum.TryParse<ID3V2FRAMES>("ID3F_" + id, out _))
            {
                result.Text[id] = joined;
                result.Joined.Add(label + " " + Shorten(joined));
            }
            else
                result.Refused.Add(label + " (several values, in a frame this tool can't rewrite)");
        }

        return result;
    }

    // The size of every frame with one of the given ids, in tag order. Reading stops at the padding
    // or at a frame whose size cannot be read.
    public static List<(string Id, int Size)> FrameSizes(string path, params string[] ids)
    {
        var result = new List<(string Id, int Size)>();
        try
        {
            byte[] head = new byte[10];
            byte[] tag;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                if (stream.ReadAtLeast(head, 10, false) < 10) return result;
                if (head[0] != 0x49 || head[1] != 0x44 || head[2] != 0x33) return result;
                if (head[3] != 3 && head[3] != 4) return result;
                int size = SyncSafe(head, 6);
                if (size <= 0) return result;
                tag = new byte[size];
                int got = stream.ReadAtLeast(tag, size, false);
                if (got < size) Array.Resize(ref tag, got);
            }
            int major = head[3];
            if (major == 3 && (head[5] & 0x80) != 0) tag = Resync(tag);

            int pos = 0;
            if ((head[5] & 0x40) != 0)
            {
                if (tag.Length < 4) return result;
                pos = major == 3 ? 4 + BigEndian(tag, 0) : SyncSafe(tag, 0);
                if (pos < 0 || pos > tag.Length) return result;
            }

            var wanted = new HashSet<string>(ids, StringComparer.Ordinal);
            while (pos + 10 <= tag.Length)
            {
                // Unlike ReadMultiValues, any non-frame id ends the scan here.
                if (tag[pos] == 0 || !IsFrameId(tag, pos)) break;
                string id = Encoding.ASCII.GetString(tag, pos, 4);
                int size = major == 4 ? FrameSize24(tag, pos) : BigEndian(tag, pos + 4);
                if (size < 0 || size > tag.Length - pos - 10) break;
                if (wanted.Contains(id)) result.Add((id, size));
                pos += 10 + size;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return result;
    }

    // Terminated strings of one text frame, decoded as the frame's encoding dictates.
    private static List<string> SplitText(byte[] body, byte enc)
    {
        var values = new List<string>();
        // Encodings 1 and 2 use two-byte characters, so the terminator is a pair of zero bytes on
        // an even step.
        bool wide = enc is 1 or 2;
        int start = 1;
        while (start < body.Length)
        {
            int end = start;
            if (wide)
            {
                while (end + 1 < body.Length && (body[end] != 0 || body[end + 1] != 0)) end += 2;
                // With no terminator the last string runs to the end of the body.
                if (end + 1 >= body.Length) end = body.Length;
            }
            else
            {
                while (end < body.Length && body[end] != 0) end++;
            }
            values.Add(Decode(body, start, end - start, enc));
            // Skips the terminator; after the last string start passes the end and the loop stops.
            start = end + (wide ? 2 : 1);
        }
        // The terminator of the last string can be missing or doubled; an empty value at the end is not a value.
        while (values.Count > 0 && values[^1].Length == 0) values.RemoveAt(values.Count - 1);
        return values;
    }

    // Latin-1, UTF-16 with byte order mark, UTF-16BE without one, or UTF-8.
    private static string Decode(byte[] b, int start, int length, byte enc)
    {
        if (length <= 0) return "";
        string s = enc switch
        {
            0 => Encoding.Latin1.GetString(b, start, length),
            3 => Encoding.UTF8.GetString(b, start, length),
            1 => length >= 2 && b[start] == 0xFE && b[start + 1] == 0xFF
                ? Encoding.BigEndianUnicode.GetString(b, start, length & ~1)
                : Encoding.Unicode.GetString(b, start, length & ~1),
            _ => Encoding.BigEndianUnicode.GetString(b, start, length & ~1)
        };
        // Encoding.GetString keeps the byte order mark as U+FEFF, so it is trimmed from the value.
        return s.TrimStart('\uFEFF');
    }

    // Four upper-case letters or digits.
    private static bool IsFrameId(byte[] b, int pos)
    {
        if (pos + 4 > b.Length) return false;
        for (int i = pos; i < pos + 4; i++)
        {
            byte c = b[i];
            if (!((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))) return false;
        }
        return true;
    }

    // A v2.4 frame size is synchsafe, but some writers store it plain; the reading that lands on the
    // next frame is taken.
    private static int FrameSize24(byte[] tag, int pos)
    {
        int plain = BigEndian(tag, pos + 4);                    // before synchsafe
        // A byte of 0x80 or more cannot occur in a synchsafe size, so such a size can only have
        // been written plain.
        if ((tag[pos + 4] | tag[pos + 5] | tag[pos + 6] | tag[pos + 7]) >= 0x80) return plain;
        int sync = SyncSafe(tag, pos + 4);
        // When both readings agree, or the synchsafe one lands on a frame, padding or the tag's
        // end, synchsafe wins as the standard form; e.g. bytes 00 00 01 00 give 128 synchsafe and
        // 256 plain.
        if (sync == plain || FrameBoundary(tag, pos + 10 + sync)) return sync;
        // When neither reading lands on a boundary, synchsafe is returned and the caller's bounds
        // check decides whether it fits.
        if (!FrameBoundary(tag, pos + 10 + plain)) return sync;   // both look off
        return plain;
    }

    private static bool FrameBoundary(byte[] tag, int at) =>
        at >= 0 && (at == tag.Length || (at < tag.Length && (tag[at] == 0 || IsFrameId(tag, at))));

    private static int SyncSafe(byte[] b, int pos) =>
        ((b[pos] & 0x7F) << 21) | ((b[pos + 1] & 0x7F) << 14) | ((b[pos + 2] & 0x7F) << 7) | (b[pos + 3] & 0x7F);

    private static int BigEndian(byte[] b, int pos) =>
        (b[pos] << 24) | (b[pos + 1] << 16) | (b[pos + 2] << 8) | b[pos + 3];

    private static byte[] Resync(byte[] data)
    {
        var output = new byte[data.Length];
        int o = 0;
        for (int i = 0; i < data.Length; i++)
        {
            output[o++] = data[i];
            // Drops the 0x00 inserted after each 0xFF, so FF 00 E0 becomes FF E0; the output is
            // never longer than the input, so it is trimmed to o.
            if (data[i] == 0xFF && i + 1 < data.Length && data[i + 1] == 0x00) i++;
        }
        Array.Resize(ref output, o);
        return output;
    }

    // ---------- dates ------------------------------------------------------------------------

    // A text frame's value, trimmed, or empty when the frame is absent.
    private static string Text(ID3V2FRAMES id) =>
        AudioGenie4.ID3V2GetFrameCount(id) > 0 ? (AudioGenie4.ID3V2GetTextFrame(id) ?? "").Trim() : "";

    private sealed class Dates
    {
        public string Year = "", DayMonth = "", Time = "", Recording = "", OrigYear = "", OrigRelease = "";

        // The recording date as ISO 8601, from TDRC or from the v2.3 year, day/month and time frames.
        public string Iso
        {
            get
            {
                if (Recording.Length > 0) return Recording;
                if (Year.Length == 0) return "";
                string r = Year;                       // v2.3 DDMM/HHMM follow the year
                // v2.3 TDAT is DDMM, so "0512" becomes "-12-05" in ISO order.
                if (DayMonth.Length == 4) r += "-" + DayMonth[2..] + "-" + DayMonth[..2];
                // The time is added only with a full day and month, since ISO needs a date before
                // the time.
                if (DayMonth.Length == 4 && Time.Length == 4) r += "T" + Time[..2] + ":" + Time[2..];
                return r;
            }
        }

        public string OrigIso => OrigRelease.Length > 0 ? OrigRelease : OrigYear;

        public string Describe() => Iso.Length > 0 ? Iso : "none";
    }

    private static Dates ReadDates() => new()
    {
        Year        = Text(ID3V2FRAMES.ID3F_TYER),
        DayMonth    = Text(ID3V2FRAMES.ID3F_TDAT),
        Time        = Text(ID3V2FRAMES.ID3F_TIME),
        Recording   = Text(ID3V2FRAMES.ID3F_TDRC),
        OrigYear    = Text(ID3V2FRAMES.ID3F_TORY),
        OrigRelease = Text(ID3V2FRAMES.ID3F_TDOR)
    };

    // The date frames of the version being converted to, writing what that version can hold.
    private static void WriteDates(Dates d, short targetFormat)
    {
        if (targetFormat == 4)
        {
            if (d.Iso.Length > 0) AudioGenie4.ID3V2SetTextFrame(ID3V2FRAMES.ID3F_TDRC, d.Iso);
            if (d.OrigIso.Length > 0) AudioGenie4.ID3V2SetTextFrame(ID3V2FRAMES.ID3F_TDOR, d.OrigIso);
        }
        else
        {
            string iso = d.Iso;
            if (iso.Length >= 4) AudioGenie4.ID3V2SetTextFrame(ID3V2FRAMES.ID3F_TYER, iso[..4]);
            // "2001-12-05T14:30" gives TDAT "0512" and TIME "1430".
            if (iso.Length >= 10) AudioGenie4.ID3V2SetTextFrame(ID3V2FRAMES.ID3F_TDAT, iso[8..10] + iso[5..7]);
            if (iso.Length >= 16) AudioGenie4.ID3V2SetTextFrame(ID3V2FRAMES.ID3F_TIME, iso[11..13] + iso[14..16]);
            if (d.OrigIso.Length >= 4) AudioGenie4.ID3V2SetTextFrame(ID3V2FRAMES.ID3F_TORY, d.OrigIso[..4]);
        }
    }

    // Fills the given version's date frames from the other version's frames where they are missing.
    internal static void CarryDates(short format)
    {
        var d = ReadDates();
        if (format == 4)
        {
            if (d.Recording.Length == 0 && d.Year.Length > 0) AudioGenie4.ID3V2SetTextFrame(ID3V2FRAMES.ID3F_TDRC, d.Iso);
            if (d.OrigRelease.Length == 0 && d.OrigYear.Length > 0) AudioGenie4.ID3V2SetTextFrame(ID3V2FRAMES.ID3F_TDOR, d.OrigYear);
        }
        else
        {
            // Only used when TYER is absent, so an existing v2.3 year is never overwritten.
            string iso = d.Recording; // carry the whole date when there is nothing else
            if (d.Year.Length == 0 && iso.Length >= 4)
            {
                AudioGenie4.ID3V2SetTextFrame(ID3V2FRAMES.ID3F_TYER, iso[..4]);
                if (iso.Length >= 10) AudioGenie4.ID3V2SetTextFrame(ID3V2FRAMES.ID3F_TDAT, iso[8..10] + iso[5..7]);
                if (iso.Length >= 16) AudioGenie4.ID3V2SetTextFrame(ID3V2FRAMES.ID3F_TIME, iso[11..13] + iso[14..16]);
            }
            if (d.OrigYear.Length == 0 && d.OrigRelease.Length >= 4) AudioGenie4.ID3V2SetTextFrame(ID3V2FRAMES.ID3F_TORY, d.OrigRelease[..4]);
        }
    }

    // What a converted file no longer carries as dates - for the conversion dialog and the log.
    private static List<string> DatesCut(Dates d, string recordingDates, short targetFormat)
    {
        var cut = new List<string>();
        if (targetFormat == 3)
        {
            string held = Holdable(d.Iso, 3);
            if (held != d.Iso) cut.Add("Recording date " + d.Iso + " is now " + held);
            // ID3v2.3 TORY holds only a year, so "1999-06-01" becomes "1999".
            if (d.OrigIso.Length > 4) cut.Add("Original release date " + d.OrigIso + " is now " + d.OrigIso[..4]);
        }
        else if (d.Recording.Length == 0)
        {
            if (recordingDates.Length > 0) cut.Add("Recording dates \"" + recordingDates + "\" (TRDA) were dropped");
            if (d.DayMonth.Length > 0 && d.DayMonth.Length != 4) cut.Add("Date \"" + d.DayMonth + "\" (TDAT) was dropped");
            // The time survives only with a four-character day/month and a four-character time.
            if (d.Time.Length > 0 && (d.DayMonth.Length != 4 || d.Time.Length != 4))
                cut.Add("Time \"" + d.Time + "\" (TIME) was dropped");
        }
        return cut;
    }

    // Whether the dates read after saving are what the target version can hold of those before.
    // ID3v2.3 keeps only the year of the original release date.
    private static bool DatesKept(Dates before, Dates after, short targetFormat)
    {
        string origBefore = targetFormat == 3 && before.OrigIso.Length > 4
            ? before.OrigIso[..4] : before.OrigIso;
        // Dates after saving must equal exactly what the target version can hold of those before.
        return Holdable(before.Iso, targetFormat) == after.Iso && origBefore == after.OrigIso;
    }

    // The part of a date the version can hold: all of it, or its date and time, date, or year.
    private static string Holdable(string iso, short targetFormat)
    {
        if (targetFormat == 4 || iso.Length < 4) return iso;
        // ISO prefixes: 16 characters is date and minute time, 10 the date, 4 the year; seconds
        // are cut for v2.3.
        if (iso.Length >= 16) return iso[..16];
        if (iso.Length >= 10) return iso[..10];
        return iso[..4];
    }

    // Role/name list frames, which ID3v2.3 cannot hold as one joined value.
    private static readonly HashSet<string> PairFrames = new() { "TIPL", "TMCL", "IPLS" };
}
