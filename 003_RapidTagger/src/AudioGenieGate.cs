using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using AudioGenie;

namespace RapidTagger
{
    public static class AudioGenieGate
    {
        /// <summary>
        /// The component returns 0 for failure and any other value for success.
        /// </summary>
        public static bool Succeeded(short result) => result != 0;

        // Whether the text fits the ANSI code page as it is: no best-fit mapping, no default
        // character substituted.
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int WideCharToMultiByte(uint codePage, uint flags, string text, int length,
            IntPtr buffer, int size, IntPtr defaultChar, out int usedDefaultChar);

        public static bool FitsAnsi(string text)
        {
            if (string.IsNullOrEmpty(text)) return true;
            int used;
            // Flag 0x400 forbids best-fit mapping; with a null buffer the call only measures, so a
            // result above 0 with no default character used means every character maps.
            return WideCharToMultiByte(0, 0x400, text, text.Length, IntPtr.Zero, 0, IntPtr.Zero, out used) > 0 && used == 0;
        }

        // The component's last error text, or its error number where it gives no text.
        public static string LastError()
        {
            string text = (AudioGenie4.AUDIOGetLastErrorText() ?? "").Trim();
            return text.Length > 0 ? text : "error " + AudioGenie4.AUDIOGetLastErrorNumber();
        }

        // Removes every TXXX whose description matches (case-insensitively), then writes it back
        // if a value is given.
        public static void SetUserText(string description, string value)
        {
            short num = AudioGenie4.ID3V2GetFrameCount(ID3V2FRAMES.ID3F_TXXX);
            // Backwards, so deleting a frame does not shift the ones still to be examined; all
            // duplicates of the description are removed.
            for (short f = num; f >= 1; f--)
            {
                if ((AudioGenie4.ID3V2GetUserTextDescription(f) ?? "").Equals(description, StringComparison.OrdinalIgnoreCase))
                    AudioGenie4.ID3V2DeleteSelectedFrame(ID3V2FRAMES.ID3F_TXXX, f);
            }
            // A null or empty value leaves the frame removed, which is how a field is cleared.
            if (!string.IsNullOrEmpty(value)) AudioGenie4.ID3V2AddUserText(description, value);
        }

        // Index of the first comment with an empty description, or 0 when there is none.
        public static short MainCommentIndex()
        {
            short n = AudioGenie4.ID3V2GetFrameCount(ID3V2FRAMES.ID3F_COMM);
            for (short i = 1; i <= n; i++)
                if (string.IsNullOrEmpty(AudioGenie4.ID3V2GetCommentDescription(i))) return i;
            return 0;
        }

        /// <summary>
        /// Whether two comments share a description, which rewriting the comments would merge. The
        /// check ignores case: comments described "Notes" and "notes" count as shared, and a missing
        /// description counts as empty. The comment at <paramref name="leftOut"/> is left out, as it
        /// is not written back, or goes back under a new description.
        /// </summary>
        public static bool CommentsShareDescription(short leftOut = 0)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            short count = AudioGenie4.ID3V2GetFrameCount(ID3V2FRAMES.ID3F_COMM);
            for (short i = 1; i <= count; i++)
                if (i != leftOut && !seen.Add(AudioGenie4.ID3V2GetCommentDescription(i) ?? "")) return true;
            return false;
        }

        public static void SetMainComment(string text)
        {
            short index = MainCommentIndex();
            // Keeps the existing comment's language; a missing or malformed code falls back to
            // "eng" and drops that frame so it is replaced.
            string lang = index > 0 ? (AudioGenie4.ID3V2GetCommentLanguage(index) ?? "eng") : "eng";
            if (lang.Length != 3)
            {
                lang = "eng";
                if (index > 0) { AudioGenie4.ID3V2DeleteSelectedFrame(ID3V2FRAMES.ID3F_COMM, index); index = 0; }
            }
            // A new frame is added with the same language and an empty description, replacing the
            // main comment.
            if (!string.IsNullOrEmpty(text)) AudioGenie4.ID3V2AddComment(lang, "", text);
            else if (index > 0) AudioGenie4.ID3V2DeleteSelectedFrame(ID3V2FRAMES.ID3F_COMM, index);
        }

        // A new tag is created in the configured version; an existing tag keeps its own.
        public static void PrepareNewId3v2()
        {
            if (AudioGenie4.ID3V2Exists()) return;
            AudioGenie4.ID3V2SetFormatAndEncoding(
                SettingsManager.Current.ID3v2CreationVersion == 4 ? (short)4 : (short)3,
                1);
        }

