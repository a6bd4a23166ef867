using AudioGenie;

namespace RapidTagger;

/// <summary>One file of the file list: its path, the tags the grid shows, and its marks (fingerprint and pictures).</summary>
public class VirtualMediaFile
{
    public string Path { get; set; } = "";
    /// <summary>The file name without its extension.</summary>
    public string Name { get; set; } = "";
    public string Title { get; private set; } = "";
    public string Artist { get; private set; } = "";
    public string Album { get; private set; } = "";
    /// <summary>As tagged: a year, or a date such as "2019-03-14".</summary>
    public string Year { get; private set; } = "";
    public string Track { get; private set; } = "";
    public string Comments { get; private set; } = "";
    public string BPM { get; private set; } = "";
    /// <summary>The pictures in the file; -1 when they are not read for its type.</summary>
    public int ArtCount { get; private set; }
    /// <summary>The fingerprint mark's image: 4 gray (a Chromaprint fingerprint), 5 blue (an AcoustID id), 6 green (an Ixrario track id); -1 none.</summary>
    public int FingerprintIconIndex { get; private set; } = -1;

    /// <summary>The file list image for the extension; without the icon font the list has only 1 MP3, 2 other sound and 3 video.</summary>
    public int IconIndex
    {
        get
        {
            string extension = System.IO.Path.GetExtension(Path).ToLowerInvariant();
            return FluentIcons.IconForExtension(extension)
                ?? (extension == ".mp3" ? 1 : extension is ".mp4" or ".webm" or ".mpeg" or ".mpg" or ".avi" or ".mkv" or ".wmv" or ".mov" ? 3 : 2);
        }
    }

    /// <summary>Reads a file's tags and marks. Runs on the list's load thread and never throws: a file that cannot be read keeps blank tags.</summary>
    public static VirtualMediaFile Parse(string path)
    {
        var file = new VirtualMediaFile { Path = path };
        try
        {
            file.Name = System.IO.Path.GetFileNameWithoutExtension(path);
            // The getters read the file analysed last, so the analysis and the reads stay together under the lock.
            lock (AudioGenieGate.Sync)
            {
                AudioFormatID format = AudioGenie4.AUDIOAnalyzeFile(path);
                if (format <= AudioFormatID.UNKNOWN) return file;
                file.Title = AudioGenie4.AUDIOTitle ?? "";
                file.Artist = AudioGenie4.AUDIOArtist ?? "";
                file.Album = AudioGenie4.AUDIOAlbum ?? "";
                (string year, string track, string comments, string bpm) = format switch
                {
                    AudioFormatID.MPEG => (AudioGenie4.ID3V2Year is { Length: > 0 } tyer ? tyer : AudioGenie4.ID3V2RecordingTime,
                        AudioGenie4.ID3V2Track, AudioGenieGate.MainCommentIndex() is > 0 and var main ? AudioGenie4.ID3V2GetComment(main) : "",
                        AudioGenie4.ID3V2BeatsPerMinute),
                    AudioFormatID.AAC or AudioFormatID.MP4M4A => (AudioGenie4.MP4Date, AudioGenie4.MP4Track, AudioGenie4.MP4Comment, AudioGenie4.MP4BeatsPerMinute),
                    AudioFormatID.FLAC => Vorbis(AudioGenie4.FLACGetUserItem),
                    AudioFormatID.OGGVORBIS => Vorbis(AudioGenie4.OGGGetUserItem),
                    AudioFormatID.WMA => (AudioGenie4.WMAGetUserItem("WM/Year"), AudioGenie4.WMAGetUserItem("WM/TrackNumber"), "",
                        AudioGenie4.WMAGetUserItem("WM/BeatsPerMinute")),
                    _ => ("", "", "", ""),
                };
                (file.Year, file.Track, file.Comments, file.BPM) = (year ?? "", track ?? "", comments ?? "", bpm ?? "");
                file.ReadMarks(format);
            }
        }
        catch
        {
            // A file the library cannot take is listed with what was read so far.
        }
        return file;

        static (string, string, string, string) Vorbis(Func<string, string> item) =>
            (item("DATE"), item("TRACKNUMBER"), item("COMMENT"), item("BPM"));
    }

    /// <summary>Reads the fingerprint mark and picture count again, from <paramref name="path"/> or else <see cref="Path"/>.</summary>
    public void RereadMarks(string? path = null)
    {
        try
        {
            lock (AudioGenieGate.Sync)
            {
                AudioFormatID format = AudioGenie4.AUDIOAnalyzeFile(path ?? Path);
                if (format > AudioFormatID.UNKNOWN) ReadMarks(format);
            }
        }
        catch
        {
            // The marks stay as they were.
        }
    }

    /// <summary>Reads the marks of the file analysed last; the caller holds the lock.</summary>
    private void ReadMarks(AudioFormatID format)
    {
        ArtCount = ReadArtCount(format);
        int mark = -1;
        // Fingerprints are kept in MP3 files only; the furthest step found wins.
        short frames = format == AudioFormatID.MPEG ? AudioGenie4.ID3V2GetFrameCount(ID3V2FRAMES.ID3F_TXXX) : (short)0;
        for (short i = 1; i <= frames; i++)
        {
            string description = AudioGenie4.ID3V2GetUserTextDescription(i) ?? "";
            if (string.IsNullOrEmpty(AudioGenie4.ID3V2GetUserText(i))) continue;
            mark = Math.Max(mark, description.Equals("Ixrario Track Id", StringComparison.OrdinalIgnoreCase) ? 6
                : FingerprintServices.IsAcoustIdFrame(description) ? 5
                : FingerprintServices.IsFingerprintFrame(description) ? 4 : -1);
        }
        FingerprintIconIndex = mark;
    }

    /// <summary>Whether the file can be opened for reading now. On an offline share this can block, so callers time it.</summary>
    public static bool CanRead(string path)
    {
        try
        {
            using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>The pictures in the file analysed last (the caller holds the lock); -1 for a type whose pictures are not read.</summary>
    public static int ReadArtCount(AudioFormatID format) => format switch
    {
        AudioFormatID.MPEG => AudioGenie4.ID3V2GetFrameCount(ID3V2FRAMES.ID3F_APIC),
        AudioFormatID.FLAC => AudioGenie4.FLACGetPictureCount(),
        AudioFormatID.WMA => AudioGenie4.WMAGetPictureCount(),
        AudioFormatID.AAC or AudioFormatID.MP4M4A => AudioGenie4.MP4GetPictureCount(),
        // Ogg keeps its picture in a comment field, as a picture block or as plain Base64.
        AudioFormatID.OGGVORBIS => string.IsNullOrEmpty(AudioGenie4.OGGGetUserItem("METADATA_BLOCK_PICTURE"))
            && string.IsNullOrEmpty(AudioGenie4.OGGGetUserItem("COVERART")) ? 0 : 1,
        _ => -1,
    };
}
