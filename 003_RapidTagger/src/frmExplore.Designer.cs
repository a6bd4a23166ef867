using OBBETIX.VideoPlayer;
using BpmGenie.Core;
using System;

namespace RapidTagger
{
    public partial class frmExplore : ZoomForm
    {
        void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmExplore));
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.mnuFile = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuFileClearList = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.mnuFileExit = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuEdit = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuView = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuViewMediaFiles = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuViewMediaAll = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuViewMediaMp3 = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuViewTheme = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuViewThemeDark = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuViewThemeLight = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuTools = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuToolsUtilities = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.mnuToolsGain = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuToolsBpm = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
            this.mnuToolsCacheStatus = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuToolsApiKeys = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.mnuToolsMBExplorer = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuHelp = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuHelpCompatibility = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparatorHelp = new System.Windows.Forms.ToolStripSeparator();
            this.mnuAbout = new System.Windows.Forms.ToolStripMenuItem();
            this.statusStrip1 = new FluentStatusStrip();
            this.sbStatus = new System.Windows.Forms.ToolStripStatusLabel();
            this.pnlFileList = new System.Windows.Forms.Panel();
            this.pnlFolderList = new System.Windows.Forms.Panel();
            this.splitter1 = new System.Windows.Forms.Splitter();
            this.splitter2 = new System.Windows.Forms.Splitter();
            this.pnlBody = new System.Windows.Forms.Panel();
            this.txtSelected = new System.Windows.Forms.TextBox();
            this.lblSelected = new System.Windows.Forms.Label();
            this.pnlVideo = new System.Windows.Forms.Panel();
            this.lblLength = new System.Windows.Forms.Label();
            this.lblPos = new System.Windows.Forms.Label();
            this.tbProgress = new ModernProgressBar();
            this.btnPlayStop = new FluentButton();
            this.imgPng24 = new System.Windows.Forms.ImageList(this.components);
            this.imgPng16 = new System.Windows.Forms.ImageList(this.components);
            this.imgPng20 = new System.Windows.Forms.ImageList(this.components);
            this.lblActiveFilename = new System.Windows.Forms.Label();
            this.btnFileMode = new System.Windows.Forms.CheckBox();
            this.imgPng32 = new System.Windows.Forms.ImageList(this.components);
            this.btnFolderMode = new System.Windows.Forms.CheckBox();
            this.imgPngNew16 = new System.Windows.Forms.ImageList(this.components);
            this.pnlTopBar = new System.Windows.Forms.TableLayoutPanel();
            this.pnlModes = new System.Windows.Forms.Panel();
            this.pnlActions = new System.Windows.Forms.Panel();
            this.pnlPreview = new System.Windows.Forms.Panel();
            this.pnlSearch = new System.Windows.Forms.Panel();
            this.menuStrip1.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.pnlBody.SuspendLayout();
            this.pnlTopBar.SuspendLayout();
            this.pnlModes.SuspendLayout();
            this.pnlPreview.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuFile,
            this.mnuEdit,
            this.mnuView,
            this.mnuTools,
            this.mnuHelp});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(1118, 24);
            this.menuStrip1.TabIndex = 0;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // mnuFile
            // 
            this.mnuFile.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuFileClearList,
            this.toolStripSeparator1,
            this.mnuFileExit});
            this.mnuFile.Name = "mnuFile";
            this.mnuFile.Size = new System.Drawing.Size(37, 20);
            this.mnuFile.Text = "File";
            // 
            // mnuFileClearList
            // 
            this.mnuFileClearList.Name = "mnuFileClearList";
            this.mnuFileClearList.Size = new System.Drawing.Size(143, 22);
            this.mnuFileClearList.Text = "Clear File List";
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(140, 6);
            // 
            // mnuFileExit
            // 
            this.mnuFileExit.Name = "mnuFileExit";
            this.mnuFileExit.Size = new System.Drawing.Size(143, 22);
            this.mnuFileExit.Text = "Exit";
            // 
            // mnuEdit
            // 
            this.mnuEdit.Name = "mnuEdit";
            this.mnuEdit.Size = new System.Drawing.Size(39, 20);
            this.mnuEdit.Text = "Edit";
            // 
            // mnuView
            // 
            this.mnuView.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuViewMediaFiles,
            this.mnuViewTheme});
            this.mnuView.Name = "mnuView";
            this.mnuView.Size = new System.Drawing.Size(44, 20);
            this.mnuView.Text = "View";
            // 
            // mnuViewMediaFiles
            // 
            this.mnuViewMediaFiles.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuViewMediaAll,
            this.mnuViewMediaMp3});
            this.mnuViewMediaFiles.Name = "mnuViewMediaFiles";
            this.mnuViewMediaFiles.Size = new System.Drawing.Size(133, 22);
            this.mnuViewMediaFiles.Text = "Media Files";
            // 
            // mnuViewMediaAll
            // 
            this.mnuViewMediaAll.Checked = true;
            this.mnuViewMediaAll.CheckState = System.Windows.Forms.CheckState.Checked;
            this.mnuViewMediaAll.Name = "mnuViewMediaAll";
            this.mnuViewMediaAll.Size = new System.Drawing.Size(191, 22);
            this.mnuViewMediaAll.Text = "Supported Media Files";
            // 
            // mnuViewMediaMp3
            // 
            this.mnuViewMediaMp3.Name = "mnuViewMediaMp3";
            this.mnuViewMediaMp3.Size = new System.Drawing.Size(191, 22);
            this.mnuViewMediaMp3.Text = "MP3 only";
            // 
            // mnuViewTheme
            // 
            this.mnuViewTheme.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuViewThemeLight,
            this.mnuViewThemeDark});
            this.mnuViewTheme.Name = "mnuViewTheme";
            this.mnuViewTheme.Size = new System.Drawing.Size(133, 22);
            this.mnuViewTheme.Text = "Theme";
            // 
            // mnuViewThemeDark
            // 
            this.mnuViewThemeDark.Name = "mnuViewThemeDark";
            this.mnuViewThemeDark.Size = new System.Drawing.Size(110, 22);
            this.mnuViewThemeDark.Text = "Dark";
            // 
            // mnuViewThemeLight
            // 
            this.mnuViewThemeLight.Checked = true;
            this.mnuViewThemeLight.CheckState = System.Windows.Forms.CheckState.Checked;
            this.mnuViewThemeLight.Name = "mnuViewThemeLight";
            this.mnuViewThemeLight.Size = new System.Drawing.Size(110, 22);
            this.mnuViewThemeLight.Text = "Light";
            // 
            // mnuTools
            // 
            this.mnuTools.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuToolsUtilities,
            this.toolStripSeparator3,
            this.mnuToolsGain,
            this.mnuToolsBpm,
            this.toolStripSeparator4,
            this.mnuToolsCacheStatus,
            this.mnuToolsApiKeys,
            this.toolStripSeparator2,
            this.mnuToolsMBExplorer});
            this.mnuTools.Name = "mnuTools";
            this.mnuTools.Size = new System.Drawing.Size(47, 20);
            this.mnuTools.Text = "Tools";
            // 
            // mnuToolsCacheStatus
            // 
            this.mnuToolsCacheStatus.Name = "mnuToolsCacheStatus";
            this.mnuToolsCacheStatus.Size = new System.Drawing.Size(204, 22);
            this.mnuToolsCacheStatus.Text = "Cache Status";
            this.mnuToolsCacheStatus.Click += new System.EventHandler(this.mnuToolsCacheStatus_Click);
            // 
            // mnuToolsApiKeys
            // 
            this.mnuToolsApiKeys.Name = "mnuToolsApiKeys";
            this.mnuToolsApiKeys.Size = new System.Drawing.Size(204, 22);
            this.mnuToolsApiKeys.Text = "Ixrario Account && API Keys";
            this.mnuToolsApiKeys.Click += new System.EventHandler(this.mnuToolsApiKeys_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(201, 6);
            // 
            // mnuToolsMBExplorer
            // 
            this.mnuToolsMBExplorer.Name = "mnuToolsMBExplorer";
            this.mnuToolsMBExplorer.Size = new System.Drawing.Size(204, 22);
            this.mnuToolsMBExplorer.Text = "MusicBrainz API Explorer";
            this.mnuToolsMBExplorer.Click += new System.EventHandler(this.mnuToolsMBExplorer_Click);
            // 
            // mnuHelp
            // 
            this.mnuHelp.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuHelpCompatibility,
            this.toolStripSeparatorHelp,
            this.mnuAbout});
            this.mnuHelp.Name = "mnuHelp";
            this.mnuHelp.Size = new System.Drawing.Size(44, 20);
            this.mnuHelp.Text = "Help";
            // 
            // mnuHelpCompatibility
            // 
            this.mnuHelpCompatibility.Name = "mnuHelpCompatibility";
            this.mnuHelpCompatibility.Size = new System.Drawing.Size(196, 22);
            this.mnuHelpCompatibility.Text = "Compatibility Test Tool";
            this.mnuHelpCompatibility.Click += new System.EventHandler(this.mnuHelpCompatibility_Click);
            // 
            // toolStripSeparatorHelp
            // 
            this.toolStripSeparatorHelp.Name = "toolStripSeparatorHelp";
            this.toolStripSeparatorHelp.Size = new System.Drawing.Size(193, 6);
            // 
            // mnuAbout
            // 
            this.mnuAbout.Name = "mnuAbout";
            this.mnuAbout.Size = new System.Drawing.Size(196, 22);
            this.mnuAbout.Text = "About";
            this.mnuAbout.Click += new System.EventHandler(this.mnuAbout_Click);
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.sbStatus});
            this.statusStrip1.Location = new System.Drawing.Point(0, 489);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(1118, 22);
            this.statusStrip1.TabIndex = 1;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // sbStatus
            // 
            this.sbStatus.Name = "sbStatus";
            this.sbStatus.Size = new System.Drawing.Size(39, 17);
            this.sbStatus.Text = "Ready";
            // 
            // pnlFileList
            // 
            this.pnlFileList.Dock = System.Windows.Forms.DockStyle.Left;
            this.pnlFileList.Location = new System.Drawing.Point(245, 104);
            this.pnlFileList.Name = "pnlFileList";
            this.pnlFileList.Size = new System.Drawing.Size(242, 385);
            this.pnlFileList.TabIndex = 2;
            // 
            // pnlFolderList
            // 
            this.pnlFolderList.Dock = System.Windows.Forms.DockStyle.Left;
            this.pnlFolderList.Location = new System.Drawing.Point(0, 104);
            this.pnlFolderList.Name = "pnlFolderList";
            this.pnlFolderList.Size = new System.Drawing.Size(242, 385);
            this.pnlFolderList.TabIndex = 3;
            // 
            // splitter1
            // 
            this.splitter1.Location = new System.Drawing.Point(487, 104);
            this.splitter1.Name = "splitter1";
            this.splitter1.Size = new System.Drawing.Size(3, 385);
            this.splitter1.TabIndex = 4;
            this.splitter1.TabStop = false;
            // 
            // splitter2
            // 
            this.splitter2.Location = new System.Drawing.Point(242, 104);
            this.splitter2.Name = "splitter2";
            this.splitter2.Size = new System.Drawing.Size(3, 385);
            this.splitter2.TabIndex = 7;
            this.splitter2.TabStop = false;
            // 
            // pnlBody
            // 
            this.pnlBody.Controls.Add(this.txtSelected);
            this.pnlBody.Controls.Add(this.lblSelected);
            this.pnlBody.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlBody.Location = new System.Drawing.Point(490, 104);
            this.pnlBody.Name = "pnlBody";
            this.pnlBody.Size = new System.Drawing.Size(628, 385);
            this.pnlBody.TabIndex = 5;
            this.pnlBody.Paint += new System.Windows.Forms.PaintEventHandler(this.pnlBody_Paint);
            // 
            // txtSelected
            // 
            this.txtSelected.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right));
            this.txtSelected.Location = new System.Drawing.Point(61, 7);
            this.txtSelected.Name = "txtSelected";
            this.txtSelected.ReadOnly = true;
            this.txtSelected.Size = new System.Drawing.Size(300, 23);
            this.txtSelected.TabIndex = 1;
            // 
            // lblSelected
            // 
            this.lblSelected.AutoSize = true;
            this.lblSelected.Location = new System.Drawing.Point(15, RapidTagger.frmExplore.TagEditorGap);
            this.lblSelected.Name = "lblSelected";
            this.lblSelected.Size = new System.Drawing.Size(28, 15);
            this.lblSelected.TabIndex = 0;
            this.lblSelected.Text = "File:";
            // 
            // pnlVideo
            // 
            this.pnlVideo.BackColor = System.Drawing.Color.Black;
            this.pnlVideo.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlVideo.Location = new System.Drawing.Point(383, 16);
            this.pnlVideo.Margin = new System.Windows.Forms.Padding(0, 6, 6, RapidTagger.frmExplore.TagEditorGap);
            this.pnlVideo.Name = "pnlVideo";
            this.pnlVideo.Size = new System.Drawing.Size(100, 60);
            this.pnlVideo.TabIndex = 4;
            // 
            // lblLength
            // 
            this.lblLength.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right));
            this.lblLength.Location = new System.Drawing.Point(293, 40);
            this.lblLength.Name = "lblLength";
            this.lblLength.Size = new System.Drawing.Size(49, 15);
            this.lblLength.TabIndex = 7;
            this.lblLength.Text = "00:00";
            this.lblLength.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblPos
            // 
            this.lblPos.Location = new System.Drawing.Point(63, 40);
            this.lblPos.Name = "lblPos";
            this.lblPos.Size = new System.Drawing.Size(49, 15);
            this.lblPos.TabIndex = 6;
            this.lblPos.Text = "00:00";
            this.lblPos.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // tbProgress
            // 
            this.tbProgress.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right));
            this.tbProgress.Location = new System.Drawing.Point(117, 36);
            this.tbProgress.Name = "tbProgress";
            this.tbProgress.Size = new System.Drawing.Size(170, 25);
            this.tbProgress.TabIndex = 5;
            // 
            // btnPlayStop
            // 
            this.btnPlayStop.Variant = FluentButtonVariant.Subtle;
            this.btnPlayStop.ImageKey = "Play.png";
            this.btnPlayStop.ImageList = this.imgPng24;
            this.btnPlayStop.Location = new System.Drawing.Point(5, 12);
            this.btnPlayStop.Name = "btnPlayStop";
            this.btnPlayStop.Size = new System.Drawing.Size(50, 35);
            this.btnPlayStop.TabIndex = 2;
            this.btnPlayStop.UseVisualStyleBackColor = true;
            // 
            // imgPng24
            // 
            this.imgPng24.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.imgPng24.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imgPng24.ImageStream")));
            this.imgPng24.TransparentColor = System.Drawing.Color.Transparent;
            this.imgPng24.Images.SetKeyName(0, "Play-disabled.png");
            this.imgPng24.Images.SetKeyName(1, "Stop-disabled.png");
            this.imgPng24.Images.SetKeyName(2, "Play.png");
            this.imgPng24.Images.SetKeyName(3, "Stop.png");
            this.imgPng24.Images.SetKeyName(4, "Internet explorer.png");
            // 
            // imgPng16
            // 
            this.imgPng16.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.imgPng16.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imgPng16.ImageStream")));
            this.imgPng16.TransparentColor = System.Drawing.Color.Transparent;
            this.imgPng16.Images.SetKeyName(0, "Play-disabled.png");
            this.imgPng16.Images.SetKeyName(1, "Stop-disabled.png");
            this.imgPng16.Images.SetKeyName(2, "Play.png");
            this.imgPng16.Images.SetKeyName(3, "Stop.png");
            this.imgPng16.Images.SetKeyName(4, "Internet explorer.png");
            // 
            // imgPng20
            // 
            this.imgPng20.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.imgPng20.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imgPng20.ImageStream")));
            this.imgPng20.TransparentColor = System.Drawing.Color.Transparent;
            this.imgPng20.Images.SetKeyName(0, "Play.png");
            this.imgPng20.Images.SetKeyName(1, "Stop.png");
            this.imgPng20.Images.SetKeyName(2, "Play-hot.png");
            this.imgPng20.Images.SetKeyName(3, "Stop-hot.png");
            // 
            // lblActiveFilename
            // 
            this.lblActiveFilename.AutoSize = true;
            this.lblActiveFilename.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Bold);
            this.lblActiveFilename.Location = new System.Drawing.Point(61, 7);
            this.lblActiveFilename.Name = "lblActiveFilename";
            this.lblActiveFilename.Size = new System.Drawing.Size(22, 21);
            this.lblActiveFilename.TabIndex = 8;
            this.lblActiveFilename.Text = "...";
            this.lblActiveFilename.UseMnemonic = false;
            // 
            // btnFileMode
            // 
            this.btnFileMode.Appearance = System.Windows.Forms.Appearance.Button;
            this.btnFileMode.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnFileMode.FlatAppearance.BorderSize = 0;
            this.btnFileMode.FlatAppearance.CheckedBackColor = System.Drawing.Color.LightSteelBlue;
            this.btnFileMode.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnFileMode.ImageKey = "Logs.png";
            this.btnFileMode.ImageList = this.imgPng32;
            this.btnFileMode.Location = new System.Drawing.Point(132, 12);
            this.btnFileMode.Name = "btnFileMode";
            this.btnFileMode.Size = new System.Drawing.Size(110, 40);
            this.btnFileMode.TabIndex = 1;
            this.btnFileMode.Text = " File Mode";
            this.btnFileMode.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnFileMode.UseVisualStyleBackColor = true;
            // 
            // imgPng32
            // 
            this.imgPng32.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.imgPng32.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imgPng32.ImageStream")));
            this.imgPng32.TransparentColor = System.Drawing.Color.Transparent;
            this.imgPng32.Images.SetKeyName(0, "Add.png");
            this.imgPng32.Images.SetKeyName(1, "Find in folder.png");
            this.imgPng32.Images.SetKeyName(2, "Folders.png");
            this.imgPng32.Images.SetKeyName(3, "Logs.png");
            this.imgPng32.Images.SetKeyName(4, "Internet explorer.png");
            // 
            // btnFolderMode
            // 
            this.btnFolderMode.Appearance = System.Windows.Forms.Appearance.Button;
            this.btnFolderMode.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnFolderMode.FlatAppearance.BorderSize = 0;
            this.btnFolderMode.FlatAppearance.CheckedBackColor = System.Drawing.Color.LightSteelBlue;
            this.btnFolderMode.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnFolderMode.ImageIndex = 2;
            this.btnFolderMode.ImageList = this.imgPng32;
            this.btnFolderMode.Location = new System.Drawing.Point(RapidTagger.frmExplore.TagEditorGap, 12);
            this.btnFolderMode.Name = "btnFolderMode";
            this.btnFolderMode.Size = new System.Drawing.Size(123, 40);
            this.btnFolderMode.TabIndex = 0;
            this.btnFolderMode.Text = " Folder Mode";
            this.btnFolderMode.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnFolderMode.UseVisualStyleBackColor = true;
            // 
            // imgPngNew16
            // 
            this.imgPngNew16.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.imgPngNew16.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imgPngNew16.ImageStream")));
            this.imgPngNew16.TransparentColor = System.Drawing.Color.Transparent;
            this.imgPngNew16.Images.SetKeyName(0, "New file.png");
            this.imgPngNew16.Images.SetKeyName(1, "Audio.png");
            this.imgPngNew16.Images.SetKeyName(2, "Sound file.png");
            this.imgPngNew16.Images.SetKeyName(3, "Video file.png");
            this.imgPngNew16.Images.SetKeyName(4, "Fingerprint-gray.png");
            this.imgPngNew16.Images.SetKeyName(5, "Fingerprint-blue.png");
            // 
            // pnlTopBar
            // 
            this.pnlTopBar.ColumnCount = 6;
            this.pnlTopBar.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.pnlTopBar.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 20F));
            this.pnlTopBar.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 90F));
            this.pnlTopBar.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 60F));
            this.pnlTopBar.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 0F));
            this.pnlTopBar.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 20F));
            this.pnlTopBar.Controls.Add(this.pnlModes, 0, 0);
            this.pnlTopBar.Controls.Add(this.pnlActions, 1, 0);
            this.pnlTopBar.Controls.Add(this.pnlVideo, 2, 0);
            this.pnlTopBar.Controls.Add(this.pnlPreview, 3, 0);
            this.pnlTopBar.Controls.Add(this.pnlSearch, 5, 0);
            this.pnlTopBar.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlTopBar.Location = new System.Drawing.Point(0, 24);
            this.pnlTopBar.Name = "pnlTopBar";
            this.pnlTopBar.Padding = new System.Windows.Forms.Padding(0, 16, 0, 0);
            this.pnlTopBar.RowCount = 1;
            this.pnlTopBar.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.pnlTopBar.Size = new System.Drawing.Size(1118, 80);
            this.pnlTopBar.TabIndex = 8;
            // 
            // pnlModes
            // 
            this.pnlModes.Controls.Add(this.btnFolderMode);
            this.pnlModes.Controls.Add(this.btnFileMode);
            this.pnlModes.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlModes.Location = new System.Drawing.Point(0, 16);
            this.pnlModes.Margin = new System.Windows.Forms.Padding(0);
            this.pnlModes.Name = "pnlModes";
            this.pnlModes.Size = new System.Drawing.Size(250, 64);
            this.pnlModes.TabIndex = 0;
            // 
            // pnlActions
            // 
            this.pnlActions.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlActions.Location = new System.Drawing.Point(250, 16);
            this.pnlActions.Margin = new System.Windows.Forms.Padding(0);
            this.pnlActions.Name = "pnlActions";
            this.pnlActions.Size = new System.Drawing.Size(133, 64);
            this.pnlActions.TabIndex = 1;
            // 
            // pnlPreview
            // 
            this.pnlPreview.Controls.Add(this.lblLength);
            this.pnlPreview.Controls.Add(this.lblPos);
            this.pnlPreview.Controls.Add(this.tbProgress);
            this.pnlPreview.Controls.Add(this.btnPlayStop);
            this.pnlPreview.Controls.Add(this.lblActiveFilename);
            this.pnlPreview.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlPreview.Location = new System.Drawing.Point(483, 16);
            this.pnlPreview.Margin = new System.Windows.Forms.Padding(0);
            this.pnlPreview.Name = "pnlPreview";
            this.pnlPreview.Size = new System.Drawing.Size(400, 64);
            this.pnlPreview.TabIndex = 3;
            // 
            // pnlSearch
            // 
            this.pnlSearch.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlSearch.Location = new System.Drawing.Point(983, 16);
            this.pnlSearch.Margin = new System.Windows.Forms.Padding(0);
            this.pnlSearch.Name = "pnlSearch";
            this.pnlSearch.Size = new System.Drawing.Size(135, 64);
            this.pnlSearch.TabIndex = 2;
            // 
            // mnuToolsUtilities
            // 
            this.mnuToolsUtilities.Name = "mnuToolsUtilities";
            this.mnuToolsUtilities.Size = new System.Drawing.Size(204, 22);
            this.mnuToolsUtilities.Text = "File Batch Tools";
            this.mnuToolsUtilities.Click += new System.EventHandler(this.mnuToolsUtilities_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(201, 6);
            // 
            // mnuToolsGain
            // 
            this.mnuToolsGain.Name = "mnuToolsGain";
            this.mnuToolsGain.Size = new System.Drawing.Size(204, 22);
            this.mnuToolsGain.Text = "MP3 Gain";
            this.mnuToolsGain.Click += new System.EventHandler(this.mnuToolsGain_Click);
            // 
            // mnuToolsBpm
            // 
            this.mnuToolsBpm.Name = "mnuToolsBpm";
            this.mnuToolsBpm.Size = new System.Drawing.Size(204, 22);
            this.mnuToolsBpm.Text = "BPM Analysis";
            this.mnuToolsBpm.Click += new System.EventHandler(this.mnuToolsBpm_Click);
            // 
            // toolStripSeparator4
            // 
            this.toolStripSeparator4.Name = "toolStripSeparator4";
            this.toolStripSeparator4.Size = new System.Drawing.Size(201, 6);
            // 
            // frmExplore
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1118, 511);
            this.Controls.Add(this.pnlBody);
            this.Controls.Add(this.splitter1);
            this.Controls.Add(this.pnlFileList);
            this.Controls.Add(this.splitter2);
            this.Controls.Add(this.pnlFolderList);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.pnlTopBar);
            this.Controls.Add(this.menuStrip1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "frmExplore";
            this.Text = "Rapid Tagger"; this.Load += new System.EventHandler(this.frmExplore_Load);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.pnlBody.ResumeLayout(false);
            this.pnlBody.PerformLayout();
            this.pnlTopBar.ResumeLayout(false);
            this.pnlModes.ResumeLayout(false);
            this.pnlPreview.ResumeLayout(false);
            this.pnlPreview.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
