namespace RapidTagger.Metadata;

public partial class frmToolBpm
{
    private global::System.ComponentModel.IContainer components = null;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    private void InitializeComponent()
    {
        this.pnlRibbon = new System.Windows.Forms.Panel();
        this.tlpRibbonContent = new System.Windows.Forms.TableLayoutPanel();
        this.btnRemoveSelected = new RapidTagger.FluentButton();
        this.pnlSepRemove = new System.Windows.Forms.Panel();
        this.btnAnalyze = new RapidTagger.FluentButton();
        this.btnAnalyzeAll = new RapidTagger.FluentButton();
        this.btnSaveEstimates = new RapidTagger.FluentButton();
        this.btnClose = new RapidTagger.FluentButton();
        this.statusStrip = new RapidTagger.FluentStatusStrip();
        this.sbStatus = new System.Windows.Forms.ToolStripStatusLabel();
        this.sbFileCount = new System.Windows.Forms.ToolStripStatusLabel();
        this.gridFiles = new TenTec.Windows.iGridLib.iGrid();
        this.pnlRibbon.SuspendLayout();
        this.tlpRibbonContent.SuspendLayout();
        this.statusStrip.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.gridFiles)).BeginInit();
        this.SuspendLayout();

        // pnlRibbon
        this.pnlRibbon.Controls.Add(this.tlpRibbonContent);
        this.pnlRibbon.Dock = System.Windows.Forms.DockStyle.Top;
        this.pnlRibbon.Location = new System.Drawing.Point(0, 0);
        this.pnlRibbon.Name = "pnlRibbon";
        this.pnlRibbon.Padding = new System.Windows.Forms.Padding(8, 6, 8, 6);
        this.pnlRibbon.Size = new System.Drawing.Size(800, 80);
        this.pnlRibbon.TabIndex = 0;

        // tlpRibbonContent
        this.tlpRibbonContent.ColumnCount = 7;
        this.tlpRibbonContent.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 150F));
        this.tlpRibbonContent.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 10F));
        this.tlpRibbonContent.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 150F));
        this.tlpRibbonContent.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 150F));
        this.tlpRibbonContent.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 150F));
        this.tlpRibbonContent.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        this.tlpRibbonContent.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 150F));
        this.tlpRibbonContent.Controls.Add(this.btnRemoveSelected, 0, 0);
        this.tlpRibbonContent.Controls.Add(this.pnlSepRemove, 1, 0);
        this.tlpRibbonContent.Controls.Add(this.btnAnalyze, 2, 0);
        this.tlpRibbonContent.Controls.Add(this.btnAnalyzeAll, 3, 0);
        this.tlpRibbonContent.Controls.Add(this.btnSaveEstimates, 4, 0);
        this.tlpRibbonContent.Controls.Add(this.btnClose, 6, 0);
        this.tlpRibbonContent.Dock = System.Windows.Forms.DockStyle.Fill;
        this.tlpRibbonContent.Location = new System.Drawing.Point(8, 6);
        this.tlpRibbonContent.Name = "tlpRibbonContent";
        this.tlpRibbonContent.RowCount = 1;
        this.tlpRibbonContent.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
        this.tlpRibbonContent.Size = new System.Drawing.Size(784, 68);
        this.tlpRibbonContent.TabIndex = 0;

        // btnRemoveSelected
        this.btnRemoveSelected.Dock = System.Windows.Forms.DockStyle.Fill;
        this.btnRemoveSelected.Location = new System.Drawing.Point(3, 3);
        this.btnRemoveSelected.Name = "btnRemoveSelected";
        this.btnRemoveSelected.Size = new System.Drawing.Size(144, 62);
        this.btnRemoveSelected.TabIndex = 4;
        this.btnRemoveSelected.Text = "Remove Selected";
        this.btnRemoveSelected.UseVisualStyleBackColor = true;
        this.btnRemoveSelected.Click += new System.EventHandler(this.btnRemoveSelected_Click);

        // pnlSepRemove
        this.pnlSepRemove.Dock = System.Windows.Forms.DockStyle.Fill;
        this.pnlSepRemove.Location = new System.Drawing.Point(153, 3);
        this.pnlSepRemove.Name = "pnlSepRemove";
        this.pnlSepRemove.Size = new System.Drawing.Size(4, 62);
        this.pnlSepRemove.TabIndex = 5;

        // btnAnalyze
        this.btnAnalyze.Dock = System.Windows.Forms.DockStyle.Fill;
        this.btnAnalyze.Location = new System.Drawing.Point(3, 3);
        this.btnAnalyze.Name = "btnAnalyze";
        this.btnAnalyze.Size = new System.Drawing.Size(144, 62);
        this.btnAnalyze.TabIndex = 0;
        this.btnAnalyze.Text = "Analyze Selected";
        this.btnAnalyze.UseVisualStyleBackColor = true;
        this.btnAnalyze.Click += new System.EventHandler(this.btnAnalyze_Click);

        // btnAnalyzeAll
        this.btnAnalyzeAll.Dock = System.Windows.Forms.DockStyle.Fill;
        this.btnAnalyzeAll.Location = new System.Drawing.Point(153, 3);
        this.btnAnalyzeAll.Name = "btnAnalyzeAll";
        this.btnAnalyzeAll.Size = new System.Drawing.Size(144, 62);
        this.btnAnalyzeAll.TabIndex = 2;
        this.btnAnalyzeAll.Text = "Analyze All Files";
        this.btnAnalyzeAll.UseVisualStyleBackColor = true;
        this.btnAnalyzeAll.Click += new System.EventHandler(this.btnAnalyzeAll_Click);

        // btnSaveEstimates
        this.btnSaveEstimates.Dock = System.Windows.Forms.DockStyle.Fill;
        this.btnSaveEstimates.Location = new System.Drawing.Point(303, 3);
        this.btnSaveEstimates.Name = "btnSaveEstimates";
        this.btnSaveEstimates.Size = new System.Drawing.Size(144, 62);
        this.btnSaveEstimates.TabIndex = 3;
        this.btnSaveEstimates.Text = "Save BPM estimates";
        this.btnSaveEstimates.UseVisualStyleBackColor = true;
        this.btnSaveEstimates.Click += new System.EventHandler(this.btnSaveEstimates_Click);

        // btnClose
        this.btnClose.Dock = System.Windows.Forms.DockStyle.Fill;
        this.btnClose.Location = new System.Drawing.Point(637, 3);
        this.btnClose.Name = "btnClose";
        this.btnClose.Size = new System.Drawing.Size(144, 62);
        this.btnClose.TabIndex = 1;
        this.btnClose.Text = "Close";
        this.btnClose.UseVisualStyleBackColor = true;
        this.btnClose.Click += new System.EventHandler(this.btnClose_Click);

        // statusStrip
        this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.sbStatus,
            this.sbFileCount});
        this.statusStrip.Location = new System.Drawing.Point(0, 428);
        this.statusStrip.Name = "statusStrip";
        this.statusStrip.Size = new System.Drawing.Size(800, 22);
        this.statusStrip.TabIndex = 1;

        // sbStatus
        this.sbStatus.Name = "sbStatus";
        this.sbStatus.Size = new System.Drawing.Size(39, 17);
        this.sbStatus.Text = "Ready";

        // sbFileCount
        this.sbFileCount.Name = "sbFileCount";
        this.sbFileCount.Size = new System.Drawing.Size(746, 17);
        this.sbFileCount.Spring = true;
        this.sbFileCount.Text = "0 files loaded";
        this.sbFileCount.TextAlign = System.Drawing.ContentAlignment.MiddleRight;

        // gridFiles
        this.gridFiles.Dock = System.Windows.Forms.DockStyle.Fill;
        this.gridFiles.Location = new System.Drawing.Point(0, 80);
        this.gridFiles.Name = "gridFiles";
        this.gridFiles.Size = new System.Drawing.Size(800, 348);
        this.gridFiles.TabIndex = 2;

        // frmToolBpm
        this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(950, 550);
        this.Controls.Add(this.gridFiles);   // Fill
        this.Controls.Add(this.pnlRibbon);   // Top
        this.Controls.Add(this.statusStrip); // Bottom
        this.MinimumSize = new System.Drawing.Size(600, 400);
        this.Name = "frmToolBpm";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Text = "BPM Analyzer";
        this.pnlRibbon.ResumeLayout(false);
        this.tlpRibbonContent.ResumeLayout(false);
        this.statusStrip.ResumeLayout(false);
        this.statusStrip.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.gridFiles)).EndInit();
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    #endregion

    private System.Windows.Forms.Panel pnlRibbon;
    private System.Windows.Forms.TableLayoutPanel tlpRibbonContent;
    private RapidTagger.FluentButton btnRemoveSelected;
    private System.Windows.Forms.Panel pnlSepRemove;
    private RapidTagger.FluentButton btnAnalyze;
    private RapidTagger.FluentButton btnAnalyzeAll;
    private RapidTagger.FluentButton btnSaveEstimates;
    private RapidTagger.FluentButton btnClose;
    private RapidTagger.FluentStatusStrip statusStrip;
    private System.Windows.Forms.ToolStripStatusLabel sbStatus;
    private System.Windows.Forms.ToolStripStatusLabel sbFileCount;
    private TenTec.Windows.iGridLib.iGrid gridFiles;
}
