using System.Windows.Forms;

namespace RapidTagger;

/// <summary>
/// Build identity shared across HTTP requests and UI.
/// </summary>
internal static class AppInfo
{
    /// <summary>
    /// Base User-Agent string. Services commonly throttle or block requests
    /// without one; MusicBrainz in particular asks for an app name + contact.
    /// </summary>
    public static string UserAgent => "RapidTagger/" + Application.ProductVersion;

    /// <summary>
    /// Contact email is embedded so MusicBrainz can reach us before blocking
    /// abusive clients.
    /// </summary>
    public static string UserAgentWithContact => UserAgent + " ( contact@tagger-support.example )";
}
