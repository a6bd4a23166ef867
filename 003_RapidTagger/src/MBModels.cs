namespace RapidTagger;

/// <summary>A MusicBrainz artist in the progressive search.</summary>
public class MBArtist
{
    public string Name { get; set; } = "";
    public string Id { get; set; } = "";
    public string Country { get; set; } = "";
}

/// <summary>A release of the chosen artist: Title is shown (with a format suffix such as " [CD]"), Album is the bare title.</summary>
public class MBRelease
{
    public string Title { get; set; } = "";
    public string Album { get; set; } = "";
    public string Id { get; set; } = "";
    /// <summary>"Unknown" when the release has no date.</summary>
    public string Year { get; set; } = "";
    public int TrackCount { get; set; }
}

/// <summary>A track of the chosen release; Id is its recording id.</summary>
public class MBTrack
{
    public string Title { get; set; } = "";
    public string Id { get; set; } = "";

    // The track list shows the item's text.
    public override string ToString() => Title;
}
