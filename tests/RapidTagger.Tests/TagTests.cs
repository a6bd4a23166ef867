/*
 * Writes raw ID3v2.3 tags with chosen frames, then checks how the program's tag code reads and
 * rewrites them through AudioGenie. It covers converting a tag to 2.4, replacing user texts and
 * the main comment while keeping frames that exist only in 2.3, and creating a new tag in the
 * configured version. Direct AudioGenie calls run inside a lock on AudioGenieGate.Sync, after
 * AUDIOAnalyzeFile has loaded the file that the getters then read.
 */
using AudioGenie;
using Xunit;
using static RapidTagger.Tests.TestMedia;

namespace RapidTagger.Tests;

// ID3v2 reading and writing through the program's callers of the AudioGenie stand-in.
public class TagTests
{
    /// <summary>
    /// These frame bodies are copied byte for byte, and the tests only check that their lengths
    /// survive the renaming.
    /// </summary>
    static readonly byte[] Rvad = { 3, 16, 0, 1, 0, 2, 0, 0, 0, 0 }, Equa = { 16, 0x80, 0x10, 0, 5 };

    /// <summary>
    /// Each call makes its own folder, so the file name t.mp3 never collides.
    /// </summary>
    static string NewMp3(params (string, byte[])[] frames) => Mp3WithV23Tag(Path.Combine(NewFolder(), "t.mp3"), frames);

    static bool HasId3v1(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // An ID3v1 tag is the fixed 128-byte block at the end of a file, starting with "TAG". The
        // length check keeps the indexes inside the array.
        return bytes.Length > 128 && bytes[^128] == 'T' && bytes[^127] == 'A' && bytes[^126] == 'G';
    }

    [Fact]
    public void Convert_V23ToV24_KeepsValuesAndRenamesFrames()
    {
        string mp3 = NewMp3(("TIT2", Latin1("Title")), ("TPE1", Latin1("A/B")), ("TCON", Latin1("(17)Rock")),
            ("TYER", Latin1("2001")), ("TDAT", Latin1("0512")), ("TORY", Latin1("1999")),
            ("TXXX", Latin1("MusicBrainz Recording Id", "abc")), ("COMM", Latin1("eng", "hello")),
            ("RVAD", Rvad), ("EQUA", Equa), ("IPLS", Latin1("producer", "X")));

        // Converts the file to 2.4 in place; on failure the message and the list of lost frames go
        // into the assert's message.
        var result = TagVersionConverter.Convert(mp3, 4);

        Assert.True(result.Success, result.Message + string.Join(",", result.Lost));
        lock (AudioGenieGate.Sync)
        {
            Assert.True(AudioGenie4.AUDIOAnalyzeFile(mp3) > 0);
            Assert.Equal("2.4.0", AudioGenie4.ID3V2GetVersion());
            // Worked case: TYER 2001 with TDAT 0512, which in v2.3's DDMM form is day 05 of month
            // 12, merges into the recording time 2001-12-05, and TORY becomes TDOR.
            Assert.Equal(("Title", "A/B", "(17)Rock", "2001-12-05", "1999"), (AudioGenie4.ID3V2Title, AudioGenie4.ID3V2Artist,
                AudioGenie4.ID3V2Genre, AudioGenie4.ID3V2RecordingTime, AudioGenie4.ID3V2GetTextFrame(ID3V2FRAMES.ID3F_TDOR)));
            Assert.Equal(("MusicBrainz Recording Id", "abc", "hello"),
                (AudioGenie4.ID3V2GetUserTextDescription(1), AudioGenie4.ID3V2GetUserText(1), AudioGenie4.ID3V2GetComment(1)));
            // These 2.3 frames are gone after the conversion. In the size check below, IPLS's
            // Latin-1 body is 1 encoding byte, 8 for "producer", 1 NUL and 1 for "X", which makes
            // the 11 that TIPL keeps. The ordering puts RVA2 first, then EQU2.
            foreach (var gone in new[] { ID3V2FRAMES.ID3F_TYER, ID3V2FRAMES.ID3F_TDAT, ID3V2FRAMES.ID3F_TORY, ID3V2FRAMES.ID3F_RVAD })
                Assert.Equal(0, AudioGenie4.ID3V2GetFrameCount(gone));
        }
        // Renamed frames keep their bytes.
        Assert.Equal(new[] { ("RVA2", Rvad.Length), ("EQU2", Equa.Length), ("TIPL", 11) },
            TagVersionConverter.FrameSizes(mp3, "RVA2", "EQU2", "TIPL").OrderBy(f => f.Id != "RVA2").ThenBy(f => f.Id != "EQU2"));
        Assert.False(HasId3v1(mp3));
    }

