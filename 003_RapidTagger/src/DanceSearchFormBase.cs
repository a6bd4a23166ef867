namespace RapidTagger;

// Shared base for the dance pickers: theme and fluent skinning, request cancellation,
// the Hebrew option, and the confirm-and-write step for a picked dance.
public class DanceSearchFormBase : ZoomForm
{
    // The audio file the tags are written to.
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public string SourcePath { get; protected set; } = "";

    // Set by the caller to pause and resume its player around the write.
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public Func<long>? PausePlayer { get; set; }
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public Action<long>? ResumePlayer { get; set; }

    // The tag data of a successful write, for the table's refresh.
    public MBTagData? SelectedTagData { get; private set; }

    // Cancelled when the form closes; every renewed token is linked to it.
    protected readonly CancellationTokenSource CloseCts = new();
    /// <summary>
    /// Shared by every picker; AddHebrewOption places, initialises and adds it.
    /// </summary>
    protected readonly CheckBox chkHebrew = new()
    {
        Text = "Save tag in Hebrew",
        AutoSize = true,
    };

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Cancelling here ends every linked request token from Renew, so late replies are not
        // applied to a closed form.
        CloseCts.Cancel();
        base.OnFormClosed(e);
    }

    protected override void OnLoad(EventArgs e)
    {
        if (Owner?.Icon != null) Icon = Owner.Icon;
        ApplyTheme();
        ApplyFluent();
        base.OnLoad(e);
        // Centering runs after base.OnLoad so it uses the laid-out size.
        FormPlacement.CenterOnOwner(this);
    }

    // Cancels the previous query's token and hands back a fresh one linked to the
    // form's close token.
    protected CancellationToken Renew(ref CancellationTokenSource cts)
    {
        // The old source is disposed as soon as it is cancelled; callers must pass their current
        // field so the new one replaces it.
        cts.Cancel();
        cts.Dispose();
        cts = CancellationTokenSource.CreateLinkedTokenSource(CloseCts.Token);
        return cts.Token;
    }

    // Fluent styling shared by the dance dialogs. Overrides return this form's accent
    // button.
    protected virtual RoundedButton? AccentButton => null;

    protected virtual void ApplyFluent()
    {
        FluentStyle.Buttons(this, AccentButton);
        foreach (var c in FluentStyle.Descendants(this))
            if (c is DancePreviewPanel preview)
                preview.ApplyFluent();

        // Resizable, but never smaller than the laid-out size.
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        // Taken after layout, so the form cannot shrink below its starting size.
        MinimumSize = Size;
    }

    // The shared Hebrew option, persisted in settings and defaulting to the machine's
    // locale. The caller supplies its location.
    protected void AddHebrewOption(Point location)
    {
        chkHebrew.Location = location;
        // A saved choice wins; only when none has been saved does the locale decide.
        chkHebrew.Checked = SettingsManager.Current.DanceTagHebrew ?? HebrewDetection.IsHebrewUser();
        chkHebrew.CheckedChanged += (_, _) =>
        {
            SettingsManager.Current.DanceTagHebrew = chkHebrew.Checked;
            SettingsManager.Save();
        };
        Controls.Add(chkHebrew);
    }

    // One dance into a song's tag data: title/artist/comment in the option's language
    // (a missing Hebrew value falls back to the English one), year/date alike.
    private void FillDanceTags(MBTagData data, DanceInfo dance)
    {
        // The checkbox is read at fill time, so a change made before confirming is used.
        string Heb(string heb, string eng) => HebrewOrEnglish(chkHebrew.Checked, heb, eng);

        data.Title = Heb(dance.HebName, dance.EngName);
        data.Artist = Heb(dance.HebChoreographer, dance.Choreographer);
        // Year and date are both written from the same year text.
        data.Year = dance.Year;
        data.Date = dance.Year;
        data.Comment = Heb(dance.HebType, dance.Type);
    }

    // Confirms and writes the song's tags: the DK tag from the picked version (or the
    // not-a-dance marker), the dance's details when given, otherwise whatever
    // fillWithoutDance fills in.
    protected void ConfirmAndWrite(DanceVersion? version, ToolStripStatusLabel status, DanceInfo? details,
        string? ixrarioTrackId = null, bool notADance = false,
        Action<MBTagData>? fillWithoutDance = null)
    {
        // A picked version wins over notADance; with neither, the DK tag is written empty.
        string danceTag = version?.Tag ?? (notADance ? DanceKeyTag.NotADance : "");
        MBTagData data = new()
        {
            IdDk = danceTag,
            IxrarioTrackId = ixrarioTrackId ?? ""
        };

        if (details != null)
            FillDanceTags(data, details);
        else
            fillWithoutDance?.Invoke(data);

        // The dialog is disposed before the write starts; cancelling leaves the file and form
        // unchanged.
        using (var confirmForm = new frmConfirmTagWrite(SourcePath, data) { SaveUnderCursor = true })
        {
            if (confirmForm.ShowDialog(this) != DialogResult.OK)
            {
                status.Text = "Tag write cancelled by user.";
                return;
            }
        }

        // Pauses the player while the file is written and resumes it afterwards.
        long pausedAt = PausePlayer?.Invoke() ?? -1L;
        bool ok;
        try { ok = AudioFingerprintWorkflow.WriteMBTagData(SourcePath, data); }
        finally { if (ResumePlayer != null && pausedAt >= 0) ResumePlayer(pausedAt); }

        // A failed write keeps the form open and SelectedTagData unset, so the caller does not
        // refresh.
        if (ok)
        {
            SelectedTagData = data;
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    internal static string HebrewOrEnglish(bool heb, string hebValue, string engValue) =>
        !heb || string.IsNullOrWhiteSpace(hebValue) ? engValue : hebValue;

    private void ApplyTheme()
    {
        string theme = SettingsManager.Current.Theme;
        Color back, fore, textBack, btnBack;
        if (theme == "Dark")
        {
            back = Color.FromArgb(30, 30, 30);
            fore = Color.FromArgb(220, 220, 220);
            textBack = Color.FromArgb(48, 48, 48);
            btnBack = Color.FromArgb(60, 60, 60);
        }
        else if (theme == "Light")
        {
            back = Color.FromArgb(245, 245, 245);
            fore = Color.FromArgb(30, 30, 30);
            textBack = Color.White;
            btnBack = Color.FromArgb(230, 230, 230);
        }
        else
        {
            // Any other theme name leaves the designer colours untouched.
            return;
        }

        BackColor = back;
        ForeColor = fore;
        ApplyThemeToControls(this, back, fore, textBack, btnBack);
    }

    private static void ApplyThemeToControls(Control parent, Color bg, Color fg, Color txtBg, Color btnBg)
    {
        foreach (Control c in parent.Controls)
        {
            switch (c)
            {
                case TextBox txt:
                    txt.BackColor = txtBg;
                    txt.ForeColor = fg;
                    break;
                case Button btn:
                    btn.BackColor = btnBg;
                    btn.ForeColor = fg;
                    btn.FlatStyle = FlatStyle.Flat;
                    break;
                case ListBox lb:
                    lb.BackColor = txtBg;
                    lb.ForeColor = fg;
                    break;
                // LinkLabel must come before Label since it derives from Label; switching the
                // order would make this case unreachable.
                case LinkLabel ll:
                    ll.LinkColor = fg;
                    ll.ActiveLinkColor = fg;
                    break;
                case Label lbl:
                    lbl.ForeColor = fg;
                    break;
                case CheckBox chk:
                    chk.ForeColor = fg;
                    break;
                case StatusStrip ss:
                    ss.BackColor = bg;
                    ss.ForeColor = fg;
                    break;
                case Panel panel:
                    panel.BackColor = bg;
                    panel.ForeColor = fg;
                    break;
            }

            // Recursion reaches controls inside containers, including those the switch did not
            // restyle.
            if (c.HasChildren)
                ApplyThemeToControls(c, bg, fg, txtBg, btnBg);
        }
    }
}
