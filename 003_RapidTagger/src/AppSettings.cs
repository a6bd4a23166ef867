using System.Text.Json;
using System.Text.Json.Serialization;

namespace RapidTagger;

/// <summary>
/// Persisted UI and tagging preferences.
/// </summary>
public class AppSettings
{
    public bool Mp3Only { get; set; }
    private string _theme = "Light";
    public string Theme
    {
        get => _theme;
        // Any value other than exactly "Dark", including null or "dark", is stored as "Light".
        set => _theme = (value == "Dark") ? "Dark" : "Light";
    }
    public int ZoomPercent { get; set; } = 100;
    public bool FolderMode { get; set; }
    /// <summary>"Last Folder Opened" startup preference.</summary>
    public string LastFolder { get; set; } = "";
    public bool AutoTrimStrings { get; set; }
    public bool UseMBMirror { get; set; }
    public string MBMirrorServer { get; set; } = "http://localhost:5000";
    // Addresses of the web services the program calls; the defaults are the public services.
    public string MusicBrainzUrl { get; set; } = "https://musicbrainz.org";
    public string CoverArtArchiveUrl { get; set; } = "https://coverartarchive.org";
    public string AcoustIdApiUrl { get; set; } = "https://api.acoustid.org";
    public string IxrarioCatalogUrl { get; set; } = "https://catalog.ixrario.com";
    public string DiscogsApiUrl { get; set; } = "https://api.discogs.com";

    /// <summary>MusicBrainz web-service root: the mirror server when one is
    /// enabled and set, the public service otherwise.</summary>
    public string MusicBrainzBaseUrl
    {
        get
        {
            if (UseMBMirror && !string.IsNullOrWhiteSpace(MBMirrorServer))
                return MBMirrorServer.TrimEnd('/') + "/ws/2";
            return MusicBrainzUrl.TrimEnd('/') + "/ws/2";
        }
    }

    public int DoubleClickBehavior { get; set; } = 1;

    /// <summary>Default ID3v2 creation version.</summary>
    public int ID3v2CreationVersion { get; set; } = 4;
    public bool UseOwnAcoustIdKey { get; set; }
    public string AcoustIdApiKey { get; set; } = "";
    public bool UseOwnIxrarioKey { get; set; } = true;
    public string IxrarioApiKey { get; set; } = "";
    public string IxrarioApiUrl { get; set; } = "https://ixrario.com";

    /// <summary>
    /// Null is left out of the saved JSON, so an unset choice stays unset on reload instead of
    /// being written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? DanceTagHebrew { get; set; }

    public string SearchProvider { get; set; } = "Ixrario";

    // Transcode plugin
    public string TranscodeFolder { get; set; } = "";
    public string TranscodeMp3Bitrate { get; set; } = "160 kbps";
    public string TranscodeMp3Channel { get; set; } = "Mono";
    public string TranscodeMp3Mode { get; set; } = "CBR";
    public string TranscodeMp3Vbr { get; set; } = "V2 (~190k)";
    public string TranscodeM4aCodec { get; set; } = "ALAC";
    public string TranscodeAlacDepth { get; set; } = "16-bit";

    // Copy/move plugin: separate folders for Copy and Move, a shared
    // tag-folder segment list, and a conflict rule that applies to both.
    public string CopyFilesFolder { get; set; } = "";
    public string MoveFilesFolder { get; set; } = "";
    public bool FilesIntoTagFolders { get; set; }
    public bool MoveRemovesEmptyFolders { get; set; }
    /// <summary>
    /// Collection defaults are created per instance; on load, System.Text.Json normally replaces
    /// them with the saved list instead of adding to it.
    /// </summary>
    public List<string> TagFolders { get; set; } = new() { "Artist", "Album" };
    public string CopyMoveConflict { get; set; } = "Skip";

    // File lists
    public List<string> HiddenGridColumns { get; set; } = new() { "BPM" };
    public List<string> GridSort { get; set; } = new() { "Name" };
}
