using System.Diagnostics;
using AudioGenie;
using Xunit;

namespace RapidTagger.Tests;

/// <summary>A test class whose tests each get a fresh application-data folder (Mono reads XDG_DATA_HOME); the old one is
/// set back after each test.</summary>
public abstract class FreshDataHome : IDisposable
{
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    protected readonly string DataHome = TestMedia.NewFolder();

    protected FreshDataHome() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);

    public void Dispose() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
}

/// <summary>Makes small media files for the tests with Debian's ffmpeg.</summary>
internal static class TestMedia
{
    public static string NewFolder()
    {
        string dir = Path.Combine(Path.GetTempPath(), "rt-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Runs ffmpeg with the given arguments (after -y -loglevel error) and returns the output path.</summary>
    public static string Ffmpeg(string output, string args)
    {
        var psi = new ProcessStartInfo("ffmpeg", $"-y -nostdin -loglevel error {args} \"{output}\"")
        {
            UseShellExecute = false,
            RedirectStandardError = true,
        };
        using var p = Process.Start(psi)!;
        string err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException("ffmpeg failed: " + err);
        return output;
    }

    /// <summary>A mono MP3 of short 1 kHz clicks at the given tempo.</summary>
    public static string ClickTrack(string path, int bpm, int seconds)
    {
        double beat = 60.0 / bpm;
        return Ffmpeg(path, $"-f lavfi -i \"aevalsrc='if(lt(mod(t\\,{beat.ToString(System.Globalization.CultureInfo.InvariantCulture)})\\,0.03)\\,sin(2*PI*1000*t)\\,0)':s=44100:d={seconds}\" -c:a libmp3lame -b:a 128k");
    }

    /// <summary>A tone MP3 with ID3v2 tags.</summary>
    public static string ToneMp3(string path, int seconds = 3, string title = "Tone", string artist = "Tester")
        => Ffmpeg(path, $"-f lavfi -i \"sine=frequency=440:duration={seconds}\" -c:a libmp3lame -b:a 128k -id3v2_version 3 -metadata title=\"{title}\" -metadata artist=\"{artist}\"");

    /// <summary>A tone MP3 with no tag, or with an ID3v2.3 tag of the given frames (id, body) in that order.</summary>
    public static string Mp3WithV23Tag(string path, params (string Id, byte[] Body)[] frames)
    {
        byte[] audio = File.ReadAllBytes(Ffmpeg(path, "-f lavfi -i \"sine=frequency=440:duration=2\" -c:a libmp3lame -b:a 128k -id3v2_version 0"));
        if (frames.Length == 0) return path;
        var tag = new List<byte>();
        foreach (var (id, body) in frames)
        {
            tag.AddRange(System.Text.Encoding.ASCII.GetBytes(id));
            tag.AddRange(new[] { (byte)(body.Length >> 24), (byte)(body.Length >> 16), (byte)(body.Length >> 8), (byte)body.Length, (byte)0, (byte)0 });
            tag.AddRange(body);
        }
        int n = tag.Count;
        byte[] head = { 0x49, 0x44, 0x33, 3, 0, 0, (byte)(n >> 21 & 0x7F), (byte)(n >> 14 & 0x7F), (byte)(n >> 7 & 0x7F), (byte)(n & 0x7F) };
        File.WriteAllBytes(path, head.Concat(tag).Concat(audio).ToArray());
        return path;
    }

    /// <summary>Analyses the file and reads it with get, under the tag library's lock.</summary>
    public static T Read<T>(string file, Func<T> get)
    {
        lock (AudioGenieGate.Sync)
        {
            Assert.True(AudioGenie4.AUDIOAnalyzeFile(file) > 0);
            return get();
        }
    }

    /// <summary>Analyses the file, makes the edit and saves its ID3v2 tag.</summary>
    public static void Edit(string mp3, Action edit)
    {
        lock (AudioGenieGate.Sync)
        {
            Assert.True(AudioGenie4.AUDIOAnalyzeFile(mp3) > 0);
            edit();
            Assert.True(AudioGenieGate.Succeeded(AudioGenie4.ID3V2SaveChangesToFile(mp3)));
        }
    }

    public static string[] Comments(string mp3) => Read(mp3, () =>
        Enumerable.Range(1, AudioGenie4.ID3V2GetFrameCount(ID3V2FRAMES.ID3F_COMM)).Select(i => AudioGenie4.ID3V2GetComment((short)i)).ToArray());

    /// <summary>The analysed file's TXXX frames, by their descriptions (in Read).</summary>
    public static Dictionary<string, string> UserTexts() => Enumerable.Range(1, AudioGenie4.ID3V2GetFrameCount(ID3V2FRAMES.ID3F_TXXX))
        .ToDictionary(i => AudioGenie4.ID3V2GetUserTextDescription((short)i), i => AudioGenie4.ID3V2GetUserText((short)i));

    /// <summary>A Latin-1 frame body: the encoding byte 0, then the parts separated by NUL.</summary>
    public static byte[] Latin1(params string[] parts) => new byte[] { 0 }.Concat(System.Text.Encoding.GetEncoding(28591).GetBytes(string.Join("\0", parts))).ToArray();
}
