/*
 * Shows an MP3's ID3v2 frames twice, as they are now and as they would be named under a chosen
 * target version, then converts the tag on a background task. Every AudioGenie call runs under the
 * AudioGenieGate.Sync lock, because frame queries take no file argument and read whatever file was
 * last analyzed. LoadData fills the left grid and the list of actions, and selecting an action
 * fills the right grid from the same file. Saving calls TagVersionConverter.Convert, and the
 * _converting flag blocks a second save and any close until it returns.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using AudioGenie;
using TenTec.Windows.iGridLib;

namespace RapidTagger
{
    /// <summary>
    /// Modal dialog that converts an MP3's ID3v2 tag between v2.2, v2.3 and v2.4. Both the current and the output tag are tabulated;
    /// the target format follows the tag's own version (2.2→{2.3,2.4}, 2.3→2.4, 2.4→2.3). The dialog will not close while the
    /// conversion is running.
    /// </summary>
    public class frmConvertTag : ZoomForm
    {
        private System.ComponentModel.IContainer components = null;
        private Label lblFilename;
        private FluentButton btnClose;
        private Panel pnlAction;
        private FluentButton btnSave;
        private ComboBox cmbAction;
        private Label lblAction;
        private TableLayoutPanel tlp;
        private Panel pnlLeft;
        private Label lblOriginalHeader;
        private iGrid gridCurrent;
        private Panel pnlRight;
        private Label lblProjectedHeader;
        private iGrid gridProjected;
        private Panel pnlBottom;
        
        /// <summary>
        /// Path of the file being converted, set once in the constructor and analyzed again by each
        /// load, projection and save.
        /// </summary>
        private string _targetFile = "";
        private string themeName;
        private Color themeBg;
        private Color themeFg;
        /// <summary>
        /// True only while the background conversion is running; OnFormClosing and btnSave_Click
        /// both check it.
        /// </summary>
        private bool _converting;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Centering runs after base.OnLoad so that the form's final size is known.
            FormPlacement.CenterOnOwner(this);
        }

        /// <summary>
        /// Theme names "Dark", "Light" and "Classic" are compared literally, and any other name
        /// falls into the non-dark branches below. The grids must get their columns before LoadData
        /// writes cells by column key.
        /// </summary>
        public frmConvertTag(string file, Color bg, Color fg, string tName)
        {
            InitializeComponent();
            
            this._targetFile = file;
            this.themeName = tName;
            this.themeBg = bg;
            this.themeFg = fg;
            
            this.BackColor = bg;
            this.ForeColor = fg;

            lblFilename.Text = _targetFile;
            lblOriginalHeader.ForeColor = fg;
            lblProjectedHeader.ForeColor = fg;
            lblAction.ForeColor = fg;
            
            // Theme Buttons
            Color btnBg = themeName == "Dark" ? Color.FromArgb(64, 64, 64) : Color.LightGray;
            btnClose.BackColor = btnBg; btnClose.ForeColor = fg;
            // Dark themes get a gray border on the buttons; every other theme gets dark gray.
            btnClose.FlatAppearance.BorderColor = themeName == "Dark" ? Color.Gray : Color.DarkGray;
            
            btnSave.BackColor = btnBg; btnSave.ForeColor = fg;
            btnSave.FlatAppearance.BorderColor = themeName == "Dark" ? Color.Gray : Color.DarkGray;
            
            // Theme ComboBox
            Color dropBg = themeName == "Classic" ? SystemColors.Window : (themeName == "Light" ? Color.White : Color.FromArgb(48, 48, 48));
            // The Classic theme keeps the system text colour in the drop-down, while the other
            // themes use the dialog's own foreground.
            Color dropFg = themeName == "Classic" ? SystemColors.WindowText : this.themeFg;
            cmbAction.BackColor = dropBg;
            cmbAction.ForeColor = dropFg;

            SetupGrid(gridCurrent);
            SetupGrid(gridProjected);
            
            // Both handlers are attached before LoadData, so setting SelectedIndex there fires
            // cmbAction_SelectedIndexChanged and fills the right grid during construction.
            btnSave.Click += btnSave_Click;
            cmbAction.SelectedIndexChanged += cmbAction_SelectedIndexChanged;
            
            LoadData();
        }

        /// <summary>
        /// Runs once per grid from the constructor. The column keys "FrameId", "Desc" and "Value"
        /// are the keys that LoadData and PopulateGrid use to address cells.
        /// </summary>
        private void SetupGrid(iGrid grid)
        {
            if (themeName == "Dark")
            {
                grid.ForeColor = themeFg;
                grid.BackColor = Color.FromArgb(30, 30, 30);
                grid.Header.ForeColor = themeFg;
                grid.Header.BackColor = Color.FromArgb(30, 30, 30);
                grid.ScrollBarSettings.ForeColor = themeFg;
                grid.ScrollBarSettings.BackColor = Color.FromArgb(30, 30, 30);
            }
            else if (themeName == "Light")
            {
                grid.ForeColor = themeFg;
                grid.BackColor = Color.White;
                grid.Header.ForeColor = themeFg;
                grid.Header.BackColor = Color.White;
                grid.ScrollBarSettings.ForeColor = themeFg;
                grid.ScrollBarSettings.BackColor = Color.White;
            }
            else
            {
                // Classic and unknown themes leave the grid body colours at their defaults and set
                // only the header and scroll bars to system colours.
                grid.Header.BackColor = SystemColors.Control;
                grid.Header.ForeColor = SystemColors.ControlText;
                grid.ScrollBarSettings.BackColor = SystemColors.Control;
                grid.ScrollBarSettings.ForeColor = SystemColors.ControlText;
            }
            
            grid.RowMode = true;
            grid.Cols.Add("FrameId", "Frame ID").Width = 60;
            grid.Cols.Add("Desc", "Desc").Width = 140;
            grid.Cols.Add("Value", "Value").Width = 200;
            grid.DefaultRow.Height = 22;
            
            grid.ApplyGlobalSelectionStyle();
        }

        private void LoadData()
        {
            // Analysis and the ID3V2 queries that follow must share one lock, or another thread
            // could analyze a different file between them.
            lock (AudioGenieGate.Sync)
            {
                // A tag-less MP3 also analyzes successfully, so check the tag itself before showing version options.
                bool analyzed = AudioGenie4.AUDIOAnalyzeFile(_targetFile) > 0;
                // Analysis succeeded but the file has no tag: one explanatory row is shown, the
                // right grid is cleared, and the combo box and Save are disabled. The method
                // returns before any action is added.
                if (analyzed && !AudioGenie4.ID3V2Exists())
                {
                    cmbAction.Items.Clear();
                    gridCurrent.Rows.Clear(); gridProjected.Rows.Clear();
                    iGRow noTag = gridCurrent.Rows.Add();
                    noTag.Cells["FrameId"].Value = "Version";
                    noTag.Cells["Desc"].Value = "Tag Format";
                    noTag.Cells["Value"].Value = "No ID3v2 tag";
                    cmbAction.Enabled = false;
                    btnSave.Enabled = false;
                    return;
                }
                // If analysis fails, nothing changes. The grids and combo box stay empty, and Save
                // does nothing because no item is selected.
                if (analyzed)
                {
                    // Normalizes the library's version string: "2.4.0" or "4" gives "2.4", "3"
                    // gives "2.3", and a null or unrecognized value stays at the default "2.3".
                    string version = AudioGenie4.ID3V2GetVersion();
                    string uiVersion = "2.3";
                    if (version != null)
                    {
                        if (version.StartsWith("2.2") || version == "2") uiVersion = "2.2";
                        else if (version.StartsWith("2.3") || version.StartsWith("3") || version == "3") uiVersion = "2.3";
                        else if (version.StartsWith("2.4") || version.StartsWith("4") || version == "4") uiVersion = "2.4";
                    }

                    // One or two actions are offered, and each action's source version is the
                    // tag's current version.
                    cmbAction.Items.Clear();
                    if (uiVersion == "2.2")
                    {
                        cmbAction.Items.Add("2.2 to 2.3");
                        cmbAction.Items.Add("2.2 to 2.4");
                    }
                    else if (uiVersion == "2.3")
                    {
                        cmbAction.Items.Add("2.3 to 2.4");
                    }
                    else if (uiVersion == "2.4")
                    {
                        cmbAction.Items.Add("2.4 to 2.3");
                    }
                    
                    // The left grid uses the source version's naming, so its frame IDs match what
                    // the file holds now.
                    PopulateGrid(gridCurrent, uiVersion);
                    if (cmbAction.Items.Count > 0)
                    {
                        // This raises SelectedIndexChanged while the lock is still held. The
                        // handler locks the same object again, which C#'s lock allows on the same
                        // thread.
                        cmbAction.SelectedIndex = 0;
                    }
                }
            }
        }

        /// <summary>
        /// The caller must hold the lock and have analyzed the file, since every query reads the
        /// library's current file. The method walks every ID3V2FRAMES value and renames each frame
        /// instance's ID to the naming of versionDisplay. It then either adds a read-only row or
        /// merges the value into an existing row.
        /// </summary>
        private void PopulateGrid(iGrid grid, string versionDisplay)
        {
            grid.Rows.Clear();
            iGRow vRow = grid.Rows.Add();
            vRow.Cells["FrameId"].Value = "Version";
            vRow.Cells["Desc"].Value = "Tag Format";
            vRow.Cells["Value"].Value = versionDisplay;
            vRow.Cells["FrameId"].ReadOnly = iGBool.True; vRow.Cells["Desc"].ReadOnly = iGBool.True; vRow.Cells["Value"].ReadOnly = iGBool.True;
            
            // Rows appear in the enum's declaration order, after the Version row.
            foreach (ID3V2FRAMES frameType in Enum.GetValues(typeof(ID3V2FRAMES)))
            {
                int count = AudioGenie4.ID3V2GetFrameCount(frameType);
                if (count > 0)
                {
                    // Frame instances are numbered from 1, and that index is passed to the indexed
                    // getters below.
                    for (short i = 1; i <= count; i++)
                    {
                        // Strips the enum prefix, so ID3F_TYER becomes "TYER".
                        string frameId = frameType.ToString().Replace("ID3F_", "");
                        
                        // Explicitly translate frame version for projection and descriptions
                        if (frameId.StartsWith("T") && frameId != "TXXX")
                        {
                            // For 2.2, four-letter text frames shrink to three letters: TYER
                            // becomes TYE, TDAT becomes TDA, and others are cut, so TPE1 becomes
                            // TPE.
                            if (versionDisplay.StartsWith("2.2") && frameId.Length > 3)
                            {
                                if (frameId == "TYER") frameId = "TYE";
                                else if (frameId == "TDAT") frameId = "TDA";
                                else frameId = frameId.Substring(0, 3);
                            }
                            else if (versionDisplay.StartsWith("2.4"))
                            {
                                // TDAT, TYER, TIME and TRDA all become TDRC, so they collapse into
                                // one row through the merge step below.
                                if (frameId == "TDAT" || frameId == "TYER" || frameId == "TIME" || frameId == "TRDA") frameId = "TDRC";
                                else if (frameId == "TORY") frameId = "TDOR";
                            }
                            else if (versionDisplay.StartsWith("2.3"))
                            {
                                // For 2.3, the date frames fold into TYER, and TDOR goes back to
                                // TORY.
                                if (frameId == "TDRC" || frameId == "TDAT" || frameId == "TIME" || frameId == "TRDA") frameId = "TYER";
                                else if (frameId == "TDOR") frameId = "TORY";
                            }
                        }
                        else
                        {
                            // This branch handles non-text frames, and TXXX as well. Their 2.3 and
                            // 2.4 names are swapped in pairs.
                            if (versionDisplay.StartsWith("2.4"))
                            {
                                if (frameId == "RVAD") frameId = "RVA2";
                                else if (frameId == "EQUA") frameId = "EQU2";
                                else if (frameId == "IPLS") frameId = "TIPL";
                            }
                            else if (versionDisplay.StartsWith("2.3"))
                            {
                                if (frameId == "RVA2") frameId = "RVAD";
                                else if (frameId == "EQU2") frameId = "EQUA";
                                else if (frameId == "TIPL") frameId = "IPLS";
                            }
                            else if (versionDisplay.StartsWith("2.2") && frameId.Length > 3)
                            {
                                // For 2.2, COMM becomes COM and APIC becomes PIC, and URL frames
                                // are cut to three letters, so WOAR becomes WOA; WXXX keeps its
                                // name.
                                if (frameId == "COMM") frameId = "COM";
                                else if (frameId == "USLT") frameId = "ULT";
                                else if (frameId == "SYLT") frameId = "SLT";
                                else if (frameId == "APIC") frameId = "PIC";
                                else if (frameId.StartsWith("W") && frameId != "WXXX") frameId = frameId.Substring(0, 3);
                            }
                        }

                        string val = "";
                        string desc = "";

                        // The getter is chosen by the enum value, not by the renamed ID. Each
                        // getter for user text, comments, user URLs and pictures takes the
                        // instance index.
                        if (frameType == ID3V2FRAMES.ID3F_TXXX) 
                        {
                            val = AudioGenie4.ID3V2GetUserText(i) ?? "";
                            // A null description falls back to a fixed label, while a null value
                            // becomes empty.
                            desc = AudioGenie4.ID3V2GetUserTextDescription(i) ?? "User Defined Text";
                        }
                        else if (frameType == ID3V2FRAMES.ID3F_COMM) 
                        {
                            val = AudioGenie4.ID3V2GetComment(i) ?? "";
                            desc = AudioGenie4.ID3V2GetCommentDescription(i) ?? "Comment";
                        }
                        else if (frameType == ID3V2FRAMES.ID3F_WXXX) 
                        {
                            val = AudioGenie4.ID3V2GetUserURL(i) ?? "";
                            desc = AudioGenie4.ID3V2GetUserURLDescription(i) ?? "User Defined URL";
                        }
                        else if (frameType == ID3V2FRAMES.ID3F_APIC) 
                        {
                            // Don't even attempt to load binary arrays straight into strings.
                            val = "[Image Data]";
                            // Picture frames show a fixed placeholder instead of their data, and
                            // only the description is read.
                            desc = AudioGenie4.ID3V2GetPictureDescription(i) ?? "Attached picture";
                        }
                        else if (frameType == ID3V2FRAMES.ID3F_PRIV)
                        {
                            val = "[Private Data]";
                            desc = "Private frame";
                        }
                        else 
                        {
                            // Every other frame is read as a text frame by its type.
                            val = AudioGenie4.ID3V2GetTextFrame(frameType) ?? "";
                            
                            string tempDesc;
                            // Descriptions are looked up by the renamed ID in the dictionary for
                            // the display version. The v2.3 table is used for 2.3 and also when
                            // the 2.4 or 2.2 lookup misses. If no table has the ID, the
                            // description stays empty.
                            if (versionDisplay.StartsWith("2.4") && FrameDictionaries.FrameDescriptionsV24.TryGetValue(frameId, out tempDesc))
                            {
                                desc = tempDesc ?? "";
                            }
                            else if (versionDisplay.StartsWith("2.2") && FrameDictionaries.FrameDescriptionsV22.TryGetValue(frameId, out tempDesc))
                            {
                                desc = tempDesc ?? "";
                            }
                            else if (FrameDictionaries.FrameDescriptionsV23.TryGetValue(frameId, out tempDesc))
                            {
                                desc = tempDesc ?? "";
                            }
                        }

                        // Merge duplicated frames to consolidate TDRC, TDAT, TYER split variants!
                        bool merged = false;
                        // A linear scan of the rows added so far. Only the first row with a
                        // matching ID can take the merge.
                        foreach (iGRow existingRow in grid.Rows)
                        {
                            if (existingRow.Cells["FrameId"].Value?.ToString() == frameId)
                            {
                                // Only these IDs merge. Any other repeated ID, such as two comment
                                // frames, gets its own row.
                                if (frameId == "TDRC" || frameId == "TDOR" || frameId == "TIPL" || frameId == "RVA2" || frameId == "EQU2" || frameId == "TDA" || frameId == "TYE" || frameId == "TYER")
                                {
                                    merged = true;
                                    string existingVal = existingRow.Cells["Value"].Value?.ToString() ?? "";
                                    // Avoid duplicate appends or overlapping date string parts
                                    if (!existingVal.Contains(val) && !string.IsNullOrEmpty(val))
                                    {
                                        existingRow.Cells["Value"].Value = existingVal + " / " + val;
                                    }
                                    break;
                                }
                            }
                        }

                        if (!merged)
                        {
                            iGRow dataRow = grid.Rows.Add();
                            dataRow.Cells["FrameId"].Value = frameId;
                            dataRow.Cells["Desc"].Value = desc;
                            dataRow.Cells["Value"].Value = val;
                            dataRow.Cells["FrameId"].ReadOnly = iGBool.True; dataRow.Cells["Desc"].ReadOnly = iGBool.True; dataRow.Cells["Value"].ReadOnly = iGBool.True;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs for the initial selection made by LoadData and for each later user choice. It
        /// re-analyzes the file first because the lock may have served a different file in between.
        /// </summary>
        private void cmbAction_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (cmbAction.SelectedItem == null) return;
            string selected = cmbAction.SelectedItem.ToString() ?? "";

            lock (AudioGenieGate.Sync)
            {
                // If the file can no longer be analyzed, clear the output.
                if (AudioGenie4.AUDIOAnalyzeFile(_targetFile) <= 0) { gridProjected.Rows.Clear(); return; }
                string targetDisplay = "2.3";
                // Only the target matters here: "2.2 to 2.3" and "2.4 to 2.3" both project to 2.3.
                if (selected.Contains("to 2.4")) targetDisplay = "2.4";
                else if (selected.Contains("to 2.3")) targetDisplay = "2.3";
                // The projection only renames the frames the file holds now. It does not run the
                // converter, so its result can differ from what Save writes.
                PopulateGrid(gridProjected, targetDisplay);
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Never abandon a half-converted file: the save must run to completion.
            if (_converting) { e.Cancel = true; return; }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// An async void handler. The controls are disabled first, and the conversion runs on a
        /// pool thread while the dialog stays responsive.
        /// </summary>
        private async void btnSave_Click(object sender, EventArgs e)
        {
            if (_converting || cmbAction.SelectedItem == null) return;
            string selected = cmbAction.SelectedItem.ToString() ?? "";
            // The offered actions always come from the tag's own version, so the target is simply the projected one's version.
            short targetFormat = selected.Contains("to 2.4") ? (short)4 : (short)3;

            // Copies the path into a local, so the lambda captures the local rather than the
            // form's field.
            string file = _targetFile;
            _converting = true;
            btnSave.Enabled = false; // keep the dialog open until the write really finished
            btnClose.Enabled = false;
            cmbAction.Enabled = false;
            Cursor = Cursors.WaitCursor;

            TagVersionConverter.Result res;
            string lostMsg;
            try
            {
                // Under WinForms' synchronization context, the await resumes on the UI thread, so
                // the control updates that follow are allowed.
                res = await System.Threading.Tasks.Task.Run(() => TagVersionConverter.Convert(file, targetFormat));
            }
            catch (Exception ex)
            {
                // An exception from the converter becomes a Result carrying the message, and that
                // Result goes through the same reporting as any other outcome.
                res = new TagVersionConverter.Result { Message = "Conversion failed: " + ex.Message };
            }
            finally
            {
                // State is restored before any message box appears, so the dialog can close once
                // the user has read it.
                _converting = false;
                Cursor = Cursors.Default;
                btnSave.Enabled = true; btnClose.Enabled = true; cmbAction.Enabled = true;
            }

            if (res.Success)
            {
                // Lossless edge cases get surfaced before closing: joined date lists and dates that had to be cut off
                if (res.Joined.Count > 0 || res.DatesCut.Count > 0)
                {
                    // At most 15 joined entries are listed, so 20 entries show 15 lines plus "…
                    // and 5 more". The cut-dates list below has no limit.
                    string joined = res.Joined.Count > 0 ? "\n\n" + string.Join("\n", res.Joined.Take(15).Select(l => "  •  " + l)) + (res.Joined.Count > 15 ? $"\n  … and {res.Joined.Count - 15} more" : "") : "";
                    string cut = res.DatesCut.Count > 0 ? "\n\nThe new version couldn't hold all of the dates:\n" + string.Join("\n", res.DatesCut.Select(l => "  •  " + l)) : "";
                    // The icon becomes a warning only when some date had to be cut. A success with
                    // nothing joined or cut closes without any message.
                    frmFancyMessage.Show(res.Message + joined + cut, "Convert Tag", MessageBoxButtons.OK,
                        res.DatesCut.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                }
                // OK tells the caller the file was rewritten.
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                // Lost frames are capped at 15 lines in the same way as the joined list. The
                // dialog stays open, so the user can pick another action or close.
                lostMsg = res.Lost.Count > 0 ? "\n\nFrames that could not be converted:\n" + string.Join("\n", res.Lost.Take(15).Select(l => "  •  " + l)) + (res.Lost.Count > 15 ? $"\n  … and {res.Lost.Count - 15} more" : "") : "";
                frmFancyMessage.Show("The tag was not converted.\n\n" + res.Message + lostMsg, "Convert Tag", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
            }
        }

        /// <summary>
        /// Wired in InitializeComponent and disabled while a conversion runs.
        /// </summary>
        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// tlp is added to the form first, so its Fill dock takes whatever space the later-added
        /// top label, top action panel and bottom button panel leave.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblFilename = new Label();
            this.btnClose = new FluentButton();
            this.btnSave = new FluentButton();
            this.cmbAction = new ComboBox();
            this.lblAction = new Label();
            this.tlp = new TableLayoutPanel();
            this.pnlLeft = new Panel();
            this.gridCurrent = new iGrid();
            this.lblOriginalHeader = new Label();
            this.pnlRight = new Panel();
            this.gridProjected = new iGrid();
            this.lblProjectedHeader = new Label();
            this.pnlAction = new Panel();
            this.pnlBottom = new Panel();
            this.tlp.SuspendLayout();
            this.pnlLeft.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridCurrent)).BeginInit();
            this.pnlRight.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridProjected)).BeginInit();
            this.pnlAction.SuspendLayout();
            this.pnlBottom.SuspendLayout();
            this.SuspendLayout();
            //
            // lblFilename
            //
            this.lblFilename.Dock = DockStyle.Top;
            this.lblFilename.AutoEllipsis = true;
            this.lblFilename.BackColor = Color.Transparent;
            this.lblFilename.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.lblFilename.Location = new Point(0, 0);
            this.lblFilename.Padding = new Padding(12, 18, 12, 10);
            this.lblFilename.Name = "lblFilename";
            this.lblFilename.Size = new Size(800, 50);
            this.lblFilename.TabIndex = 0;
            this.lblFilename.Text = "Filename.mp3";
            //
            // pnlAction
            //
            this.pnlAction.Controls.Add(this.btnSave);
            this.pnlAction.Controls.Add(this.cmbAction);
            this.pnlAction.Controls.Add(this.lblAction);
            this.pnlAction.Dock = DockStyle.Top;
            this.pnlAction.Location = new Point(0, 50);
            this.pnlAction.Name = "pnlAction";
            this.pnlAction.Padding = new Padding(12, 0, 12, 12);
            this.pnlAction.Size = new Size(800, 45);
            this.pnlAction.TabIndex = 1;
            //
            // lblAction
            //
            this.lblAction.AutoSize = true;
            this.lblAction.Location = new Point(12, 5);
            this.lblAction.Name = "lblAction";
            this.lblAction.Size = new Size(126, 17);
            this.lblAction.TabIndex = 2;
            this.lblAction.Text = "Target Format:";
            //
            // cmbAction
            //
            this.cmbAction.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbAction.FormattingEnabled = true;
            this.cmbAction.Location = new Point(145, 2);
            this.cmbAction.Name = "cmbAction";
            this.cmbAction.Size = new Size(150, 25);
            this.cmbAction.TabIndex = 3;
            //
            // btnSave
            //
            this.btnSave.Cursor = Cursors.Hand;
            this.btnSave.FlatStyle = FlatStyle.Flat;
            this.btnSave.Location = new Point(305, 0);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new Size(75, 29);
            this.btnSave.TabIndex = 4;
            this.btnSave.Text = "Save";
            this.btnSave.UseVisualStyleBackColor = true;

            //
            // tlp (TableLayoutPanel)
            //
            this.tlp.ColumnCount = 2;
            this.tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            this.tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            this.tlp.Controls.Add(this.pnlLeft, 0, 0);
            this.tlp.Controls.Add(this.pnlRight, 1, 0);
            this.tlp.Dock = DockStyle.Fill;
            this.tlp.Location = new Point(0, 95);
            this.tlp.Name = "tlp";
            this.tlp.RowCount = 1;
            this.tlp.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tlp.Size = new Size(800, 345);
            this.tlp.TabIndex = 5;
            //
            // pnlLeft
            //
            this.pnlLeft.Controls.Add(this.gridCurrent);
            this.pnlLeft.Controls.Add(this.lblOriginalHeader);
            this.pnlLeft.Dock = DockStyle.Fill;
            this.pnlLeft.Location = new Point(12, 0);
            this.pnlLeft.Margin = new Padding(12, 0, 6, 0);
            this.pnlLeft.Name = "pnlLeft";
            this.pnlLeft.Size = new Size(382, 345);
            this.pnlLeft.TabIndex = 0;
            //
            // lblOriginalHeader
            //
            this.lblOriginalHeader.Dock = DockStyle.Top;
            this.lblOriginalHeader.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.lblOriginalHeader.Location = new Point(0, 0);
            this.lblOriginalHeader.Name = "lblOriginalHeader";
            this.lblOriginalHeader.Padding = new Padding(0, 0, 0, 8);
            this.lblOriginalHeader.Size = new Size(382, 28);
            this.lblOriginalHeader.TabIndex = 0;
            this.lblOriginalHeader.Text = "Current ID3v2 Tag";
            this.lblOriginalHeader.TextAlign = ContentAlignment.BottomLeft;
            //
            // gridCurrent
            //
            this.gridCurrent.Dock = DockStyle.Fill;
            this.gridCurrent.Location = new Point(0, 28);
            this.gridCurrent.Name = "gridCurrent";
            this.gridCurrent.Size = new Size(382, 317);
            this.gridCurrent.TabIndex = 1;
            //
            // pnlRight
            //
            this.pnlRight.Controls.Add(this.gridProjected);
            this.pnlRight.Controls.Add(this.lblProjectedHeader);
            this.pnlRight.Dock = DockStyle.Fill;
            this.pnlRight.Location = new Point(406, 0);
            this.pnlRight.Margin = new Padding(6, 0, 12, 0);
            this.pnlRight.Name = "pnlRight";
            this.pnlRight.Size = new Size(382, 345);
            this.pnlRight.TabIndex = 1;
            //
            // lblProjectedHeader
            //
            this.lblProjectedHeader.Dock = DockStyle.Top;
            this.lblProjectedHeader.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.lblProjectedHeader.Location = new Point(0, 0);
            this.lblProjectedHeader.Name = "lblProjectedHeader";
            this.lblProjectedHeader.Padding = new Padding(0, 0, 0, 8);
            this.lblProjectedHeader.Size = new Size(382, 28);
            this.lblProjectedHeader.TabIndex = 0;
            this.lblProjectedHeader.Text = "Output ID3v2 Tag";
            this.lblProjectedHeader.TextAlign = ContentAlignment.BottomLeft;
            //
            // gridProjected
            //
            this.gridProjected.Dock = DockStyle.Fill;
            this.gridProjected.Location = new Point(0, 28);
            this.gridProjected.Name = "gridProjected";
            this.gridProjected.Size = new Size(382, 317);
            this.gridProjected.TabIndex = 1;

            //
            // pnlBottom
            //
            this.pnlBottom.Controls.Add(this.btnClose);
            this.pnlBottom.Dock = DockStyle.Bottom;
            this.pnlBottom.Location = new Point(0, 440);
            this.pnlBottom.Name = "pnlBottom";
            this.pnlBottom.Size = new Size(800, 60);
            this.pnlBottom.TabIndex = 6;
            //
            // btnClose
            //
            this.btnClose.Anchor = (AnchorStyles)(AnchorStyles.Bottom | AnchorStyles.Right);
            this.btnClose.Cursor = Cursors.Hand;
            this.btnClose.FlatStyle = FlatStyle.Flat;
            this.btnClose.Font = new Font("Segoe UI", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.btnClose.Location = new Point(698, 16);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new Size(90, 32);
            this.btnClose.TabIndex = 1;
            this.btnClose.Text = "C&lose";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new EventHandler(this.btnClose_Click);

            //
            // frmConvertTag
            //
            this.AutoScaleDimensions = new SizeF(7F, 17F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(800, 500);
            this.Controls.Add(this.tlp);
            this.Controls.Add(this.pnlAction);
            this.Controls.Add(this.pnlBottom);
            this.Controls.Add(this.lblFilename);
            this.Font = new Font("Segoe UI", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmConvertTag";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Convert Tag";
            this.tlp.ResumeLayout(false);
            this.pnlLeft.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gridCurrent)).EndInit();
            this.pnlRight.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gridProjected)).EndInit();
            this.pnlAction.ResumeLayout(false);
            this.pnlAction.PerformLayout();
            this.pnlBottom.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
