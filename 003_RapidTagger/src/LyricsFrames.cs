using System;
using System.Collections.Generic;
using System.Linq;
using AudioGenie;

namespace RapidTagger;

/// <summary>
/// Enumerates the lyric frames present in a tag — USLT (unsynchronised lyrics) and SYLT
/// (synchronised lyrics) — through the AudioGenie4 ID3V2 read path. Read-only: the lyric
/// text itself is not returned, only a description of each frame.
/// </summary>
public static class LyricsFrames
{
    /// <summary>Describes each lyric frame: its kind, language, description and size.</summary>
    public static List<string> Describe(string path)
    {
        var lines = new List<string>();
        int usltCount = AudioGenie4.ID3V2GetFrameCount(ID3V2FRAMES.ID3F_USLT);
        int syltCount = AudioGenie4.ID3V2GetFrameCount(ID3V2FRAMES.ID3F_SYLT);
        // With no lyric frames the file is never opened for frame sizes, and an empty list is
        // returned.
        if (usltCount + syltCount == 0)
            return lines;

        var sizes = TagVersionConverter.FrameSizes(path, "USLT", "SYLT");
        // Sizes are taken from the file itself and split by frame id, so each array keeps the
        // file's frame order; index i-1 pairs it with AudioGenie's 1-based frame i.
        var usltSizes = sizes.Where(f => f.Id == "USLT").Select(f => f.Size).ToArray();
        var syltSizes = sizes.Where(f => f.Id == "SYLT").Select(f => f.Size).ToArray();

        for (short i = 1; i <= usltCount; i++)
            lines.Add(Line("USLT",
                AudioGenie4.ID3V2GetLyricLanguage(i), AudioGenie4.ID3V2GetLyricDescription(i),
                usltSizes.Length == usltCount ? usltSizes[i - 1] : (int?)null, AudioGenie4.ID3V2GetLyric(i)));

        for (short i = 1; i <= syltCount; i++)
            lines.Add(Line("SYLT",
                AudioGenie4.ID3V2GetSyncLyricLanguage(i), AudioGenie4.ID3V2GetSyncLyricDescription(i),
                syltSizes.Length == syltCount ? syltSizes[i - 1] : (int?)null, AudioGenie4.ID3V2GetSyncLyric(i)));

        return lines;
    }

    private static string Line(string frame, string language, string description, int? size, string text)
    {
        // Blank language or description is left out rather than shown as empty brackets.
        string lang = string.IsNullOrWhiteSpace(language) ? "" : " [" + language.Trim() + "]";
        string desc = string.IsNullOrWhiteSpace(description) ? "" : " " + description.Trim();
        // Without a size from the file, the line shows the UTF-8 byte count of the lyric text,
        // marked "about" because frame headers and encoding differ; null text counts as zero
        // bytes.
        string sizeText = size is { } s ? $"{s:N0} bytes" : $"about {System.Text.Encoding.UTF8.GetByteCount(text ?? ""):N0} bytes";
        return $"{frame}{lang}{desc}: {sizeText}";
    }
}
