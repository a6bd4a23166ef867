/*
 * Holds one search result's fields and formats them as a one-line label. ToString space-joins the
 * title with whichever artist, album and year parts are non-empty: Title "Song", ArtistName "X"
 * and Year "1999" give "Song by X (1999)".
 */
using System.Text.Json;
using System.Windows.Forms;

namespace RapidTagger {
    public class MBResultAudio {
        // Properties
        public string Title { get; set; } = string.Empty;
        public string ArtistName { get; set; } = string.Empty;
        public string AlbumTitle { get; set; } = string.Empty;
        public string Year { get; set; } = string.Empty;
        public string Id { get; set; } = string.Empty;
        public string ReleaseId { get; set; } = string.Empty;

        // A human-readable label for the result.
        public override string ToString() {
            // The title is always included, even when it is empty.
            var parts = new List<string> { Title };
            if (!string.IsNullOrEmpty(ArtistName))
                parts.Add("by " + ArtistName);
            if (!string.IsNullOrEmpty(AlbumTitle))
                parts.Add("[" + AlbumTitle + "]");
            if (!string.IsNullOrEmpty(Year))
                parts.Add("(" + Year + ")");
            return string.Join(" ", parts);
        }
    }
}
