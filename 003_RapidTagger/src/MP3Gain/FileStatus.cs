/*
 * Names a file's processing states; Pending, being 0, is the default.
 */
namespace RapidTagger.MP3Gain;

public enum FileStatus
{
    Pending,
    Analyzing,
    Analyzed,
    Applying,
    Applied,
    Error,
    Skipped
}
