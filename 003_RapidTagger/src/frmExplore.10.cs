namespace RapidTagger;

public partial class frmExplore
{
    /// <summary>A file File Batch Tools moved keeps, under its new path, what MP3 Gain holds for it (status and pending gain).</summary>
    private void MovePendingGain(string oldPath, string newPath) => MP3Gain.frmMp3Gain.MovePending(oldPath, newPath);
}
