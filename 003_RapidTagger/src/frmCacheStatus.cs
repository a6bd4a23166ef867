/*
 * Reports how many .json files, and how much space, sit in four cache subfolders under
 * ApiCacheManager.BaseCacheDirectory, lets the user delete the .json files of one subfolder, and
 * edits the MusicBrainz mirror settings. The subfolder names are passed as plain strings, and the
 * same string must appear in UpdateStatus and in the matching click handler, because both combine
 * it with the base directory. On load the form reads the mirror settings from
 * SettingsManager.Current into its controls. The Close button writes them back and saves them.
 * After each clear, all four status lines are recomputed.
 */
using System;

namespace RapidTagger
{
    public class frmCacheStatus : ZoomForm
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label lblMBCacheTitle;
        private System.Windows.Forms.Label lblMBCacheStatus;
        private FluentButton btnClearMBCache;
        private System.Windows.Forms.Label lblDCCacheTitle;
        private System.Windows.Forms.Label lblDCCacheStatus;
        private FluentButton btnClearDCCache;
        private System.Windows.Forms.Label lblIDCacheTitle;
        private System.Windows.Forms.Label lblIDCacheStatus;
        private FluentButton btnClearIDCache;
        private System.Windows.Forms.Label lblAIDCacheTitle;
        private System.Windows.Forms.Label lblAIDCacheStatus;
        private FluentButton btnClearAIDCache;
        private FluentButton btnClose;
        private System.Windows.Forms.CheckBox chkUseMBMirror;
        private System.Windows.Forms.TextBox txtMBMirrorServer;
        private System.Windows.Forms.Label lblMBMirrorServer;

