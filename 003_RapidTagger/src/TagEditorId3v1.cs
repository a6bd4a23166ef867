using System.IO;
using System.Text.RegularExpressions;
using AudioGenie;

namespace RapidTagger;

/// <summary>The ID3v1 tag of an MP3 in the side editor panel: its seven fixed-size fields.</summary>
public class TagEditorId3v1 : TagFieldsEditor
{
    public TagEditorId3v1(Func<string, long>? pausePlay, Action<string, long>? resumePlay, Color bg, Color fg, string themeName)
        : base(pausePlay, resumePlay, bg, fg, themeName) { }

    /// <summary>
    /// Judged by extension only; ReadFields still refuses a file that the component does not read
    /// as MPEG.
    /// </summary>
    public static bool Handles(string path) => Path.GetExtension(path).Equals(".mp3", StringComparison.OrdinalIgnoreCase);

    // The tag's byte sizes: 30 for the texts, 28 for the comment beside a track number (ID3v1.1).
    protected override void ReadFields(AudioFormatID format)
    {
        if (format != AudioFormatID.MPEG) throw new IOException("only MP3 files have an ID3v1 tag.");
        AddField("Title", "Title", AudioGenie4.ID3V1Title, 30);
        AddField("Artist", "Artist", AudioGenie4.ID3V1Artist, 30);
        AddField("Album", "Album", AudioGenie4.ID3V1Album, 30);
        // The year field is four characters, and the track up to three digits for 1 to 255.
        AddField("Year", "Year", AudioGenie4.ID3V1Year, 4);
        AddField("Track", "Track", AudioGenie4.ID3V1Track, 3);
        // The genre is picked from the component's fixed list and has no length limit.
        AddField("Genre", "Genre", AudioGenie4.ID3V1Genre, choices: AudioGenie4.ID3V1GenreText);
        AddField("Comment", "Comment", AudioGenie4.ID3V1Comment, 28);
    }

    protected override void WriteField(string key, string value)
    {
        // Unknown keys are ignored.
        switch (key)
        {
            case "Title": AudioGenie4.ID3V1Title = value; break;
            case "Artist": AudioGenie4.ID3V1Artist = value; break;
            case "Album": AudioGenie4.ID3V1Album = value; break;
            case "Genre": AudioGenie4.ID3V1Genre = value; break;
            case "Comment": AudioGenie4.ID3V1Comment = value; break;
            case "Year":
                // Empty clears the field; otherwise exactly four digits: "2001" passes, "01" is
                // refused.
                if (value.Length > 0 && !Regex.IsMatch(value, "^[0-9]{4}$"))
                    throw new IOException("The year \"" + value + "\" isn't valid. Use a year like 2001.");
                AudioGenie4.ID3V1Year = value;
                break;
            case "Track":
                // One byte holds the track: 1 to 255.
                if (value.Length > 0 && (!int.TryParse(value, out int track) || track < 1 || track > 255))
                    throw new IOException("The track \"" + value + "\" isn't valid. Use a number from 1 to 255.");
                AudioGenie4.ID3V1Track = value;
                break;
        }
    }
}
