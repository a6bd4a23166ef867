/*
 * Checks that Mp3TagClone.CloneTags leaves the target as the source's ID3v2 tag followed by the
 * target's own audio.
 */
using Xunit;

namespace RapidTagger.Tests;

public class Mp3TagCloneTests
{
    /// <summary>
    /// ID3v2 tag size is ten header bytes plus the syncsafe size in bytes 6–9, seven bits each;
    /// bytes 0, 0, 2, 1 give 10 + 257 = 267.
    /// </summary>
    static int Id3Size(byte[] f) => 10 + (f[6] << 21 | f[7] << 14 | f[8] << 7 | f[9]);

    [Fact]
    public void CloneTags_ReplacesTargetWithSourceTagsAroundTargetAudio()
    {
        string dir = TestMedia.NewFolder();
        string source = TestMedia.ToneMp3(Path.Combine(dir, "source.mp3"), 2, "Source title", "Source artist");
        string target = TestMedia.ToneMp3(Path.Combine(dir, "target.mp3"), 3, "T", "T");
        byte[] s = File.ReadAllBytes(source), t = File.ReadAllBytes(target);

        var result = Mp3TagClone.CloneTags(source, target);

        Assert.True(result.Ok, result.Message);
        byte[] done = File.ReadAllBytes(target);
        Assert.Equal(s.Take(Id3Size(s)), done.Take(Id3Size(s)));
        Assert.Equal(t.Skip(Id3Size(t)), done.Skip(Id3Size(s)));
        Assert.Equal(new[] { source, target }, Directory.GetFiles(dir).OrderBy(f => f));
    }
}
