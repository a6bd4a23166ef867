/*
 * Runs a test form that locks one MP3 file, checks that its ID3v2 tag matches the chosen version,
 * and lets the user edit six text fields, add frames from a list of known frames and remove frames
 * found in the tag. Each tag operation takes the AudioGenieGate.Sync lock, calls AUDIOAnalyzeFile
 * on the locked path, and then uses AudioGenie4 getters and setters that take no file argument, so
 * the analysis and the access that follows must stay inside one lock. LoadFields snapshots the six
 * fields into _loaded, and PopulateGrids rebuilds both grids, tagging each tag row with a
 * FrameRef. Apply and RemoveFrame check against these snapshots before they write. Every write
 * runs through WithPlayerStopped, which pauses the player and resumes it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using TenTec.Windows.iGridLib;
using AudioGenie;
using RapidTagger;

namespace RapidTagger
{
    public class frmTagTest : ZoomForm
    {
        /// <summary>
        /// Centers the form on its owner once the base load has run.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            FormPlacement.CenterOnOwner(this);
        }
        /// <summary>
        /// Read by ApplyThemeToControls and by the grid theme lambda when they run; the constructor
        /// overwrites this default before either of them is called.
        /// </summary>
        private string _themeName = "Classic";

        // Pause and resume the player around tag work, so the file is not held open.
        private readonly Func<string, long> pauseAction;
        /// <summary>
        /// Receives the file path and the position that pauseAction returned; it is never called
        /// when pauseAction is missing or returned a negative value.
        /// </summary>
        private readonly Action<string, long> resumeAction;

        /// <summary>
        /// Both player callbacks are optional; without them, tag work runs without pausing
        /// anything.
        /// </summary>
        public frmTagTest(Color bg, Color fg, string themeName, Func<string, long> pausePlay = null, Action<string, long> resumePlay = null)
        {
            pauseAction = pausePlay;
            resumeAction = resumePlay;
            InitializeComponent();
            // This must be set before ApplyThemeToControls below, which branches on it; otherwise
            // the "Classic" default would be used.
            _themeName = themeName;
            
            // Base theme colors mapping
            this.BackColor = bg;
            this.ForeColor = fg;
            
            // Recursive theme application mapping
            ApplyThemeToControls(this.Controls);

            // Unlike ApplyThemeToControls, any theme name other than "Dark" or "Light" gets the
            // system-color branch here, and that branch leaves the grid body colors at their
            // defaults and only sets the header and scroll bars.
            Action<iGrid> applyIGridTheme = (g) => {
                g.RowMode = true;
                g.DefaultRow.Height = 22;
                g.BorderStyle = iGBorderStyle.Flat;

                // Global selection highlight (row mode here).
                GridExtensions.ApplyGlobalSelectionStyle(g);

                if (_themeName == "Dark") {
                    g.ForeColor = fg;
                    g.BackColor = Color.FromArgb(40, 40, 40);
                    g.Header.ForeColor = fg;
                    g.Header.BackColor = Color.FromArgb(50, 50, 50);
                    g.ScrollBarSettings.ForeColor = fg;
                    g.ScrollBarSettings.BackColor = Color.FromArgb(50, 50, 50);
                } else if (_themeName == "Light") {
                    g.ForeColor = fg;
                    g.BackColor = Color.WhiteSmoke;
                    g.Header.ForeColor = SystemColors.ControlText;
                    g.Header.BackColor = Color.White;
                    g.ScrollBarSettings.ForeColor = fg;
                    g.ScrollBarSettings.BackColor = Color.White;
                } else {
                    g.Header.BackColor = SystemColors.Control;
                    g.Header.ForeColor = SystemColors.ControlText;
                    g.ScrollBarSettings.BackColor = SystemColors.Control;
                    g.ScrollBarSettings.ForeColor = SystemColors.ControlText;
                }
            };

            // Columns are added by key, and the later code reads back from the frame list by key
            // ("FrameID"), so these names must stay as they are.
            dgvFrames.Cols.Add("FrameID", "Frame ID");
            dgvFrames.Cols["FrameID"].Width = 80;
            dgvFrames.Cols.Add("Description", "Description");
            dgvFrames.Cols["Description"].Width = 250;

            dgvTagData.Cols.Add("Frame", "Frame");
            dgvTagData.Cols["Frame"].Width = 60;
            dgvTagData.Cols.Add("Desc", "Desc");
            dgvTagData.Cols["Desc"].Width = 150;
            dgvTagData.Cols.Add("Value", "Value");
            dgvTagData.Cols["Value"].Width = 350;

            // The grids are themed after their columns exist, so that the header colors also cover
            // the columns just added.
            applyIGridTheme(dgvFrames);
            applyIGridTheme(dgvTagData);
        }

        /// <summary>
        /// Walks the whole control tree depth-first. Only Button, ComboBox and TextBox instances
        /// are recolored, but every control with children is entered. Any theme name other than
        /// "Classic" or "Light" gets the dark colors.
        /// </summary>
        private void ApplyThemeToControls(Control.ControlCollection controls)
        {
            foreach (Control c in controls) {
                if (c is Button || c is ComboBox || c is TextBox) {
                    if (_themeName == "Classic") {
                        c.BackColor = SystemColors.Window;
                        c.ForeColor = SystemColors.WindowText;
                        if (c is Button btn) {
                            btn.FlatStyle = FlatStyle.Standard;
                            btn.BackColor = SystemColors.Control;
                        }
                    } else if (_themeName == "Light") {
                        c.BackColor = Color.White;
                        c.ForeColor = SystemColors.ControlText;
                        if (c is Button btn) {
                            btn.FlatStyle = FlatStyle.Flat;
                        }
                    } else {
                        c.BackColor = Color.FromArgb(50, 50, 50);
                        c.ForeColor = Color.FromArgb(230, 230, 230);
                        if (c is Button btn) {
                            btn.FlatStyle = FlatStyle.Flat;
                        }
                    }
                }
                if (c.HasChildren) {
                    ApplyThemeToControls(c.Controls);
                }
            }
        }

        /// <summary>
        /// Only an .mp3 pick refills the version list, defaulting to index 0, "ID3v2.3". Picking
        /// any other file keeps the list as it was, and locking later refuses it by its extension.
        /// </summary>
        private void btnBrowse_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog ofd = new OpenFileDialog()) {
                ofd.Filter = "MP3 Files|*.mp3|All Files|*.*";
                if (ofd.ShowDialog(this) == DialogResult.OK) {
                    txtFile.Text = ofd.FileName;
                    if (Path.GetExtension(ofd.FileName).Equals(".mp3", StringComparison.OrdinalIgnoreCase)) {
                        cmbTagVersion.Items.Clear();
                        cmbTagVersion.Items.AddRange(new object[] { "ID3v2.3", "ID3v2.4", "ID3v2.2" });
                        cmbTagVersion.SelectedIndex = 0;
                    }
                }
            }
        }

        /// <summary>
        /// The lock state is read from the button caption, so every place that sets btnLock.Text
        /// also switches this mode: "Restart" means a file is locked.
        /// </summary>
        private bool IsLocked => btnLock.Text == "Restart";

        /// <summary>
        /// Pauses the player, runs the tag work, and resumes at the saved position.
        /// </summary>
        private void WithPlayerStopped(Action write)
        {
            // Stays -1 when there is no pause callback or when the pause throws, and the finally
            // block then skips the resume; if the write itself throws, the player is still
            // resumed.
            long resumeAt = -1;
            try {
                resumeAt = pauseAction?.Invoke(txtFile.Text) ?? -1;
                write();
            }
            finally {
                if (resumeAt >= 0) resumeAction?.Invoke(txtFile.Text, resumeAt);
            }
        }

        // The values exactly as they were loaded or committed, so a save only
        // writes what changed.
        private System.Collections.Generic.Dictionary<TextBox, string> _loaded;

        /// <summary>
        /// Must run right after AUDIOAnalyzeFile and under the same lock, since the properties read
        /// the tag that was last analyzed. The snapshot taken here is what btnApply_Click diffs
        /// against.
        /// </summary>
        private void LoadFields()
        {
            txtTitle.Text = AudioGenie4.ID3V2Title;
            txtArtist.Text = AudioGenie4.ID3V2Artist;
            txtAlbum.Text = AudioGenie4.ID3V2Album;
            txtTrack.Text = AudioGenie4.ID3V2Track;
            txtYear.Text = AudioGenie4.ID3V2Year;
            txtGenre.Text = AudioGenie4.ID3V2Genre;

            _loaded = new System.Collections.Generic.Dictionary<TextBox, string> {
                { txtTitle, txtTitle.Text }, { txtArtist, txtArtist.Text },
                { txtAlbum, txtAlbum.Text }, { txtTrack, txtTrack.Text },
                { txtYear, txtYear.Text }, { txtGenre, txtGenre.Text }
            };
        }

        /// <summary>
        /// Clears text boxes, unchecks check boxes and deselects combo boxes across the tree, but
        /// does not descend into pnlTop or the status strip, so the file path and the version list
        /// survive a restart.
        /// </summary>
        private void ResetTestControls(Control.ControlCollection controls)
        {
            foreach (Control c in controls) {
                if (c is TextBox t) t.Clear();
                else if (c is CheckBox chk) chk.Checked = false;
                else if (c is ComboBox cmb) cmb.SelectedIndex = -1;
                
                if (c != pnlTop && c != statusStrip1) {
                    if (c.HasChildren) {
                        ResetTestControls(c.Controls);
                    }
                }
            }
        }

        /// <summary>
        /// The same button serves two modes. With the "Restart" caption it unlocks the top panel
        /// and clears the fields, the grids and the snapshot. Otherwise it validates the pick,
        /// locks the top controls and loads the tag.
        /// </summary>
        private void btnLock_Click(object sender, EventArgs e)
        {
            if (btnLock.Text == "Restart") {
                btnBrowse.Enabled = true;
                txtFile.Enabled = true;
                cmbTagVersion.Enabled = true;
                lblTagVersion.Enabled = true;
                lblFile.Enabled = true;
                btnLock.Text = "Lock File";
                lblStatus.Text = "Ready";
                pnlLeft.Visible = true;
                lblWarning.Visible = false;
                dgvFrames.Rows.Clear();
                dgvTagData.Rows.Clear();
                ResetTestControls(this.Controls);
                _loaded = null;
                return;
            }

            // The checks run in order: the file must exist, a version must be chosen, and the
            // extension must be .mp3. Each failure returns before any control is locked.
            if (string.IsNullOrEmpty(txtFile.Text) || !File.Exists(txtFile.Text)) {
                frmFancyMessage.Show("Please select a valid file first.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (cmbTagVersion.SelectedItem == null) {
                frmFancyMessage.Show("Please select a tag version.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (!Path.GetExtension(txtFile.Text).Equals(".mp3", StringComparison.OrdinalIgnoreCase)) {
                frmFancyMessage.Show("Tag Test works on MP3 files only.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The form is switched to the locked state before the file is analyzed, so a read
            // failure or a version mismatch still leaves it locked; Restart is the way back.
            btnBrowse.Enabled = false;
            txtFile.Enabled = false;
            cmbTagVersion.Enabled = false;
            lblTagVersion.Enabled = false;
            lblFile.Enabled = false;
            btnLock.Text = "Restart";
            lblStatus.Text = $"Locked: {Path.GetFileName(txtFile.Text)} [{cmbTagVersion.Text}]";

            string errorMessage = null;
            // This stays null on the mismatch and read-failure paths, and btnApply_Click uses that
            // to refuse a save.
            _loaded = null;

            // A positive format means AudioGenie recognized the file; zero or below means it could
            // not be read.
            lock (AudioGenieGate.Sync) {
                AudioFormatID format = AudioGenie4.AUDIOAnalyzeFile(txtFile.Text);
                pnlLeft.Visible = true;
                lblWarning.Visible = false;
                if (format > 0) {
                    // A file with no ID3v2 tag is accepted as is: the empty fields and an empty
                    // tag grid are shown, and Apply creates the tag in the chosen version.
                    if (!AudioGenie4.ID3V2Exists()) {
                        LoadFields();
                        PopulateGrids();
                        lblStatus.Text += " - no ID3v2 tag yet";
                        return;
                    }

                    // Matching is done by substring on the reported version. For example, choosing
                    // "ID3v2.3" leaves "2.3" as the target, and a reported "2.3.0" contains "3",
                    // so it matches.
                    string detectedVerString = (AudioGenie4.ID3V2GetVersion() ?? "").Trim().ToLower();
                    string targetSelection = cmbTagVersion.Text.Replace("ID3v", "").Trim();
                    bool match = false;

                    if (targetSelection == "2.4") {
                        if (detectedVerString.Contains("4") || detectedVerString.Contains("2.4")) match = true;
                    } else if (targetSelection == "2.3") {
                        if (detectedVerString.Contains("3") || detectedVerString.Contains("2.3")) match = true;
                    } else if (targetSelection == "2.2") {
                        // For 2.2, the reported string must contain "2.2" or be exactly "2".
                        if (detectedVerString.Contains("2.2") || detectedVerString == "2") match = true;
                    }

                    // On a mismatch the edit panel is hidden and the warning, with the version
                    // that was reported, fills the body; nothing is loaded.
                    if (!match) {
                        lblWarning.Text = "The selected file has a tagged version that does not match the target version!\n\nDetected Tag=" + AudioGenie4.ID3V2GetVersion();
                        lblWarning.Visible = true;
                        pnlLeft.Visible = false;
                        return;
                    }

                    LoadFields();
                    PopulateGrids();
                }
                else {
                    pnlLeft.Visible = false;
                    errorMessage = "The file could not be read: " + AudioGenieGate.LastError();
                }
            }

            // The message is shown only after the lock is released, so a modal dialog never holds
            // the gate.
            if (errorMessage != null)
                frmFancyMessage.Show(errorMessage, "Tag Test", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Both grids are rebuilt from scratch. The left grid lists every known frame for the
        /// version, and the right grid gets one row per frame instance in the analyzed tag. Each of
        /// these rows carries a FrameRef with a signature taken at this moment, which RemoveFrame
        /// later checks.
        /// </summary>
        private void PopulateGrids()
        {
            dgvFrames.Rows.Clear();
            dgvTagData.Rows.Clear();

            // Get description dictionary based on version
            string currentSelection = cmbTagVersion.Text.Replace("ID3v", "").Trim();
            // Only "2.4" gets its own dictionary; "2.3" and "2.2" both use the 2.3 descriptions.
            var descDict = FrameDictionaries.FrameDescriptionsV23;
            if (currentSelection == "2.4") descDict = FrameDictionaries.FrameDescriptionsV24;

            // Populate Known Dictionary (Left Bottom)
            foreach (var kvp in descDict)
            {
                var row = dgvFrames.Rows.Add();
                row.Cells[0].Value = kvp.Key;
                row.Cells[1].Value = kvp.Value;
            }

            // Every value of the ID3V2FRAMES enum is queried, and frames with a count of zero are
            // skipped. The enum name minus its "ID3F_" prefix is the frame ID shown, so ID3F_COMM
            // becomes "COMM".
            foreach (ID3V2FRAMES frameType in Enum.GetValues(typeof(ID3V2FRAMES))) {
                int count = AudioGenie4.ID3V2GetFrameCount(frameType);
                if (count == 0) continue;

                string frameIdStr = frameType.ToString().Replace("ID3F_", "");
                string frameDesc = descDict.ContainsKey(frameIdStr) ? descDict[frameIdStr] : "Unknown Frame";
                string frameValue = "";

                // Multiple frames handling (identified by row tag + index)
                if (frameIdStr == "APIC" || frameIdStr == "MCDI" || frameIdStr == "GEOB" || frameIdStr == "PRIV" || frameIdStr == "WXXX") {
                    if (frameIdStr == "APIC") {
                        for (short i = 1; i <= count; i++) {
                            int size = AudioGenie4.ID3V2GetPictureSize(i);
                            var row = dgvTagData.Rows.Add();
                            row.Cells[0].Value = frameIdStr;
                            row.Cells[1].Value = frameDesc;
                            row.Cells[2].Value = $"Data: {size} bytes";
                            row.Tag = new FrameRef { FrameId = frameType, Index = i, Signature = AudioGenieGate.FrameSignature(frameType, i) };
                        }
                    } else {
                        for (short i = 1; i <= count; i++) {
                            var row = dgvTagData.Rows.Add();
                            row.Cells[0].Value = frameIdStr;
                            row.Cells[1].Value = frameDesc;
                            row.Cells[2].Value = "[Binary Data]";
                            row.Tag = new FrameRef { FrameId = frameType, Index = i, Signature = AudioGenieGate.FrameSignature(frameType, i) };
                        }
                    }
                } else if (frameIdStr == "TXXX") {
                    // Each user text frame shows its own description when it has one, and the
                    // generic frame description otherwise.
                    for (short i = 1; i <= count; i++) {
                        string desc = AudioGenie4.ID3V2GetUserTextDescription(i) ?? "";
                        string val = AudioGenie4.ID3V2GetUserText(i) ?? "";
                        var row = dgvTagData.Rows.Add();
                        row.Cells[0].Value = frameIdStr;
                        row.Cells[1].Value = string.IsNullOrEmpty(desc) ? frameDesc : desc;
                        row.Cells[2].Value = val;
                        row.Tag = new FrameRef { FrameId = frameType, Index = i, Signature = AudioGenieGate.FrameSignature(frameType, i) };
                    }
                } else if (frameIdStr == "COMM") {
                    for (short i = 1; i <= count; i++) {
                        string desc = AudioGenie4.ID3V2GetCommentDescription(i) ?? "";
                        string val = AudioGenie4.ID3V2GetComment(i) ?? "";
                        var row = dgvTagData.Rows.Add();
                        row.Cells[0].Value = frameIdStr;
                        row.Cells[1].Value = string.IsNullOrEmpty(desc) ? frameDesc : desc;
                        row.Cells[2].Value = val;
                        row.Tag = new FrameRef { FrameId = frameType, Index = i, Signature = AudioGenieGate.FrameSignature(frameType, i) };
                    }
                } else {
                    frameValue = AudioGenie4.ID3V2GetTextFrame(frameType) ?? "";
                    var row = dgvTagData.Rows.Add();
                    row.Cells[0].Value = frameIdStr;
                    row.Cells[1].Value = frameDesc;
                    row.Cells[2].Value = frameValue;
                    row.Tag = new FrameRef { FrameId = frameType, Index = 1, Signature = AudioGenieGate.FrameSignature(frameType, 1) };
                }
            }
        }

        /// <summary>
        /// Identifies the frame behind a tag-grid row: the enum value, a 1-based instance index,
        /// and the signature taken when the grid was filled.
        /// </summary>
        private class FrameRef
        {
            public ID3V2FRAMES FrameId;
            public short Index;
            // Layout fingerprint; a delete is refused when it no longer matches.
            public string Signature = "";
        }

        private void btnRemoveFrame_Click(object sender, EventArgs e)
        {
            WithPlayerStopped(RemoveFrame);
        }

        /// <summary>
        /// Re-analyzes the locked file and refuses the remove if the row's signature no longer
        /// matches. COMM and APIC are removed by deleting every frame of that type and re-adding
        /// the others. Any other type is deleted by index. A save follows only when nothing has set
        /// an error.
        /// </summary>
        private void RemoveFrame()
        {
            if (!IsLocked || string.IsNullOrEmpty(txtFile.Text)) return;
            if (dgvTagData.CurRow == null) return;

            if (dgvTagData.CurRow.Tag is FrameRef fRef) {
                string errorMessage = null;

                lock (AudioGenieGate.Sync) {
                    // The file is analyzed again because the library state may hold another file,
                    // or an older view of this one, since the grid was filled.
                    if (AudioGenie4.AUDIOAnalyzeFile(txtFile.Text) <= 0) {
                        errorMessage = "The file could not be read: " + AudioGenieGate.LastError();
                    }
                    else if (AudioGenieGate.FrameSignature(fRef.FrameId, fRef.Index) != fRef.Signature) {
                        // The row no longer names the frame it was loaded from; refuse and reload.
                        errorMessage = "The tag changed since it was loaded, so nothing was removed. "
                                     + "It has been reloaded: check the frame and try again.";
                        PopulateGrids();
                        lblStatus.Text = "Reloaded: the tag had changed";
                    }
                    else {
                        // Comment descriptions are compared case-insensitively, and a missing
                        // description counts as empty. Any duplicate among the kept comments blocks
                        // the rewrite, because adding the comments back would merge them. The check
                        // runs only for COMM, and nothing is changed when it trips.
                        bool sharedDescription = fRef.FrameId == ID3V2FRAMES.ID3F_COMM
                            && AudioGenieGate.CommentsShareDescription(fRef.Index);

                        if (sharedDescription) {
                            errorMessage = "Two comments share a description; rewriting the comments would merge them.";
                        }
                        else {
                        // For example, with three comments and index 2 chosen, comments 1 and 3
                        // are copied out, every COMM frame is deleted, and the two copies are
                        // added back. A missing language becomes "eng".
                        if (fRef.FrameId == ID3V2FRAMES.ID3F_COMM) {
                            var keep = new System.Collections.Generic.List<System.Tuple<string, string, string>>();
                            short commentCount = AudioGenie4.ID3V2GetFrameCount(fRef.FrameId);
                            for (short i = 1; i <= commentCount; i++) {
                                if (i == fRef.Index) continue;
                                keep.Add(System.Tuple.Create(
                                    AudioGenie4.ID3V2GetCommentLanguage(i) ?? "eng",
                                    AudioGenie4.ID3V2GetCommentDescription(i) ?? "",
                                    AudioGenie4.ID3V2GetComment(i) ?? ""));
                            }
                            AudioGenie4.ID3V2DeleteAllFrames(fRef.FrameId);
                            foreach (var c in keep)
                                AudioGenie4.ID3V2AddComment(c.Item1, c.Item2, c.Item3);
                        }
                        else if (fRef.FrameId == ID3V2FRAMES.ID3F_APIC) {
                            // Read every other picture back as bytes, description and type,
                            // then rebuild them; a picture that cannot be read stops the rebuild.
                            var entries = new System.Collections.Generic.List<System.Tuple<byte[], string, short>>();
                            short pictureCount = AudioGenie4.ID3V2GetFrameCount(fRef.FrameId);
                            for (short i = 1; i <= pictureCount; i++) {
                                if (i == fRef.Index) continue;
                                byte[] data = AudioGenie4.ID3V2GetPictureArray(i);
                                string caption = AudioGenie4.ID3V2GetPictureDescription(i) ?? "";
                                short ptype = AudioGenie4.ID3V2GetPictureType(i);
                                // A picture that returns no bytes is left out of the entries and
                                // sets errorMessage. The loop still reads the rest, but the delete
                                // and rebuild below are then skipped.
                                if (data != null && data.Length > 0) {
                                    entries.Add(System.Tuple.Create(data, caption, ptype));
                                }
                                else {
                                    errorMessage = $"Picture {i} could not be read, and it would be lost when the pictures are rewritten.";
                                }
                            }
                            if (errorMessage == null) {
                                AudioGenie4.ID3V2DeleteAllFrames(fRef.FrameId);
                                AudioGenieGate.ReAddPictures(entries, Array.Empty<string>());
                            }
                        }
                        else {
                            // Frames other than COMM and APIC are deleted in place, by type and
                            // 1-based index.
                            AudioGenie4.ID3V2DeleteSelectedFrame(fRef.FrameId, fRef.Index);
                        }
                        }

                        // The save is attempted only when no earlier step set an error, so a
                        // refused rewrite never reaches the file.
                        if (errorMessage == null
                            && !AudioGenieGate.Succeeded(AudioGenie4.ID3V2SaveChangesToFile(txtFile.Text))) {
                            errorMessage = "Saving failed: " + AudioGenieGate.LastError();
                        }

                        // This runs whether or not the remove went through, so the fields, the
                        // grid and its new signatures come from the file as it now is.
                        AudioGenie4.AUDIOAnalyzeFile(txtFile.Text);
                        LoadFields();
                        PopulateGrids();
                        // The status shows the numeric enum value of the frame, not its
                        // four-letter ID.
                        lblStatus.Text = errorMessage == null
                            ? $"Removed frame ID {(uint)fRef.FrameId}"
                            : "Remove failed";
                    }
                }

                if (errorMessage != null)
                    frmFancyMessage.Show(errorMessage, "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btnAddFrame_Click(object sender, EventArgs e)
        {
            WithPlayerStopped(AddFrame);
        }

        /// <summary>
        /// The frame ID comes from the row chosen in the known-frame list, and the tag version is
        /// mapped from the combo text: "2.4" gives 4, "2.2" gives 2, anything else gives 3. After
        /// OK, the file is analyzed again so the fields and the grid show what it now holds.
        /// </summary>
        private void AddFrame()
        {
            if (!IsLocked || string.IsNullOrEmpty(txtFile.Text)) return;
            if (dgvFrames.CurRow == null) return;

            string selectedId = dgvFrames.CurRow.Cells["FrameID"].Value?.ToString() ?? "";
            using (frmAddFrame dlg = new frmAddFrame(txtFile.Text, this.BackColor, this.ForeColor, _themeName)) {
                dlg.PreSelectedFrameId = selectedId;
                dlg.NewTagVersion = (short)(cmbTagVersion.Text.Contains("2.4") ? 4 : (cmbTagVersion.Text.Contains("2.2") ? 2 : 3));
                if (dlg.ShowDialog(this) == DialogResult.OK) {
                    lock (AudioGenieGate.Sync) {
                        // After OK, the file is analyzed again so the fields and the grid show
                        // what it now holds.
                        AudioGenie4.AUDIOAnalyzeFile(txtFile.Text);
                        LoadFields();
                        PopulateGrids();
                    }
                    lblStatus.Text = "Added frame " + selectedId;
                }
            }
        }

        /// <summary>
        /// _loaded is null whenever the lock ended in a version mismatch or a read failure, so this
        /// guard also blocks saving into a tag that was never loaded.
        /// </summary>
        private void btnApply_Click(object sender, EventArgs e)
        {
            if (!IsLocked || _loaded == null) {
                frmFancyMessage.Show("Lock a file first.", "Tag Test", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (string.IsNullOrEmpty(txtFile.Text) || !File.Exists(txtFile.Text)) return;

            // Compare against what was loaded, not what the file holds now; the
            // file only matches once the Save below has actually written.
            var changed = new List<TextBox>();
            // For example, if only the year box differs from its snapshot, changed holds just
            // txtYear, and Apply writes that one property.
            foreach (var (box, value) in _loaded)
                if (box.Text != value) changed.Add(box);

            if (changed.Count == 0) {
                lblStatus.Text = "No change to save.";
                return;
            }

            // The diff is taken before the player is paused, so an unchanged form never interrupts
            // playback.
            WithPlayerStopped(() => Apply(changed));
        }

        /// <summary>
        /// Writes only the boxes listed in changed, so fields the user did not touch keep whatever
        /// the file holds now.
        /// </summary>
        private void Apply(List<TextBox> changed)
        {
            string errorMessage = null;

            lock (AudioGenieGate.Sync) {
                if (AudioGenie4.AUDIOAnalyzeFile(txtFile.Text) <= 0) {
                    errorMessage = "The file could not be read: " + AudioGenieGate.LastError();
                }
                else {
                    // The same mapping as AddFrame: "2.4" gives 4, "2.2" gives 2, anything else
                    // gives 3.
                    short targetVer = 3;
                    if (cmbTagVersion.Text.Contains("2.4")) targetVer = 4;
                    else if (cmbTagVersion.Text.Contains("2.2")) targetVer = 2;

                    // A new tag is given the chosen version before any field is set; an existing
                    // tag keeps its own format.
                    if (!AudioGenie4.ID3V2Exists()) {
                        AudioGenie4.ID3V2SetFormatAndEncoding(targetVer, 1);
                    }

                    if (changed.Contains(txtTitle))  AudioGenie4.ID3V2Title  = txtTitle.Text;
                    if (changed.Contains(txtArtist)) AudioGenie4.ID3V2Artist = txtArtist.Text;
                    if (changed.Contains(txtAlbum))  AudioGenie4.ID3V2Album  = txtAlbum.Text;
                    if (changed.Contains(txtTrack))  AudioGenie4.ID3V2Track  = txtTrack.Text;
                    if (changed.Contains(txtYear))   AudioGenie4.ID3V2Year   = txtYear.Text;
                    if (changed.Contains(txtGenre))  AudioGenie4.ID3V2Genre  = txtGenre.Text;

                    if (!AudioGenieGate.Succeeded(AudioGenie4.ID3V2SaveChangesToFile(txtFile.Text))) {
                        errorMessage = "Saving failed: " + AudioGenieGate.LastError();
                    }
                    // On failure the old snapshot is kept, so the edits still count as changed and
                    // a second Apply writes them again. The grid is rebuilt either way.
                    if (AudioGenie4.AUDIOAnalyzeFile(txtFile.Text) > 0 && errorMessage == null) {
                        LoadFields(); // reload, so the next save diffs against the committed state
                    }
                    PopulateGrids();
                    lblStatus.Text = errorMessage == null
                        ? $"Save OK - {Path.GetFileName(txtFile.Text)} [{cmbTagVersion.Text}]"
                        : "Save FAILED - " + Path.GetFileName(txtFile.Text);
                }
            }

            if (errorMessage != null)
                frmFancyMessage.Show(errorMessage, "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Disposes the designer container when one was created, then lets the base form release
        /// its handle.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Controls built in InitializeComponent; the field names are used throughout the handlers
        /// above, so renaming one means updating both places.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private Panel pnlTop;
        private Label lblFile;
        private TextBox txtFile;
        private FluentButton btnBrowse;
        private Label lblTagVersion;
        private ComboBox cmbTagVersion;
        private FluentButton btnLock;
        private FluentStatusStrip statusStrip1;
        private ToolStripStatusLabel lblStatus;
        private Panel pnlBody;
        private Label lblWarning;
        private Panel pnlRight;
        private Panel pnlRightBottom;
        private iGrid dgvTagData;
        private FluentButton btnRemoveFrame;
        private Panel pnlLeft;
        private Panel pnlLeftTop;
        private Panel pnlLeftBottom;
        private Label lblFrames;
        private iGrid dgvFrames;
        private Label lblTitle;
        private TextBox txtTitle;
        private Label lblArtist;
        private TextBox txtArtist;
        private Label lblAlbum;
        private TextBox txtAlbum;
        private Label lblTrack;
        private TextBox txtTrack;
        private Label lblYear;
        private TextBox txtYear;
        private Label lblGenre;
        private TextBox txtGenre;
        private FluentButton btnApply;
        private FluentButton btnAddFrame;

        /// <summary>
        /// Builds the layout: a top bar for the file and the version, a body with a left panel (six
        /// edit boxes over the known-frame grid) and a right panel holding the tag grid, and a
        /// status strip. The edit boxes are placed 26 pixels apart, starting at y=10. The docked
        /// controls are added in an order that lets Fill take what Top, Bottom, Left and Right
        /// leave over.
        /// </summary>
        private void InitializeComponent()
        {
            pnlTop = new Panel();
            btnLock = new FluentButton();
            cmbTagVersion = new ComboBox();
            lblTagVersion = new Label();
            btnBrowse = new FluentButton();
            txtFile = new TextBox();
            lblFile = new Label();
            statusStrip1 = new FluentStatusStrip();
            lblStatus = new ToolStripStatusLabel();
            pnlBody = new Panel();
            lblWarning = new Label();
            pnlRight = new Panel();
            pnlRightBottom = new Panel();
            dgvTagData = new iGrid();
            btnRemoveFrame = new FluentButton();
            pnlLeft = new Panel();
            pnlLeftTop = new Panel();
            lblTitle = new Label();
            txtTitle = new TextBox();
            lblArtist = new Label();
            txtArtist = new TextBox();
            lblAlbum = new Label();
            txtAlbum = new TextBox();
            lblTrack = new Label();
            txtTrack = new TextBox();
            lblYear = new Label();
            txtYear = new TextBox();
            lblGenre = new Label();
            txtGenre = new TextBox();
            btnApply = new FluentButton();
            pnlLeftBottom = new Panel();
            lblFrames = new Label();
            dgvFrames = new iGrid();
            btnAddFrame = new FluentButton();
            pnlTop.SuspendLayout();
            statusStrip1.SuspendLayout();
            pnlBody.SuspendLayout();
            pnlRight.SuspendLayout();
            pnlRightBottom.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)dgvTagData).BeginInit();
            pnlLeft.SuspendLayout();
            pnlLeftTop.SuspendLayout();
            pnlLeftBottom.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)dgvFrames).BeginInit();
            this.SuspendLayout();

            // pnlTop
            pnlTop.Controls.Add(btnLock);
            pnlTop.Controls.Add(cmbTagVersion);
            pnlTop.Controls.Add(lblTagVersion);
            pnlTop.Controls.Add(btnBrowse);
            pnlTop.Controls.Add(txtFile);
            pnlTop.Controls.Add(lblFile);
            pnlTop.Dock = DockStyle.Top;
            pnlTop.Location = new Point(0, 0);
            pnlTop.Name = "pnlTop";
            pnlTop.Size = new Size(950, 60);
            pnlTop.TabIndex = 0;

            // btnLock
            btnLock.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnLock.Location = new Point(863, 12);
            btnLock.Name = "btnLock";
            btnLock.Size = new Size(75, 24);
            btnLock.TabIndex = 5;
            btnLock.Text = "Lock File";
            btnLock.UseVisualStyleBackColor = true;
            btnLock.Click += new EventHandler(btnLock_Click);

            // cmbTagVersion
            cmbTagVersion.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            cmbTagVersion.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbTagVersion.FormattingEnabled = true;
            cmbTagVersion.Location = new Point(736, 12);
            cmbTagVersion.Name = "cmbTagVersion";
            cmbTagVersion.Size = new Size(121, 23);
            cmbTagVersion.TabIndex = 4;

            // lblTagVersion
            lblTagVersion.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            lblTagVersion.AutoSize = true;
            lblTagVersion.Location = new Point(662, 16);
            lblTagVersion.Name = "lblTagVersion";
            lblTagVersion.Size = new Size(68, 15);
            lblTagVersion.TabIndex = 3;
            lblTagVersion.Text = "Tag Version";

            // btnBrowse
            btnBrowse.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnBrowse.Location = new Point(624, 12);
            btnBrowse.Name = "btnBrowse";
            btnBrowse.Size = new Size(32, 24);
            btnBrowse.TabIndex = 2;
            btnBrowse.Text = "...";
            btnBrowse.UseVisualStyleBackColor = true;
            btnBrowse.Click += new EventHandler(btnBrowse_Click);

            // txtFile
            txtFile.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtFile.Location = new Point(47, 13);
            txtFile.Name = "txtFile";
            txtFile.ReadOnly = true;
            txtFile.Size = new Size(571, 23);
            txtFile.TabIndex = 1;

            // lblFile
            lblFile.AutoSize = true;
            lblFile.Location = new Point(12, 16);
            lblFile.Name = "lblFile";
            lblFile.Size = new Size(28, 15);
            lblFile.TabIndex = 0;
            lblFile.Text = "File:";

            // statusStrip1
            statusStrip1.Items.AddRange(new ToolStripItem[] { lblStatus });
            statusStrip1.Location = new Point(0, 528);
            statusStrip1.Name = "statusStrip1";
            statusStrip1.Size = new Size(950, 22);
            statusStrip1.TabIndex = 1;
            statusStrip1.Text = "statusStrip1";

            // lblStatus
            lblStatus.Name = "lblStatus";
            lblStatus.Size = new Size(39, 17);
            lblStatus.Text = "Ready";

            // pnlBody
            pnlBody.Dock = DockStyle.Fill;
            pnlBody.Controls.Add(lblWarning);
            pnlBody.Controls.Add(pnlRight);
            pnlBody.Controls.Add(pnlLeft);
            pnlBody.Location = new Point(0, 60);
            pnlBody.Name = "pnlBody";
            pnlBody.Size = new Size(950, 468);
            pnlBody.TabIndex = 2;

            // pnlRight
            pnlRight.Dock = DockStyle.Fill;
            pnlRight.Controls.Add(dgvTagData);
            pnlRight.Controls.Add(pnlRightBottom);
            pnlRight.Padding = new Padding(5, 5, 5, 5);

            // lblWarning
            lblWarning.Dock = DockStyle.Fill;
            lblWarning.TextAlign = ContentAlignment.MiddleCenter;
            lblWarning.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
            lblWarning.ForeColor = Color.IndianRed;
            lblWarning.Text = "The selected file has a tagged version that does not match the target version!";
            lblWarning.Visible = false;

            // dgvTagData
            dgvTagData.Dock = DockStyle.Fill;
            dgvTagData.Location = new Point(350, 0);
            dgvTagData.Name = "dgvTagData";
            dgvTagData.ReadOnly = true;
            dgvTagData.Size = new Size(600, 468);
            dgvTagData.TabIndex = 4;

            // pnlRightBottom
            pnlRightBottom.Dock = DockStyle.Bottom;
            pnlRightBottom.Height = 35;
            pnlRightBottom.Controls.Add(btnRemoveFrame);

            // btnRemoveFrame
            btnRemoveFrame.Dock = DockStyle.Right;
            btnRemoveFrame.Width = 120;
            btnRemoveFrame.Text = "Remove Frame";
            btnRemoveFrame.UseVisualStyleBackColor = true;
            btnRemoveFrame.Click += new EventHandler(btnRemoveFrame_Click);

            // pnlLeft
            pnlLeft.Dock = DockStyle.Left;
            pnlLeft.Width = 350;
            pnlLeft.Controls.Add(pnlLeftBottom);
            pnlLeft.Controls.Add(pnlLeftTop);

            // pnlLeftTop
            pnlLeftTop.Dock = DockStyle.Top;
            pnlLeftTop.Height = 195;
            pnlLeftTop.Controls.Add(lblTitle);
            pnlLeftTop.Controls.Add(txtTitle);
            pnlLeftTop.Controls.Add(lblArtist);
            pnlLeftTop.Controls.Add(txtArtist);
            pnlLeftTop.Controls.Add(lblAlbum);
            pnlLeftTop.Controls.Add(txtAlbum);
            pnlLeftTop.Controls.Add(lblTrack);
            pnlLeftTop.Controls.Add(txtTrack);
            pnlLeftTop.Controls.Add(lblYear);
            pnlLeftTop.Controls.Add(txtYear);
            pnlLeftTop.Controls.Add(lblGenre);
            pnlLeftTop.Controls.Add(txtGenre);
            pnlLeftTop.Controls.Add(btnApply);

            int top = 10;
            int rowStep = 26;
            lblTitle.Location = new Point(15, top + 3);
            lblTitle.AutoSize = true;
            lblTitle.Text = "Title:";
            txtTitle.Location = new Point(70, top);
            txtTitle.Width = 260;
            top += rowStep;
            lblArtist.Location = new Point(15, top + 3);
            lblArtist.AutoSize = true;
            lblArtist.Text = "Artist:";
            txtArtist.Location = new Point(70, top);
            txtArtist.Width = 260;
            top += rowStep;
            lblAlbum.Location = new Point(15, top + 3);
            lblAlbum.AutoSize = true;
            lblAlbum.Text = "Album:";
            txtAlbum.Location = new Point(70, top);
            txtAlbum.Width = 260;
            top += rowStep;
            lblTrack.Location = new Point(15, top + 3);
            lblTrack.AutoSize = true;
            lblTrack.Text = "Track:";
            txtTrack.Location = new Point(70, top);
            txtTrack.Width = 260;
            top += rowStep;
            lblYear.Location = new Point(15, top + 3);
            lblYear.AutoSize = true;
            lblYear.Text = "Year:";
            txtYear.Location = new Point(70, top);
            txtYear.Width = 260;
            top += rowStep;
            lblGenre.Location = new Point(15, top + 3);
            lblGenre.AutoSize = true;
            lblGenre.Text = "Genre:";
            txtGenre.Location = new Point(70, top);
            txtGenre.Width = 260;
            top += rowStep;

            // btnApply
            btnApply.Location = new Point(70, top);
            btnApply.Name = "btnApply";
            btnApply.Size = new Size(100, 24);
            btnApply.TabIndex = 6;
            btnApply.Text = "Apply";
            btnApply.UseVisualStyleBackColor = true;
            btnApply.Click += new EventHandler(btnApply_Click);

            // pnlLeftBottom
            pnlLeftBottom.Dock = DockStyle.Fill;
            pnlLeftBottom.Controls.Add(dgvFrames);
            pnlLeftBottom.Controls.Add(lblFrames);
            pnlLeftBottom.Controls.Add(btnAddFrame);
            pnlLeftBottom.Padding = new Padding(5);

            // lblFrames
            lblFrames.Dock = DockStyle.Top;
            lblFrames.AutoSize = false;
            lblFrames.Height = 20;
            lblFrames.Text = "Known Frame Dictionary:";
            lblFrames.Font = new Font("Segoe UI", 9f, FontStyle.Bold);

            // dgvFrames
            dgvFrames.Dock = DockStyle.Fill;
            dgvFrames.Location = new Point(5, 25);
            dgvFrames.Name = "dgvFrames";
            dgvFrames.ReadOnly = true;
            dgvFrames.Size = new Size(340, 248);
            dgvFrames.TabIndex = 5;

            // btnAddFrame
            btnAddFrame.Dock = DockStyle.Bottom;
            btnAddFrame.Height = 30;
            btnAddFrame.Text = "Add Frame";
            btnAddFrame.UseVisualStyleBackColor = true;
            btnAddFrame.Click += new EventHandler(btnAddFrame_Click);

            // frmTagTest
            this.AutoScaleDimensions = new SizeF(7f, 15f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(950, 550);
            this.Controls.Add(pnlBody);
            this.Controls.Add(statusStrip1);
            this.Controls.Add(pnlTop);
            this.Name = "frmTagTest";
            this.Text = "Compatibility Test Tool";
            pnlTop.ResumeLayout(false);
            pnlTop.PerformLayout();
            statusStrip1.ResumeLayout(false);
            statusStrip1.PerformLayout();
            pnlBody.ResumeLayout(false);
            pnlRight.ResumeLayout(false);
            pnlRightBottom.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)dgvTagData).EndInit();
            pnlLeft.ResumeLayout(false);
            pnlLeftTop.ResumeLayout(false);
            pnlLeftTop.PerformLayout();
            pnlLeftBottom.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)dgvFrames).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