        // Whether the tag on the open file is 2.4 - or, with no tag yet, whether a new one will be.
        public static bool SavesAsV24()
        {
            if (!AudioGenie4.ID3V2Exists())
                return SettingsManager.Current.ID3v2CreationVersion == 4;
            string v = (AudioGenie4.ID3V2GetVersion() ?? "").Trim().ToLowerInvariant();
            // Version strings vary in form, so several spellings of 2.4 are accepted.
            return v.Contains("2.4") || v.StartsWith("4") || v.Contains("v2.4");
        }

        // Expects the file analysed first.
        public static string FrameSignature(ID3V2FRAMES frameId, short index)
        {
            // The frame count is included so adding or removing a frame of that type changes the
            // signature.
            short n = AudioGenie4.ID3V2GetFrameCount(frameId);
            string detail;
            switch (frameId)
            {
                case ID3V2FRAMES.ID3F_TXXX:
                    detail = AudioGenie4.ID3V2GetUserTextDescription(index) + "\0" + AudioGenie4.ID3V2GetUserText(index);
                    break;
                case ID3V2FRAMES.ID3F_WXXX:
                    detail = AudioGenie4.ID3V2GetUserURLDescription(index) + "\0" + AudioGenie4.ID3V2GetUserURL(index);
                    break;
                case ID3V2FRAMES.ID3F_COMM:
                    detail = AudioGenie4.ID3V2GetCommentLanguage(index) + "\0" + AudioGenie4.ID3V2GetCommentDescription(index) + "\0" + AudioGenie4.ID3V2GetComment(index);
                    break;
                case ID3V2FRAMES.ID3F_APIC:
                    // Pictures are compared by type, description and byte length, not by content.
                    detail = AudioGenie4.ID3V2GetPictureType(index) + "\0" + AudioGenie4.ID3V2GetPictureDescription(index) + "\0" + (AudioGenie4.ID3V2GetPictureArray(index)?.Length ?? 0);
                    break;
                case ID3V2FRAMES.ID3F_PRIV:
                    detail = AudioGenie4.ID3V2GetPrivateFrameURL(index) ?? "";
                    break;
                default:
                    detail = "";
                    break;
            }
            // Parts are joined with NUL so that differently split fields cannot run together into
            // the same text.
            return n + "\0" + detail;
        }

        // Out-of-range types fall back to the first entry of the component's type table.
        public static string PictureTypeName(short type)
        {
            string[] names = AudioGenie4.PictureTypeText;
            // A negative or too-large type never indexes past the table.
            return (type < 0 || type >= names.Length) ? names[0] : names[type];
        }

        public static string PictureFormatName(byte[] data)
        {
            if (data == null) return "Unknown";
            var span = data.AsSpan();
            // Only the leading magic bytes are checked; anything unrecognised reports "Unknown".
            if (span.Length >= 3 && span[0] == 0xFF && span[1] == 0xD8 && span[2] == 0xFF) return "JPEG";
            if (span.Length >= 4 && span[0] == 0x89 && span.Slice(1, 3).SequenceEqual("PNG"u8)) return "PNG";
            if (span.Length >= 6 && (span.Slice(0, 6).SequenceEqual("GIF87a"u8) || span.Slice(0, 6).SequenceEqual("GIF89a"u8))) return "GIF";
            if (span.Length >= 2 && span[0] == 0x42 && span[1] == 0x4D) return "BMP";
            if (span.Length >= 12 && span.Slice(0, 4).SequenceEqual("RIFF"u8) && span.Slice(8, 4).SequenceEqual("WEBP"u8)) return "WebP";
            return "Unknown";
        }

        // Adds tuples of {bytes, description, type} back, numbering names that are already in use.
        public static void ReAddPictures(IEnumerable<Tuple<byte[], string, short>> pictures, params string[] alreadyAdded)
        {
            var used = new HashSet<string>(alreadyAdded, StringComparer.OrdinalIgnoreCase);
            foreach (var p in pictures)
            {
                byte[] data; string desc; short type;
                (data, desc, type) = p;
                // A picture without a description is named after its type.
                string baseName = string.IsNullOrEmpty(desc) ? PictureTypeName(type) : desc;
                string name = baseName;
                int n = 2;
                while (!used.Add(name)) name = baseName + " (" + n++ + ")";
                AudioGenie4.ID3V2AddPictureArray(data, name, type);
            }
        }

        // AudioGenie's component calls aren't re-entrant: one file open, analysed and saved
        // at a time across the whole process.
        public static readonly object Sync = new object();
    }
}
