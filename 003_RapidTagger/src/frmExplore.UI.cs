/*
 * Builds the hidden right-hand search sidebar of the explorer window and keeps the file list sized
 * beside it. InitializeRightPanels creates four docked tagging panels (Discogs, MusicBrainz
 * search, MusicBrainz tools, Ixrario) whose buttons open modal search, batch or cover-art dialogs.
 * Each dialog receives pause and resume callbacks for writing tags, and afterwards the grid rows
 * and metadata cards are refreshed. A "Search Online" toggle in pnlSearch shows or hides the
 * sidebar and its splitter. BalanceSplitPanels then gives half of the remaining client width to
 * pnlFileList.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using TenTec.Windows.iGridLib;
namespace RapidTagger
{
    public partial class frmExplore
    {
        /// <summary>
        /// Must run after the designer controls exist, because it reorders menuStrip1, pnlTopBar,
        /// pnlBody and the other designer controls in the z-order and adds btnSearchOnline to
        /// pnlSearch. The sidebar and its splitter start invisible and only appear through the
        /// btnSearchOnline toggle.
        /// </summary>
        private void InitializeRightPanels()
        {
            pnlRightSide = new Panel { Width = 300, Dock = DockStyle.Right, Visible = false };
            splRight = new Splitter { Dock = DockStyle.Right, Width = 3, Visible = false };

            // Discogs Actions panel
            CreateTaggingPanel(out pnlDiscogs, "Discogs Search", DockStyle.Top);
            pnlDiscogs.Height = 139;

            // Every button in a panel is docked Bottom. WinForms docks the last-added control
            // first, so the control added last in each panel ends up lowest. In this Discogs panel
            // the 20-pixel spacer sits at the bottom, Progressive is above it, then the 12-pixel
            // spacer, and Quick Search is at the top.
            var btnProgressiveDC = new RoundedButton { Text = "Progressive Search Discogs", Dock = DockStyle.Bottom, Height = ListRowHeight, Cursor = Cursors.Hand };
            btnProgressiveDC.Click += (s, e) =>
            {
                // Every single-file search handler uses the same two guards. It stops when no
                // search target is selected, and it stops when SettleTagEditorBefore refuses for
                // the selected path. Only after both pass does it open the dialog modally.
                if (!SearchTargetSelected()) return;
                if (!SettleTagEditorBefore(txtSelected.Text)) return;
                using (var frm = new frmSearchDCProgressive(txtSelected.Text)) {
                    frm.LinkImage = imgPng16.Images[4];
                    // The path is copied into a local before the callbacks are built, so
                    // PausePlayer and ResumePlayer always act on the file the dialog was opened
                    // for. ResumePlayer passes the playback position back to ResumeAfterTagWrite.
                    string tagFile = txtSelected.Text;
                    frm.PausePlayer  = (() => PauseForTagWrite(tagFile));
                    frm.ResumePlayer = ((pos) => ResumeAfterTagWrite(tagFile, pos));
                    // The grid row and metadata cards are refreshed only when the dialog closes
                    // with OK. Cancel leaves the displayed data untouched.
                    if (frm.ShowDialog(this) == DialogResult.OK) { UpdateGridRow(txtSelected.Text); UpdateMetadataCards(txtSelected.Text); }
                }
            };

            var btnQuickDC = new RoundedButton { Text = "Quick Search Discogs", Dock = DockStyle.Bottom, Height = ListRowHeight, Cursor = Cursors.Hand };
            btnQuickDC.Click += (s, e) =>
            {
                if (!SearchTargetSelected()) return;
                if (!SettleTagEditorBefore(txtSelected.Text)) return;
                using (var frm = new frmSearchDCQuick(txtSelected.Text)) {
                    string tagFile = txtSelected.Text;
                    frm.PausePlayer  = (() => PauseForTagWrite(tagFile));
                    frm.ResumePlayer = ((pos) => ResumeAfterTagWrite(tagFile, pos));
                    if (frm.ShowDialog(this) == DialogResult.OK) { UpdateGridRow(txtSelected.Text); UpdateMetadataCards(txtSelected.Text); }
                }
            };

            var spcDC1 = new Panel { Dock = DockStyle.Bottom, Height = 12 };
            var spcDC2 = new Panel { Dock = DockStyle.Bottom, Height = 20 };

            pnlDiscogs.Controls.Add(btnQuickDC);
            pnlDiscogs.Controls.Add(spcDC1);
            pnlDiscogs.Controls.Add(btnProgressiveDC);
            pnlDiscogs.Controls.Add(spcDC2);

            // MusicBrainz Actions panel
            CreateTaggingPanel(out pnlMusicBrainz, "MusicBrainz Search", DockStyle.Top);
            pnlMusicBrainz.Height = 181;

            // MusicBrainz Tools panel
            CreateTaggingPanel(out pnlMusicBrainzTools, "MusicBrainz Tools", DockStyle.Top);
            pnlMusicBrainzTools.Height = 139;

            var btnBatchAudio = new RoundedButton { Text = "Batch Audio Search", Dock = DockStyle.Bottom, Height = ListRowHeight, Cursor = Cursors.Hand };
            // Async lambda, so the grid refresh after the batch dialog can be awaited without
            // blocking the UI thread.
            btnBatchAudio.Click += async (s, e) =>
            {
                var mp3Paths = new List<string>();
                // Loops over the grid's row count but reads paths from _virtualRows, guarded by
                // its count. Rows beyond _virtualRows give null and are skipped. Only files whose
                // extension is .mp3, compared case-insensitively, are collected.
                for (int i = 0; i < fGrid.Rows.Count; i++)
                {
                        string p = _virtualRows.Count > i ? _virtualRows[i].Path : null;
                    if (p != null && Path.GetExtension(p).Equals(".mp3", StringComparison.OrdinalIgnoreCase))
                        mp3Paths.Add(p);
                }
                if (mp3Paths.Count == 0)
                {
                    frmFancyMessage.Show("No MP3 files are loaded in the grid.", "No Files", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Passing null settles the tag editor without naming one target file, since the
                // batch covers many files.
                if (!SettleTagEditorBefore(null)) return;
                // The callbacks are passed as method groups rather than lambdas bound to one path,
                // so the batch dialog can pause and resume around whichever file it is writing.
                using (var frm = new frmSearchMBAudioBatch(mp3Paths, PauseForTagWrite, ResumeAfterTagWrite))
                {
                    frm.ShowDialog(this);
                    // Only the files the dialog reports in UpdatedFiles are reloaded. The cards
                    // are refreshed only when some file is currently selected.
                    if (frm.TagUpdated)
                    {
                        await UpdateGridRowsAsync(frm.UpdatedFiles);
                        if (!string.IsNullOrEmpty(txtSelected.Text))
                            UpdateMetadataCards(txtSelected.Text);
                    }
                }
            };

            var btnAudioMB = new RoundedButton { Text = "Audio Search MusicBrainz", Dock = DockStyle.Bottom, Height = ListRowHeight, Cursor = Cursors.Hand };
            btnAudioMB.Click += (s, e) => { ExecuteAudioSearch(txtSelected.Text); };

            var btnCoverWiz = new RoundedButton { Text = "Cover Art Wizard", Dock = DockStyle.Bottom, Height = ListRowHeight, Cursor = Cursors.Hand };
            btnCoverWiz.Click += async (s, e) =>
            {
                var mp3Paths = new List<string>();
                // initIdx becomes the position of the selected file within the MP3-only list, not
                // within the grid. For example, with grid rows a.mp3, b.flac, c.mp3 and c.mp3
                // selected, the index is 1. If the selected file is not among the MP3 paths,
                // initIdx stays 0.
                int initIdx = 0;
                for (int i = 0; i < fGrid.Rows.Count; i++)
                {
                        string p = _virtualRows.Count > i ? _virtualRows[i].Path : null;
                    if (p != null && Path.GetExtension(p).Equals(".mp3", StringComparison.OrdinalIgnoreCase))
                    {
                        if (p.Equals(txtSelected.Text, StringComparison.OrdinalIgnoreCase))
                            initIdx = mp3Paths.Count;
                        mp3Paths.Add(p);
                    }
                }
                if (mp3Paths.Count == 0)
                {
                    frmFancyMessage.Show("No MP3 files are loaded in the grid.", "No Files", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Lists of 10,000 or more MP3 files are refused before any dialog opens.
                if (mp3Paths.Count >= 10000)
                {
                    frmFancyMessage.Show($"The Cover Art Wizard does not support file lists this large.\nYou have {mp3Paths.Count:N0} files loaded. Please reduce the number of files and try again.", "Too Many Files", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                List<string> selectedFiles;
                int selectedIndexInPage;
                // From 40 files upward, frmPageSelector first narrows the list to a page and
                // translates the start index into that page. Cancelling the selector aborts the
                // whole wizard. Below 40, the full list and initIdx are used directly.
                if (mp3Paths.Count >= 40)
                {
                    using (var frmPage = new frmPageSelector(mp3Paths, initIdx))
                    {
                        if (frmPage.ShowDialog(this) != DialogResult.OK) return;
                        selectedFiles = frmPage.SelectedFiles;
                        selectedIndexInPage = frmPage.SelectedIndexInPage;
                    }
                }
                else
                {
                    selectedFiles = mp3Paths;
                    selectedIndexInPage = initIdx;
                }

                if (!SettleTagEditorBefore(null)) return;
                using (var frm = new frmCoverWizard(selectedFiles, selectedIndexInPage))
                {
                    frm.PausePlayer  = PauseForTagWrite;
                    frm.ResumePlayer = ResumeAfterTagWrite;
                    frm.ShowDialog(this);
                    // On ArtUpdated, every file handed to the wizard is reloaded, not just the
                    // ones actually changed.
                    if (frm.ArtUpdated)
                    {
                        await UpdateGridRowsAsync(selectedFiles);
                        if (!string.IsNullOrEmpty(txtSelected.Text))
                            UpdateMetadataCards(txtSelected.Text);
                    }
                }
            };

            var spcMBT1 = new Panel { Dock = DockStyle.Bottom, Height = 12 };
            var spcMBT2 = new Panel { Dock = DockStyle.Bottom, Height = 20 };

            pnlMusicBrainzTools.Controls.Add(btnBatchAudio);
            pnlMusicBrainzTools.Controls.Add(spcMBT1);
            pnlMusicBrainzTools.Controls.Add(btnCoverWiz);
            pnlMusicBrainzTools.Controls.Add(spcMBT2);

            // Same guard, callback and refresh pattern as the Discogs buttons. In the MusicBrainz
            // search panel, Audio Search ends up at the top and Progressive Search sits just above
            // the 20-pixel bottom spacer.
            var btnQuickMB = new RoundedButton { Text = "Quick Search MusicBrainz", Dock = DockStyle.Bottom, Height = ListRowHeight, Cursor = Cursors.Hand };
            btnQuickMB.Click += (s, e) =>
            {
                if (!SearchTargetSelected()) return;
                if (!SettleTagEditorBefore(txtSelected.Text)) return;
                using (var frm = new frmSearchMBQuick(txtSelected.Text)) {
                    string tagFile = txtSelected.Text;
                    frm.PausePlayer  = (() => PauseForTagWrite(tagFile));
                    frm.ResumePlayer = ((pos) => ResumeAfterTagWrite(tagFile, pos));
                    if (frm.ShowDialog(this) == DialogResult.OK) { UpdateGridRow(txtSelected.Text); UpdateMetadataCards(txtSelected.Text); }
                }
            };
            var btnProgMB = new RoundedButton { Text = "Progressive Search MusicBrainz", Dock = DockStyle.Bottom, Height = ListRowHeight, Cursor = Cursors.Hand };
            btnProgMB.Click += (s, e) =>
            {
                if (!SearchTargetSelected()) return;
                if (!SettleTagEditorBefore(txtSelected.Text)) return;
                using (var frm = new frmSearchMBProgressive(txtSelected.Text)) {
                    frm.LinkImage = imgPng16.Images[4];
                    string tagFile = txtSelected.Text;
                    frm.PausePlayer  = (() => PauseForTagWrite(tagFile));
                    frm.ResumePlayer = ((pos) => ResumeAfterTagWrite(tagFile, pos));
                    if (frm.ShowDialog(this) == DialogResult.OK) { UpdateGridRow(txtSelected.Text); UpdateMetadataCards(txtSelected.Text); }
                }
            };

            var spcMBS1 = new Panel { Dock = DockStyle.Bottom, Height = 12 };
            var spcMBS2 = new Panel { Dock = DockStyle.Bottom, Height = 12 };
            var spcMBS3 = new Panel { Dock = DockStyle.Bottom, Height = 20 };

            pnlMusicBrainz.Controls.Add(btnAudioMB);
            pnlMusicBrainz.Controls.Add(spcMBS1);
            pnlMusicBrainz.Controls.Add(btnQuickMB);
            pnlMusicBrainz.Controls.Add(spcMBS2);
            pnlMusicBrainz.Controls.Add(btnProgMB);
            pnlMusicBrainz.Controls.Add(spcMBS3);

            // Ixrario Search panel
            CreateTaggingPanel(out pnlIdCatalog, "Ixrario Search", DockStyle.Top);
            pnlIdCatalog.Height = 225;

            var btnSearchDances = new RoundedButton { Text = "Search Dances", Dock = DockStyle.Bottom, Height = ListRowHeight, Cursor = Cursors.Hand };
            btnSearchDances.Click += (s, e) =>
            {
                if (!SearchTargetSelected()) return;
                if (!SettleTagEditorBefore(txtSelected.Text)) return;
                using (var frm = new frmSearchDances(txtSelected.Text)) {
                    string tagFile = txtSelected.Text;
                    frm.PausePlayer  = (() => PauseForTagWrite(tagFile));
                    frm.ResumePlayer = ((pos) => ResumeAfterTagWrite(tagFile, pos));
                    if (frm.ShowDialog(this) == DialogResult.OK) { UpdateGridRow(txtSelected.Text); UpdateMetadataCards(txtSelected.Text); }
                }
            };

            var btnSearchDB = new RoundedButton { Text = "Search DJ Tracks", Dock = DockStyle.Bottom, Height = ListRowHeight, Cursor = Cursors.Hand };
            btnSearchDB.Click += (s, e) => {
                if (!SearchTargetSelected()) return;
                if (!SettleTagEditorBefore(txtSelected.Text)) return;
                using (var frm = new frmSearchIxrario(txtSelected.Text)) {
                    string tagFile = txtSelected.Text;
                    frm.PausePlayer  = (() => PauseForTagWrite(tagFile));
                    frm.ResumePlayer = ((pos) => ResumeAfterTagWrite(tagFile, pos));
                    if (frm.ShowDialog(this) == DialogResult.OK) { UpdateGridRow(txtSelected.Text); UpdateMetadataCards(txtSelected.Text); }
                }
            };

            // Added first to pnlIdCatalog, so it is docked last and sits at the top of the panel's
            // buttons. The account strip added afterwards is docked lowest.
            var btnAudioDB = new RoundedButton { Text = "Audio Search Ixrario", Dock = DockStyle.Bottom, Height = ListRowHeight, Cursor = Cursors.Hand };
            btnAudioDB.Click += (s, e) =>
            {
                if (!SearchTargetSelected()) return;
                if (!SettleTagEditorBefore(txtSelected.Text)) return;
                using (var frm = new frmSearchIxrarioAudio(txtSelected.Text))
                {
                    string tagFile = txtSelected.Text;
                    frm.PausePlayer  = (() => PauseForTagWrite(tagFile));
                    frm.ResumePlayer = ((pos) => ResumeAfterTagWrite(tagFile, pos));
                    if (frm.ShowDialog(this) == DialogResult.OK) { UpdateGridRow(txtSelected.Text); UpdateMetadataCards(txtSelected.Text); }
                }
            };

            var spcIDC1 = new Panel { Dock = DockStyle.Bottom, Height = 12 };
            var spcIDC2 = new Panel { Dock = DockStyle.Bottom, Height = 12 };
            var spcIDC3 = new Panel { Dock = DockStyle.Bottom, Height = 20 };

            pnlIdCatalog.Controls.Add(btnAudioDB);
            pnlIdCatalog.Controls.Add(spcIDC1);
            pnlIdCatalog.Controls.Add(btnSearchDances);
            pnlIdCatalog.Controls.Add(spcIDC2);
            pnlIdCatalog.Controls.Add(btnSearchDB);
            pnlIdCatalog.Controls.Add(spcIDC3);

            // Search accounts (login/logout) live inside the Ixrario section.
            pnlIdCatalog.Controls.Add(CreateSearchAccountStrip());

            // Ensure account panel is at the bottom of the dock order
            pnlSearchAccount.Dock = DockStyle.Bottom;

            // Fill panel
            var pnlFillRight = new Panel { Dock = DockStyle.Fill };
            // The Fill panel is added first so it is docked last and takes whatever height the
            // Top-docked panels leave free.
            pnlRightSide.Controls.Add(pnlFillRight);

            // Add docked panels to right side in reverse order so top panels are near top
            pnlRightSide.Controls.Add(pnlDiscogs);
            pnlRightSide.Controls.Add(pnlMusicBrainzTools);
            pnlRightSide.Controls.Add(pnlMusicBrainz);
            pnlRightSide.Controls.Add(pnlIdCatalog);

            // Provider selector at very top
            pnlRightSide.Controls.Add(CreateSearchProviderSelector());
            // Selects the first provider segment right after the selector is created, so the
            // sidebar opens with a defined provider choice.
            segProviders.SelectedIndex = 0;

            // The splitter is added before the sidebar so that both exist in Controls before the
            // SendToBack sequence below sets their final order.
            Controls.Add(splRight);
            Controls.Add(pnlRightSide);

            // ---- BringToFront / SendToBack für korrekte Z-Order ----
            if (splRight      != null) splRight.SendToBack();
            // Each SendToBack pushes a control behind everything sent before it, and the control
            // furthest back is docked first. As a result, menuStrip1 is docked outermost, followed
            // by pnlTopBar, the separator, statusStrip1, the folder list and splitter2, the file
            // list and splitter1, pnlRightSide and then splRight. splRight is docked inside
            // pnlRightSide, so it sits on the sidebar's left edge.
            if (pnlRightSide  != null) pnlRightSide.SendToBack();
            // System-Controls + Designer-Controls
            if (splitter1 != null)      splitter1.SendToBack();
            if (pnlFileList != null)    pnlFileList.SendToBack();
            if (splitter2 != null)      splitter2.SendToBack();
            if (pnlFolderList != null)  pnlFolderList.SendToBack();
            statusStrip1.SendToBack();
            if (pnlHeaderSeparator != null) pnlHeaderSeparator.SendToBack();
            pnlTopBar.SendToBack();
            menuStrip1.SendToBack();
            // pnlBody is brought to the front so it is docked after all the others and receives
            // only the leftover area.
            pnlBody.BringToFront();

            // ---- Toggle-Button für Online-Suche ganz rechts im pnlSearch ----
            btnSearchOnline = new CheckBox
            {
                Appearance        = Appearance.Button,
                Text              = " Search Online",
                TextAlign         = ContentAlignment.MiddleCenter,
                Size              = new System.Drawing.Size(140, 40),
                Anchor            = AnchorStyles.Top | AnchorStyles.Right,
                Location          = new System.Drawing.Point(pnlSearch.Width - 150, 12),
                FlatStyle         = FlatStyle.Flat,
                FlatAppearance    = { BorderSize = 0 },
                Image             = (imgPng32 != null && imgPng32.Images.Count > 0) ? imgPng32.Images[4] : null,
                TextImageRelation = TextImageRelation.ImageBeforeText,
                Cursor            = Cursors.Hand
            };
            // The checkbox's Checked state is the single source of truth for the sidebar. Both the
            // panel and its splitter follow it, and the widths are rebalanced every time it
            // toggles.
            btnSearchOnline.Click += (s, e) =>
            {
                bool show = btnSearchOnline.Checked;
                if (pnlRightSide != null) pnlRightSide.Visible = show;
                if (splRight != null)     splRight.Visible     = show;
                BalanceSplitPanels();
            };
            // The x position of pnlSearch.Width minus 150, with the Top|Right anchor, keeps a
            // 10-pixel gap between the 140-pixel button and the right edge as pnlSearch resizes.
            pnlSearch.Controls.Add(btnSearchOnline);
        }

        // -----------------------------------------------------------------
        // BalanceSplitPanels
        //
        // Verteilt die verfuegbare Clientbreite zwischen
        //   links:  pnlFolderList … wird hier NICHT angepasst
        //   mitte:  pnlFileList  (flexibel)
        //   rechts: pnlRightSide (nur wenn sichtbar)
        // -----------------------------------------------------------------
        private void BalanceSplitPanels()
        {
            // A minimized window reports a tiny client size, so balancing there would shrink the
            // file list. It is skipped instead.
            if (WindowState == FormWindowState.Minimized) return;

            // Zuerst existieren sichtbare Panel-Breiten aufsummieren
            int fixedW = 0;
            if (pnlFolderList != null && pnlFolderList.Visible)
                fixedW += pnlFolderList.Width + (splitter2?.Width ?? 0);
            if (pnlRightSide != null && pnlRightSide.Visible)
                fixedW += pnlRightSide.Width + (splRight?.Width ?? 0);
            // splitter1 is always counted, whether or not it is visible. The folder list and
            // sidebar count only while visible, each together with its own splitter.
            fixedW += splitter1?.Width ?? 0;

            int available = ClientSize.Width - fixedW;
            // When 50 pixels or fewer remain, the widths are left as they are rather than forcing
            // a tiny or negative width onto the file list.
            if (available <= 50) return;

            // Verbleibender Platz: die Haelfte fuer die Dateiliste
            if (pnlFileList != null)
            {
                // Integer division halves the remainder. For example, with a 1600-pixel client, a
                // 250-pixel folder list, a 300-pixel sidebar and three 3-pixel splitters, the
                // fixed width is 559. That leaves 1041 available, so the file list gets 520.
                pnlFileList.Width = available / 2;
            }
        }
    } // class frmExplore
} // namespace
