using System.Collections.Generic;

namespace RapidTagger
{
    public class DCQuickResult
    {
        public string Title { get; set; } = string.Empty;
        public string ArtistName { get; set; } = string.Empty;
        public string AlbumTitle { get; set; } = string.Empty;
        public string Year { get; set; } = string.Empty;
        public string Id { get; set; } = string.Empty;
        public string Thumb { get; set; } = string.Empty;
        public string CoverUri { get; set; } = string.Empty;

        public override string ToString()
        {
            var parts = new List<string> { AlbumTitle };
            if (!string.IsNullOrEmpty(ArtistName))
                parts.Add("by " + ArtistName);
            if (!string.IsNullOrEmpty(Year))
                parts.Add("(" + Year + ")");
            return string.Join(" ", parts);
        }
    }

    public class DCQuickTrackResult
    {
        public string Title { get; set; } = string.Empty;
        public string Position { get; set; } = string.Empty;
        public string Artist { get; set; } = string.Empty;
        public DCQuickResult ParentRelease { get; set; } = new();
        public string ReleaseGenre { get; set; } = string.Empty;

        public override string ToString()
        {
            if (!string.IsNullOrEmpty(Position))
                return Position + ". " + Title;
            return Title;
        }
    }
}
