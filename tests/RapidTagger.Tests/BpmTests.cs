/*
 * Checks tempo detection: a generated click track gives 120 both whole and from a later window
 * while a third window gives 0, silence and a too-short buffer give 0, and an already-cancelled
 * token makes detection throw.
 */
using BpmGenie.Core;
using Xunit;

namespace RapidTagger.Tests;

public class BpmTests
{
    [Fact]
    public async Task DetectBpm_FindsTempoOfClickTrack_InFirstAndLaterWindow()
    {
        string mp3 = TestMedia.ClickTrack(Path.Combine(TestMedia.NewFolder(), "click.mp3"), 120, 75);

        Assert.Equal(120, await BpmAnalyzer.DetectBpmAsync(mp3, CancellationToken.None));
        Assert.Equal(120, await BpmAnalyzer.DetectBpmAsync(mp3, CancellationToken.None, 60, 60));
        Assert.Equal(0, await BpmAnalyzer.DetectBpmAsync(mp3, CancellationToken.None, 120, 60));
    }

    [Fact]
    public void Analyze_SilenceAndTooShortInput_GiveNoBeat()
    {
        // Ten seconds of zeros at the analyzer's own rate: long enough, but with nothing to
        // detect.
        Assert.Equal(0, bpmGenie.BpmAnalyzerV2.Analyze(new float[bpmGenie.BpmAnalyzerV2.SampleRate * 10], CancellationToken.None));
        var shortClick = new float[2000];
        shortClick[100] = 1f;
        Assert.Equal(0, bpmGenie.BpmAnalyzerV2.Analyze(shortClick, CancellationToken.None));
    }

    [Fact]
    public async Task DetectBpm_Cancelled_Throws()
    {
        string mp3 = TestMedia.ClickTrack(Path.Combine(TestMedia.NewFolder(), "click.mp3"), 100, 20);
        using var cts = new CancellationTokenSource();
        // Cancelled before the call, so detection must throw at once; ThrowsAnyAsync also accepts
        // derived types such as TaskCanceledException.
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => BpmAnalyzer.DetectBpmAsync(mp3, cts.Token));
    }
}
