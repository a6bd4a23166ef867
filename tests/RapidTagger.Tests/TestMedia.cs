using System.Diagnostics;

namespace RapidTagger.Tests;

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
}
