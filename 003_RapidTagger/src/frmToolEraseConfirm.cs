/*
 * Asks which fingerprint tags to erase from the marked files, with all three choices ticked at
 * first; the caller reads them through the three Erase properties.
 */
namespace RapidTagger;

/// <summary>File Batch Tools › Erase Fingerprints: which fingerprint frames to take out of the marked files.</summary>
public sealed class frmToolEraseConfirm : ToolOptionsFormBase
{
    private readonly CheckBox chkChromaprint, chkAcoustId, chkIxrario;

    public bool EraseChromaprint => chkChromaprint.Checked;
    public bool EraseAcoustId => chkAcoustId.Checked;
    public bool EraseIxrarioId => chkIxrario.Checked;

    public frmToolEraseConfirm(int fileCount)
        : base("Erase Fingerprints", $"Erase fingerprint tags from {fileCount} file{(fileCount != 1 ? "s" : "")}?",
            "The chosen TXXX frames are removed from MP3 files; other files are left as they are.", "Erase")
    {
        // The label lists every frame description the Chromaprint option covers, separated by
        // commas.
        chkChromaprint = AddOption("Chromaprint fingerprint (" + string.Join(", ", FingerprintServices.FingerprintDescriptions) + ")", true);
        chkAcoustId = AddOption("AcoustID (" + FingerprintServices.AcoustIdTag + ")", true);
        chkIxrario = AddOption("Ixrario track id (" + FingerprintServices.IxrarioTag + ")", true);
    }
}