        /// <summary>
        /// Calls the base OnLoad first, which raises Load and fills the controls, and then centers
        /// the dialog on its owner.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            FormPlacement.CenterOnOwner(this);
        }

        public frmCacheStatus()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs through the Load event wired in InitializeComponent. The mirror text box and its
        /// label are enabled to match the stored checkbox state, so their starting state follows
        /// the setting rather than the designer default.
        /// </summary>
        private void frmCacheStatus_Load(object? sender, EventArgs e)
        {
            UpdateStatus();
            chkUseMBMirror.Checked = SettingsManager.Current.UseMBMirror;
            txtMBMirrorServer.Text = SettingsManager.Current.MBMirrorServer;
            txtMBMirrorServer.Enabled = chkUseMBMirror.Checked;
            lblMBMirrorServer.Enabled = chkUseMBMirror.Checked;
        }

        private void UpdateStatus()
        {
            UpdateSpecificCache("MusicBrainz", lblMBCacheStatus, btnClearMBCache);
            UpdateSpecificCache("Discogs", lblDCCacheStatus, btnClearDCCache);
            UpdateSpecificCache("Ixrario", lblIDCacheStatus, btnClearIDCache);
            UpdateSpecificCache("AcoustID", lblAIDCacheStatus, btnClearAIDCache);
        }

        /// <summary>
        /// Fills one status label and enables its clear button only when at least one readable
        /// .json file exists. A missing or unreadable folder disables the button and shows a
        /// message instead of a count.
        /// </summary>
        private void UpdateSpecificCache(string cacheName, System.Windows.Forms.Label statusLabel, System.Windows.Forms.Button clearButton)
        {
            string dir = System.IO.Path.Combine(ApiCacheManager.BaseCacheDirectory, cacheName);
            if (System.IO.Directory.Exists(dir))
            {
                string[] files;
                try
                {
                    files = System.IO.Directory.GetFiles(dir, "*.json");
                }
                catch (Exception ex)
                {
                    statusLabel.Text = $"Cache directory could not be read: {ex.Message}";
                    clearButton.Enabled = false;
                    return;
                }
                // A file whose length cannot be read is skipped and left out of both the count and
                // the size, so the shown count can be lower than files.Length.
                int count = 0;
                long size = 0;
                foreach (string file in files)
                {
                    try
                    {
                        size += new System.IO.FileInfo(file).Length;
                        count++;
                    }
                    catch { }
                }
                // Integer division rounds down, and the MB form is used only above 1 MB. For
                // example, 1,572,864 bytes shows "1 MB", exactly 1,048,576 bytes shows "1024 KB",
                // and 500 bytes shows "0 KB".
                string sizeStr = size > 1024 * 1024 ? $"{size / (1024 * 1024)} MB" : $"{size / 1024} KB";
                statusLabel.Text = $"{count} files found ({sizeStr})";
                clearButton.Enabled = count > 0;
            }
            else
            {
                statusLabel.Text = $"Cache directory not found.";
                clearButton.Enabled = false;
            }
        }

        /// <summary>
        /// Nothing is deleted unless the user answers Yes. A single file that fails to delete does
        /// not stop the loop.
        /// </summary>
        private void ClearSpecificCache(string cacheName)
        {
            if (frmFancyMessage.Show($"Are you sure you want to clear the {cacheName} cache?", "Clear Cache", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question, System.Windows.Forms.MessageBoxDefaultButton.Button1) == System.Windows.Forms.DialogResult.Yes)
            {
                try
                {
                    string dir = System.IO.Path.Combine(ApiCacheManager.BaseCacheDirectory, cacheName);
                    int failed = 0;
                    string? lastError = null;
                    if (System.IO.Directory.Exists(dir))
                    {
                        // An error while listing the folder is not caught per file, so it goes to
                        // the outer catch and the error dialog.
                        foreach (string file in System.IO.Directory.GetFiles(dir, "*.json"))
                        {
                            try
                            {
                                System.IO.File.Delete(file);
                            }
                            catch (Exception fileEx)
                            {
                                failed++;
                                // Only the first failure's message is kept for the warning, while
                                // failed counts all of them.
                                lastError ??= fileEx.Message;
                            }
                        }
                    }
                    // Refreshes all four rows before any result dialog appears, so the form
                    // already shows the new counts behind the message.
                    UpdateStatus();
                    if (failed == 0)
                        frmFancyMessage.Show($"{cacheName} cache cleared successfully.", "Success", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information, System.Windows.Forms.MessageBoxDefaultButton.Button1);
                    else
                        frmFancyMessage.Show($"{cacheName} cache cleared, but {failed} file{(failed != 1 ? "s" : "")} could not be deleted: {lastError}", "Clear Cache", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning, System.Windows.Forms.MessageBoxDefaultButton.Button1);
                }
                catch (Exception ex)
                {
                    frmFancyMessage.Show($"Error clearing {cacheName} cache: {ex.Message}", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error, System.Windows.Forms.MessageBoxDefaultButton.Button1);
                }
            }
        }

        private void btnClearMBCache_Click(object sender, EventArgs e)
        {
            ClearSpecificCache("MusicBrainz");
        }

        private void btnClearDCCache_Click(object sender, EventArgs e)
        {
            ClearSpecificCache("Discogs");
        }

        private void btnClearIDCache_Click(object sender, EventArgs e)
        {
            ClearSpecificCache("Ixrario");
        }

        private void btnClearAIDCache_Click(object sender, EventArgs e)
        {
            ClearSpecificCache("AcoustID");
        }

        private void chkUseMBMirror_CheckedChanged(object sender, EventArgs e)
        {
            txtMBMirrorServer.Enabled = chkUseMBMirror.Checked;
            lblMBMirrorServer.Enabled = chkUseMBMirror.Checked;
        }

        /// <summary>
        /// Trims the server text, and a blank value is replaced with a default that is also written
        /// back into the text box. The checkbox state is saved even when the server box is
        /// disabled.
        /// </summary>
        private void SaveMirrorSettings()
        {
            SettingsManager.Current.UseMBMirror = chkUseMBMirror.Checked;
            string server = txtMBMirrorServer.Text.Trim();
            if (string.IsNullOrEmpty(server))
            {
                server = "http://localhost:5000";
                txtMBMirrorServer.Text = server;
            }
            SettingsManager.Current.MBMirrorServer = server;
            SettingsManager.Save();
        }

        /// <summary>
        /// Within this form, this is the only path that calls SaveMirrorSettings, so a dialog
        /// closed another way keeps the previous mirror settings.
        /// </summary>
        private void btnClose_Click(object sender, EventArgs e)
        {
            SaveMirrorSettings();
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

        /// <summary>
        /// Builds and positions every control and wires the click, CheckedChanged and Load
        /// handlers. The status labels start as placeholder text until the Load handler replaces
        /// them.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblMBCacheTitle = new System.Windows.Forms.Label();
            this.lblMBCacheStatus = new System.Windows.Forms.Label();
            this.btnClearMBCache = new FluentButton();
            this.lblDCCacheTitle = new System.Windows.Forms.Label();
            this.lblDCCacheStatus = new System.Windows.Forms.Label();
            this.btnClearDCCache = new FluentButton();
            this.lblIDCacheTitle = new System.Windows.Forms.Label();
            this.lblIDCacheStatus = new System.Windows.Forms.Label();
            this.btnClearIDCache = new FluentButton();
            this.btnClose = new FluentButton();
            this.chkUseMBMirror = new System.Windows.Forms.CheckBox();
            this.txtMBMirrorServer = new System.Windows.Forms.TextBox();
            this.lblMBMirrorServer = new System.Windows.Forms.Label();
            this.lblAIDCacheTitle = new System.Windows.Forms.Label();
            this.lblAIDCacheStatus = new System.Windows.Forms.Label();
            this.btnClearAIDCache = new FluentButton();
            this.SuspendLayout();
            // 
            // lblMBCacheTitle
            // 
            this.lblMBCacheTitle.AutoSize = true;
            this.lblMBCacheTitle.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            this.lblMBCacheTitle.Location = new System.Drawing.Point(20, 20);
            this.lblMBCacheTitle.Name = "lblMBCacheTitle";
            this.lblMBCacheTitle.Size = new System.Drawing.Size(126, 15);
            this.lblMBCacheTitle.Text = "MusicBrainz Cache:";
            // 
            // lblMBCacheStatus
            // 
            this.lblMBCacheStatus.AutoSize = true;
            this.lblMBCacheStatus.Location = new System.Drawing.Point(20, 45);
            this.lblMBCacheStatus.Name = "lblMBCacheStatus";
            this.lblMBCacheStatus.Size = new System.Drawing.Size(148, 15);
            this.lblMBCacheStatus.Text = "Calculating status...";
            // 
            // btnClearMBCache
            // 
            this.btnClearMBCache.Location = new System.Drawing.Point(250, 40);
            this.btnClearMBCache.Name = "btnClearMBCache";
            this.btnClearMBCache.Size = new System.Drawing.Size(120, 25);
            this.btnClearMBCache.Text = "Clear MB Cache";
            this.btnClearMBCache.UseVisualStyleBackColor = true;
            this.btnClearMBCache.Click += new System.EventHandler(this.btnClearMBCache_Click);
            // 
            // lblDCCacheTitle
            // 
            this.lblDCCacheTitle.AutoSize = true;
            this.lblDCCacheTitle.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            this.lblDCCacheTitle.Location = new System.Drawing.Point(20, 140);
            this.lblDCCacheTitle.Name = "lblDCCacheTitle";
            this.lblDCCacheTitle.Size = new System.Drawing.Size(126, 15);
            this.lblDCCacheTitle.Text = "Discogs Cache:";
            // 
            // lblDCCacheStatus
            // 
            this.lblDCCacheStatus.AutoSize = true;
            this.lblDCCacheStatus.Location = new System.Drawing.Point(20, 165);
            this.lblDCCacheStatus.Name = "lblDCCacheStatus";
            this.lblDCCacheStatus.Size = new System.Drawing.Size(148, 15);
            this.lblDCCacheStatus.Text = "Calculating status...";
            // 
            // btnClearDCCache
            // 
            this.btnClearDCCache.Location = new System.Drawing.Point(250, 160);
            this.btnClearDCCache.Name = "btnClearDCCache";
            this.btnClearDCCache.Size = new System.Drawing.Size(120, 25);
            this.btnClearDCCache.Text = "Clear Discogs Cache";
            this.btnClearDCCache.UseVisualStyleBackColor = true;
            this.btnClearDCCache.Click += new System.EventHandler(this.btnClearDCCache_Click);
            // 
            // lblIDCacheTitle
            // 
            this.lblIDCacheTitle.AutoSize = true;
            this.lblIDCacheTitle.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            this.lblIDCacheTitle.Location = new System.Drawing.Point(20, 210);
            this.lblIDCacheTitle.Name = "lblIDCacheTitle";
            this.lblIDCacheTitle.Size = new System.Drawing.Size(126, 15);
            this.lblIDCacheTitle.Text = "catalog.ixrario.com:";
            // 
            // lblIDCacheStatus
            // 
            this.lblIDCacheStatus.AutoSize = true;
            this.lblIDCacheStatus.Location = new System.Drawing.Point(20, 235);
            this.lblIDCacheStatus.Name = "lblIDCacheStatus";
            this.lblIDCacheStatus.Size = new System.Drawing.Size(148, 15);
            this.lblIDCacheStatus.Text = "Calculating status...";
            // 
            // btnClearIDCache
            // 
            this.btnClearIDCache.Location = new System.Drawing.Point(250, 230);
            this.btnClearIDCache.Name = "btnClearIDCache";
            this.btnClearIDCache.Size = new System.Drawing.Size(120, 25);
            this.btnClearIDCache.Text = "Clear ID Cache";
            this.btnClearIDCache.UseVisualStyleBackColor = true;
            this.btnClearIDCache.Click += new System.EventHandler(this.btnClearIDCache_Click);
            // 
            // lblAIDCacheTitle
            // 
            this.lblAIDCacheTitle.AutoSize = true;
            this.lblAIDCacheTitle.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            this.lblAIDCacheTitle.Location = new System.Drawing.Point(20, 280);
            this.lblAIDCacheTitle.Name = "lblAIDCacheTitle";
            this.lblAIDCacheTitle.Size = new System.Drawing.Size(126, 15);
            this.lblAIDCacheTitle.Text = "AcoustID Cache:";
            // 
            // lblAIDCacheStatus
            // 
            this.lblAIDCacheStatus.AutoSize = true;
            this.lblAIDCacheStatus.Location = new System.Drawing.Point(20, 305);
            this.lblAIDCacheStatus.Name = "lblAIDCacheStatus";
            this.lblAIDCacheStatus.Size = new System.Drawing.Size(148, 15);
            this.lblAIDCacheStatus.Text = "Calculating status...";
            // 
            // btnClearAIDCache
            // 
            this.btnClearAIDCache.Location = new System.Drawing.Point(250, 300);
            this.btnClearAIDCache.Name = "btnClearAIDCache";
            this.btnClearAIDCache.Size = new System.Drawing.Size(120, 25);
            this.btnClearAIDCache.Text = "Clear AID Cache";
            this.btnClearAIDCache.UseVisualStyleBackColor = true;
            this.btnClearAIDCache.Click += new System.EventHandler(this.btnClearAIDCache_Click);
            // 
            // chkUseMBMirror
            // 
            this.chkUseMBMirror.AutoSize = true;
            this.chkUseMBMirror.Location = new System.Drawing.Point(20, 75);
            this.chkUseMBMirror.Name = "chkUseMBMirror";
            this.chkUseMBMirror.Size = new System.Drawing.Size(200, 19);
            this.chkUseMBMirror.Text = "Use MusicBrainz mirror server";
            this.chkUseMBMirror.UseVisualStyleBackColor = true;
            this.chkUseMBMirror.CheckedChanged += new System.EventHandler(this.chkUseMBMirror_CheckedChanged);
            // 
            // lblMBMirrorServer
            // 
            this.lblMBMirrorServer.AutoSize = true;
            this.lblMBMirrorServer.Location = new System.Drawing.Point(20, 103);
            this.lblMBMirrorServer.Name = "lblMBMirrorServer";
            this.lblMBMirrorServer.Size = new System.Drawing.Size(85, 15);
            this.lblMBMirrorServer.Text = "Server address:";
            // 
            // txtMBMirrorServer
            // 
            this.txtMBMirrorServer.Location = new System.Drawing.Point(115, 100);
            this.txtMBMirrorServer.Name = "txtMBMirrorServer";
            this.txtMBMirrorServer.Size = new System.Drawing.Size(255, 23);
            this.txtMBMirrorServer.TabIndex = 12;
            this.txtMBMirrorServer.Enabled = false;
            // 
            // btnClose
            // 
            this.btnClose.Location = new System.Drawing.Point(145, 365);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(100, 30);
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // frmCacheStatus
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(390, 410);
            this.Controls.Add(this.lblMBCacheTitle);
            this.Controls.Add(this.lblMBCacheStatus);
            this.Controls.Add(this.btnClearMBCache);
            this.Controls.Add(this.lblDCCacheTitle);
            this.Controls.Add(this.lblDCCacheStatus);
            this.Controls.Add(this.btnClearDCCache);
            this.Controls.Add(this.lblIDCacheTitle);
            this.Controls.Add(this.lblIDCacheStatus);
            this.Controls.Add(this.btnClearIDCache);
            this.Controls.Add(this.lblAIDCacheTitle);
            this.Controls.Add(this.lblAIDCacheStatus);
            this.Controls.Add(this.btnClearAIDCache);
            this.Controls.Add(this.chkUseMBMirror);
            this.Controls.Add(this.lblMBMirrorServer);
            this.Controls.Add(this.txtMBMirrorServer);
            this.Controls.Add(this.btnClose);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmCacheStatus";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "API Cache Management";
            this.Load += new System.EventHandler(this.frmCacheStatus_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
