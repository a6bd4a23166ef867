using AudioGenie;

namespace RapidTagger;

/// <summary>File Batch Tools › Erase Fingerprints: takes the chosen fingerprint TXXX frames out of each MP3.</summary>
public sealed class frmToolEraseProgress : ToolProgressFormBase
{
    private readonly bool _chromaprint, _acoustId, _ixrario;

    public frmToolEraseProgress(List<string> files, bool eraseChromaprint, bool eraseAcoustId, bool eraseIxrarioId)
        : base(files, "Erasing Fingerprints", "fingerprint frame(s)")
    {
        _chromaprint = eraseChromaprint;
        _acoustId = eraseAcoustId;
        _ixrario = eraseIxrarioId;
    }

    protected override int RemoveFrames()
    {
        int removed = 0;
        // Backwards, so deleting a frame doesn't shift the ones still to be examined.
        for (short f = AudioGenie4.ID3V2GetFrameCount(ID3V2FRAMES.ID3F_TXXX); f >= 1; f--)
        {
            string desc = AudioGenie4.ID3V2GetUserTextDescription(f) ?? "";
            if ((_chromaprint && FingerprintServices.IsFingerprintFrame(desc))
                || (_acoustId && FingerprintServices.IsAcoustIdFrame(desc))
                || (_ixrario && desc.Equals(FingerprintServices.IxrarioTag, StringComparison.OrdinalIgnoreCase)))
            {
                AudioGenie4.ID3V2DeleteSelectedFrame(ID3V2FRAMES.ID3F_TXXX, f);
                removed++;
            }
        }
        return removed;
    }
}