    [Fact]
    public void UserTextAndMainComment_ReplaceByDescription_AndStoredV23FramesStay()
    {
        string mp3 = NewMp3(("TYER", Latin1("2001")), ("TDAT", Latin1("0512")), ("TORY", Latin1("1999")),
            ("RVAD", Rvad), ("EQUA", Equa), ("IPLS", Latin1("producer", "X")),
            ("TXXX", Latin1("musicbrainz recording id", "old")), ("COMM", Latin1("engNote", "keep")),
            ("COMM", Latin1("eng", "old")), ("COMM", Latin1("deu", "alt")), ("USLT", Latin1("engWords", "la la la")));

        lock (AudioGenieGate.Sync)
        {
            Assert.True(AudioGenie4.AUDIOAnalyzeFile(mp3) > 0);
            // The lyrics frame's 18 bytes are 1 encoding byte, "eng", "Words", a NUL and "la la
            // la".
            Assert.Equal(new[] { "USLT [eng] Words: 18 bytes" }, LyricsFrames.Describe(mp3));
            // The lowercase description in the file still matches, so the existing TXXX frame is
            // replaced rather than a second one added.
            AudioGenieGate.SetUserText("MusicBrainz Recording Id", "new");
            AudioGenieGate.SetMainComment("new comment");
            Assert.True(AudioGenieGate.Succeeded(AudioGenie4.ID3V2SaveChangesToFile(mp3)));

            Assert.True(AudioGenie4.AUDIOAnalyzeFile(mp3) > 0);
            Assert.Equal("2.3.0", AudioGenie4.ID3V2GetVersion());
            Assert.Equal(1, AudioGenie4.ID3V2GetFrameCount(ID3V2FRAMES.ID3F_TXXX));
            Assert.Equal("new", AudioGenie4.ID3V2GetUserText(1));
            // SetMainComment replaced both comments that had no description, the eng one and the
            // deu one, with one new comment, while the comment described "Note" stays.
            Assert.Equal(new[] { "Note:keep", ":new comment" }, Enumerable.Range(1, AudioGenie4.ID3V2GetFrameCount(ID3V2FRAMES.ID3F_COMM))
                .Select(i => AudioGenie4.ID3V2GetCommentDescription((short)i) + ":" + AudioGenie4.ID3V2GetComment((short)i)));
        }
        // FrameSizes lists only the frames it finds, so the absent TDRC drops out, and the
        // v2.3-only frames are still present in the saved 2.3.0 tag.
        Assert.Equal(new[] { "TYER", "TDAT", "TORY", "RVAD", "EQUA", "IPLS" },
            TagVersionConverter.FrameSizes(mp3, "TYER", "TDAT", "TORY", "RVAD", "EQUA", "IPLS", "TDRC").Select(f => f.Id));
        Assert.False(HasId3v1(mp3));
    }

    [Fact]
    public void UntaggedFile_GetsNewTagInConfiguredVersion_AndUnreadableFileReportsError()
    {
        string mp3 = NewMp3();
        SettingsManager.Load();
        // This setting decides the version of a tag created from nothing; 3 makes SavesAsV24
        // false.
        SettingsManager.Current.ID3v2CreationVersion = 3;

        lock (AudioGenieGate.Sync)
        {
            AudioFormatID format = AudioGenie4.AUDIOAnalyzeFile(mp3);
            Assert.Equal(AudioFormatID.MPEG, format);
            Assert.False(AudioGenie4.ID3V2Exists());
            Assert.False(AudioGenieGate.SavesAsV24());
            AudioGenieGate.PrepareNewId3v2();
            AudioGenie4.ID3V2Title = "Fresh";
            AudioGenieGate.SetUserText("ID_DK", "42");
            Assert.True(AudioGenieGate.Succeeded(AudioGenie4.ID3V2SaveChangesToFile(mp3)));

            Assert.True(AudioGenie4.AUDIOAnalyzeFile(mp3) > 0);
            Assert.True(AudioGenie4.ID3V2Exists());
            Assert.Equal(("2.3.0", "Fresh", "42"), (AudioGenie4.ID3V2GetVersion(), AudioGenie4.ID3V2Title, AudioGenie4.ID3V2GetUserText(1)));
            // The 2-second tone reports more than 1500 ms.
            Assert.True(AudioGenie4.AUDIOGetDurationMillis() > 1500);

            string text = Path.Combine(NewFolder(), "notes.txt");
            File.WriteAllText(text, "not audio");
            // A file that is not audio makes AUDIOAnalyzeFile return zero or less, and LastError
            // is not empty afterwards.
            Assert.True(AudioGenie4.AUDIOAnalyzeFile(text) <= 0);
            Assert.NotEqual("", AudioGenieGate.LastError());
        }
        Assert.False(HasId3v1(mp3));
    }
}
