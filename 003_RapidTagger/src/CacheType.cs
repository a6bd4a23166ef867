namespace RapidTagger
{
    /// <summary>
    /// Identifies which internet cache to use for metadata lookups.
    /// </summary>
    public enum CacheType : int
    {
        /// <summary>
        /// Values are explicit, so reordering members keeps each cache's number.
        /// </summary>
        MusicBrainz = 0,
        Discogs = 1,
        Ixrario = 2,
        AcoustID = 3
    }
}
