namespace RapidTagger.Convert;

/// <summary>
/// The transcode run started by frmTranscode: ffmpeg (ffmpeg.exe beside the program, found as fpcalc.exe is)
/// converts each file into the target folder, with progress and a log. An existing target is kept unless overwrite
/// is set. With copyMeta the tags go along: ffmpeg carries them, and an MP3's tags are put on an MP3 target whole by
/// Mp3TagClone.CloneTags. Each file is written beside its target first, so a failed or cancelled one leaves nothing.
/// </summary>
public sealed class frmToolConvert : ToolProgressFormBase
{
    private readonly string _format, _folder;
    private readonly Dictionary<string, string> _options;
    private readonly bool _overwrite, _copyMeta;

    public frmToolConvert(List<string> files, string format, Dictionary<string, string> options, string folder, bool overwrite, bool copyMeta)
        : base(files, "Converting to " + format, cancelNote: "stopping the current file...")
    {
        (_format, _options, _folder, _overwrite, _copyMeta) = (format, options, folder, overwrite, copyMeta);
    }

    /// <summary>The target's extension, ffmpeg's muxer for it and the encoder arguments for frmTranscode's options.</summary>
    private (string Extension, string[] Args) Encoder()
    {
        string Opt(string key) => _options.TryGetValue(key, out string? v) ? v ?? "" : "";
        // "320 kbps" → "320k", "24-bit" → "24", "V2 (~190k)" → "2".
        string Number(string key) => System.Text.RegularExpressions.Regex.Match(Opt(key), @"-?\d+").Value;
        switch (_format)
        {
            case "MP3":
                string[] rate = Opt("mp3Mode") == "VBR" ? ["-q:a", Number("mp3Vbr")] : ["-b:a", Number("bitrate") + "k"];
                string[] channels = Opt("channel") switch { "Mono" => ["-ac", "1"], "Stereo" => ["-ac", "2", "-joint_stereo", "0"], _ => ["-ac", "2"] };
                return (".mp3", ["-c:a", "libmp3lame", .. rate, .. channels, "-f", "mp3"]);
            case "M4A":
                if (Opt("m4aCodec") == "AAC") return (".m4a", ["-c:a", "aac", "-b:a", Number("m4aBitrate") + "k", "-f", "ipod"]);
                // ALAC takes 16-bit or 32-bit planar samples; given 32, it encodes 24 bits.
                string[] depth = Number("alacDepth") switch { "16" => ["-sample_fmt", "s16p"], "24" => ["-sample_fmt", "s32p"], _ => [] };
                return (".m4a", ["-c:a", "alac", .. depth, "-f", "ipod"]);
            case "FLAC": return (".flac", ["-c:a", "flac", "-compression_level", Number("flacCompression"), "-f", "flac"]);
            case "OGG": return (".ogg", ["-c:a", "libvorbis", "-q:a", Number("oggQuality"), "-f", "ogg"]);
            case "OPUS": return (".opus", ["-c:a", "libopus", "-b:a", Number("opusBitrate") + "k", "-f", "opus"]);
            default: return (".wav", ["-c:a", "pcm_s" + (Number("bitDepth") is { Length: > 0 } bits ? bits : "16") + "le", "-f", "wav"]);
        }
    }

    protected override async Task RunAsync()
    {
        string? ffmpeg = ExternalTool.Find("ffmpeg.exe");
        if (ffmpeg == null)
        {
            Log("ffmpeg.exe not found! Processing aborted.");
            return;
        }

        try { Directory.CreateDirectory(_folder); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log($"Cannot create {_folder}: {ex.Message} Processing aborted.");
            return;
        }

        var (extension, encoder) = Encoder();
        Log($"Converting {Files.Count} file{(Files.Count != 1 ? "s" : "")} to {_format} in {_folder}.");
        int started = 0, ok = 0, skipped = 0, errors = 0;
        await RunGuardedAsync(Task.Run(async () =>
        {
            for (int i = 0; i < Files.Count && !Token.IsCancellationRequested; i++)
            {
                string file = Files[i], name = Path.GetFileName(file);
                started = i + 1;
                UpdateProgress(started, file);
                string target = Path.Combine(_folder, Path.GetFileNameWithoutExtension(file) + extension);
                if (File.Exists(target) && !_overwrite)
                {
                    skipped++;
                    Log($"Skipped {name}: {Path.GetFileName(target)} already exists");
                    continue;
                }

                // Tags of an MP3 going to MP3 are cloned whole afterwards; otherwise ffmpeg maps them, or drops them.
                bool clone = _copyMeta && extension == ".mp3" && string.Equals(Path.GetExtension(file), ".mp3", StringComparison.OrdinalIgnoreCase);
                string temp = target + ".part";
                try
                {
                    var (code, _, messages) = await ExternalTool.RunAsync(ffmpeg,
                        ["-nostdin", "-hide_banner", "-loglevel", "error", "-y", "-i", file, "-vn", "-map_metadata", _copyMeta && !clone ? "0" : "-1", .. encoder, temp],
                        Token);
                    if (code != 0) { errors++; Log($"Error on {name}: {ExternalTool.FirstLine(messages)}"); continue; }
                    string note = "";
                    if (clone && Mp3TagClone.CloneTags(file, temp) is { Ok: false } cloned) note = " (tags not copied: " + cloned.Message + ")";
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(temp, target);
                    ok++;
                    Log($"Converted {name} → {Path.GetFileName(target)}{note}");
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { errors++; Log($"Error on {name}: {ex.Message}"); }
                finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
            }
        }));

        LogSummary(started, $"Converted: {ok}, Skipped: {skipped}, Errors: {errors}");
    }
}
