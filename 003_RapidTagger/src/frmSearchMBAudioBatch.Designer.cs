namespace RapidTagger
{
    partial class frmSearchMBAudioBatch
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmSearchMBAudioBatch));
            lblCurrentFile = new Label();
            lblProgress = new Label();
            txtFingerprint = new TextBox();
            txtFingerprintID = new TextBox();
            lstMBResults = new ListBox();
            pnlPreview = new Panel();
            lblPreviewData = new Label();
            picCoverArt = new PictureBox();
            btnProcess = new FluentButton();
            btnNext = new FluentButton();
            btnConfirmTrack = new FluentButton();
            statusStrip1 = new FluentStatusStrip();
            sbStatus = new ToolStripStatusLabel();
            sbSpacer = new ToolStripStatusLabel();
            sbMirrorStatus = new ToolStripStatusLabel();
            lnkMoreTracks = new LinkLabel();
            progressBar = new ModernProgressBar();
            pnlPreview.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)picCoverArt).BeginInit();
            statusStrip1.SuspendLayout();
            SuspendLayout();
            // 
            // lblCurrentFile
            // 
            lblCurrentFile.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lblCurrentFile.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            lblCurrentFile.Location = new Point(12, 12);
            lblCurrentFile.Name = "lblCurrentFile";
            lblCurrentFile.Size = new Size(631, 23);
            lblCurrentFile.TabIndex = 0;
            lblCurrentFile.Text = "...";
            lblCurrentFile.UseMnemonic = false;
            // 
            // lblProgress
            // 
            lblProgress.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            lblProgress.Location = new Point(645, 12);
            lblProgress.Name = "lblProgress";
            lblProgress.Size = new Size(110, 23);
            lblProgress.TabIndex = 1;
            lblProgress.Text = "0 / 0";
            lblProgress.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // txtFingerprint
            // 
            txtFingerprint.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtFingerprint.Location = new Point(12, 55);
            txtFingerprint.Multiline = true;
            txtFingerprint.Name = "txtFingerprint";
            txtFingerprint.ReadOnly = true;
            txtFingerprint.ScrollBars = ScrollBars.Vertical;
            txtFingerprint.Size = new Size(631, 38);
            txtFingerprint.TabIndex = 3;
            // 
            // txtFingerprintID
            // 
            txtFingerprintID.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtFingerprintID.Location = new Point(12, 103);
            txtFingerprintID.Name = "txtFingerprintID";
            txtFingerprintID.ReadOnly = true;
            txtFingerprintID.Size = new Size(631, 23);
            txtFingerprintID.TabIndex = 4;
            // 
            // lstMBResults
            // 
            lstMBResults.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lstMBResults.FormattingEnabled = true;
            lstMBResults.Location = new Point(12, 136);
            lstMBResults.Name = "lstMBResults";
            lstMBResults.Size = new Size(631, 139);
            lstMBResults.TabIndex = 7;
            lstMBResults.SelectedIndexChanged += lstMBResults_SelectedIndexChanged;
            // 
            // pnlPreview
            // 
            pnlPreview.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            pnlPreview.Controls.Add(lblPreviewData);
            pnlPreview.Controls.Add(picCoverArt);
            pnlPreview.Location = new Point(12, 292);
            pnlPreview.Name = "pnlPreview";
            pnlPreview.Size = new Size(631, 196);
            pnlPreview.TabIndex = 10;
            // 
            // lblPreviewData
            // 
            lblPreviewData.Dock = DockStyle.Fill;
            lblPreviewData.Font = new Font("Segoe UI", 10F);
            lblPreviewData.Location = new Point(196, 0);
            lblPreviewData.Name = "lblPreviewData";
            lblPreviewData.Padding = new Padding(12);
            lblPreviewData.Size = new Size(435, 196);
            lblPreviewData.TabIndex = 1;
            lblPreviewData.Text = "Metadata Preview...";
            lblPreviewData.UseMnemonic = false;
            // 
            // picCoverArt
            // 
            picCoverArt.Dock = DockStyle.Left;
            picCoverArt.Location = new Point(0, 0);
            picCoverArt.Name = "picCoverArt";
            picCoverArt.Size = new Size(196, 196);
            picCoverArt.SizeMode = PictureBoxSizeMode.Zoom;
            picCoverArt.TabIndex = 0;
            picCoverArt.TabStop = false;
            // 
            // btnProcess
            // 
            btnProcess.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnProcess.Location = new Point(645, 55);
            btnProcess.Name = "btnProcess";
            btnProcess.Size = new Size(110, 30);
            btnProcess.TabIndex = 5;
            btnProcess.Text = "Process";
            btnProcess.UseVisualStyleBackColor = true;
            btnProcess.Click += btnProcess_Click;
            // 
            // btnNext
            // 
            btnNext.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnNext.Location = new Point(645, 98);
            btnNext.Name = "btnNext";
            btnNext.Size = new Size(110, 30);
            btnNext.TabIndex = 6;
            btnNext.Text = "Next >";
            btnNext.UseVisualStyleBackColor = true;
            btnNext.Click += btnNext_Click;
            // 
            // btnConfirmTrack
            // 
            btnConfirmTrack.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnConfirmTrack.Enabled = false;
            btnConfirmTrack.Location = new Point(645, 136);
            btnConfirmTrack.Name = "btnConfirmTrack";
            btnConfirmTrack.Size = new Size(110, 40);
            btnConfirmTrack.TabIndex = 8;
            btnConfirmTrack.Text = "Confirm Track";
            btnConfirmTrack.UseVisualStyleBackColor = true;
            btnConfirmTrack.Click += btnConfirmTrack_Click;
            // 
            // statusStrip1
            // 
            statusStrip1.Items.AddRange(new ToolStripItem[] { sbStatus, sbSpacer, sbMirrorStatus });
            statusStrip1.Location = new Point(0, 488);
            statusStrip1.Name = "statusStrip1";
            statusStrip1.Size = new Size(769, 22);
            statusStrip1.TabIndex = 11;
            statusStrip1.Text = "statusStrip1";
            // 
            // sbStatus
            // 
            sbStatus.Name = "sbStatus";
            sbStatus.Size = new Size(39, 17);
            sbStatus.Text = "Ready";
            // 
            // sbSpacer
            // 
            sbSpacer.Name = "sbSpacer";
            sbSpacer.Size = new Size(715, 17);
            sbSpacer.Spring = true;
            // 
            // sbMirrorStatus
            // 
            sbMirrorStatus.Alignment = ToolStripItemAlignment.Right;
            sbMirrorStatus.ForeColor = Color.Orange;
            sbMirrorStatus.Name = "sbMirrorStatus";
            sbMirrorStatus.Size = new Size(99, 17);
            sbMirrorStatus.Text = "[Mirror Database]";
            sbMirrorStatus.TextAlign = ContentAlignment.MiddleRight;
            sbMirrorStatus.Visible = false;
            // 
            // lnkMoreTracks
            // 
            lnkMoreTracks.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            lnkMoreTracks.AutoSize = true;
            lnkMoreTracks.Location = new Point(596, 276);
            lnkMoreTracks.Name = "lnkMoreTracks";
            lnkMoreTracks.Size = new Size(44, 15);
            lnkMoreTracks.TabIndex = 9;
            lnkMoreTracks.TabStop = true;
            lnkMoreTracks.Text = "more...";
            lnkMoreTracks.Visible = false;
            lnkMoreTracks.LinkClicked += lnkMoreTracks_LinkClicked;
            // 
            // progressBar
            // 
            progressBar.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            progressBar.Location = new Point(12, 38);
            progressBar.Name = "progressBar";
            progressBar.Size = new Size(743, 12);
            progressBar.Visible = false;
            progressBar.TabIndex = 2;
            // 
            // frmSearchMBAudioBatch
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(769, 510);
            Controls.Add(statusStrip1);
            Controls.Add(pnlPreview);
            Controls.Add(lnkMoreTracks);
            Controls.Add(btnConfirmTrack);
            Controls.Add(lstMBResults);
            Controls.Add(btnNext);
            Controls.Add(btnProcess);
            Controls.Add(txtFingerprintID);
            Controls.Add(txtFingerprint);
            Controls.Add(progressBar);
            Controls.Add(lblProgress);
            Controls.Add(lblCurrentFile);
            Icon = (Icon)resources.GetObject("$this.Icon");
            Name = "frmSearchMBAudioBatch";
            Text = "Batch Audio Fingerprinting (AcoustID)";
            Load += frmSearchMBAudioBatch_Load;
            pnlPreview.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)picCoverArt).EndInit();
            statusStrip1.ResumeLayout(false);
            statusStrip1.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        private Label lblCurrentFile;
        private Label lblProgress;
        private TextBox txtFingerprint;
        private TextBox txtFingerprintID;
        private ListBox lstMBResults;
        private Panel pnlPreview;
        private PictureBox picCoverArt;
        private Label lblPreviewData;
        private FluentButton btnProcess;
        private FluentButton btnNext;
        private FluentButton btnConfirmTrack;
        private LinkLabel lnkMoreTracks;
        private ModernProgressBar progressBar;
        private FluentStatusStrip statusStrip1;
        private ToolStripStatusLabel sbStatus;
        private ToolStripStatusLabel sbSpacer;
        private ToolStripStatusLabel sbMirrorStatus;
    }
}
