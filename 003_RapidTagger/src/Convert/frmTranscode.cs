/*
 * Collects the options for an audio transcode and then hands the work to a modal frmToolConvert
 * dialog. The user picks an output folder, a target format, per-format settings and the overwrite
 * and copy-metadata toggles. One dictionary, _formatOptions, holds every per-format choice, keyed
 * by option name. The choice rows write into it, SwitchFormat reads from it to decide which button
 * to check, and the same dictionary is passed to the converter. The constructor must fill that
 * dictionary before the panels are built and synced. Colours are applied to the whole form once,
 * then reapplied to each toggle button whenever its checked state changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

namespace RapidTagger.Convert
{
    public partial class frmTranscode : ZoomForm
    {
        /// <summary>
        /// Must equal one of the format strings in BuildFormatButtons, because SwitchFormat finds
        /// the matching settings panel by the name "pnl_" plus this value.
        /// </summary>
        private string _selectedFormat = "MP3";
        /// <summary>
        /// Read once at construction, so a theme change made while the dialog is open is not picked
        /// up. "Dark" and "Light" get their own palettes in ApplyTheme, and any other value falls
        /// back to system colours.
        /// </summary>
        private string _themeName;
        /// <summary>
        /// Keys are the optionKey strings given to CreateChoiceRow, and values are the Text of the
        /// chosen radio button, such as "320 kbps".
        /// </summary>
        private Dictionary<string, string> _formatOptions = new Dictionary<string, string>();
        /// <summary>
        /// Passed unchanged to frmToolConvert when Start is pressed.
        /// </summary>
        private List<string> _sourceFiles;

        /// <summary>
        /// Centering runs after base.OnLoad, so the form already has its owner and final size.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            FormPlacement.CenterOnOwner(this);
        }

        /// <summary>
        /// Gets the output folder chosen when the transcode was started.
        /// </summary>
        public string OutputFolder { get; private set; }

    public frmTranscode(List<string> files)
    {
        InitializeComponent();
        _sourceFiles = files;
        _themeName = SettingsManager.Current.Theme;

        if (!string.IsNullOrEmpty(SettingsManager.Current.TranscodeFolder))
        {
            txtTarget.Text = SettingsManager.Current.TranscodeFolder;
        }

        // If a stored value matches none of a row's button texts, including null, SwitchFormat
        // checks the row's first button instead, and that button's handler overwrites this entry.
        _formatOptions["channel"] = SettingsManager.Current.TranscodeMp3Channel;
        _formatOptions["bitrate"] = SettingsManager.Current.TranscodeMp3Bitrate;
        // Load mode/codec state
        _formatOptions["mp3Mode"] = SettingsManager.Current.TranscodeMp3Mode;
        _formatOptions["mp3Vbr"] = SettingsManager.Current.TranscodeMp3Vbr;
        _formatOptions["m4aCodec"] = SettingsManager.Current.TranscodeM4aCodec;
        _formatOptions["alacDepth"] = SettingsManager.Current.TranscodeAlacDepth;

        // These five options start from fixed defaults every time the dialog opens, because
        // CreateChoiceRow never saves them to settings.
        _formatOptions["m4aBitrate"] = "256 kbps";
        _formatOptions["flacCompression"] = "5";
        _formatOptions["oggQuality"] = "5";
        _formatOptions["opusBitrate"] = "128 kbps";
        _formatOptions["bitDepth"] = "16-bit";

        // When BuildFormatButtons checks the MP3 button, it triggers a SwitchFormat while
        // pnlSettings is still empty, so nothing is synced. The explicit SwitchFormat below, run
        // after the panels exist, is what checks the first button in each row.
        BuildFormatButtons();
        BuildSettingsPanels();
        SwitchFormat(_selectedFormat);
        ApplyTheme();

        // The designer does not attach these handlers, so without them a toggled checkbox would
        // keep its old colours.
        chkOverwrite.CheckedChanged += (s, e) => { if (s is CheckBox c) ApplyThemeToCheckBox(c); };
        chkCopyMetadata.CheckedChanged += (s, e) => { if (s is CheckBox c) ApplyThemeToCheckBox(c); };
    }

    /// <summary>
    /// Switching to a different format and then back makes the second call change every panel's
    /// Visible flag again after the form is on screen, and it re-checks each row's button against
    /// _formatOptions.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Force a fresh selection to ensure visibility is synchronized
        string initialFmt = _selectedFormat;
        SwitchFormat(initialFmt == "MP3" ? "WAV" : "MP3");
        SwitchFormat(initialFmt);
    }

    /// <summary>
    /// All six buttons share one FlowLayoutPanel, so they form a single exclusive group. Checking
    /// one unchecks the previously checked sibling, and that fires the sibling's handler as well.
    /// </summary>
    private void BuildFormatButtons()
    {
        flpFormat.Controls.Clear();
        string[] formats = { "MP3", "M4A", "FLAC", "OGG", "OPUS", "WAV" };
        foreach (var fmt in formats)
        {
            var rb = new RadioButton
            {
                Text = fmt,
                Appearance = Appearance.Button,
                TextAlign = ContentAlignment.MiddleCenter,
                Size = new Size(80, 30),
                Margin = new Padding(0, 0, 10, 0),
                Cursor = Cursors.Hand
            };
            // This handler runs for both the button that gains the check and the one that loses
            // it. Only the newly checked button switches format, but both are recoloured.
            rb.CheckedChanged += (s, e) =>
            {
                if (rb.Checked) SwitchFormat(fmt);
                ApplyThemeToRadioButton(rb); // Force sync
            };
            flpFormat.Controls.Add(rb);

            // Setting Checked here raises CheckedChanged straight away, because the handler is
            // attached above.
            if (fmt == _selectedFormat) rb.Checked = true;
        }
    }

    /// <summary>
    /// Builds one hidden, Fill-docked panel per format, so all of them occupy the same area.
    /// SwitchFormat later shows only the one whose name matches. Rows that share a top position,
    /// such as Bitrate and Quality at 50, are alternatives, and UpdateModeRows keeps just one of
    /// each pair visible.
    /// </summary>
    private void BuildSettingsPanels()
    {
        pnlSettings.Controls.Clear();

        // MP3 Settings Panel
        var pnlMp3 = new Panel { Dock = DockStyle.Fill, Name = "pnl_MP3", Visible = false };
        pnlMp3.Controls.Add(CreateChoiceRow("Mode:", "mp3Mode", 0, new[] { "CBR", "VBR" }));
        pnlMp3.Controls.Add(CreateChoiceRow("Bitrate:", "bitrate", 50, new[] { "320 kbps", "256 kbps", "192 kbps", "160 kbps", "128 kbps" }));
        pnlMp3.Controls.Add(CreateChoiceRow("Quality:", "mp3Vbr", 50, new[] { "V0 (~245k)", "V1 (~225k)", "V2 (~190k)", "V3 (~175k)", "V4 (~165k)", "V5 (~130k)", "V6 (~115k)" }));
        pnlMp3.Controls.Add(CreateChoiceRow("Channel:", "channel", 100, new[] { "Stereo", "Joint Stereo", "Mono" }));
        pnlSettings.Controls.Add(pnlMp3);

        // WAV Settings Panel
        var pnlWav = new Panel { Dock = DockStyle.Fill, Name = "pnl_WAV", Visible = false };
        pnlWav.Controls.Add(CreateChoiceRow("Bit Depth:", "bitDepth", 0, new[] { "16-bit", "24-bit", "32-bit" }));
        pnlSettings.Controls.Add(pnlWav);

        // M4A Settings Panel
        var pnlM4a = new Panel { Dock = DockStyle.Fill, Name = "pnl_M4A", Visible = false };
        pnlM4a.Controls.Add(CreateChoiceRow("Codec:", "m4aCodec", 0, new[] { "ALAC", "AAC" }));
        pnlM4a.Controls.Add(CreateChoiceRow("Bit Depth:", "alacDepth", 50, new[] { "Same as source", "16-bit", "24-bit" }));
        pnlM4a.Controls.Add(CreateChoiceRow("Bitrate:", "m4aBitrate", 50, new[] { "320 kbps", "256 kbps", "192 kbps", "128 kbps" }));
        pnlSettings.Controls.Add(pnlM4a);

        // FLAC Settings Panel
        var pnlFlac = new Panel { Dock = DockStyle.Fill, Name = "pnl_FLAC", Visible = false };
        pnlFlac.Controls.Add(CreateChoiceRow("Compression Level:", "flacCompression", 0, new[] { "0", "1", "2", "3", "4", "5", "6", "7", "8" }));
        pnlSettings.Controls.Add(pnlFlac);

        // OGG Settings Panel
        var pnlOgg = new Panel { Dock = DockStyle.Fill, Name = "pnl_OGG", Visible = false };
        pnlOgg.Controls.Add(CreateChoiceRow("Quality:", "oggQuality", 0, new[] { "-1", "0", "1", "2", "3", "4", "5", "6", "7", "8", "9", "10" }));
        pnlSettings.Controls.Add(pnlOgg);

        // OPUS Settings Panel
        var pnlOpus = new Panel { Dock = DockStyle.Fill, Name = "pnl_OPUS", Visible = false };
        pnlOpus.Controls.Add(CreateChoiceRow("Bitrate:", "opusBitrate", 0, new[] { "256 kbps", "192 kbps", "160 kbps", "128 kbps", "96 kbps", "64 kbps" }));
        pnlSettings.Controls.Add(pnlOpus);

        // Hides the alternate rows that do not match the loaded mode and codec. Without this, both
        // rows of a pair would be drawn on top of each other.
        UpdateModeRows();
    }

    /// <summary>
    /// A missing or null entry counts as neither "VBR" nor "AAC", so the CBR bitrate row and the
    /// ALAC depth row are shown. For example, mp3Mode "VBR" hides row_bitrate and shows row_mp3Vbr.
    /// </summary>
    private void UpdateModeRows()
    {
        bool isVbr = _formatOptions.GetValueOrDefault("mp3Mode") == "VBR";
        SetModeRowVisibility("bitrate", !isVbr);
        SetModeRowVisibility("mp3Vbr", isVbr);

        bool isAac = _formatOptions.GetValueOrDefault("m4aCodec") == "AAC";
        SetModeRowVisibility("alacDepth", !isAac);
        SetModeRowVisibility("m4aBitrate", isAac);
    }

    /// <summary>
    /// Searches every nested control by name across all format panels. A key with no row does
    /// nothing.
    /// </summary>
    private void SetModeRowVisibility(string optionKey, bool visible)
    {
        var ctrls = pnlSettings.Controls.Find("row_" + optionKey, true);
        foreach (var c in ctrls)
        {
            c.Visible = visible;
        }
    }

    /// <summary>
    /// Names the row "row_" plus the key so SetModeRowVisibility can find it. It also tags every
    /// button with the key, which SwitchFormat reads from the first button in the row. Each row has
    /// its own FlowLayoutPanel, so each row is a separate exclusive group.
    /// </summary>
    private Panel CreateChoiceRow(string titleText, string optionKey, int topPos, string[] choices)
    {
        // Width is copied from pnlSettings when the row is created, 760 from the designer, so the
        // choice area starts 620 wide. The anchors keep it stretched after that.
        Panel rowPnl = new Panel
        {
            Name = "row_" + optionKey,
            Location = new Point(0, topPos),
            Width = pnlSettings.Width,
            Height = 40,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };

        Label lblLabel = new Label
        {
            Text = titleText,
            AutoSize = true,
            Location = new Point(0, 10),
            Font = new Font("Segoe UI", 9f)
        };
        rowPnl.Controls.Add(lblLabel);

        FlowLayoutPanel flp = new FlowLayoutPanel
        {
            Location = new Point(130, 5),
            Width = rowPnl.Width - 140,
            Height = 35,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        rowPnl.Controls.Add(flp);

        foreach (string ch in choices)
        {
            var rb = new RadioButton
            {
                Text = ch,
                Appearance = Appearance.Button,
                TextAlign = ContentAlignment.MiddleCenter,
                AutoSize = true,
                MinimumSize = new Size(60, 30),
                Margin = new Padding(0, 0, 8, 0),
                Cursor = Cursors.Hand,
                Tag = optionKey
            };
            rb.CheckedChanged += (s, e) =>
            {
                if (rb.Checked)
                {
                    _formatOptions[optionKey] = ch;

                    // Changing the MP3 mode or the M4A codec swaps which row of the matching pair
                    // is visible.
                    if (optionKey == "mp3Mode" || optionKey == "m4aCodec")
                    {
                        UpdateModeRows();
                    }
                    else if (optionKey == "bitrate")
                    {
                        // Bitrate and channel are saved as soon as they are picked, and
                        // btnStart_Click saves them again.
                        SettingsManager.Current.TranscodeMp3Bitrate = ch;
                        SettingsManager.Save();
                    }
                    else if (optionKey == "channel")
                    {
                        SettingsManager.Current.TranscodeMp3Channel = ch;
                        SettingsManager.Save();
                    }

                    // Only these four keys plus bitrate and channel are saved to settings. The
                    // other options live only in _formatOptions for this dialog.
                    if (optionKey is "mp3Mode" or "mp3Vbr" or "m4aCodec" or "alacDepth")
                    {
                        if (optionKey == "mp3Mode")
                            SettingsManager.Current.TranscodeMp3Mode = ch;
                        else if (optionKey == "mp3Vbr")
                            SettingsManager.Current.TranscodeMp3Vbr = ch;
                        else if (optionKey == "m4aCodec")
                            SettingsManager.Current.TranscodeM4aCodec = ch;
                        else
                            SettingsManager.Current.TranscodeAlacDepth = ch;
                        SettingsManager.Save();
                    }
                }
                // Runs for checked and unchecked buttons alike, so the button that loses the check
                // also returns to the unselected colours.
                ApplyThemeToRadioButton(rb);
            };
            flp.Controls.Add(rb);
        }

        return rowPnl;
    }

    /// <summary>
    /// Shows only the panel for the given format; an unknown name hides them all. For each row in
    /// that panel, it checks the button whose text equals the stored value, or the first button if
    /// none matches. For example, a stored mp3Vbr of "V2 (~190k)" checks that button. Checking a
    /// button raises its handler, which writes the value back. A button that is already checked
    /// raises no event, so it is only recoloured.
    /// </summary>
    private void SwitchFormat(string format)
    {
        _selectedFormat = format;
        btnStart.Enabled = true;

        // Update panel visibility
        foreach (Control ctrl in pnlSettings.Controls)
        {
            ctrl.Visible = ctrl.Name == $"pnl_{format}";
            if (ctrl.Visible)
            {
                // Force explicit sync of all radio buttons within the visible panel
                foreach (Control child in ctrl.Controls)
                {
                    if (child is Panel rowPnl && rowPnl.Controls.OfType<FlowLayoutPanel>().Any())
                    {
                        var rbList = rowPnl.Controls.OfType<FlowLayoutPanel>().First().Controls.OfType<RadioButton>();
                        string optKey = rbList.First().Tag?.ToString();
                        string desired = optKey != null && _formatOptions.ContainsKey(optKey) ? _formatOptions[optKey] : rbList.First().Text;

                        var targetRb = rbList.FirstOrDefault(x => x.Text == desired) ?? rbList.First();
                        if (!targetRb.Checked) targetRb.Checked = true;
                        else ApplyThemeToRadioButton(targetRb);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Checked buttons get the accent background with on-accent text. Unchecked ones get a theme
    /// grey, and every theme other than "Dark" uses the light grey. Setting CheckedBackColor keeps
    /// the flat button in the accent colour while it is pressed in.
    /// </summary>
    private void ApplyThemeToRadioButton(RadioButton rb)
    {
        Color accentColor = Fluent.Accent;
        Color deselectedBg = _themeName == "Dark" ? Color.FromArgb(45, 45, 45) : Color.FromArgb(235, 235, 235);
        Color selectedFg = Fluent.OnAccent;
        Color deselectedFg = _themeName == "Dark" ? Color.FromArgb(220, 220, 220) : Color.FromArgb(30, 30, 30);

        rb.FlatStyle = FlatStyle.Flat;
        rb.FlatAppearance.BorderSize = 0;
        rb.FlatAppearance.CheckedBackColor = accentColor;
        rb.BackColor = rb.Checked ? accentColor : deselectedBg;
        rb.ForeColor = rb.Checked ? selectedFg : deselectedFg;
    }

    /// <summary>
    /// The control's Name decides the "on" colour: copy-metadata uses the accent colour, and
    /// overwrite uses a red shade with white text.
    /// </summary>
    private void ApplyThemeToCheckBox(CheckBox chk)
    {
        Color onColor = _themeName == "Dark"
            ? Color.FromArgb(200, 80, 80)
            : Color.FromArgb(220, 100, 100);

        bool isMetadata = chk.Name == "chkCopyMetadata";
        if (isMetadata)
            onColor = Fluent.Accent;

        Color offBg = _themeName == "Dark"
            ? Color.FromArgb(45, 45, 45)
            : Color.FromArgb(235, 235, 235);

        Color onFg = isMetadata ? Fluent.OnAccent : Color.White;
        Color offFg = _themeName == "Dark"
            ? Color.FromArgb(220, 220, 220)
            : Color.FromArgb(30, 30, 30);

        chk.FlatStyle = FlatStyle.Flat;
        chk.FlatAppearance.BorderSize = 0;
        chk.FlatAppearance.CheckedBackColor = onColor;
        chk.BackColor = chk.Checked ? onColor : offBg;
        chk.ForeColor = chk.Checked ? onFg : offFg;
    }

    /// <summary>
    /// Any theme name other than "Dark" or "Light", including null, falls into the system-colour
    /// branch.
    /// </summary>
    private void ApplyTheme()
    {
        Color bg, fg, txtBg, txtFg, btnBg;

        if (_themeName == "Dark")
        {
            bg = Color.FromArgb(32, 32, 32);
            fg = Color.FromArgb(220, 220, 220);
            txtBg = Color.FromArgb(48, 48, 48);
            txtFg = fg;
            btnBg = Color.FromArgb(60, 60, 60);
        }
        else if (_themeName == "Light")
        {
            bg = Color.FromArgb(245, 245, 245);
            fg = Color.FromArgb(30, 30, 30);
            txtBg = Color.White;
            txtFg = fg;
            btnBg = Color.FromArgb(230, 230, 230);
        }
        else // Classic
        {
            bg = SystemColors.Control;
            fg = SystemColors.ControlText;
            txtBg = SystemColors.Window;
            txtFg = SystemColors.WindowText;
            btnBg = SystemColors.Control;
        }

        this.BackColor = bg;
        this.ForeColor = fg;
        ApplyControlsTheme(this.Controls, btnBg, fg, txtBg, txtFg);
    }

    /// <summary>
    /// Dispatches on control type in order. RadioButton and CheckBox are not Button subclasses, so
    /// they reach their own branches. A FlowLayoutPanel is a Panel, so the Panel branch recurses
    /// into it.
    /// </summary>
    private void ApplyControlsTheme(Control.ControlCollection cols, Color btnBg, Color fg, Color txtBg, Color txtFg)
    {
        foreach (Control c in cols)
        {
            // In the Classic theme, buttons keep their designer appearance.
            if (c is Button btn && _themeName != "Classic")
            {
                // Start is given the accent variant and on-accent text. Its background is not set
                // here and is left to the FluentButton variant.
                if (btn.Name == "btnStart")
                {
                    if (btn is FluentButton fbtn)
                        fbtn.Variant = FluentButtonVariant.Accent;
                    btn.ForeColor = Fluent.OnAccent;
                    btn.FlatStyle = FlatStyle.Flat;
                    btn.FlatAppearance.BorderSize = 0;
                }
                else
                {
                    btn.BackColor = btnBg;
                    btn.ForeColor = fg;
                    btn.FlatStyle = FlatStyle.Flat;
                    btn.FlatAppearance.BorderColor = _themeName == "Dark" ? Color.FromArgb(80, 80, 80) : Color.FromArgb(200, 200, 200);
                }
            }
            else if (c is TextBox txt)
            {
                txt.BackColor = txtBg;
                txt.ForeColor = txtFg;
            }
            else if (c is Label lbl)
            {
                lbl.ForeColor = fg;
                lbl.BackColor = Color.Transparent;
            }
            else if (c is RadioButton rb)
            {
                ApplyThemeToRadioButton(rb);
            }
            else if (c is CheckBox chk)
            {
                ApplyThemeToCheckBox(chk);
            }
            else if (c is Panel pnl)
            {
                ApplyControlsTheme(pnl.Controls, btnBg, fg, txtBg, txtFg);
            }
            else if (c is FlowLayoutPanel flp)
            {
                ApplyControlsTheme(flp.Controls, btnBg, fg, txtBg, txtFg);
            }
        }
    }

    private void btnBrowse_Click(object? sender, EventArgs e)
    {
        using (var fbd = new FolderBrowserDialog() { Description = "Select target output directory" })
        {
            // The current text is used as the dialog's starting folder only when
            // frmExplore.DirectoryExistsWithin accepts it. Otherwise the dialog opens at its
            // default location.
            if (frmExplore.DirectoryExistsWithin(txtTarget.Text, 3000))
            {
                fbd.SelectedPath = txtTarget.Text;
            }

            if (fbd.ShowDialog(this) == DialogResult.OK)
            {
                txtTarget.Text = fbd.SelectedPath;
                // A folder picked in the dialog is saved at once, even if the transcode is later
                // cancelled.
                SettingsManager.Current.TranscodeFolder = txtTarget.Text;
                SettingsManager.Save();
            }
        }
    }

    private void btnCancel_Click(object? sender, EventArgs e)
    {
        this.Close();
    }

    /// <summary>
    /// Accepts any non-empty, fully qualified path. For example, "C:\Music" passes, but "Music" or
    /// "\Music" fail. Whether the folder exists is not checked, and an exception from the path
    /// calls counts as invalid.
    /// </summary>
    private void btnStart_Click(object? sender, EventArgs e)
    {
        string target = txtTarget.Text.Trim();
        bool isValid;
        try
        {
            isValid = target.Length > 0 && System.IO.Path.IsPathFullyQualified(target) &&
                      System.IO.Path.GetFullPath(target).Length > 0;
        }
        catch
        {
            isValid = false;
        }

        if (!isValid)
        {
            frmFancyMessage.Show("Please select a valid output directory.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
            return;
        }

        // Saves the folder and MP3 choices before the conversion starts, so they are kept even if
        // conversion fails.
        SettingsManager.Current.TranscodeFolder = target;
        SettingsManager.Current.TranscodeMp3Bitrate = _formatOptions["bitrate"];
        SettingsManager.Current.TranscodeMp3Channel = _formatOptions["channel"];
        SettingsManager.Save();

        bool overwrite = chkOverwrite.Checked;
        bool copyMeta = chkCopyMetadata.Checked;
        // Only set on this path, so after Cancel or a failed validation it keeps its default
        // value.
        OutputFolder = target;

        // The progress dialog is shown modally to this form's owner, because this form is hidden
        // first. ShowDialog blocks until conversion closes, then the dialog is disposed and this
        // form closes.
        using (var progress = new frmToolConvert(_sourceFiles, _selectedFormat, _formatOptions, target, overwrite, copyMeta))
        {
            this.Hide();
            progress.ShowDialog(this.Owner);
        }

        this.Close();
    }

    /// <summary>
    /// Disposes the designer's component container, if one was created, before the base form's own
    /// cleanup.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }
}
}
