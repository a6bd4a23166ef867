namespace RapidTagger;

/// <summary>
/// Tag values to write to a file. A null or empty value leaves the file's value as it is, unless
/// the property's name is in <see cref="ClearFields"/>.
/// </summary>
public class MBTagData
{
    public string Title { get; set; }
    public string Artist { get; set; }
    public string Album { get; set; }
    public string Year { get; set; }
    /// <summary>"yyyy-MM-dd", or the year alone.</summary>
    public string Date { get; set; }
    /// <summary>"12" or "12/18".</summary>
    public string TrackNumber { get; set; }
    public string Genre { get; set; }
    public string Comment { get; set; }
    public string MusicBrainzRecordingId { get; set; }
    public string MusicBrainzReleaseId { get; set; }
    public string MusicBrainzReleaseGroupId { get; set; }
    public string IdSongId { get; set; }
    public string IxrarioTrackId { get; set; }
    public string IdDk { get; set; }
    public string IdVk { get; set; }
    public string DiscogsReleaseId { get; set; }
    /// <summary>Written as the front cover.</summary>
    public byte[]? CoverArtData { get; set; }
    /// <summary>A change of the year alone keeps the file's TDAT date.</summary>
    public bool KeepTdat { get; set; }
    /// <summary>Names of the properties whose empty value clears the field in the file.</summary>
    public HashSet<string> ClearFields { get; } = [];
}
