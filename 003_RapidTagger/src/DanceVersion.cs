namespace RapidTagger;

// One pairing of a song's primary dance with a version it can be shown as. When both
// are the same dance it is the entry representing the primary itself.
public class DanceVersion
{
    public DanceInfo Dance { get; set; } = new();
    public DanceInfo Version { get; set; } = new();
    /// <summary>
    /// Keys are compared, so two lookups of the same dance still count as the primary.
    /// </summary>
    public bool IsPrimary => Dance.Key == Version.Key;

    // The DK tag value for this pairing: the bare dance key for the primary,
    // dance+version otherwise.
    public string Tag => DanceKeyTag.Format(Dance.Key, Version.Key);

    public override string ToString() =>
        IsPrimary ? $"{Version.EngName} (main version)" : Version.ToString();
}
