using System.IO;
using AudioGenie;

namespace RapidTagger;

/// <summary>
/// The tags of the listed formats other than MP3, in the side editor panel, as the Metadata card
/// shows them: Vorbis comments (FLAC, Ogg), WMA attributes, or MP4 tags. The usual fields come
/// first, then the file's other items.
/// </summary>
public class TagEditorMetadata : TagFieldsEditor
{
    private static readonly string[] Extensions = { ".flac", ".ogg", ".wma", ".m4a", ".mp4" };
    private static readonly string[] Labels = { "Title", "Artist", "Album Artist", "Album", "Date", "Track", "Disc", "Genre", "Composer", "BPM", "Comment", "Encoder" };
    private static readonly string[] VorbisKeys = { "TITLE", "ARTIST", "ALBUMARTIST", "ALBUM", "DATE", "TRACKNUMBER", "DISCNUMBER", "GENRE", "COMPOSER", "BPM", "COMMENT", "ENCODER" };
    private static readonly string[] WmaKeys = { "Title", "Author", "WM/AlbumArtist", "WM/AlbumTitle", "WM/Year", "WM/TrackNumber", "WM/PartOfSet", "WM/Genre", "WM/Composer", "WM/BeatsPerMinute", "Description", "WM/EncodedBy" };

    // MP4 keeps the same fields in atoms of their own, keyed here by label.
    private static readonly (string Label, Func<string> Get, Action<string> Set)[] Mp4Fields =
    {
        ("Title", () => AudioGenie4.MP4Title, v => AudioGenie4.MP4Title = v),
        ("Artist", () => AudioGenie4.MP4Artist, v => AudioGenie4.MP4Artist = v),
        ("Album Artist", () => AudioGenie4.MP4GetTextFrame(MP4FRAMES.MP4_ALBUMARTIST), v => AudioGenie4.MP4SetTextFrame(MP4FRAMES.MP4_ALBUMARTIST, v)),
        ("Album", () => AudioGenie4.MP4Album, v => AudioGenie4.MP4Album = v),
        ("Date", () => AudioGenie4.MP4Date, v => AudioGenie4.MP4SetTextFrame(MP4FRAMES.MP4_DAY, v)),
        ("Track", () => AudioGenie4.MP4Track, v => AudioGenie4.MP4Track = v),
        ("Disc", () => AudioGenie4.MP4GetTextFrame(MP4FRAMES.MP4_DISCNUMBER), v => AudioGenie4.MP4SetTextFrame(MP4FRAMES.MP4_DISCNUMBER, v)),
        ("Genre", () => AudioGenie4.MP4Genre, v => AudioGenie4.MP4Genre = v),
        ("Composer", () => AudioGenie4.MP4Composer, v => AudioGenie4.MP4Composer = v),
        ("BPM", () => AudioGenie4.MP4BeatsPerMinute, v => AudioGenie4.MP4BeatsPerMinute = v),
        ("Comment", () => AudioGenie4.MP4Comment, v => AudioGenie4.MP4Comment = v),
        ("Encoder", () => AudioGenie4.MP4Encoder, v => AudioGenie4.MP4SetTextFrame(MP4FRAMES.MP4_ENCODER, v)),
    };

    private AudioFormatID _format;

    public TagEditorMetadata(Func<string, long>? pausePlay, Action<string, long>? resumePlay, Color bg, Color fg, string themeName)
        : base(pausePlay, resumePlay, bg, fg, themeName) { }

    public static bool Handles(string path) => Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    protected override void ReadFields(AudioFormatID format)
    {
        _format = format;
        if (format is AudioFormatID.AAC or AudioFormatID.MP4M4A)
        {
            foreach (var field in Mp4Fields) AddField(field.Label, field.Label, field.Get());
            return;
        }
        string[] keys = format switch
        {
            AudioFormatID.FLAC or AudioFormatID.OGGVORBIS => VorbisKeys,
            AudioFormatID.WMA => WmaKeys,
            _ => throw new IOException("this format's tags can't be edited here.")
        };
        for (int i = 0; i < keys.Length; i++) AddField(keys[i], Labels[i], Item(keys[i]));
        string all = format == AudioFormatID.WMA ? AudioGenie4.WMAGetItemKeys()
            : format == AudioFormatID.FLAC ? AudioGenie4.FLACGetItemKeys() : AudioGenie4.OGGGetItemKeys();
        foreach (string key in (all ?? "").Split(new[] { ',', ';', '|', '\r', '\n', '\0' }, StringSplitOptions.RemoveEmptyEntries)
                     .Select(k => k.Trim()).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Cover art is not a text field, and the usual fields are listed already.
            if (key.Length == 0 || keys.Contains(key, StringComparer.OrdinalIgnoreCase)
                || key.Equals("METADATA_BLOCK_PICTURE", StringComparison.OrdinalIgnoreCase)
                || key.Equals("COVERART", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("WM/Picture", StringComparison.OrdinalIgnoreCase))
                continue;
            string value = Item(key);
            // A long value with no space (a hash or blob) shows as its length, as on the card, and
            // is kept as it is.
            bool blob = value.Length > 60 && !value.Contains(' ');
            AddField(key, key, blob ? $"[{value.Length:N0} chars]" : value, readOnly: blob);
        }
    }

    private string Item(string key) => (_format == AudioFormatID.WMA ? AudioGenie4.WMAGetUserItem(key)
        : _format == AudioFormatID.FLAC ? AudioGenie4.FLACGetUserItem(key) : AudioGenie4.OGGGetUserItem(key)) ?? "";

    protected override void WriteField(string key, string value)
    {
        if (_format is AudioFormatID.AAC or AudioFormatID.MP4M4A) Mp4Fields.First(f => f.Label == key).Set(value);
        else if (_format == AudioFormatID.WMA) AudioGenie4.WMASetUserItem(key, value);
        else if (_format == AudioFormatID.FLAC) AudioGenie4.FLACSetUserItem(key, value);
        else AudioGenie4.OGGSetUserItem(key, value);
    }
}
