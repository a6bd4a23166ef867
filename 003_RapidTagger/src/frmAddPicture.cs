/*
 * A modal dialog that adds one image file to an audio file as an ID3v2 attached picture (APIC
 * frame) through the AudioGenie library. The constructor analyzes the target file and fills the
 * type combo with only the picture types not already present, or offers only the front cover when
 * the file has no pictures yet. Browse reads the chosen file's bytes, shows a decoded preview and
 * a format, dimensions and size line. OK analyzes the file again, gives the picture a description
 * no other picture in the file uses, adds the frame and saves. Every AudioGenie call happens
 * inside a lock on AudioGenieGate.Sync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Drawing;

namespace RapidTagger
{
    public class frmAddPicture : ZoomForm
    {
        private string TargetPath;
        /// <summary>
        /// Raw bytes of the chosen image, saved unchanged. It is null until a file decodes
        /// successfully and is reset to null when a later load fails; OK refuses to save while it
        /// is null or empty.
        /// </summary>
        private byte[] _selectedImageData;
        /// <summary>
        /// True when the target had no APIC frames at open time, which limits the combo to the
        /// front-cover type.
        /// </summary>
        private bool _isFirstApic;
        private System.Drawing.Color themeBg;
        private System.Drawing.Color themeFg;
        private string themeName;
        private System.Windows.Forms.Label lblPreviewInfo;
        /// <summary>
        /// Centers on the owner after the base load, so this placement comes after the designer's
        /// CenterParent start position.
        /// </summary>
        protected override void OnLoad(EventArgs e) { base.OnLoad(e); FormPlacement.CenterOnOwner(this); }

        // AudioGenie APIC type values by combo index.
        private List<short> _availableTypes = new List<short>();

        /// <summary>
        /// ApplyTheme must run after InitializeComponent because it styles the designer-created
        /// controls.
        /// </summary>
        public frmAddPicture(string path, System.Drawing.Color bg, System.Drawing.Color fg, string theme)
        {
            InitializeComponent();
            ImageHelper.DisposeImagesOnClose(this);
            TargetPath = path;
            themeBg = bg; themeFg = fg; themeName = theme;
            ApplyTheme();

            // The frame queries take no path and read whatever file was analyzed last. The lock
            // keeps another caller from analyzing a different file between the analysis and
            // PopulatePictureTypes.
            lock (AudioGenieGate.Sync)
            {
            // A result of zero or less counts as unreadable. The disabled combo shows the reason
            // and OK is disabled, so the dialog can only be cancelled.
            if (AudioGenie.AudioGenie4.AUDIOAnalyzeFile(TargetPath) <= 0)
            {
                cmbPictureType.Items.Add("The file could not be read");
                cmbPictureType.SelectedIndex = 0;
                cmbPictureType.Enabled = false;
                btnOK.Enabled = false;
            }
            else
            {
                short picCount = AudioGenie.AudioGenie4.ID3V2GetFrameCount(AudioGenie.ID3V2FRAMES.ID3F_APIC);
                _isFirstApic = (picCount == 0);
                PopulatePictureTypes();
            }
            }

            btnBrowse.Click += BtnBrowse_Click;
            btnOK.Click += BtnOK_Click;
            btnCancel.Click += (s, e) => { this.DialogResult = DialogResult.Cancel; this.Close(); };
            
            // Enter runs BtnOK_Click and Escape runs the cancel handler.
            this.AcceptButton = btnOK;
            this.CancelButton = btnCancel;

            // Add the info label and bring it to front
            lblPreviewInfo = new System.Windows.Forms.Label();
            lblPreviewInfo.Name = "lblPreviewInfo";
            lblPreviewInfo.AutoSize = false;
            lblPreviewInfo.Height = 15;
            lblPreviewInfo.Dock = DockStyle.None;
            // This sits just under the preview box (top 130 plus height 200 is 330) and above the
            // bottom panel at 345. Its 340 width matches the preview's.
            lblPreviewInfo.Location = new System.Drawing.Point(20, 332);
            lblPreviewInfo.Width = 340;
            lblPreviewInfo.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            lblPreviewInfo.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            lblPreviewInfo.Font = new System.Drawing.Font("Segoe UI", 8f, System.Drawing.FontStyle.Italic);
            this.Controls.Add(lblPreviewInfo);
            // The label is added after the designer controls, so it is brought to the front to
            // draw above any control it overlaps.
            lblPreviewInfo.BringToFront();
        }

        /// <summary>
        /// Recognizes "Classic", "Light" and "Dark". Any other name gets the dark combo background
        /// from the final branch but the light gray buttons, because only "Dark" selects the darker
        /// button color.
        /// </summary>
        private void ApplyTheme()
        {
            this.BackColor = themeBg;
            this.ForeColor = themeFg;
            
            System.Drawing.Color comboBg = (themeName == "Classic") ? System.Drawing.SystemColors.Window : (themeName == "Light") ? System.Drawing.Color.White : System.Drawing.Color.FromArgb(48, 48, 48);
            System.Drawing.Color comboFg = (themeName == "Classic") ? System.Drawing.SystemColors.WindowText : themeFg;

            cmbPictureType.BackColor = comboBg;
            cmbPictureType.ForeColor = comboFg;

            System.Drawing.Color btnBg = themeName == "Dark" ? System.Drawing.Color.FromArgb(64, 64, 64) : System.Drawing.Color.LightGray;
            btnBrowse.BackColor = btnBg; btnBrowse.ForeColor = themeFg;
            btnOK.BackColor = btnBg; btnOK.ForeColor = themeFg;
            btnCancel.BackColor = btnBg; btnCancel.ForeColor = themeFg;
            
            // Bottom Panel styling
            pnlBottom.BackColor = (themeName == "Dark") ? System.Drawing.Color.FromArgb(45, 45, 48) : (themeName == "Light") ? System.Drawing.Color.WhiteSmoke : System.Drawing.SystemColors.Control;

            // Flat borders apply to every theme except "Classic", which keeps the designer's
            // button style.
            if (themeName != "Classic")
            {
                btnBrowse.FlatStyle = FlatStyle.Flat;
                btnBrowse.FlatAppearance.BorderColor = themeName == "Dark" ? System.Drawing.Color.Gray : System.Drawing.Color.DarkGray;
                
                btnOK.FlatStyle = FlatStyle.Flat;
                btnOK.FlatAppearance.BorderColor = themeName == "Dark" ? System.Drawing.Color.Gray : System.Drawing.Color.DarkGray;
                
                btnCancel.FlatStyle = FlatStyle.Flat;
                btnCancel.FlatAppearance.BorderColor = themeName == "Dark" ? System.Drawing.Color.Gray : System.Drawing.Color.DarkGray;
            }

            // Under "Classic" the preview keeps the designer's dark background.
            if (themeName == "Dark")
            {
                pbPreview.BackColor = System.Drawing.Color.FromArgb(30, 30, 30);
            }
            else if (themeName == "Light")
            {
                pbPreview.BackColor = System.Drawing.Color.White;
            }
        }

        /// <summary>
        /// Fills the combo and _availableTypes together, so combo index i always maps to picture
        /// type _availableTypes[i]. The caller must already have analyzed the target inside the
        /// lock, because this method queries the file without analyzing it.
        /// </summary>
        private void PopulatePictureTypes()
        {
            cmbPictureType.Items.Clear();
            _availableTypes.Clear();

            // The first picture is forced to type 3 and the combo is locked to that single entry.
            if (_isFirstApic)
            {
                cmbPictureType.Items.Add("Cover front");
                _availableTypes.Add(3);
                cmbPictureType.SelectedIndex = 0;
                cmbPictureType.Enabled = false;
                return;
            }

            // Find existing types
            var existingTypes = new HashSet<short>();
            short count = AudioGenie.AudioGenie4.ID3V2GetFrameCount(AudioGenie.ID3V2FRAMES.ID3F_APIC);
            
            // Picture indexes run from 1 to count inclusive.
            for (short i = 1; i <= count; i++)
            {
                existingTypes.Add(AudioGenie.AudioGenie4.ID3V2GetPictureType(i));
            }

            // Populate all possible types that aren't already there
            for (short i = 0; i < AudioGenie.AudioGenie4.PictureTypeText.Length; i++)
            {
                // Type values are the indexes into PictureTypeText. For example, if the file
                // already has types 3 and 4, every other text is listed and both 3 and 4 are
                // skipped. Picking the first item then gives type 0.
                if (!existingTypes.Contains(i))
                {
                    cmbPictureType.Items.Add(AudioGenie.AudioGenie4.PictureTypeText[i]);
                    _availableTypes.Add(i);
                }
            }

            // If every type is already used, the combo stays empty with no selection, and OK later
            // asks for a picture type.
            if (cmbPictureType.Items.Count > 0)
                cmbPictureType.SelectedIndex = 0;
        }

        private void BtnBrowse_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Filter = "Image Files|*.jpg;*.jpeg;*.png;*.bmp;*.gif|All files (*.*)|*.*";
                if (ofd.ShowDialog(this) == DialogResult.OK)
                {
                    try
                    {
                        // The file bytes are kept as read for saving; the preview is only decoded
                        // from them.
                        byte[] data = System.IO.File.ReadAllBytes(ofd.FileName);
                        // Build the preview from a single-frame clone of the decoded image,
                        // so the source image and stream can be released right away.
                        Bitmap preview;
                        using (var ms = new MemoryStream(data))
                        using (var src = Image.FromStream(ms))
                            preview = new Bitmap(src);
                        ImageHelper.Replace(pbPreview, preview);
                        // The selection is stored only after decoding succeeds, so a file that
                        // cannot be decoded never becomes the selected image.
                        _selectedImageData = data;
                        lblFilePath.Text = System.IO.Path.GetFileName(ofd.FileName);
                        lblFilePath.ForeColor = (themeName == "Light" || themeName == "Classic") ? SystemColors.ControlText : themeFg;

                        UpdatePreviewInfoLabel();
                    }
                    catch (Exception ex)
                    {
                        frmFancyMessage.Show(this, "Error loading image: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        // A failed load also clears any earlier selection, leaving no image
                        // chosen.
                        _selectedImageData = null;
                        ImageHelper.Replace(pbPreview, null);
                        lblFilePath.Text = "";
                        UpdatePreviewInfoLabel();
                    }
                }
            }
        }

        /// <summary>
        /// Clears the label when there is no preview or no data. Otherwise it shows format, pixel
        /// size and file size.
        /// </summary>
        private void UpdatePreviewInfoLabel()
        {
            if (this.pbPreview.Image == null || _selectedImageData == null)
            {
                this.lblPreviewInfo.Text = "";
                return;
            }
            
            // Classify and size the bytes read from the file, not the decoded preview image,
            // so the reported format and size are those of the chosen file.
            string format = AudioGenieGate.PictureFormatName(_selectedImageData);
            int b = _selectedImageData.Length;
            // Sizes use 1024-based units. For example, 1,572,864 bytes shows "1.50 MB", 2048 shows
            // "2.00 KB", and 1023 shows "1023 bytes".
            string size = b >= 1024 * 1024 ? $"{b / (1024.0 * 1024.0):F2} MB"
                        : b >= 1024 ? $"{b / 1024.0:F2} KB"
                        : $"{b} bytes";

            // The dimensions come from the decoded preview bitmap, but the format and byte size
            // come from the raw bytes.
            this.lblPreviewInfo.Text = $"{format} • {this.pbPreview.Image.Width}x{this.pbPreview.Image.Height} • {size}";
            this.lblPreviewInfo.ForeColor = themeFg;
        }

        private void BtnOK_Click(object sender, EventArgs e)
        {
            // Checks run before taking the lock, so a warning never touches the file.
            if (_selectedImageData == null || _selectedImageData.Length == 0)
            {
                frmFancyMessage.Show(this, "Please select an image file.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (cmbPictureType.SelectedIndex < 0)
            {
                frmFancyMessage.Show(this, "Please select a picture type.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Relies on the index mapping kept by PopulatePictureTypes.
            short selectedType = _availableTypes[cmbPictureType.SelectedIndex];
            string saveError = null;
            lock (AudioGenieGate.Sync)
            {
            // The file is analyzed again inside this lock so that the frame queries and the save
            // below act on this file and no other.
            if (AudioGenie.AudioGenie4.AUDIOAnalyzeFile(TargetPath) <= 0)
                saveError = "The file could not be read: " + AudioGenieGate.LastError();
            else
            {
                // APIC descriptions must be unique per file.
                var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                short picCount = AudioGenie.AudioGenie4.ID3V2GetFrameCount(AudioGenie.ID3V2FRAMES.ID3F_APIC);
                for (short i = 1; i <= picCount; i++)
                    taken.Add(AudioGenie.AudioGenie4.ID3V2GetPictureDescription(i) ?? "");

                string baseDesc = AudioGenieGate.PictureTypeName(selectedType);
                string desc = baseDesc;
                // If the base name is "X" and both "X" and "X (2)" are taken, the loop ends at "X
                // (3)". The comparison ignores case.
                for (int n = 2; taken.Contains(desc); n++) desc = $"{baseDesc} ({n})";

                AudioGenieGate.PrepareNewId3v2();
                AudioGenie.AudioGenie4.ID3V2AddPictureArray(_selectedImageData, desc, selectedType);

                if (!AudioGenieGate.Succeeded(AudioGenie.AudioGenie4.ID3V2SaveChangesToFile(TargetPath)))
                    saveError = "Saving failed: " + AudioGenieGate.LastError();
            }
            }   // lock (AudioGenieGate.Sync)

            // The message is shown after the lock is released, so the lock is not held while the
            // user reads it. The dialog stays open so the user can retry or cancel.
            if (saveError != null)
            {
                frmFancyMessage.Show(this, "The picture could not be added to " + Path.GetFileName(TargetPath) + ".\n\n" + saveError,
                    "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The OK result is set only after a successful save.
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label lblPictureType;
        private System.Windows.Forms.ComboBox cmbPictureType;
        private System.Windows.Forms.Label lblPreview;
        private System.Windows.Forms.PictureBox pbPreview;
        private FluentButton btnBrowse;
        private System.Windows.Forms.Label lblFilePath;
        private System.Windows.Forms.Panel pnlBottom;
        private FluentButton btnOK;
        private FluentButton btnCancel;

        /// <summary>
        /// Designer layout. lblPreviewInfo is not created here; the constructor adds it afterwards.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblPictureType = new System.Windows.Forms.Label();
            this.cmbPictureType = new System.Windows.Forms.ComboBox();
            this.lblPreview = new System.Windows.Forms.Label();
            this.pbPreview = new System.Windows.Forms.PictureBox();
            this.btnBrowse = new FluentButton();
            this.lblFilePath = new System.Windows.Forms.Label();
            this.pnlBottom = new System.Windows.Forms.Panel();
            this.btnOK = new FluentButton();
            this.btnCancel = new FluentButton();
            ((System.ComponentModel.ISupportInitialize)(this.pbPreview)).BeginInit();
            this.pnlBottom.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblPictureType
            // 
            this.lblPictureType.AutoSize = true;
            this.lblPictureType.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            this.lblPictureType.Location = new System.Drawing.Point(20, 15);
            this.lblPictureType.Name = "lblPictureType";
            this.lblPictureType.Size = new System.Drawing.Size(79, 15);
            this.lblPictureType.TabIndex = 0;
            this.lblPictureType.Text = "Picture Type:";
            // 
            // cmbPictureType
            // 
            this.cmbPictureType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbPictureType.FormattingEnabled = true;
            this.cmbPictureType.Location = new System.Drawing.Point(20, 35);
            this.cmbPictureType.Name = "cmbPictureType";
            this.cmbPictureType.Size = new System.Drawing.Size(340, 23);
            this.cmbPictureType.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.cmbPictureType.TabIndex = 1;
            // 
            // btnBrowse
            // 
            this.btnBrowse.Location = new System.Drawing.Point(20, 70);
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.Size = new System.Drawing.Size(120, 30);
            this.btnBrowse.TabIndex = 2;
            this.btnBrowse.Text = "Browse Image...";
            this.btnBrowse.UseVisualStyleBackColor = true;
            // 
            // lblFilePath
            // 
            this.lblFilePath.AutoSize = true;
            this.lblFilePath.ForeColor = System.Drawing.Color.Gray;
            this.lblFilePath.Location = new System.Drawing.Point(150, 77);
            this.lblFilePath.MaximumSize = new System.Drawing.Size(220, 15);
            this.lblFilePath.AutoEllipsis = true;
            this.lblFilePath.Name = "lblFilePath";
            this.lblFilePath.Size = new System.Drawing.Size(100, 15);
            this.lblFilePath.TabIndex = 3;
            this.lblFilePath.Text = "No file selected";
            this.lblFilePath.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            // 
            // lblPreview
            // 
            this.lblPreview.AutoSize = true;
            this.lblPreview.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            this.lblPreview.Location = new System.Drawing.Point(20, 110);
            this.lblPreview.Name = "lblPreview";
            this.lblPreview.Size = new System.Drawing.Size(52, 15);
            this.lblPreview.TabIndex = 4;
            this.lblPreview.Text = "Preview:";
            // 
            // pbPreview
            // 
            this.pbPreview.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pbPreview.Location = new System.Drawing.Point(20, 130);
            this.pbPreview.Name = "pbPreview";
            this.pbPreview.Size = new System.Drawing.Size(340, 200);
            this.pbPreview.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pbPreview.TabIndex = 5;
            this.pbPreview.TabStop = false;
            this.pbPreview.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right | System.Windows.Forms.AnchorStyles.Bottom;
            this.pbPreview.BackColor = System.Drawing.Color.FromArgb(30, 30, 30);
            
            // 
            // pnlBottom
            // 
            this.pnlBottom.Controls.Add(this.btnCancel);
            this.pnlBottom.Controls.Add(this.btnOK);
            this.pnlBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlBottom.Location = new System.Drawing.Point(0, 345);
            this.pnlBottom.Name = "pnlBottom";
            this.pnlBottom.Size = new System.Drawing.Size(384, 50);
            this.pnlBottom.TabIndex = 6;
            // 
            // btnOK
            // 
            this.btnOK.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnOK.Location = new System.Drawing.Point(186, 10);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(90, 30);
            this.btnOK.TabIndex = 0;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnCancel.Location = new System.Drawing.Point(282, 10);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(90, 30);
            this.btnCancel.TabIndex = 1;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // frmAddPicture
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(384, 395);
            this.Controls.Add(this.pbPreview);
            this.Controls.Add(this.lblPreview);
            this.Controls.Add(this.lblFilePath);
            this.Controls.Add(this.btnBrowse);
            this.Controls.Add(this.cmbPictureType);
            this.Controls.Add(this.lblPictureType);
            this.Controls.Add(this.pnlBottom);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmAddPicture";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Add Picture";
            ((System.ComponentModel.ISupportInitialize)(this.pbPreview)).EndInit();
            this.pnlBottom.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
