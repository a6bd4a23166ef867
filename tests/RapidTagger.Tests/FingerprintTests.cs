/*
 * Runs fpcalc through FingerprintServices.RunFpcalcAsync, which returns a result and an error
 * text. A tone copied under awkward names must fingerprint alike, and plain text saved as .mp3
 * must report the exit-code failure.
 */
using Xunit;

namespace RapidTagger.Tests;

public class FingerprintTests
{
    [Fact]
    public async Task RunFpcalc_FingerprintsPathsWithQuoteOrSpace_AsOneArgument()
    {
        string dir = TestMedia.NewFolder();
        string tone = TestMedia.ToneMp3(Path.Combine(dir, "tone.mp3"), 5);
        // Both names hold identical bytes, so matching fingerprints show that each whole path
        // reached fpcalc without being split.
        string quoted = Path.Combine(dir, "Don't.mp3"), spaced = Path.Combine(dir, "two words.mp3");
        File.Copy(tone, quoted);
        File.Copy(tone, spaced);

        var (a, errorA) = await FingerprintServices.RunFpcalcAsync(quoted);
        var (b, errorB) = await FingerprintServices.RunFpcalcAsync(spaced);

        Assert.Null(errorA);
        Assert.Null(errorB);
        Assert.NotEmpty(a!.Fingerprint);
        Assert.Equal(a.Fingerprint, b!.Fingerprint);
        Assert.InRange(a.DurationMs, 4000, 6000);
    }

    [Fact]
    public async Task RunFpcalc_NotAudio_ReportsFailure()
    {
        string file = Path.Combine(TestMedia.NewFolder(), "notes.mp3");
        File.WriteAllText(file, "not audio");

        var (result, error) = await FingerprintServices.RunFpcalcAsync(file);

        Assert.Null(result);
        Assert.StartsWith("fpcalc failed (exit code", error);
    }
}
