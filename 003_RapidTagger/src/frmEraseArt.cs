/*
 * Confirms taking every picture out of the marked MP3 files: the public constructor keeps the
 * paths whose extension is ".mp3" in any letter case and passes both lists to the private one,
 * which builds the texts and lists the MP3 file names.
 */
namespace RapidTagger;

/// <summary>File Batch Tools › Erase Art: confirms taking every picture out of the marked MP3 files, which it lists.</summary>
public sealed class frmEraseArt : ToolOptionsFormBase
{
    public frmEraseArt(List<string> files)
        : this(files, files.Where(f => string.Equals(Path.GetExtension(f), ".mp3", StringComparison.OrdinalIgnoreCase)).ToList())
    {
    }

    private frmEraseArt(List<string> files, List<string> mp3s)
        : base("Erase Art", $"Erase the pictures of {mp3s.Count} MP3 file{(mp3s.Count != 1 ? "s" : "")}?",
            "Every picture is taken out of these MP3 files." + (files.Count > mp3s.Count
                ? $" The other {files.Count - mp3s.Count} marked file(s) are not MP3s and keep their art." : ""), "Erase Art")
    {
        var list = new ListBox { Left = 20, Width = 400, Height = 120, IntegralHeight = false, BackColor = Fluent.CardBack, ForeColor = Fluent.TextPrimary };
        list.Items.AddRange(mp3s.Select(f => (object)Path.GetFileName(f)).ToArray());
        AddBelow(list, 130);
        // With no MP3 among the marked files, the OK button stays disabled.
        OkButton.Enabled = mp3s.Count > 0;
    }
}
