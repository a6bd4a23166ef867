// Stand-in for the AudioGenie tag library: the enums RapidTagger uses that are not in 003_RapidTagger/src/AudioGenie, and the analyse result.
namespace AudioGenie;

// Formats AUDIOAnalyzeFile reports; every format is above 0, a failure is 0.
public enum AudioFormatID : short
{
    UNKNOWN, MPEG, WAV, MPEGPLUS, WMA, MONKEY, OGGVORBIS, FLAC, AAC, MP4M4A, TTA, WAVPACK
}

// The ID3v2 APIC picture types 0-20, in that order.
public enum PictureType : short
{
    Other, FileIcon, OtherFileIcon, FrontCover, BackCover, LeafletPage, Media, LeadArtist, Artist, Conductor, Band,
    Composer, Lyricist, RecordingLocation, DuringRecording, DuringPerformance, MovieScreenCapture, ColouredFish,
    Illustration, BandLogo, PublisherLogo
}

// AUDIOAnalyzeFile's result: callers take it as a short or as an AudioFormatID.
public readonly struct AnalyzeResult(AudioFormatID format)
{
    readonly AudioFormatID format = format;
    public static implicit operator short(AnalyzeResult r) => (short)r.format;
    public static implicit operator AudioFormatID(AnalyzeResult r) => r.format;
    public static implicit operator AnalyzeResult(AudioFormatID f) => new(f);
}
