namespace RapidTagger;

/// <summary>
/// Millisecond-precise audio duration helpers.
/// </summary>
internal static class AudioDuration
{
    /// <summary>
    /// Convert an engine-reported duration (seconds) to milliseconds,
    /// rejecting NaN/Infinity/non-positive values.
    /// </summary>
    public static long FromSeconds(double seconds)
    {
        // NaN, infinities, zero and negatives all become 0, which callers can treat as unknown.
        if (!double.IsFinite(seconds) || seconds <= 0) return 0;
        return (long)Math.Round(seconds * 1000, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Convert milliseconds to whole seconds for display and storage.
    /// </summary>
    public static int Seconds(long milliseconds)
    {
        if (milliseconds <= 0) return 0;
        // Rounds half up: 1500 ms gives 2 s and 1499 ms gives 1 s.
        return (int)Math.Round(milliseconds / 1000.0, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Format a duration as mm:ss, or hh:mm:ss for tracks of an hour or more.
    /// </summary>
    public static string Display(long milliseconds)
    {
        var ts = TimeSpan.FromSeconds(Seconds(milliseconds));
        return ts.TotalHours >= 1 ? $@"{(int)ts.TotalHours:00}:{ts:mm\:ss}" : ts.ToString(@"mm\:ss");
    }

    /// <summary>
    /// Format a TimeSpan position the same way as a millisecond duration.
    /// </summary>
    public static string Display(TimeSpan duration)
        => Display((long)Math.Round(duration.TotalMilliseconds));
}
