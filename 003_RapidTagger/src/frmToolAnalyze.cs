namespace RapidTagger;

/// <summary>File Batch Tools › Generate Audio Fingerprints: what to save for the marked files, before frmToolProgress runs.</summary>
public sealed class frmToolAnalyze : ToolOptionsFormBase
{
    private readonly CheckBox chkFingerprint, chkAcoustId, chkIxrario;

    public bool SaveFingerprint => chkFingerprint.Checked;
    public bool SaveAcoustId => chkAcoustId.Checked;
    public bool UseIxrario => chkIxrario.Checked;

    public frmToolAnalyze(int fileCount)
        : base("Generate Audio Fingerprints", $"Fingerprint {fileCount} file{(fileCount != 1 ? "s" : "")}",
            "Chromaprint fingerprints are made with fpcalc and saved, with what the services return, to MP3 files only. " +
            "A file that already holds a value keeps it.", "Start")
    {
        chkFingerprint = AddOption("Save the Chromaprint fingerprint", true);
        chkAcoustId = AddOption("Look up and save the AcoustID", true);
        // The run leaves Ixrario out anyway when nothing can submit to it.
        bool canSubmit = FingerprintServices.IxrarioCanSubmit;
        chkIxrario = AddOption(canSubmit ? "Register with Ixrario and save its track id"
            : "Register with Ixrario (sign in under Tools > Ixrario Account first)", false);
        chkIxrario.Enabled = canSubmit;
    }
}
