/*
 * Lets the user pick an ID3v2 frame type, type its value and write it into one file through the
 * AudioGenie component. OnLoad analyses the file to pick the v2.3 or v2.4 frame list and fills the
 * combo box. UpdateFields enables the inputs that the chosen frame uses. BtnOK_Click validates the
 * input, analyses the file again, asks Existing for a clash, then adds the frame and saves. Both
 * the analysis and the component calls that read or write the analysed file run under
 * AudioGenieGate.Sync. Finish records the outcome for the caller and closes.
 */
using AudioGenie;

namespace RapidTagger;

/// <summary>
/// Adds one ID3v2 frame to the file at TargetPath and saves it. A frame that is already there (a TXXX, WXXX or COMM
/// with the same description, a USLT with the same language and description, any other frame by its ID) is not
/// added: the dialog names it in DuplicateFrameId and DuplicateDescription and closes with Abort, so the caller can
/// select it. A picture is handed on to frmAddPicture.
/// </summary>
public class frmAddFrame : ZoomForm
{
    private readonly string TargetPath;
    /// <summary>
    /// Kept so the same theme can be handed on to frmAddPicture.
    /// </summary>
    private readonly Color themeBg;
    private readonly Color themeFg;
    private readonly string themeName;

    private readonly ComboBox cmbFrame = new() { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(20, 35, 380, 23), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
    private readonly TextBox txtDesc = new() { Bounds = new Rectangle(20, 90, 270, 23), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
    private readonly TextBox txtLang = new() { Bounds = new Rectangle(300, 90, 100, 23), Anchor = AnchorStyles.Top | AnchorStyles.Right, MaxLength = 3, Text = "eng" };
    private readonly TextBox txtValue = new() { Bounds = new Rectangle(20, 145, 380, 110), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, Multiline = true, ScrollBars = ScrollBars.Vertical };
    private readonly Panel pnlBottom = new() { Dock = DockStyle.Bottom, Size = new Size(420, 50) };
    private readonly FluentButton btnOK = new() { Text = "Add", Bounds = new Rectangle(216, 10, 90, 30), Anchor = AnchorStyles.Top | AnchorStyles.Right };
    private readonly FluentButton btnCancel = new() { Text = "Cancel", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(312, 10, 90, 30), Anchor = AnchorStyles.Top | AnchorStyles.Right };

    /// <summary>The frame ID to select first; one the list does not offer is ignored.</summary>
    public string PreSelectedFrameId { get; set; } = "";
    /// <summary>The ID3v2 minor version (2, 3 or 4) of a tag this dialog creates; 0 uses the configured version.</summary>
    public short NewTagVersion { get; set; }
    public string AddedFrameId { get; private set; } = "";
    public string AddedFrameDescription { get; private set; } = "";
    public string? DuplicateFrameId { get; private set; }
    public string DuplicateDescription { get; private set; } = "";

    public frmAddFrame(string path, Color bg, Color fg, string theme)
    {
        TargetPath = path;
        themeBg = bg; themeFg = fg; themeName = theme;

        Text = "Add Frame";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowIcon = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(420, 320);

        // Each caption gets its own bold font, independent of the form font.
        Label Caption(string text, int x, int y) => new() { AutoSize = true, Location = new Point(x, y), Text = text, Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
        pnlBottom.Controls.AddRange(new Control[] { btnOK, btnCancel });
        Controls.AddRange(new Control[] { Caption("Frame:", 20, 15), cmbFrame, Caption("Description:", 20, 70), txtDesc,
            Caption("Language:", 300, 70), txtLang, Caption("Value:", 20, 125), txtValue, pnlBottom });
        AcceptButton = btnOK;
        CancelButton = btnCancel;
        ApplyTheme();

        cmbFrame.SelectedIndexChanged += (_, _) => UpdateFields();
        btnOK.Click += BtnOK_Click;
    }

    private void ApplyTheme()
    {
        BackColor = themeBg;
        ForeColor = themeFg;
        // Classic uses system window colours, Light white, and any other theme name a dark gray.
        Color boxBg = themeName == "Classic" ? SystemColors.Window : themeName == "Light" ? Color.White : Color.FromArgb(48, 48, 48);
        Color boxFg = themeName == "Classic" ? SystemColors.WindowText : themeFg;
        foreach (Control box in new Control[] { cmbFrame, txtDesc, txtLang, txtValue })
        {
            box.BackColor = boxBg;
            box.ForeColor = boxFg;
        }
        foreach (FluentButton button in new[] { btnOK, btnCancel })
        {
            button.BackColor = themeName == "Dark" ? Color.FromArgb(64, 64, 64) : Color.LightGray;
            button.ForeColor = themeFg;
            // Classic buttons keep their default style; the other themes get flat buttons with a
            // border colour.
            if (themeName == "Classic") continue;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = themeName == "Dark" ? Color.Gray : Color.DarkGray;
        }
        pnlBottom.BackColor = themeName == "Dark" ? Color.FromArgb(45, 45, 48) : themeName == "Light" ? Color.WhiteSmoke : SystemColors.Control;
    }

    // The list is filled here, not in the constructor, because the caller sets NewTagVersion and
    // PreSelectedFrameId after constructing the dialog.
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        short version;
        lock (AudioGenieGate.Sync)
        {
            // On a failed analysis the close is queued with BeginInvoke so that it runs after
            // OnLoad has returned.
            if (AudioGenie4.AUDIOAnalyzeFile(TargetPath) <= 0)
            {
                frmFancyMessage.Show(this, "The file could not be read: " + AudioGenieGate.LastError(), "Add Frame", MessageBoxButtons.OK, MessageBoxIcon.Error);
                BeginInvoke(new Action(Close));
                return;
            }
            // An existing tag keeps its version; a new one gets NewTagVersion or the configured version.
            version = AudioGenie4.ID3V2Exists()
                ? (short)((AudioGenie4.ID3V2GetVersion() ?? "").StartsWith("2.4") ? 4 : 3)
                : NewTagVersion > 0 ? NewTagVersion : (short)SettingsManager.Current.ID3v2CreationVersion;
        }

        // Frames the component can write from text: text and URL frames, comments, lyrics, and pictures.
        var names = version == 4 ? FrameDictionaries.FrameDescriptionsV24 : FrameDictionaries.FrameDescriptionsV23;
        // Sorted by frame ID; only IDs that AudioGenie also names as ID3F_ values are listed, so
        // TIT2 is kept only if ID3F_TIT2 exists, while a frame like PRIV never passes the prefix
        // test.
        foreach (var pair in names.OrderBy(p => p.Key, StringComparer.Ordinal))
            if ((pair.Key[0] is 'T' or 'W' || pair.Key is "COMM" or "USLT" or "APIC") && Enum.TryParse("ID3F_" + pair.Key, out ID3V2FRAMES _))
                cmbFrame.Items.Add(pair.Key + "  " + pair.Value);

        int index = FindFrame(PreSelectedFrameId);
        // Falls back to TXXX, and to the first item when TXXX is not listed (Math.Max(0, -1) = 0).
        // Setting the index raises SelectedIndexChanged, which runs UpdateFields for the first
        // time.
        cmbFrame.SelectedIndex = index >= 0 ? index : Math.Max(0, FindFrame("TXXX"));
        FormPlacement.CenterOnOwner(this);
    }

    /// <summary>
    /// Needs a four-character ID; the trailing space in the prefix stops a partial match, and an
    /// empty PreSelectedFrameId returns -1.
    /// </summary>
    private int FindFrame(string id)
    {
        for (int i = 0; i < cmbFrame.Items.Count; i++)
            if (id.Length == 4 && cmbFrame.Items[i].ToString().StartsWith(id + " ", StringComparison.Ordinal)) return i;
        return -1;
    }

    /// <summary>
    /// Items read "TIT2  Title", so the first four characters are the frame ID.
    /// </summary>
    private string SelectedId => cmbFrame.SelectedItem?.ToString().Substring(0, 4) ?? "";

    // Descriptions belong to TXXX, WXXX, COMM and USLT, languages to COMM and USLT; a picture is chosen in frmAddPicture.
    private void UpdateFields()
    {
        string id = SelectedId;
        txtDesc.Enabled = id is "TXXX" or "WXXX" or "COMM" or "USLT";
        txtLang.Enabled = id is "COMM" or "USLT";
        txtValue.Enabled = id != "APIC";
        txtValue.AcceptsReturn = id is "COMM" or "USLT";
        btnOK.Text = id == "APIC" ? "Picture..." : "Add";
        // Cleared so a frame without a description does not carry stale text into the duplicate
        // message or AddedFrameDescription.
        if (!txtDesc.Enabled) txtDesc.Text = "";
    }

    private void BtnOK_Click(object? sender, EventArgs e)
    {
        string id = SelectedId;
        if (id.Length == 0 || !Enum.TryParse("ID3F_" + id, out ID3V2FRAMES fid)) return;
        if (id == "APIC")
        {
            // frmAddPicture does its own writing; this dialog only reports APIC as added when that
            // dialog returns OK.
            using var picture = new frmAddPicture(TargetPath, themeBg, themeFg, themeName);
            if (picture.ShowDialog(this) != DialogResult.OK) return;
            Finish(DialogResult.OK, id, "");
            return;
        }

        // The language is trimmed, the description is kept exactly as typed.
        string desc = txtDesc.Text, lang = txtLang.Text.Trim(), value = txtValue.Text;
        if (value.Length == 0)
        {
            frmFancyMessage.Show(this, "Please enter a value.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The length rule applies only to COMM and USLT, whose language box is enabled.
        if (txtLang.Enabled && lang.Length != 3)
        {
            frmFancyMessage.Show(this, "The language is a three-letter code, such as eng.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        string? error = null, duplicate = null;
        lock (AudioGenieGate.Sync)
        {
            // Analysed again because another component call since OnLoad may have analysed a
            // different file, and the add and save act on the last one analysed.
            if (AudioGenie4.AUDIOAnalyzeFile(TargetPath) <= 0)
                error = "The file could not be read: " + AudioGenieGate.LastError();
            else if ((duplicate = Existing(id, fid, desc, lang)) == null)
            {
                if (!AudioGenie4.ID3V2Exists())
                {
                    // A file without a tag gets one first: NewTagVersion when the caller set it,
                    // otherwise the app's preparation for a new tag.
                    if (NewTagVersion > 0) AudioGenie4.ID3V2SetFormatAndEncoding(NewTagVersion, 1);
                    else AudioGenieGate.PrepareNewId3v2();
                }
                switch (id)
                {
                    case "TXXX": AudioGenie4.ID3V2AddUserText(desc, value); break;
                    case "WXXX": AudioGenie4.ID3V2AddUserURL(desc, value); break;
                    case "COMM": AudioGenie4.ID3V2AddComment(lang, desc, value); break;
                    // Lyrics are stored with LF line breaks, so the multiline box's CRLF is
                    // converted.
                    case "USLT": AudioGenie4.ID3V2AddLyric(lang, desc, value.Replace("\r\n", "\n")); break;
                    default:
                        // Any other frame starting with W is a URL frame; the rest are text
                        // frames.
                        if (id[0] == 'W') AudioGenie4.ID3V2SetURLFrame(fid, value);
                        else AudioGenie4.ID3V2SetTextFrame(fid, value);
                        break;
                }
                if (!AudioGenieGate.Succeeded(AudioGenie4.ID3V2SaveChangesToFile(TargetPath)))
                    error = "Saving failed: " + AudioGenieGate.LastError();
            }
        }

        // Messages are shown only after the lock is released.
        if (error != null)
        {
            frmFancyMessage.Show(this, "The frame could not be added to " + Path.GetFileName(TargetPath) + ".\n\n" + error,
                "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        if (duplicate != null)
        {
            frmFancyMessage.Show(this, duplicate, "Frame Exists", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The clash is reported to the caller, and Abort tells it to select the existing frame
            // instead of a new one.
            DuplicateFrameId = id;
            DuplicateDescription = desc;
            Finish(DialogResult.Abort, "", "");
            return;
        }
        Finish(DialogResult.OK, id, desc);
    }

    // Expects the file analysed. Returns why the frame would replace one the file already has, or null.
    private static string? Existing(string id, ID3V2FRAMES fid, string desc, string lang)
    {
        // Frames of one type are numbered from 1 to the count; a count of 0 skips the loop and
        // returns null.
        short count = AudioGenie4.ID3V2GetFrameCount(fid);
        for (short i = 1; i <= count; i++)
        {
            // For frames without a description, other equals desc, so the first frame with that ID
            // already counts as a clash. USLT frames in another language give null and are passed
            // over.
            string? other = id switch
            {
                "TXXX" => AudioGenie4.ID3V2GetUserTextDescription(i),
                "WXXX" => AudioGenie4.ID3V2GetUserURLDescription(i),
                "COMM" => AudioGenie4.ID3V2GetCommentDescription(i),
                "USLT" => string.Equals(AudioGenie4.ID3V2GetLyricLanguage(i), lang, StringComparison.OrdinalIgnoreCase) ? AudioGenie4.ID3V2GetLyricDescription(i) : null,
                _ => desc,
            };
            // Case is ignored, so a TXXX frame described "Mood" clashes with a new one described
            // "mood".
            if (other != null && string.Equals(other, desc, StringComparison.OrdinalIgnoreCase))
                return desc.Length > 0
                    ? $"The file already has a {id} frame with the description \"{desc}\"."
                    : $"The file already has a {id} frame.";
        }
        return null;
    }

    private void Finish(DialogResult result, string id, string desc)
    {
        // On Abort the ID and description are cleared; the clash is in DuplicateFrameId and
        // DuplicateDescription instead.
        AddedFrameId = id;
        AddedFrameDescription = desc;
        DialogResult = result;
        Close();
    }
}
