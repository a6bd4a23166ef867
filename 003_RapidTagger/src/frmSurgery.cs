/*
 * Shows every ID3v2 frame of one audio file in a grid and lets the user read, rewrite, remove or
 * add single frames, attached pictures included. LoadTags analyzes the file under
 * AudioGenieGate.Sync and adds one row per frame. Each row gets a FrameRef holding the frame type,
 * its 1-based index and a signature, and then a row is selected. GridFrames_CurRowChanged reads
 * that frame again and sets up the card on the right. Update, Remove and Add all go through
 * WithPlayerStopped, which pauses the main player on the file and drops repeated clicks. Each
 * write re-analyzes the file, refuses to act if the row's signature no longer matches, saves, and
 * then reloads the grid. COMM and APIC edits delete every frame of that type and add them all
 * back; TXXX edits can also update matching APE copies.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AudioGenie;
using TenTec.Windows.iGridLib;

namespace RapidTagger
{
    /// <summary>
    /// The form is built once for a single file path and never switches files; every read and write
    /// below uses TargetPath.
    /// </summary>
    public class frmSurgery : ZoomForm
    {
        /// <summary>
        /// The file analyzed again before every read and write. It is set once in the constructor.
        /// </summary>
        private string TargetPath;
        /// <summary>
        /// The picture bytes behind the card's preview. They are read from the selected APIC or PIC
        /// frame, or replaced by Browse, and UpdateValue writes exactly these bytes. The value is
        /// null when the frame gave no data or the file could not be read.
        /// </summary>
        private byte[]? _currentApicData = null;
        /// <summary>
        /// The three theme values are compared by name in ApplyTheme and passed on unchanged to
        /// frmAddFrame.
        /// </summary>
        private Color themeBg;
        private Color themeFg;
        private string themeName;
        /// <summary>
        /// Created in the constructor rather than in InitializeComponent, and laid over the bottom
        /// of the picture panel.
        /// </summary>
        private Label lblApicInfo;

        // Hooks into the main player so frame updates don't run against the
        // file the player holds open. Both optional.
        private readonly Func<string, long>? pauseAction;
        /// <summary>
        /// The position returned by pauseAction is handed back to resumeAction, but only when it is
        /// zero or more. A missing pauseAction counts as -1, so in that case nothing is resumed.
        /// </summary>
        private readonly Action<string, long>? resumeAction;
        // Write re-entrancy latch: set while the write runs, with a short
        // cooldown past the end so a burst of clicks is dropped.
        private bool _busy;
        /// <summary>
        /// An Environment.TickCount64 deadline in milliseconds. WithPlayerStopped ignores new
        /// writes until it passes.
        /// </summary>
        private long _busyUntil;

        /// <summary>
        /// The refusal shown by both UpdateValue and RemoveFrame when
        /// AudioGenieGate.CommentsShareDescription reports a clash.
        /// </summary>
        private const string SharedCommentReason = "Two comments in this file have the same description (in different languages). Rewriting the comments would merge them into one, so they are left as they are.";

        /// <summary>
        /// Disposed in Dispose when it is not null.
        /// </summary>
        private System.ComponentModel.IContainer? components = null;
        private Label lblFilename;
        private ToolStrip toolStrip1;
        private ToolStripButton btnAddFrame;
        private SplitContainer splitContainer1;
        /// <summary>
        /// One row per frame. Each row's Tag is a FrameRef, and the cells are read by the column
        /// keys FrameId, Description and Value set up in SetupGrid.
        /// </summary>
        private iGrid gridFrames;
        private Panel pnlCard;
        private Panel pnlCardTop;
        private Label lblFrameId;
        private Label lblDescTitle;
        private TextBox txtDescValue;
        private Label lblValueTitle;
        private TextBox txtValue;
        private Panel pnlCardBottom;
        /// <summary>
        /// Also triggered from the keyboard: Enter in txtValue calls PerformClick on it.
        /// </summary>
        private FluentButton btnUpdateValue;
        private FluentButton btnRemoveFrame;
        private FluentButton btnClose;
        private FluentStatusStrip statusStrip1;
        private ToolStripStatusLabel lblVersionStatus;
        /// <summary>
        /// Fills the card in place of the text fields when a picture frame is selected.
        /// </summary>
        private Panel pnlApic;
        private PictureBox pbApic;
        private Label lblApicLocationTitle;
        /// <summary>
        /// Its items are anonymous objects with Text and Value properties, so the code reads Value
        /// through dynamic.
        /// </summary>
        private ComboBox cmbApicType;
        private FluentButton btnBrowseApic;

        /// <summary>
        /// Points at one frame by its type and its 1-based position among frames of that type, as
        /// counted when the grid was filled. The position is only good while the tag is unchanged,
        /// so every write first compares Signature against the file's current state.
        /// </summary>
        private class FrameRef
        {
            public AudioGenie.ID3V2FRAMES FrameId;
            /// <summary>
            /// Ranges from 1 to the type's frame count at load time. Removing an earlier frame of
            /// the same type shifts it, which is why rows are rebuilt after every write.
            /// </summary>
            public short Index;
            // The frame's signature when the row was filled in, from
            // AudioGenieGate.FrameSignature. Every write rechecks it first.
            public string Signature = "";
        }

        /// <summary>
        /// Centres the window on its owner once the base load has run.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            FormPlacement.CenterOnOwner(this);
        }

        /// <summary>
        /// The order matters here. InitializeComponent must create the controls before anything
        /// touches them, and SetupGrid must add the keyed columns before LoadTags fills rows.
        /// CurRowChanged is hooked only after the first LoadTags, which is why LoadTags calls the
        /// handler itself at the end.
        /// </summary>
        public frmSurgery(string path, Color bg, Color fg, string theme,
            Func<string, long>? pausePlay = null, Action<string, long>? resumePlay = null)
        {
            pauseAction = pausePlay;
            resumeAction = resumePlay;
            InitializeComponent();
            ImageHelper.DisposeImagesOnClose(this);
            themeBg = bg;
            themeFg = fg;
            themeName = theme;
            TargetPath = path;
            lblFilename.Text = Path.GetFileName(path);

            ApplyTheme();
            SetupGrid();

            // Setup ComboBox
            cmbApicType.DisplayMember = "Text";
            cmbApicType.ValueMember = "Value";
            // Adds one item per PictureType value, in the enum's order.
            foreach (PictureType type in Enum.GetValues(typeof(PictureType)))
            {
                cmbApicType.Items.Add(new { Text = type.ToString(), Value = type });
            }
            cmbApicType.SelectedIndex = 3; // Front Cover default

            // Setup lblApicInfo which overlays the PictureBox
            lblApicInfo = new Label();
            lblApicInfo.Name = "lblApicInfo";
            lblApicInfo.AutoSize = false;
            lblApicInfo.Height = 15;
            lblApicInfo.Dock = DockStyle.None;
            // Places the label just under pbApic, which spans y 10 to 170. The bottom, left and
            // right anchors keep it under the picture as pnlApic resizes.
            lblApicInfo.Location = new Point(20, 165 + 7);
            lblApicInfo.Width = 470;
            lblApicInfo.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            lblApicInfo.TextAlign = ContentAlignment.TopCenter;
            Font apicFont = new Font("Segoe UI", 8F, FontStyle.Italic);
            lblApicInfo.Font = apicFont;
            // The font was created here, so it is disposed together with the form through the
            // Disposed event.
            this.Disposed += (s, e) => apicFont.Dispose();
            pnlApic.Controls.Add(lblApicInfo);
            lblApicInfo.BringToFront();

            // Runs before the event hooks below, so no handler fires while the first rows are
            // added.
            LoadTags();

            // Hooked after the first load; later row changes, both by the user and by LoadTags,
            // call it through the event.
            gridFrames.CurRowChanged += GridFrames_CurRowChanged;
            gridFrames.RequestEdit += GridFrames_RequestEdit;
            btnAddFrame.Click += BtnAddFrame_Click;
            this.Resize += FrmSurgery_Resize;
            this.Load += FrmSurgery_Load;

            // Allow pressing Enter inside value textbox to update value
            txtValue.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    e.SuppressKeyPress = true;
                    btnUpdateValue.PerformClick();
                    gridFrames.Focus();
                }
            };
        }

        private void FrmSurgery_Load(object? sender, EventArgs e)
        {
            UpdateSplitterDistance();
        }

        private void FrmSurgery_Resize(object? sender, EventArgs e)
        {
            UpdateSplitterDistance();
        }

        /// <summary>
        /// Gives the grid 45% of the form width, so an 800-pixel form gets a 360-pixel left panel.
        /// Widths at or below Panel1MinSize leave the splitter where it is.
        /// </summary>
        private void UpdateSplitterDistance()
        {
            if (this.Width > 0)
            {
                int targetDist = (int)(this.Width * 0.45);
                if (targetDist > splitContainer1.Panel1MinSize)
                {
                    splitContainer1.SplitterDistance = targetDist;
                }
            }
        }

        /// <summary>
        /// Maps the three theme names onto the controls. Input boxes get the system window colours
        /// for Classic, white for Light, and dark grey for any other name. Buttons are dark grey
        /// only for Dark and light grey otherwise, and every theme except Classic gets flat buttons
        /// and themed strips.
        /// </summary>
        private void ApplyTheme()
        {
            this.BackColor = themeBg;
            this.ForeColor = themeFg;

            Color inputBg = themeName == "Classic" ? SystemColors.Window : themeName == "Light" ? Color.White : Color.FromArgb(48, 48, 48);
            Color inputFg = themeName == "Classic" ? SystemColors.WindowText : themeFg;

            txtValue.BackColor = inputBg;
            txtValue.ForeColor = inputFg;
            txtDescValue.BackColor = inputBg;
            txtDescValue.ForeColor = inputFg;

            Color btnBg = themeName == "Dark" ? Color.FromArgb(64, 64, 64) : Color.LightGray;
            btnUpdateValue.BackColor = btnBg;
            btnUpdateValue.ForeColor = themeFg;
            btnRemoveFrame.BackColor = btnBg;
            btnRemoveFrame.ForeColor = themeFg;
            btnClose.BackColor = btnBg;
            btnClose.ForeColor = themeFg;

            if (themeName != "Classic")
            {
                btnUpdateValue.FlatStyle = FlatStyle.Flat;
                btnUpdateValue.FlatAppearance.BorderColor = themeName == "Dark" ? Color.Gray : Color.DarkGray;
                
                btnRemoveFrame.FlatStyle = FlatStyle.Flat;
                btnRemoveFrame.FlatAppearance.BorderColor = themeName == "Dark" ? Color.Gray : Color.DarkGray;
                
                btnClose.FlatStyle = FlatStyle.Flat;
                btnClose.FlatAppearance.BorderColor = themeName == "Dark" ? Color.Gray : Color.DarkGray;

                statusStrip1.BackColor = themeBg;
                statusStrip1.ForeColor = themeFg;

                toolStrip1.BackColor = themeBg;
                toolStrip1.ForeColor = themeFg;
            }

            if (themeName == "Dark")
            {
                gridFrames.ForeColor = themeFg;
                gridFrames.BackColor = Color.FromArgb(30, 30, 30);
                gridFrames.Header.ForeColor = themeFg;
                gridFrames.Header.BackColor = Color.FromArgb(30, 30, 30);
                gridFrames.ScrollBarSettings.ForeColor = themeFg;
                gridFrames.ScrollBarSettings.BackColor = Color.FromArgb(30, 30, 30);

                pnlCardTop.BackColor = Color.FromArgb(45, 45, 48);
                pnlCardBottom.BackColor = Color.FromArgb(45, 45, 48);
                pnlCard.BackColor = Color.FromArgb(30, 30, 30);
            }
            else if (themeName == "Light")
            {
                gridFrames.ForeColor = themeFg;
                gridFrames.BackColor = Color.White;
                gridFrames.Header.ForeColor = themeFg;
                gridFrames.Header.BackColor = Color.White;
                gridFrames.ScrollBarSettings.ForeColor = themeFg;
                gridFrames.ScrollBarSettings.BackColor = Color.White;

                pnlCardTop.BackColor = Color.WhiteSmoke;
                pnlCardBottom.BackColor = Color.WhiteSmoke;
                pnlCard.BackColor = Color.White;
            }
            else
            {
                // Any theme other than Dark and Light sets only the header and scroll bars to
                // system colours and leaves the grid body as it is.
                gridFrames.Header.BackColor = SystemColors.Control;
                gridFrames.Header.ForeColor = SystemColors.ControlText;
                gridFrames.ScrollBarSettings.BackColor = SystemColors.Control;
                gridFrames.ScrollBarSettings.ForeColor = SystemColors.ControlText;
            }
        }

        /// <summary>
        /// Cells are never edited in the grid; every change goes through the card and its Update
        /// button.
        /// </summary>
        private void GridFrames_RequestEdit(object? sender, iGRequestEditEventArgs e)
        {
            e.DoDefault = false;
        }

        /// <summary>
        /// RowMode selects whole rows. The three column keys added here are the names that every
        /// other method uses to read cells.
        /// </summary>
        private void SetupGrid()
        {
            gridFrames.RowMode = true;
            gridFrames.Cols.Add("FrameId", "Frame ID").Width = 80;
            gridFrames.Cols.Add("Description", "Description").Width = 100;
            gridFrames.Cols.Add("Value", "Value").Width = 150;

            gridFrames.DefaultRow.Height = 22;
            gridFrames.ApplyGlobalSelectionStyle();
        }

        /// <summary>
        /// Rebuilds the grid from the file and selects a row. If the file is missing, the method
        /// leaves an empty grid and returns before any row is selected, so the card handler is not
        /// called.
        /// </summary>
        private void LoadTags()
        {
            gridFrames.Rows.Clear();
            txtValue.Text = "";
            lblFrameId.Text = "Frame ID";

            if (!File.Exists(TargetPath)) return;

            // The getters below take no path and read the file last given to AUDIOAnalyzeFile. So
            // the analyze call and every read stay inside one lock on the shared gate.
            lock (AudioGenieGate.Sync)
            {
                // A result of zero or less leaves the grid empty, though the row-selection step
                // below still runs.
                if (AudioGenie4.AUDIOAnalyzeFile(TargetPath) > 0)
                {
                    string version = AudioGenie4.ID3V2GetVersion();
                    lblVersionStatus.Text = AudioGenie4.ID3V2Exists()
                        ? "ID3v" + version
                        : "No ID3v2 tag (Add Frame creates one)";

                    // Select correct dictionaries
                    var frameDescs = FrameDictionaries.FrameDescriptionsV23;
                    // Chooses the description table by the version text. "2.4" anywhere, or a
                    // leading "4", selects v2.4. A leading "2.2", or exactly "2", selects v2.2.
                    // Anything else, such as "3", or a null version keeps v2.3.
                    if (version != null)
                    {
                        if (version.Contains("2.4") || version.StartsWith("4") || version.Contains("v2.4"))
                            frameDescs = FrameDictionaries.FrameDescriptionsV24;
                        else if (version.StartsWith("2.2") || version == "2")
                            frameDescs = FrameDictionaries.FrameDescriptionsV22;
                    }

                    // Walks every frame type in enum order, so rows are grouped by type and,
                    // within a type, ordered by index from 1 to count.
                    foreach (ID3V2FRAMES fid in Enum.GetValues(typeof(ID3V2FRAMES)))
                    {
                        int count = AudioGenie4.ID3V2GetFrameCount(fid);
                        if (count > 0)
                        {
                            for (short i = 1; i <= count; i++)
                            {
                                var row = gridFrames.Rows.Add();
                                // Turns the enum name into the bare frame id, so ID3F_TIT2 becomes
                                // TIT2. This string is the dictionary key and the FrameId cell
                                // text that the other methods compare against.
                                string fidStr = fid.ToString().Replace("ID3F_", "");
                                row.Cells["FrameId"].Value = fidStr;
                                // The signature is taken now so that a later write can tell
                                // whether the frame at this index is still the same one.
                                row.Tag = new FrameRef
                                {
                                    FrameId = fid,
                                    Index = i,
                                    Signature = AudioGenieGate.FrameSignature(fid, i)
                                };

                                // The default description is the dictionary's name for the id, or
                                // empty for an unknown id. The branches below may replace it with
                                // the frame's own description.
                                string desc = frameDescs.ContainsKey(fidStr) ? frameDescs[fidStr] : "";
                                string val = "";

                                if (fid == ID3V2FRAMES.ID3F_TXXX)
                                {
                                    desc = AudioGenie4.ID3V2GetUserTextDescription(i) ?? "";
                                    val = AudioGenie4.ID3V2GetUserText(i) ?? "";
                                }
                                else if (fid == ID3V2FRAMES.ID3F_COMM)
                                {
                                    string cDesc = AudioGenie4.ID3V2GetCommentDescription(i) ?? "";
                                    string cLang = AudioGenie4.ID3V2GetCommentLanguage(i) ?? "";
                                    // Always appends the comment language. With no own
                                    // description, the dictionary name is kept, giving for example
                                    // "X (eng)". With description "Note" and language "deu", the
                                    // result is "Note (deu)".
                                    desc = string.IsNullOrEmpty(cDesc) ? desc + " (" + cLang + ")" : cDesc + " (" + cLang + ")";
                                    val = AudioGenie4.ID3V2GetComment(i) ?? "";
                                }
                                else if (fid == ID3V2FRAMES.ID3F_WXXX)
                                {
                                    string urlDesc = AudioGenie4.ID3V2GetUserURLDescription(i) ?? "";
                                    desc = string.IsNullOrEmpty(urlDesc) ? desc : urlDesc;
                                    val = AudioGenie4.ID3V2GetUserURL(i) ?? "";
                                }
                                else if (fid == ID3V2FRAMES.ID3F_PRIV)
                                {
                                    string owner = AudioGenie4.ID3V2GetPrivateFrameURL(i) ?? "";
                                    desc = string.IsNullOrEmpty(owner) ? desc : owner;
                                    // Reads into a scratch 65536-byte buffer only to learn the
                                    // length. The bytes are dropped, and a result of zero or less
                                    // is shown as 0 bytes.
                                    int len = AudioGenie4.ID3V2GetPrivateFrameData(new byte[65536], 65536, i);
                                    val = $"[Binary Data - {(len > 0 ? len : 0)} bytes]";
                                }
                                else if (fid == ID3V2FRAMES.ID3F_UFID)
                                {
                                    string owner = AudioGenie4.ID3V2GetUniqueFileIdentifierOwner(i) ?? "";
                                    desc = string.IsNullOrEmpty(owner) ? desc : owner;
                                    int len = AudioGenie4.ID3V2GetUniqueFileIdentifierData(new byte[65536], 65536, i);
                                    val = $"[Binary Data - {(len > 0 ? len : 0)} bytes]";
                                }
                                else if (fid == ID3V2FRAMES.ID3F_USLT)
                                {
                                    val = AudioGenie4.ID3V2GetLyric(i) ?? "";
                                }
                                else if (fid == ID3V2FRAMES.ID3F_POPM)
                                {
                                    string pEmail = AudioGenie4.ID3V2GetPopularimeterEmail(i) ?? "";
                                    int pRating = AudioGenie4.ID3V2GetPopularimeterRating(i);
                                    int pCounter = AudioGenie4.ID3V2GetPopularimeterCounter(i);
                                    // The rating and play counter are shown as the library returns
                                    // them, after the email, for example "a: rating 128, played
                                    // 3".
                                    val = $"{pEmail}: rating {pRating}, played {pCounter}";
                                }
                                else if (i > 1)
                                {
                                    // The generic readers below fetch the first
                                    // frame of the type, whatever the index, so
                                    // every copy would show the same value.
                                    val = $"(copy {i} of {count}: only the first {fidStr} frame's value can be read)";
                                }
                                else if (fidStr.StartsWith('W'))
                                {
                                    // A URL frame is read by type alone. When there are copies,
                                    // the first row notes how many there are.
                                    val = AudioGenie4.ID3V2GetURLFrame(fid) ?? "";
                                    if (count > 1)
                                    {
                                        val += $"   (1 of {count})";
                                    }
                                }
                                else
                                {
                                    val = AudioGenie4.ID3V2GetTextFrame(fid) ?? "";
                                    if (count > 1)
                                    {
                                        val += $"   (1 of {count})";
                                    }
                                }

                                row.Cells["Description"].Value = desc;
                                row.Cells["Value"].Value = val;
                            }
                        }
                    }
                }
            }

            // Search for the comment, to edit it by default
            bool foundCommentRow = false;
            // After a reload, the first COMM row is selected by default; otherwise the first row
            // is.
            foreach (var row in gridFrames.Rows)
            {
                if (row.Cells["FrameId"].Value?.ToString() == "COMM")
                {
                    gridFrames.CurRow = row;
                    foundCommentRow = true;
                    break;
                }
            }

            if (!foundCommentRow && gridFrames.Rows.Count > 0)
            {
                gridFrames.CurRow = gridFrames.Rows[0];
            }

            // Called directly because on the first load the event is not hooked yet, and this also
            // refreshes the card when nothing was selected.
            GridFrames_CurRowChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Fills the card for the selected row. The cells' text goes in first, then the file is
        /// analyzed again so that descriptions, picture type and bytes are read by the row's index.
        /// If the analyze fails, both buttons are disabled and the method returns before the rules
        /// at its end, so they stay disabled until a later row change reads the file.
        /// </summary>
        private void GridFrames_CurRowChanged(object? sender, EventArgs e)
        {
            if (gridFrames.CurRow == null)
            {
                lblFrameId.Text = "No Frame Selected";
                txtValue.Text = "";
                txtValue.ReadOnly = true;
                pnlApic.Visible = false;
                return;
            }

            // Every row added by LoadTags carries a FrameRef in its Tag.
            FrameRef fRef = (FrameRef)gridFrames.CurRow.Tag;
            string fid = gridFrames.CurRow.Cells["FrameId"].Value?.ToString() ?? "";
            string desc = gridFrames.CurRow.Cells["Description"].Value?.ToString() ?? "";
            string val = gridFrames.CurRow.Cells["Value"].Value?.ToString() ?? "";

            // With fid "TIT2" and description "X", the title reads "TIT2 [X]". With an empty
            // description it is just the id.
            lblFrameId.Text = string.IsNullOrEmpty(desc) ? fid : fid + " [" + desc + "]";
            txtValue.Text = val;

            // The frame's details are read fresh from the file, under the gate.
            bool mainCommentSelected = false;
            lock (AudioGenieGate.Sync)
            {
                if (AudioGenie4.AUDIOAnalyzeFile(TargetPath) <= 0)
                {
                    _currentApicData = null;
                    lblFrameId.Text = $"{Path.GetFileName(TargetPath)} could not be read: " + AudioGenieGate.LastError();
                    txtValue.Text = "";
                    txtValue.ReadOnly = true;
                    pnlApic.Visible = false;
                    btnUpdateValue.Enabled = false;
                    btnRemoveFrame.Enabled = false;
                    return;
                }

                // PIC is the ID3v2.2 id of the picture frame, so both ids get the picture editor
                // instead of the text fields.
                if (fid == "APIC" || fid == "PIC")
                {
                    pnlApic.Visible = true;
                    txtValue.Visible = false;
                    lblValueTitle.Visible = false;
                    txtDescValue.Visible = false;
                    lblDescTitle.Visible = false;

                    // The combo item whose Value equals this type is selected. If no item matches,
                    // the previous selection stays.
                    short pType = AudioGenie4.ID3V2GetPictureType(fRef.Index);
                    // Select in combobox
                    foreach (var item in cmbApicType.Items)
                    {
                        dynamic dItem = item;
                        if ((short)dItem.Value == pType)
                        {
                            cmbApicType.SelectedItem = item;
                            break;
                        }
                    }

                    _currentApicData = AudioGenie4.ID3V2GetPictureArray(fRef.Index);
                    if (_currentApicData != null && _currentApicData.Length > 0)
                    {
                        try
                        {
                            // The decoded image is copied into a new Bitmap so the stream can be
                            // closed; GDI+ needs a FromStream image's stream to stay open for the
                            // image's lifetime. If decoding fails, the preview is blank, but the
                            // bytes stay in _currentApicData.
                            using (var ms = new MemoryStream(_currentApicData))
                            using (var img = Image.FromStream(ms))
                            {
                                ImageHelper.Replace(pbApic, new Bitmap(img));
                            }
                        }
                        catch
                        {
                            ImageHelper.Replace(pbApic, null);
                        }
                    }
                    else
                    {
                        ImageHelper.Replace(pbApic, null);
                    }
                    // When decoding failed, pbApic.Image is null and the info label is blanked.
                    UpdateApicInfoLabel();
                }
                else if (fid == "COMM")
                {
                    pnlApic.Visible = false;
                    lblValueTitle.Visible = true;
                    txtValue.Visible = true;
                    lblDescTitle.Visible = true;
                    txtDescValue.Visible = true;
                    txtDescValue.Text = AudioGenie4.ID3V2GetCommentDescription(fRef.Index) ?? "";
                    // Marks the main comment. Its description is then locked and Remove is
                    // disabled below, while its text stays editable.
                    mainCommentSelected = fRef.Index == AudioGenieGate.MainCommentIndex();
                }
                else if (fid == "TXXX")
                {
                    pnlApic.Visible = false;
                    lblValueTitle.Visible = true;
                    txtValue.Visible = true;
                    lblDescTitle.Visible = true;
                    txtDescValue.Visible = true;
                    txtDescValue.Text = AudioGenie4.ID3V2GetUserTextDescription(fRef.Index) ?? "";
                }
                else if (fid == "WXXX")
                {
                    pnlApic.Visible = false;
                    lblValueTitle.Visible = true;
                    txtValue.Visible = true;
                    lblDescTitle.Visible = true;
                    txtDescValue.Visible = true;
                    txtDescValue.Text = AudioGenie4.ID3V2GetUserURLDescription(fRef.Index) ?? "";
                }
                else if (fid == "PRIV")
                {
                    pnlApic.Visible = false;
                    lblValueTitle.Visible = true;
                    txtValue.Visible = true;
                    lblDescTitle.Visible = true;
                    txtDescValue.Visible = true;
                    txtDescValue.Text = AudioGenie4.ID3V2GetPrivateFrameURL(fRef.Index) ?? "";
                }
                else
                {
                    // Any other frame shows only the value box.
                    pnlApic.Visible = false;
                    lblValueTitle.Visible = true;
                    txtValue.Visible = true;
                    lblDescTitle.Visible = false;
                    txtDescValue.Visible = false;
                }
            }

            // Apply restrictions
            var readOnlyFrames = new HashSet<string> { "TIT2", "TPE1", "TPE2", "TALB", "TRCK", "TYER", "TDRC", "TCON" };
            bool isEditable = IsEditableFrame(fid);

            txtValue.ReadOnly = !isEditable;
            // The description box is read-only for non-editable frames and also for the main
            // comment.
            txtDescValue.ReadOnly = !isEditable || mainCommentSelected;
            btnUpdateValue.Enabled = isEditable;
            btnRemoveFrame.Enabled = !readOnlyFrames.Contains(fid) && !mainCommentSelected;
        }

        // ===================== WRITE-OPERATION HELPERS =====================

        // Runs a write with the main player out of the file, and with
        // re-entrancy guarded so a rapid second click cannot interleave with
        // the first. The cooldown swallows the rest of a multi-click burst.
        private void WithPlayerStopped(Action write)
        {
            // Drops the call if a write is running or the cooldown has not passed. The write runs
            // in try/finally, so the latch is cleared, the cooldown starts and the player resumes
            // even if the write throws. With a double-click time of 500 ms, clicks in the 500 ms
            // after a write ends are ignored.
            if (_busy || Environment.TickCount64 < _busyUntil) return;
            _busy = true;
            long resumePosition = -1;
            try
            {
                resumePosition = pauseAction?.Invoke(TargetPath) ?? -1;
                write();
            }
            finally
            {
                _busy = false;
                _busyUntil = Environment.TickCount64 + SystemInformation.DoubleClickTime;
                if (resumePosition >= 0) resumeAction?.Invoke(TargetPath, resumePosition);
            }
        }

        /// <summary>
        /// Reports whether a frame of the same type, other than fRef's own, has this description,
        /// comparing case-insensitively. COMM and TXXX use their own description getters; any other
        /// type uses the WXXX one. For example, with three TXXX frames, frame 2 being edited to
        /// "mood" and frame 3 holding "Mood", the result is true. The caller must already hold the
        /// gate with the file analyzed.
        /// </summary>
        private static bool HasOtherWithDescription(FrameRef fRef, string description)
        {
            short count = AudioGenie4.ID3V2GetFrameCount(fRef.FrameId);
            for (short i = 1; i <= count; i++)
            {
                if (i == fRef.Index) continue;
                string other = fRef.FrameId == ID3V2FRAMES.ID3F_COMM
                    ? AudioGenie4.ID3V2GetCommentDescription(i)
                    : fRef.FrameId == ID3V2FRAMES.ID3F_TXXX
                        ? AudioGenie4.ID3V2GetUserTextDescription(i)
                        : AudioGenie4.ID3V2GetUserURLDescription(i);
                if ((other ?? "").Equals(description, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        // Frames that are never updated in place.
        private static readonly HashSet<string> NoUpdateFrames = new HashSet<string>
        {
            "PRIV", "TCMP", "GRP1", "MVNM", "MVIN", "ITNU", "UFID"
        };

        // Whether the surgery can write this frame back: the dedicated
        // editors below, or any plain single-value T or W frame.
        private static bool IsEditableFrame(string fid)
        {
            if (fid is "APIC" or "PIC" or "COMM" or "TXXX" or "WXXX") return true;
            return fid.Length == 4
                && fid[0] is 'T' or 'W'
                && !NoUpdateFrames.Contains(fid)
                && fid is not ("TIPL" or "TMCL" or "IPLS");
        }

        /// <summary>
        /// Each of the write buttons goes through WithPlayerStopped, so the player is paused and
        /// repeated clicks are dropped.
        /// </summary>
        private void BtnUpdateValue_Click(object? sender, EventArgs e)
        {
            WithPlayerStopped(UpdateValue);
        }

        /// <summary>
        /// Reads the card, then, under the gate, analyzes the file, checks the row's signature and
        /// runs the frame type's branch. Each branch only sets flags: stale, error, noChange,
        /// modified or APE updates. The save runs only when no flag blocks it. The user is told the
        /// result outside the lock, in this order: APE warning, no change, stale, error, save
        /// error. After a real write, the grid is reloaded.
        /// </summary>
        private void UpdateValue()
        {
            if (gridFrames.CurRow == null) return;

            var fRef = (FrameRef)gridFrames.CurRow.Tag;
            string val = txtValue.Text;
            string fid = gridFrames.CurRow.Cells["FrameId"].Value?.ToString() ?? "";
            string desc = gridFrames.CurRow.Cells["Description"].Value?.ToString() ?? "";

            // The trimmed text is what gets compared and written; the text box itself is left as
            // typed.
            if (SettingsManager.Current.AutoTrimStrings)
            {
                val = SettingsManager.ProcessTrim(val);
            }

            // desc is used only at the end, to find the rewritten row again. For frames whose
            // description is editable, that is the new description.
            if (txtDescValue.Visible && !txtDescValue.ReadOnly)
            {
                desc = txtDescValue.Text;
            }

            // The card's editable rule is checked again here, so a frame outside it is never
            // written, whichever path called this method.
            if (!IsEditableFrame(fid)) return;

            string description = txtDescValue.Visible ? txtDescValue.Text : "";

            string? error = null;
            string? saveError = null;
            bool noChange = false;
            bool modified = false;
            bool stale = false;
            // APE keys and texts to bring in line with an edited TXXX frame.
            var apeUpdates = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string? syncError = null;
            lock (AudioGenieGate.Sync)
            {
                // The card may have been filled from an earlier read, so the file is analyzed
                // again before the index is trusted.
                if (AudioGenie4.AUDIOAnalyzeFile(TargetPath) <= 0)
                {
                    saveError = "The file could not be read: " + AudioGenieGate.LastError();
                }
                else if (AudioGenieGate.FrameSignature(fRef.FrameId, fRef.Index) != fRef.Signature)
                {
                    stale = true;
                }
                else if (fid == "APIC" || fid == "PIC")
                {
                    // Without picture bytes, the method leaves the lock and returns with nothing
                    // written and no message.
                    if (_currentApicData == null) return;

                    // Front cover is used when the combo has no selection.
                    short type = (short)PictureType.FrontCover;
                    if (cmbApicType.SelectedItem != null)
                    {
                        dynamic dItem = cmbApicType.SelectedItem;
                        type = (short)dItem.Value;
                    }

                    // Compare against what the file holds now, type included.
                    byte[]? live = AudioGenie4.ID3V2GetPictureArray(fRef.Index);
                    // Counts as no change only when both the type and every byte equal what the
                    // file holds now. A changed type alone is enough to write.
                    if (type == AudioGenie4.ID3V2GetPictureType(fRef.Index)
                        && live != null
                        && live.AsSpan().SequenceEqual(_currentApicData))
                    {
                        noChange = true;
                    }

                    // Save the other pictures first, because the replace below
                    // deletes every APIC frame.
                    var others = new List<Tuple<byte[], string, short>>();
                    // The loop stops at the first picture it cannot read, and nothing is deleted
                    // in that case.
                    short frameCount = AudioGenie4.ID3V2GetFrameCount(fRef.FrameId);
                    for (short i = 1; i <= frameCount && error == null && !noChange; i++)
                    {
                        if (i == fRef.Index) continue;
                        byte[]? otherData = AudioGenie4.ID3V2GetPictureArray(i);
                        string otherCaption = AudioGenie4.ID3V2GetPictureDescription(i) ?? "";
                        short otherType = AudioGenie4.ID3V2GetPictureType(i);
                        // An unreadable picture must not be rewritten as empty bytes.
                        if (otherData != null && otherData.Length > 0)
                        {
                            others.Add(Tuple.Create(otherData, otherCaption, otherType));
                        }
                        else
                        {
                            error = $"Picture {i} could not be read, and it would be lost when the pictures are rewritten.";
                        }
                    }
                    if (error == null && !noChange)
                    {
                        // The replacement keeps the replaced picture's caption,
                        // unless that caption is blank or just the old type's
                        // name; then it gets the new type's name.
                        string prevCaption = AudioGenie4.ID3V2GetPictureDescription(fRef.Index) ?? "";
                        short prevType = AudioGenie4.ID3V2GetPictureType(fRef.Index);
                        // A blank caption, or one equal to the old type's name, follows the new
                        // type's name. A custom caption such as "Scan" is kept.
                        string newCaption = prevCaption.Length == 0 || prevCaption == AudioGenieGate.PictureTypeName(prevType)
                            ? AudioGenieGate.PictureTypeName(type)
                            : prevCaption;
                        AudioGenie4.ID3V2DeleteAllFrames(fRef.FrameId);
                        // A front cover goes first in the list; any other type last.
                        var ownTuple = Tuple.Create(_currentApicData, newCaption, type);
                        if (type == (short)PictureType.FrontCover) others.Insert(0, ownTuple);
                        else others.Add(ownTuple);
                        AudioGenieGate.ReAddPictures(others);
                        modified = true;
                    }
                }
                else if (fRef.FrameId == ID3V2FRAMES.ID3F_TXXX || fRef.FrameId == ID3V2FRAMES.ID3F_WXXX)
                {
                    // The frame is replaced by deleting it at its index and adding a new one with
                    // the new description and value.
                    bool isTxxx = fRef.FrameId == ID3V2FRAMES.ID3F_TXXX;
                    string curDesc = isTxxx ? AudioGenie4.ID3V2GetUserTextDescription(fRef.Index) ?? "" : AudioGenie4.ID3V2GetUserURLDescription(fRef.Index) ?? "";
                    string curVal = isTxxx ? AudioGenie4.ID3V2GetUserText(fRef.Index) ?? "" : AudioGenie4.ID3V2GetUserURL(fRef.Index) ?? "";

                    // While the description box is hidden, the frame keeps its current
                    // description.
                    if (!txtDescValue.Visible)
                    {
                        description = curDesc;
                    }

                    if (description == curDesc && val == curVal)
                    {
                        noChange = true;
                    }
                    else if (isTxxx && string.IsNullOrWhiteSpace(description))
                    {
                        error = "A TXXX frame needs a description.";
                    }
                    else if (HasOtherWithDescription(fRef, description))
                    {
                        error = $"Another {fid} frame already has the description \"{description}\", and the frame written would replace it.";
                    }
                    else
                    {
                        AudioGenie4.ID3V2DeleteSelectedFrame(fRef.FrameId, fRef.Index);
                        if (isTxxx) AudioGenie4.ID3V2AddUserText(description, val);
                        else AudioGenie4.ID3V2AddUserURL(description, val);

                        // A renamed description needs the APE copy forgotten or
                        // copied along with its text.
                        if (isTxxx)
                        {
                            // Renaming away from a description that has an APE copy blanks that
                            // copy, and a description that has an APE copy gets the new value. For
                            // example, renaming "A" (copied) to "B" (not copied) queues "A" set to
                            // empty. Case-only renames do not count as renames here.
                            if (!description.Equals(curDesc, StringComparison.OrdinalIgnoreCase)
                                && AudioFingerprintWorkflow.ApeCopiedIds.Contains(curDesc))
                            {
                                apeUpdates[curDesc] = "";
                            }
                            if (AudioFingerprintWorkflow.ApeCopiedIds.Contains(description))
                            {
                                apeUpdates[description] = val;
                            }
                        }
                    }
                }
                else if (fRef.FrameId == ID3V2FRAMES.ID3F_COMM)
                {
                    // Check against actual tag values, in case user wants to change description
                    string curDesc = AudioGenie4.ID3V2GetCommentDescription(fRef.Index) ?? "";
                    string newDesc = txtDescValue.Visible ? description : curDesc;
                    // A missing language becomes "eng".
                    string curLang = AudioGenie4.ID3V2GetCommentLanguage(fRef.Index) ?? "eng";

                    // Compared case-insensitively, so changing only the case is not a rename,
                    // though the ordinal test just below still counts it as a change to write.
                    bool renamed = !newDesc.Equals(curDesc, StringComparison.OrdinalIgnoreCase);
                    if (newDesc == curDesc && val == (AudioGenie4.ID3V2GetComment(fRef.Index) ?? ""))
                    {
                        noChange = true;
                    }
                    // Two COMM frames sharing a description are the same key,
                    // so the edit must not create one.
                    else if (renamed && HasOtherWithDescription(fRef, newDesc))
                    {
                        error = $"Another comment already has the description \"{newDesc}\".";
                    }
                    // A comment whose description changes goes back under the new one (checked
                    // above), so only the others must not share theirs.
                    else if (AudioGenieGate.CommentsShareDescription(renamed ? fRef.Index : (short)0))
                    {
                        error = SharedCommentReason;
                    }
                    else
                    {
                        // Rebuild all comments as (language, description, text).
                        var tuples = new List<Tuple<string, string, string>>();
                        short frameCount = AudioGenie4.ID3V2GetFrameCount(fRef.FrameId);
                        for (short i = 1; i <= frameCount; i++)
                        {
                            if (i == fRef.Index)
                                tuples.Add(Tuple.Create(curLang, newDesc, val));
                            else
                                tuples.Add(Tuple.Create(
                                    AudioGenie4.ID3V2GetCommentLanguage(i) ?? "eng",
                                    AudioGenie4.ID3V2GetCommentDescription(i) ?? "",
                                    AudioGenie4.ID3V2GetComment(i) ?? ""
                                ));
                        }

                        AudioGenie4.ID3V2DeleteAllFrames(fRef.FrameId);
                        foreach (var t in tuples)
                        {
                            AudioGenie4.ID3V2AddComment(t.Item1, t.Item2, t.Item3);
                        }
                    }
                }
                else if (AudioGenie4.ID3V2GetFrameCount(fRef.FrameId) > 1)
                {
                    // GetTextFrame, SetTextFrame and SetURLFrame act on the
                    // first frame of the type, so a later copy cannot be
                    // re-valued here.
                    error = "The tag has more than one " + fid + " frame, and only the first one can be changed here. Remove the extra frame first.";
                }
                else if (fid.StartsWith('W'))
                {
                    if (val == (AudioGenie4.ID3V2GetURLFrame(fRef.FrameId) ?? ""))
                    {
                        noChange = true;
                    }
                    else
                    {
                        AudioGenie4.ID3V2SetURLFrame(fRef.FrameId, val);
                    }
                }
                else
                {
                    if (val == (AudioGenie4.ID3V2GetTextFrame(fRef.FrameId) ?? ""))
                    {
                        noChange = true;
                    }
                    else
                    {
                        AudioGenie4.ID3V2SetTextFrame(fRef.FrameId, val);
                    }
                }

                // Only a write that reports success counts as saved.
                if (saveError == null && !stale && error == null && !noChange && !AudioGenieGate.Succeeded(
                    AudioGenie4.ID3V2SaveChangesToFile(TargetPath))) saveError = "Saving failed: " + AudioGenieGate.LastError();

                // Bring the APE copies in line once the frame edit is saved.
                if (saveError == null && !stale && error == null && !noChange && apeUpdates.Count > 0)
                {
                    syncError = AudioFingerprintWorkflow.SyncApeIds(TargetPath, apeUpdates);
                }
            }
            if (syncError != null)
            {
                // Not an error: the frame edit went through and only its APE
                // copy could not be made to match.
                frmFancyMessage.Show(
                    "The frame was updated, but its APE copy was not: " + syncError,
                    "APE Tag Not Changed",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button1
                );
            }
            // Returns without a reload, so the card keeps what the user typed.
            if (noChange)
            {
                lblVersionStatus.Text = "No change to save.";
                return;
            }
            // The index in this row may now point at a different frame or at none, so the grid is
            // reloaded rather than acting on it.
            if (stale)
            {
                // The frame at this row changed or is gone; reload instead of
                // acting on the row's stale index.
                frmFancyMessage.Show(
                    "The tag of " + Path.GetFileName(TargetPath) + " changed since this window loaded it, so nothing was updated. It has been reloaded: check the frame and try again.",
                    "Tag Surgery",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button1
                );
                LoadTags();
                return;
            }
            if (error != null)
            {
                frmFancyMessage.Show(
                    "The frame in " + Path.GetFileName(TargetPath) + " was not updated.\n\n" + error,
                    "Tag Surgery",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button1
                );
                return;
            }
            if (saveError != null)
            {
                frmFancyMessage.Show(
                    "The frame in " + Path.GetFileName(TargetPath) + " could not be updated.\n\n" + saveError,
                    "Save Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error,
                    MessageBoxDefaultButton.Button1
                );
                return;
            }

            // Picture edits set the status after LoadTags, because LoadTags overwrites it with the
            // tag version.
            if (modified)
            {
                LoadTags();
                lblVersionStatus.Text = "APIC modified successfully.";
            }
            else
            {
                // Other edits reload the grid and select the edited frame again. A comment is
                // found by its index, which the rebuild keeps. Other frames are found by id and
                // description. If nothing matches, the default row from LoadTags stays selected.
                LoadTags();
                foreach (var row in gridFrames.Rows)
                {
                    if (fid == "COMM")
                    {
                        if (row.Cells["FrameId"].Value?.ToString() == "COMM" && ((FrameRef)row.Tag).Index == fRef.Index)
                        {
                            gridFrames.CurRow = row;
                            txtValue.Focus();
                            txtValue.SelectionStart = txtValue.Text.Length;
                            return;
                        }
                    }
                    else
                    {
                        if (row.Cells["FrameId"].Value?.ToString() == fid && row.Cells["Description"].Value?.ToString() == desc)
                        {
                            gridFrames.CurRow = row;
                            txtValue.Focus();
                            txtValue.SelectionStart = txtValue.Text.Length;
                            return;
                        }
                    }
                }
            }
        }

        private void BtnRemoveFrame_Click(object? sender, EventArgs e)
        {
            WithPlayerStopped(RemoveFrame);
        }

        /// <summary>
        /// Checks btnRemoveFrame.Enabled so that rows the card marks as protected are never
        /// removed. Like UpdateValue, it re-analyzes the file and checks the signature before
        /// changing anything, and it saves only when nothing was refused.
        /// </summary>
        private void RemoveFrame()
        {
            if (gridFrames.CurRow == null || !btnRemoveFrame.Enabled) return;

            var fRef = (FrameRef)gridFrames.CurRow.Tag;

            string? error = null;
            bool stale = false;
            string? removedApeId = null;
            string? syncError = null;
            lock (AudioGenieGate.Sync)
            {
                if (AudioGenie4.AUDIOAnalyzeFile(TargetPath) <= 0)
                {
                    error = "The file could not be read: " + AudioGenieGate.LastError();
                }
                else if (AudioGenieGate.FrameSignature(fRef.FrameId, fRef.Index) != fRef.Signature)
                {
                    // The frame at this row became a different one or is gone.
                    stale = true;
                    error = "The tag changed since this window loaded it, so nothing was removed. It has been reloaded: check the frame and try again.";
                }
                else if (fRef.FrameId == ID3V2FRAMES.ID3F_COMM && fRef.Index == AudioGenieGate.MainCommentIndex())
                {
                    // The main comment stays; its text is still editable, through Update.
                    error = "The main comment stays (empty its text with Update instead).";
                }
                else if (fRef.FrameId == ID3V2FRAMES.ID3F_COMM && AudioGenieGate.CommentsShareDescription(fRef.Index))
                {
                    error = SharedCommentReason;
                }
                else
                {
                    // Rebuild the frame set without this entry.
                    if (fRef.FrameId == ID3V2FRAMES.ID3F_COMM)
                    {
                        var tuples = new List<Tuple<string, string, string>>();
                        short frameCount = AudioGenie4.ID3V2GetFrameCount(fRef.FrameId);
                        for (short i = 1; i <= frameCount; i++)
                        {
                            if (i == fRef.Index) continue;
                            tuples.Add(Tuple.Create(
                                AudioGenie4.ID3V2GetCommentLanguage(i) ?? "eng",
                                AudioGenie4.ID3V2GetCommentDescription(i) ?? "",
                                AudioGenie4.ID3V2GetComment(i) ?? ""));
                        }
                        AudioGenie4.ID3V2DeleteAllFrames(fRef.FrameId);
                        foreach (var t in tuples)
                        {
                            AudioGenie4.ID3V2AddComment(t.Item1, t.Item2, t.Item3);
                        }
                    }
                    else if (fRef.FrameId == ID3V2FRAMES.ID3F_APIC)
                    {
                        var others = new List<Tuple<byte[], string, short>>();
                        short frameCount = AudioGenie4.ID3V2GetFrameCount(fRef.FrameId);
                        for (short i = 1; i <= frameCount && error == null; i++)
                        {
                            if (i == fRef.Index) continue;
                            byte[]? otherData = AudioGenie4.ID3V2GetPictureArray(i);
                            string otherCaption = AudioGenie4.ID3V2GetPictureDescription(i) ?? "";
                            short otherType = AudioGenie4.ID3V2GetPictureType(i);
                            // Rewriting an unreadable picture as empty bytes
                            // would destroy it.
                            if (otherData != null && otherData.Length > 0)
                            {
                                others.Add(Tuple.Create(otherData, otherCaption, otherType));
                            }
                            else
                            {
                                error = $"Picture {i} could not be read, and it would be lost when the pictures are rewritten.";
                            }
                        }
                        if (error == null)
                        {
                            AudioGenie4.ID3V2DeleteAllFrames(fRef.FrameId);
                            AudioGenieGate.ReAddPictures(others);
                        }
                    }
                    else
                    {
                        // The TXXX description has to be read before the delete, while the frame
                        // still exists at this index.
                        string userTextDesc = fRef.FrameId == ID3V2FRAMES.ID3F_TXXX ? AudioGenie4.ID3V2GetUserTextDescription(fRef.Index) ?? "" : "";
                        AudioGenie4.ID3V2DeleteSelectedFrame(fRef.FrameId, fRef.Index);
                        // A TXXX frame with an APE copy under the same key
                        // takes that copy with it.
                        if (AudioFingerprintWorkflow.ApeCopiedIds.Contains(userTextDesc))
                        {
                            removedApeId = userTextDesc;
                        }
                    }
                }

                // Only a write that reports success counts as saved.
                if (error == null && !AudioGenieGate.Succeeded(
                    AudioGenie4.ID3V2SaveChangesToFile(TargetPath)))
                    error = "Saving failed: " + AudioGenieGate.LastError();

                // The APE copy is blanked only after the removal was saved.
                if (error == null && removedApeId != null)
                {
                    syncError = AudioFingerprintWorkflow.SyncApeIds(TargetPath, new Dictionary<string, string> { [removedApeId] = "" });
                }
            }
            if (error != null)
            {
                frmFancyMessage.Show(
                    "The frame could not be removed from " + Path.GetFileName(TargetPath) + ".\n\n" + error,
                    "Save Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error,
                    MessageBoxDefaultButton.Button1
                );
                // A stale row triggers a reload after the message, so the grid shows the tag as it
                // is now.
                if (stale) LoadTags();
                return;
            }
            if (syncError != null)
            {
                frmFancyMessage.Show(
                    "The frame was removed, but its APE copy was not: " + syncError,
                    "APE Tag Not Changed",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button1
                );
            }
            // Reloads even after an APE warning, because the frame itself was removed.
            LoadTags();
        }

        private void BtnAddFrame_Click(object? sender, EventArgs e)
        {
            WithPlayerStopped(AddFrame);
        }

        /// <summary>
        /// The whole modal dialog runs inside WithPlayerStopped, so the player stays paused until
        /// the dialog closes. frmAddFrame writes the frame itself; this method only reloads the
        /// grid and selects the result.
        /// </summary>
        private void AddFrame()
        {
            // Open Add Frame dialog modally
            using (var dlg = new frmAddFrame(TargetPath, themeBg, themeFg, themeName))
            {
                var result = dlg.ShowDialog(this);
                if (result == DialogResult.OK)
                {
                    LoadTags();
                    // Searches from the last row backward for a row with the added id. For
                    // described frames, the row's description must also match the dialog's,
                    // ignoring case. If the file cannot be analyzed, the count is zero and no row
                    // is selected.
                    if (!string.IsNullOrEmpty(dlg.AddedFrameId))
                    {
                        lock (AudioGenieGate.Sync)
                        {
                            // Select the newly added frame, searching from the end.
                            int count = AudioGenie4.AUDIOAnalyzeFile(TargetPath) > 0 ? gridFrames.Rows.Count : 0;
                            for (int r = count - 1; r >= 0; r--)
                            {
                                var row = gridFrames.Rows[r];
                                string rowFid = row.Cells["FrameId"].Value?.ToString() ?? "";
                                if (rowFid == dlg.AddedFrameId)
                                {
                                    if (rowFid == "COMM" || rowFid == "TXXX" || rowFid == "WXXX" || rowFid == "PRIV")
                                    {
                                        // Frames with a description must match
                                        // the one that was added.
                                        var rowRef = (FrameRef)row.Tag;
                                        string rowDesc = "";
                                        if (rowFid == "COMM") rowDesc = AudioGenie4.ID3V2GetCommentDescription(rowRef.Index) ?? "";
                                        else if (rowFid == "TXXX") rowDesc = AudioGenie4.ID3V2GetUserTextDescription(rowRef.Index) ?? "";
                                        else if (rowFid == "WXXX") rowDesc = AudioGenie4.ID3V2GetUserURLDescription(rowRef.Index) ?? "";
                                        else if (rowFid == "PRIV") rowDesc = AudioGenie4.ID3V2GetPrivateFrameURL(rowRef.Index) ?? "";
                                        if (!string.Equals(
                                            rowDesc,
                                            dlg.AddedFrameDescription ?? "",
                                            StringComparison.OrdinalIgnoreCase))
                                        {
                                            continue;
                                        }
                                    }

                                    gridFrames.CurRow = row;
                                    return;
                                }
                            }
                        }
                    }
                }
                else if (result == DialogResult.Abort && dlg.DuplicateFrameId != null)
                {
                    // The add dialog refused a frame that already has the
                    // description it was asked to write; select that frame
                    // for editing instead.
                    lock (AudioGenieGate.Sync)
                    {
                        if (AudioGenie4.AUDIOAnalyzeFile(TargetPath) > 0)
                        {
                            foreach (var row in gridFrames.Rows)
                            {
                                string rowFid = row.Cells["FrameId"].Value?.ToString() ?? "";
                                if (rowFid == dlg.DuplicateFrameId)
                                {
                                    var fRef = (FrameRef)row.Tag;
                                    string description = "";
                                    if (rowFid == "COMM") description = AudioGenie4.ID3V2GetCommentDescription(fRef.Index) ?? "";
                                    else if (rowFid == "TXXX") description = AudioGenie4.ID3V2GetUserTextDescription(fRef.Index) ?? "";
                                    else if (rowFid == "WXXX") description = AudioGenie4.ID3V2GetUserURLDescription(fRef.Index) ?? "";
                                    if (string.Equals(
                                        description,
                                        dlg.DuplicateDescription ?? "",
                                        StringComparison.OrdinalIgnoreCase))
                                    {
                                        gridFrames.CurRow = row;
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        private void BtnClose_Click(object? sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// A picture chosen here only changes the card. The file is written when Update Frame is
        /// clicked.
        /// </summary>
        private void BtnBrowseApic_Click(object? sender, EventArgs e)
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Filter = "Image Files|*.jpg;*.jpeg;*.png;*.bmp|All files (*.*)|*.*";
                if (ofd.ShowDialog(this) == DialogResult.OK)
                {
                    try
                    {
                        byte[] imgData = File.ReadAllBytes(ofd.FileName);

                        // Decode the preview first; the old picture stays if
                        // the new one cannot be read.
                        Bitmap preview;
                        using (var ms = new MemoryStream(imgData))
                        using (var img = Image.FromStream(ms))
                        {
                            preview = new Bitmap(img);
                        }

                        // Both the bytes and the preview are replaced only after decoding
                        // succeeded, so an unreadable file leaves the previous picture in place.
                        _currentApicData = imgData;
                        ImageHelper.Replace(pbApic, preview);
                        UpdateApicInfoLabel();
                    }
                    catch (Exception ex)
                    {
                        frmFancyMessage.Show(
                            $"Error loading image: {ex.Message}",
                            "",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.None,
                            MessageBoxDefaultButton.Button1
                        );
                    }
                }
            }
        }

        /// <summary>
        /// Shows format, pixel size and byte size. Sizes of 1048576 bytes or more are shown in MB,
        /// from 1024 in KB, both with two decimals; for example, 1572864 gives "1.50 MB", 2048
        /// gives "2.00 KB" and 800 gives "800 bytes". Without an image or bytes, the label is
        /// cleared.
        /// </summary>
        private void UpdateApicInfoLabel()
        {
            if (pbApic.Image == null || _currentApicData == null)
            {
                lblApicInfo.Text = "";
                return;
            }

            string format = AudioGenieGate.PictureFormatName(_currentApicData);
            int fileSize = _currentApicData.Length;
            string sizeText;
            if (fileSize >= 1048576)
                sizeText = $"{(fileSize / 1048576.0):F2} MB";
            else if (fileSize >= 1024)
                sizeText = $"{(fileSize / 1024.0):F2} KB";
            else
                sizeText = $"{fileSize} bytes";

            lblApicInfo.Text = $"{format} • {pbApic.Image.Width}x{pbApic.Image.Height} • {sizeText}";
            lblApicInfo.ForeColor = themeFg;
        }

        /// <summary>
        /// Disposes components when disposing, then hands the rest of the cleanup to the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and lays out every control. The Click handlers of the four card buttons, Browse
        /// included, are hooked here. The grid, toolbar, Enter key and form events are hooked in
        /// the constructor.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblFilename = new Label();
            this.toolStrip1 = new ToolStrip();
            this.btnAddFrame = new ToolStripButton();
            this.splitContainer1 = new SplitContainer();
            this.gridFrames = new iGrid();
            this.pnlCard = new Panel();
            this.lblDescTitle = new Label();
            this.txtDescValue = new TextBox();
            this.lblValueTitle = new Label();
            this.txtValue = new TextBox();
            this.pnlCardTop = new Panel();
            this.lblFrameId = new Label();
            this.pnlCardBottom = new Panel();
            this.btnUpdateValue = new FluentButton();
            this.btnRemoveFrame = new FluentButton();
            this.btnClose = new FluentButton();
            this.statusStrip1 = new FluentStatusStrip();
            this.lblVersionStatus = new ToolStripStatusLabel();
            this.pnlApic = new Panel();
            this.pbApic = new PictureBox();
            this.lblApicLocationTitle = new Label();
            this.cmbApicType = new ComboBox();
            this.btnBrowseApic = new FluentButton();
            this.toolStrip1.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)this.splitContainer1).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)this.gridFrames).BeginInit();
            this.pnlCard.SuspendLayout();
            this.pnlCardTop.SuspendLayout();
            this.pnlCardBottom.SuspendLayout();
            this.pnlApic.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)this.pbApic).BeginInit();
            this.SuspendLayout();
            // 
            // lblFilename
            // 
            this.lblFilename.Dock = DockStyle.Top;
            this.lblFilename.Font = new Font("Segoe UI", 12F, FontStyle.Bold, GraphicsUnit.Point);
            this.lblFilename.Location = new Point(0, 0);
            this.lblFilename.Name = "lblFilename";
            this.lblFilename.Padding = new Padding(10, 0, 0, 0);
            this.lblFilename.Size = new Size(800, 40);
            this.lblFilename.TabIndex = 0;
            this.lblFilename.Text = "Filename.mp3";
            this.lblFilename.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // toolStrip1
            // 
            this.toolStrip1.Items.AddRange(new ToolStripItem[] { this.btnAddFrame });
            this.toolStrip1.Location = new Point(0, 40);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new Size(800, 25);
            this.toolStrip1.TabIndex = 1;
            this.toolStrip1.Text = "toolStrip1";
            // 
            // btnAddFrame
            // 
            this.btnAddFrame.DisplayStyle = ToolStripItemDisplayStyle.Text;
            this.btnAddFrame.Name = "btnAddFrame";
            this.btnAddFrame.Size = new Size(69, 22);
            this.btnAddFrame.Text = "Add Frame";
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = DockStyle.Fill;
            this.splitContainer1.Location = new Point(0, 65);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Panel1.Controls.Add(this.gridFrames);
            this.splitContainer1.Panel2.Controls.Add(this.pnlCard);
            this.splitContainer1.Panel2.Padding = new Padding(10);
            this.splitContainer1.Size = new Size(800, 385);
            this.splitContainer1.SplitterDistance = 266;
            this.splitContainer1.TabIndex = 2;
            // 
            // gridFrames
            // 
            this.gridFrames.Dock = DockStyle.Fill;
            this.gridFrames.Location = new Point(0, 0);
            this.gridFrames.Name = "gridFrames";
            this.gridFrames.Size = new Size(266, 385);
            this.gridFrames.TabIndex = 0;
            // 
            // pnlCard
            // 
            this.pnlCard.Controls.Add(this.pnlApic);
            this.pnlCard.Controls.Add(this.lblDescTitle);
            this.pnlCard.Controls.Add(this.txtDescValue);
            this.pnlCard.Controls.Add(this.lblValueTitle);
            this.pnlCard.Controls.Add(this.txtValue);
            this.pnlCard.Controls.Add(this.pnlCardTop);
            this.pnlCard.Controls.Add(this.pnlCardBottom);
            this.pnlCard.Dock = DockStyle.Fill;
            this.pnlCard.Location = new Point(10, 10);
            this.pnlCard.Name = "pnlCard";
            this.pnlCard.Size = new Size(510, 365);
            this.pnlCard.TabIndex = 0;
            // 
            // pnlCardTop
            // 
            this.pnlCardTop.Controls.Add(this.lblFrameId);
            this.pnlCardTop.Dock = DockStyle.Top;
            this.pnlCardTop.Location = new Point(0, 0);
            this.pnlCardTop.Name = "pnlCardTop";
            this.pnlCardTop.Size = new Size(510, 30);
            this.pnlCardTop.TabIndex = 0;
            // 
            // lblFrameId
            // 
            this.lblFrameId.Dock = DockStyle.Fill;
            this.lblFrameId.Font = new Font("Segoe UI", 10F, FontStyle.Bold, GraphicsUnit.Point);
            this.lblFrameId.Location = new Point(0, 0);
            this.lblFrameId.Name = "lblFrameId";
            this.lblFrameId.Size = new Size(510, 30);
            this.lblFrameId.TabIndex = 0;
            this.lblFrameId.Text = "Frame ID";
            this.lblFrameId.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // lblDescTitle
            // 
            this.lblDescTitle.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            this.lblDescTitle.AutoSize = true;
            this.lblDescTitle.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            this.lblDescTitle.Location = new Point(20, 80);
            this.lblDescTitle.Name = "lblDescTitle";
            this.lblDescTitle.Size = new Size(67, 15);
            this.lblDescTitle.TabIndex = 4;
            this.lblDescTitle.Text = "Description";
            this.lblDescTitle.Visible = false;
            // 
            // txtDescValue
            // 
            this.txtDescValue.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            this.txtDescValue.Location = new Point(20, 100);
            this.txtDescValue.Multiline = false;
            this.txtDescValue.Name = "txtDescValue";
            this.txtDescValue.Size = new Size(470, 23);
            this.txtDescValue.TabIndex = 5;
            this.txtDescValue.Visible = false;
            // 
            // lblValueTitle
            // 
            this.lblValueTitle.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            this.lblValueTitle.AutoSize = true;
            this.lblValueTitle.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            this.lblValueTitle.Location = new Point(20, 140);
            this.lblValueTitle.Name = "lblValueTitle";
            this.lblValueTitle.Size = new Size(35, 15);
            this.lblValueTitle.TabIndex = 3;
            this.lblValueTitle.Text = "Value";
            // 
            // txtValue
            // 
            this.txtValue.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            this.txtValue.Location = new Point(20, 160);
            this.txtValue.Multiline = false;
            this.txtValue.Name = "txtValue";
            this.txtValue.Size = new Size(470, 23);
            this.txtValue.TabIndex = 1;
            // 
            // pnlCardBottom
            // 
            this.pnlCardBottom.Controls.Add(this.btnRemoveFrame);
            this.pnlCardBottom.Controls.Add(this.btnUpdateValue);
            this.pnlCardBottom.Controls.Add(this.btnClose);
            this.pnlCardBottom.Dock = DockStyle.Bottom;
            this.pnlCardBottom.Location = new Point(0, 315);
            this.pnlCardBottom.Name = "pnlCardBottom";
            this.pnlCardBottom.Size = new Size(510, 50);
            this.pnlCardBottom.TabIndex = 2;
            // 
            // pnlApic
            // 
            this.pnlApic.Controls.Add(this.pbApic);
            this.pnlApic.Controls.Add(this.lblApicLocationTitle);
            this.pnlApic.Controls.Add(this.cmbApicType);
            this.pnlApic.Controls.Add(this.btnBrowseApic);
            this.pnlApic.Dock = DockStyle.Fill;
            this.pnlApic.Location = new Point(0, 30);
            this.pnlApic.Name = "pnlApic";
            this.pnlApic.Size = new Size(510, 285);
            this.pnlApic.TabIndex = 6;
            this.pnlApic.Visible = false;
            // 
            // pbApic
            // 
            this.pbApic.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.pbApic.Location = new Point(20, 10);
            this.pbApic.Name = "pbApic";
            this.pbApic.Size = new Size(470, 160);
            this.pbApic.SizeMode = PictureBoxSizeMode.Zoom;
            this.pbApic.TabIndex = 0;
            this.pbApic.TabStop = false;
            // 
            // lblApicLocationTitle
            // 
            this.lblApicLocationTitle.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.lblApicLocationTitle.AutoSize = true;
            this.lblApicLocationTitle.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            this.lblApicLocationTitle.Location = new Point(20, 190);
            this.lblApicLocationTitle.Name = "lblApicLocationTitle";
            this.lblApicLocationTitle.Size = new Size(73, 15);
            this.lblApicLocationTitle.TabIndex = 1;
            this.lblApicLocationTitle.Text = "Art Location:";
            // 
            // cmbApicType
            // 
            this.cmbApicType.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.cmbApicType.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbApicType.FormattingEnabled = true;
            this.cmbApicType.Location = new Point(20, 210);
            this.cmbApicType.Name = "cmbApicType";
            this.cmbApicType.Size = new Size(470, 23);
            this.cmbApicType.TabIndex = 2;
            // 
            // btnBrowseApic
            // 
            this.btnBrowseApic.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btnBrowseApic.Location = new Point(20, 245);
            this.btnBrowseApic.Name = "btnBrowseApic";
            this.btnBrowseApic.Size = new Size(125, 30);
            this.btnBrowseApic.TabIndex = 3;
            this.btnBrowseApic.Text = "Browse...";
            this.btnBrowseApic.UseVisualStyleBackColor = true;
            this.btnBrowseApic.Click += BtnBrowseApic_Click;
            // 
            // btnUpdateValue
            // 
            this.btnUpdateValue.Location = new Point(0, 8);
            this.btnUpdateValue.Name = "btnUpdateValue";
            this.btnUpdateValue.Size = new Size(125, 34);
            this.btnUpdateValue.TabIndex = 0;
            this.btnUpdateValue.Text = "Update Frame";
            this.btnUpdateValue.UseVisualStyleBackColor = true;
            this.btnUpdateValue.Click += BtnUpdateValue_Click;
            // 
            // btnRemoveFrame
            // 
            this.btnRemoveFrame.Location = new Point(135, 8);
            this.btnRemoveFrame.Name = "btnRemoveFrame";
            this.btnRemoveFrame.Size = new Size(125, 34);
            this.btnRemoveFrame.TabIndex = 1;
            this.btnRemoveFrame.Text = "Remove Frame";
            this.btnRemoveFrame.UseVisualStyleBackColor = true;
            this.btnRemoveFrame.Click += BtnRemoveFrame_Click;
            // 
            // btnClose
            // 
            this.btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnClose.Location = new Point(385, 8);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new Size(125, 34);
            this.btnClose.TabIndex = 2;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += BtnClose_Click;
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new ToolStripItem[] { this.lblVersionStatus });
            this.statusStrip1.Location = new Point(0, 428);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new Size(800, 22);
            this.statusStrip1.TabIndex = 3;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // lblVersionStatus
            // 
            this.lblVersionStatus.Name = "lblVersionStatus";
            this.lblVersionStatus.Size = new Size(39, 17);
            this.lblVersionStatus.Text = "Ready";
            // 
            // frmSurgery
            // 
            this.AutoScaleDimensions = new SizeF(7F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(800, 450);
            this.Controls.Add(this.splitContainer1);
            this.Controls.Add(this.toolStrip1);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.lblFilename);
            this.Name = "frmSurgery";
            this.ShowIcon = false;
            this.Text = "Tag Surgery";
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)this.splitContainer1).EndInit();
            this.splitContainer1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)this.gridFrames).EndInit();
            this.pnlCard.ResumeLayout(false);
            this.pnlCard.PerformLayout();
            this.pnlCardTop.ResumeLayout(false);
            this.pnlCardBottom.ResumeLayout(false);
            this.pnlApic.ResumeLayout(false);
            this.pnlApic.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)this.pbApic).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
