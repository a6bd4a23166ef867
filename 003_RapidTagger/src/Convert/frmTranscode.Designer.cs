using System;
using System.Drawing;
using System.Windows.Forms;

namespace RapidTagger.Convert
{
    partial class frmTranscode
    {
        private System.ComponentModel.IContainer? components = null;
        private Panel pnlTarget;
        private Label lblTarget;
        private TextBox txtTarget;
        private FluentButton btnBrowse;
        private Panel pnlFormat;
        private Label lblFormat;
        private FlowLayoutPanel flpFormat;
        private Panel pnlSettings;
        private Panel pnlActions;
        private CheckBox chkOverwrite;
        private CheckBox chkCopyMetadata;
        private FluentButton btnStart;
        private FluentButton btnCancel;

        private void InitializeComponent()
        {
            this.pnlTarget = new Panel();
            this.lblTarget = new Label();
            this.txtTarget = new TextBox();
            this.btnBrowse = new FluentButton();
            this.pnlFormat = new Panel();
            this.lblFormat = new Label();
            this.flpFormat = new FlowLayoutPanel();
            this.pnlSettings = new Panel();
            this.pnlActions = new Panel();
            this.chkOverwrite = new CheckBox();
            this.chkCopyMetadata = new CheckBox();
            this.btnStart = new FluentButton();
            this.btnCancel = new FluentButton();
            this.pnlTarget.SuspendLayout();
            this.pnlFormat.SuspendLayout();
            this.pnlActions.SuspendLayout();
            this.SuspendLayout();
            //
            // pnlTarget
            //
            this.pnlTarget.Controls.Add(this.btnBrowse);
            this.pnlTarget.Controls.Add(this.txtTarget);
            this.pnlTarget.Controls.Add(this.lblTarget);
            this.pnlTarget.Dock = DockStyle.Top;
            this.pnlTarget.Location = new Point(20, 20);
            this.pnlTarget.Name = "pnlTarget";
            this.pnlTarget.Size = new Size(760, 60);
            this.pnlTarget.TabIndex = 0;
            //
            // lblTarget
            //
            this.lblTarget.AutoSize = true;
            this.lblTarget.Font = new Font("Segoe UI", 10F, FontStyle.Bold, GraphicsUnit.Point);
            this.lblTarget.Location = new Point(0, 0);
            this.lblTarget.Name = "lblTarget";
            this.lblTarget.Size = new Size(104, 19);
            this.lblTarget.TabIndex = 0;
            this.lblTarget.Text = "Output Folder";
            //
            // txtTarget
            //
            this.txtTarget.Location = new Point(0, 25);
            this.txtTarget.Name = "txtTarget";
            this.txtTarget.Size = new Size(400, 23);
            this.txtTarget.TabIndex = 1;
            //
            // btnBrowse
            //
            this.btnBrowse.Location = new Point(410, 24);
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.Size = new Size(75, 25);
            this.btnBrowse.TabIndex = 2;
            this.btnBrowse.Text = "Browse...";
            this.btnBrowse.UseVisualStyleBackColor = true;
            this.btnBrowse.Click += new EventHandler(this.btnBrowse_Click);
            //
            // pnlFormat
            //
            this.pnlFormat.Controls.Add(this.flpFormat);
            this.pnlFormat.Controls.Add(this.lblFormat);
            this.pnlFormat.Dock = DockStyle.Top;
            this.pnlFormat.Location = new Point(20, 80);
            this.pnlFormat.Name = "pnlFormat";
            this.pnlFormat.Padding = new Padding(0, 15, 0, 0);
            this.pnlFormat.Size = new Size(760, 80);
            this.pnlFormat.TabIndex = 1;
            //
            // lblFormat
            //
            this.lblFormat.AutoSize = true;
            this.lblFormat.Font = new Font("Segoe UI", 10F, FontStyle.Bold, GraphicsUnit.Point);
            this.lblFormat.Location = new Point(0, 15);
            this.lblFormat.Name = "lblFormat";
            this.lblFormat.Size = new Size(107, 19);
            this.lblFormat.TabIndex = 3;
            this.lblFormat.Text = "Target Format";
            //
            // flpFormat
            //
            this.flpFormat.Location = new Point(0, 40);
            this.flpFormat.Name = "flpFormat";
            this.flpFormat.Size = new Size(760, 40);
            this.flpFormat.TabIndex = 4;
            //
            // pnlSettings
            //
            this.pnlSettings.Dock = DockStyle.Top;
            this.pnlSettings.Location = new Point(20, 160);
            this.pnlSettings.Name = "pnlSettings";
            this.pnlSettings.Padding = new Padding(0, 15, 0, 0);
            this.pnlSettings.Size = new Size(760, 160);
            this.pnlSettings.TabIndex = 2;
            //
            // pnlActions
            //
            this.pnlActions.Controls.Add(this.chkOverwrite);
            this.pnlActions.Controls.Add(this.chkCopyMetadata);
            this.pnlActions.Controls.Add(this.btnCancel);
            this.pnlActions.Controls.Add(this.btnStart);
            this.pnlActions.Dock = DockStyle.Bottom;
            this.pnlActions.Location = new Point(20, 340);
            this.pnlActions.Name = "pnlActions";
            this.pnlActions.Size = new Size(760, 60);
            this.pnlActions.TabIndex = 3;
            //
            // chkOverwrite
            //
            this.chkOverwrite.Appearance = Appearance.Button;
            this.chkOverwrite.AutoSize = true;
            this.chkOverwrite.MinimumSize = new Size(0, 30);
            this.chkOverwrite.Location = new Point(0, 20);
            this.chkOverwrite.Name = "chkOverwrite";
            this.chkOverwrite.Size = new Size(129, 30);
            this.chkOverwrite.TabIndex = 22;
            this.chkOverwrite.Text = "Overwrite output files";
            this.chkOverwrite.TextAlign = ContentAlignment.MiddleCenter;
            this.chkOverwrite.UseVisualStyleBackColor = true;
            //
            // chkCopyMetadata
            //
            this.chkCopyMetadata.Appearance = Appearance.Button;
            this.chkCopyMetadata.AutoSize = true;
            this.chkCopyMetadata.MinimumSize = new Size(0, 30);
            this.chkCopyMetadata.Checked = true;
            this.chkCopyMetadata.CheckState = CheckState.Checked;
            this.chkCopyMetadata.Location = new Point(140, 20);
            this.chkCopyMetadata.Name = "chkCopyMetadata";
            this.chkCopyMetadata.Size = new Size(98, 30);
            this.chkCopyMetadata.TabIndex = 23;
            this.chkCopyMetadata.Text = "Copy metadata";
            this.chkCopyMetadata.TextAlign = ContentAlignment.MiddleCenter;
            this.chkCopyMetadata.UseVisualStyleBackColor = true;
            //
            // btnStart
            //
            this.btnStart.Location = new Point(540, 15);
            this.btnStart.Name = "btnStart";
            this.btnStart.Size = new Size(90, 35);
            this.btnStart.TabIndex = 24;
            this.btnStart.Text = "Start";
            this.btnStart.UseVisualStyleBackColor = true;
            this.btnStart.Click += new EventHandler(this.btnStart_Click);
            //
            // btnCancel
            //
            this.btnCancel.Location = new Point(640, 15);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(90, 35);
            this.btnCancel.TabIndex = 25;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            //
            // frmTranscode
            //
            this.AutoScaleDimensions = new SizeF(7F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(800, 420);
            this.Controls.Add(this.pnlSettings);
            this.Controls.Add(this.pnlFormat);
            this.Controls.Add(this.pnlTarget);
            this.Controls.Add(this.pnlActions);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmTranscode";
            this.Padding = new Padding(20);
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Transcode Audio Options";
            this.pnlTarget.ResumeLayout(false);
            this.pnlTarget.PerformLayout();
            this.pnlFormat.ResumeLayout(false);
            this.pnlFormat.PerformLayout();
            this.pnlActions.ResumeLayout(false);
            this.pnlActions.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
