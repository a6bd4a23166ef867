/*
 * Holds one catalogue search result as strings that default to empty, and formats it as a single
 * display line.
 */
namespace RapidTagger;

public class IDCatalogResult
{
    public string Title { get; set; } = string.Empty;
    public string ArtistName { get; set; } = string.Empty;
    public string AlbumTitle { get; set; } = string.Empty;
    public string Year { get; set; } = string.Empty;
    public string Id { get; set; } = string.Empty;
    public string IdDk { get; set; } = string.Empty;
    public string ReleaseId { get; set; } = string.Empty;

    public override string ToString()
    {
        // Title is always the first part, even if empty; the other parts are added only when
        // non-empty, so Title "Song" with Year "1999" gives "Song (1999)".
        var parts = new List<string> { Title };
        if (!string.IsNullOrEmpty(ArtistName)) { parts.Add("by " + ArtistName); }
        if (!string.IsNullOrEmpty(AlbumTitle)) { parts.Add("[" + AlbumTitle + "]"); }
        if (!string.IsNullOrEmpty(Year)) { parts.Add("(" + Year + ")"); }
        return string.Join(" ", parts);
    }
}
