using AudioGenie;

namespace RapidTagger;

/// <summary>File Batch Tools › Erase Art: takes every picture out of each MP3.</summary>
public sealed class frmEraseArtProgress : ToolProgressFormBase
{
    public frmEraseArtProgress(List<string> files) : base(files, "Erasing Art", "picture(s)")
    {
    }

    protected override int RemoveFrames()
    {
        int count = AudioGenie4.ID3V2GetFrameCount(ID3V2FRAMES.ID3F_APIC);
        if (count > 0) AudioGenie4.ID3V2DeleteAllFrames(ID3V2FRAMES.ID3F_APIC);
        return count;
    }
}
