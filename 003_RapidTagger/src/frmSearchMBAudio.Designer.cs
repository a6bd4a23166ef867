using System.Windows.Forms;

namespace RapidTagger
{
    partial class frmSearchMBAudio
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private TextBox txtSource;
        private RoundedButton btnAnalyze;
        private TextBox txtFingerprint;
        private RoundedButton btnQueryMB;
        private ListBox lstMBResults;
        private Panel pnlPreview;
        private PictureBox picCoverArt;
        private Label lblPreviewData;
        private TextBox txtFingerprintID;
        private RoundedButton cmdGetID;
        private RoundedButton btnConfirmTrack;
        private FluentStatusStrip statusStrip1;
        private ToolStripStatusLabel sbStatus;
        private ToolStripStatusLabel sbSpacer;
        private ToolStripStatusLabel sbMirrorStatus;
        private LinkLabel lnkMoreTracks;
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmSearchMBAudio));
            this.txtSource = new System.Windows.Forms.TextBox();
            this.btnAnalyze = new RoundedButton();
            this.txtFingerprint = new System.Windows.Forms.TextBox();
            this.btnQueryMB = new RoundedButton();
            this.lstMBResults = new System.Windows.Forms.ListBox();
            this.pnlPreview = new System.Windows.Forms.Panel();
            this.lblPreviewData = new System.Windows.Forms.Label();
            this.picCoverArt = new System.Windows.Forms.PictureBox();
            this.txtFingerprintID = new System.Windows.Forms.TextBox();
            this.cmdGetID = new RoundedButton();
            this.btnConfirmTrack = new RoundedButton();
            this.statusStrip1 = new FluentStatusStrip();
            this.sbStatus = new System.Windows.Forms.ToolStripStatusLabel();
            this.sbSpacer = new System.Windows.Forms.ToolStripStatusLabel();
            this.sbMirrorStatus = new System.Windows.Forms.ToolStripStatusLabel();
            this.lnkMoreTracks = new System.Windows.Forms.LinkLabel();
            this.pnlPreview.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picCoverArt)).BeginInit();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // txtSource
            // 
            this.txtSource.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.txtSource.Location = new System.Drawing.Point(12, 12);
            this.txtSource.Name = "txtSource";
            this.txtSource.ReadOnly = true;
            this.txtSource.Size = new System.Drawing.Size(664, 23);
            this.txtSource.TabIndex = 0;
            // 
            // btnAnalyze
            // 
            this.btnAnalyze.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnAnalyze.Location = new System.Drawing.Point(696, 12);
            this.btnAnalyze.Name = "btnAnalyze";
            this.btnAnalyze.Size = new System.Drawing.Size(110, 30);
            this.btnAnalyze.TabIndex = 1;
            this.btnAnalyze.Text = "Analyze";
            this.btnAnalyze.UseVisualStyleBackColor = true;
            this.btnAnalyze.Click += new System.EventHandler(this.btnAnalyze_Click);
            // 
            // txtFingerprint
            // 
            this.txtFingerprint.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.txtFingerprint.Location = new System.Drawing.Point(12, 45);
            this.txtFingerprint.Multiline = true;
            this.txtFingerprint.Name = "txtFingerprint";
            this.txtFingerprint.ReadOnly = true;
            this.txtFingerprint.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtFingerprint.Size = new System.Drawing.Size(664, 38);
            this.txtFingerprint.TabIndex = 2;
            // 
            // btnQueryMB
            // 
            this.btnQueryMB.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnQueryMB.Enabled = false;
            this.btnQueryMB.Location = new System.Drawing.Point(696, 88);
            this.btnQueryMB.Name = "btnQueryMB";
            this.btnQueryMB.Size = new System.Drawing.Size(110, 30);
            this.btnQueryMB.TabIndex = 3;
            this.btnQueryMB.Text = "Find Recordings";
            this.btnQueryMB.UseVisualStyleBackColor = true;
            this.btnQueryMB.Click += new System.EventHandler(this.btnQueryMB_Click);
            // 
            // lstMBResults
            // 
            this.lstMBResults.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lstMBResults.FormattingEnabled = true;
            this.lstMBResults.Location = new System.Drawing.Point(12, 126);
            this.lstMBResults.Name = "lstMBResults";
            this.lstMBResults.Size = new System.Drawing.Size(664, 139);
            this.lstMBResults.TabIndex = 4;
            this.lstMBResults.SelectedIndexChanged += new System.EventHandler(this.lstMBResults_SelectedIndexChanged);
            // 
            // pnlPreview
            // 
            this.pnlPreview.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlPreview.Controls.Add(this.lblPreviewData);
            this.pnlPreview.Controls.Add(this.picCoverArt);
            this.pnlPreview.Location = new System.Drawing.Point(12, 282);
            this.pnlPreview.Name = "pnlPreview";
            this.pnlPreview.Size = new System.Drawing.Size(682, 196);
            this.pnlPreview.TabIndex = 5;
            // 
            // lblPreviewData
            // 
            this.lblPreviewData.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblPreviewData.Font = new System.Drawing.Font("Segoe UI", 10F);
            this.lblPreviewData.Location = new System.Drawing.Point(196, 0);
            this.lblPreviewData.Name = "lblPreviewData";
            this.lblPreviewData.Padding = new System.Windows.Forms.Padding(12);
            this.lblPreviewData.Size = new System.Drawing.Size(486, 196);
            this.lblPreviewData.TabIndex = 1;
            this.lblPreviewData.Text = "Metadata Preview...";
            this.lblPreviewData.UseMnemonic = false;
            // 
            // picCoverArt
            // 
            this.picCoverArt.Dock = System.Windows.Forms.DockStyle.Left;
            this.picCoverArt.Location = new System.Drawing.Point(0, 0);
            this.picCoverArt.Name = "picCoverArt";
            this.picCoverArt.Size = new System.Drawing.Size(196, 196);
            this.picCoverArt.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picCoverArt.TabIndex = 0;
            this.picCoverArt.TabStop = false;
            // 
            // txtFingerprintID
            // 
            this.txtFingerprintID.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.txtFingerprintID.Location = new System.Drawing.Point(12, 93);
            this.txtFingerprintID.Name = "txtFingerprintID";
            this.txtFingerprintID.ReadOnly = true;
            this.txtFingerprintID.Size = new System.Drawing.Size(664, 23);
            this.txtFingerprintID.TabIndex = 6;
            // 
            // cmdGetID
            // 
            this.cmdGetID.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.cmdGetID.Location = new System.Drawing.Point(698, 48);
            this.cmdGetID.Name = "cmdGetID";
            this.cmdGetID.Size = new System.Drawing.Size(110, 30);
            this.cmdGetID.TabIndex = 7;
            this.cmdGetID.Text = "Get ID";
            this.cmdGetID.UseVisualStyleBackColor = true;
            this.cmdGetID.Click += new System.EventHandler(this.cmdGetID_Click);
            // 
            // btnConfirmTrack
            // 
            this.btnConfirmTrack.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnConfirmTrack.Enabled = false;
            this.btnConfirmTrack.Location = new System.Drawing.Point(696, 126);
            this.btnConfirmTrack.Name = "btnConfirmTrack";
            this.btnConfirmTrack.Size = new System.Drawing.Size(110, 40);
            this.btnConfirmTrack.TabIndex = 8;
            this.btnConfirmTrack.Text = "Confirm Track";
            this.btnConfirmTrack.UseVisualStyleBackColor = true;
            this.btnConfirmTrack.Click += new System.EventHandler(this.btnConfirmTrack_Click);
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.sbStatus,
            this.sbSpacer,
            this.sbMirrorStatus});
            this.statusStrip1.Location = new System.Drawing.Point(0, 488);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(820, 22);
            this.statusStrip1.TabIndex = 9;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // sbStatus
            // 
            this.sbStatus.Name = "sbStatus";
            this.sbStatus.Size = new System.Drawing.Size(39, 17);
            this.sbStatus.Text = "Ready";
            // 
            // sbSpacer
            // 
            this.sbSpacer.Name = "sbSpacer";
            this.sbSpacer.Size = new System.Drawing.Size(766, 17);
            this.sbSpacer.Spring = true;
            // 
            // sbMirrorStatus
            // 
            this.sbMirrorStatus.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.sbMirrorStatus.ForeColor = System.Drawing.Color.Orange;
            this.sbMirrorStatus.Name = "sbMirrorStatus";
            this.sbMirrorStatus.Size = new System.Drawing.Size(99, 17);
            this.sbMirrorStatus.Text = "[Mirror Database]";
            this.sbMirrorStatus.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.sbMirrorStatus.Visible = false;
            // 
            // lnkMoreTracks
            // 
            this.lnkMoreTracks.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.lnkMoreTracks.AutoSize = true;
            this.lnkMoreTracks.Location = new System.Drawing.Point(647, 275);
            this.lnkMoreTracks.Name = "lnkMoreTracks";
            this.lnkMoreTracks.Size = new System.Drawing.Size(44, 15);
            this.lnkMoreTracks.TabIndex = 10;
            this.lnkMoreTracks.TabStop = true;
            this.lnkMoreTracks.Text = "more...";
            this.lnkMoreTracks.Visible = false;
            this.lnkMoreTracks.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkMoreTracks_LinkClicked);
            // 
            // frmSearchMBAudio
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(820, 510);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.btnConfirmTrack);
            this.Controls.Add(this.cmdGetID);
            this.Controls.Add(this.txtFingerprintID);
            this.Controls.Add(this.pnlPreview);
            this.Controls.Add(this.lnkMoreTracks);
            this.Controls.Add(this.lstMBResults);
            this.Controls.Add(this.btnQueryMB);
            this.Controls.Add(this.txtFingerprint);
            this.Controls.Add(this.btnAnalyze);
            this.Controls.Add(this.txtSource);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "frmSearchMBAudio";
            this.Text = "Acoustic Audio Fingerprinting (AcoustID)";
            this.Load += new System.EventHandler(this.frmSearchMBAudio_Load);
            this.pnlPreview.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.picCoverArt)).EndInit();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
