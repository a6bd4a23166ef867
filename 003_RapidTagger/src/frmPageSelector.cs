/*
 * Lets the user pick one page of 25 files from a long file list and returns that slice to the
 * caller. The constructor builds the controls, applies theme colors and fills the page list,
 * pre-selecting the page that holds the current track. Selecting a page refills the preview list
 * through SelectedIndexChanged. The Load button copies that page's files into SelectedFiles, maps
 * the current track's index into the page and closes with OK. Cancel closes through its button's
 * DialogResult and leaves SelectedFiles as an empty list. Fonts created here are tracked by Own
 * and disposed together with the form.
 */
namespace RapidTagger
{
    public class frmPageSelector : ZoomForm
    {
        private Label lblMessage;
        private ListBox lstPages;
        private ListBox lstPreview;
        private Label lblPreviewHeader;
        private Panel pnlButtons;
        private Button btnLoad;
        private Button btnCancel;

        /// <summary>
        /// The caller's list. Page p covers indexes p×PageSize up to, but not including,
        /// (p+1)×PageSize in it.
        /// </summary>
        private List<string> _allFiles;
        private const int PageSize = 25;
        /// <summary>
        /// Index of the current track in the full list. It is used both to pre-select a page and to
        /// compute SelectedIndexInPage.
        /// </summary>
        private readonly int _currentSelectedIndex;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            FormPlacement.CenterOnOwner(this);
        }

        private readonly List<System.Drawing.Font> _ownedFonts = new();
        /// <summary>
        /// The dispose handler is attached only on the first call, when the list is still empty, so
        /// every owned font is disposed once when the form is disposed.
        /// </summary>
        private System.Drawing.Font Own(System.Drawing.Font font)
        {
            if (_ownedFonts.Count == 0)
                Disposed += (s, e) => { foreach (var f in _ownedFonts) f.Dispose(); };
            _ownedFonts.Add(font);
            return font;
        }

        /// <summary>
        /// Position of the current track inside the chosen page, or 0 when the track lies outside
        /// it.
        /// </summary>
        public int SelectedIndexInPage { get; private set; }
        public List<string> SelectedFiles { get; private set; } = new List<string>();

        public frmPageSelector(List<string> allFiles, int currentSelectedIndex)
        {
            _allFiles = allFiles;
            _currentSelectedIndex = currentSelectedIndex;
            // BuildUI must run first, because ApplyTheme and PopulatePages use its controls.
            // Setting the page selection in PopulatePages also fills the preview.
            BuildUI();
            ApplyTheme();
            PopulatePages(currentSelectedIndex);
        }

        private void BuildUI()
        {
            this.Text = "Cover Art Wizard — Select Page";
            this.Size = new System.Drawing.Size(780, 520);
            this.MinimumSize = new System.Drawing.Size(620, 420);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;

            // ── Message label ─────────────────────────────────────────
            lblMessage = new Label();
            lblMessage.Dock = DockStyle.Top;
            lblMessage.Height = 60;
            lblMessage.Padding = new Padding(16, 12, 16, 4);
            lblMessage.Font = Own(new System.Drawing.Font("Segoe UI", 10f));
            // The file count shown here is the total across all pages.
            lblMessage.Text = $"The Cover Art Wizard was designed for album-sized music folders.\nYou have {_allFiles.Count} files selected. Which page of files would you like to load?";
            lblMessage.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.Controls.Add(lblMessage);

            // ── Split container: page list (left) + track preview (right) ─
            var split = new SplitContainer();
            ((System.ComponentModel.ISupportInitialize)split).BeginInit();
            split.Dock = DockStyle.Fill;
            split.Orientation = Orientation.Vertical;
            // These splitter values are set between BeginInit and EndInit, which defers the
            // SplitContainer's checks of them until initialization ends.
            split.SplitterDistance = 380;
            split.SplitterWidth = 6;
            split.Panel1MinSize = 250;
            split.Panel2MinSize = 200;
            this.Controls.Add(split);

            // Panel 1 — page list
            var panelHeader = new Label();
            panelHeader.Text = "Pages";
            panelHeader.Dock = DockStyle.Top;
            panelHeader.Height = 28;
            panelHeader.Font = Own(new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold));
            panelHeader.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            split.Panel1.Controls.Add(panelHeader);

            lstPages = new ListBox();
            lstPages.Dock = DockStyle.Fill;
            lstPages.Font = Own(new System.Drawing.Font("Segoe UI", 10f));
            lstPages.IntegralHeight = false;
            lstPages.ItemHeight = 26;
            lstPages.SelectedIndexChanged += LstPages_SelectedIndexChanged;
            split.Panel1.Controls.Add(lstPages);
            // Brought to the front so the fill-docked list takes the space left below the
            // top-docked header instead of lying under it; lstPreview does the same below.
            lstPages.BringToFront();

            // Panel 2 — track preview
            lblPreviewHeader = new Label();
            lblPreviewHeader.Text = "Track Preview";
            lblPreviewHeader.Dock = DockStyle.Top;
            lblPreviewHeader.Height = 28;
            lblPreviewHeader.Font = Own(new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold));
            lblPreviewHeader.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            split.Panel2.Controls.Add(lblPreviewHeader);

            lstPreview = new ListBox();
            lstPreview.Dock = DockStyle.Fill;
            lstPreview.Font = Own(new System.Drawing.Font("Segoe UI", 9f));
            lstPreview.IntegralHeight = false;
            split.Panel2.Controls.Add(lstPreview);
            lstPreview.BringToFront();

            // ── Button panel ──────────────────────────────────────────
            pnlButtons = new Panel();
            pnlButtons.Dock = DockStyle.Bottom;
            pnlButtons.Height = 52;
            pnlButtons.Padding = new Padding(12, 8, 12, 8);
            this.Controls.Add(pnlButtons);

            var flowButtons = new System.Windows.Forms.FlowLayoutPanel();
            flowButtons.Dock = DockStyle.Right;
            // RightToLeft flow puts the first-added Load button at the right edge, with Cancel to
            // its left.
            flowButtons.FlowDirection = FlowDirection.RightToLeft;
            flowButtons.AutoSize = true;
            flowButtons.WrapContents = false;
            pnlButtons.Controls.Add(flowButtons);

            btnLoad = new FluentButton();
            btnLoad.Text = "LOAD";
            btnLoad.Width = 100;
            btnLoad.Height = 36;
            btnLoad.Margin = new Padding(6, 0, 0, 0);
            btnLoad.Cursor = Cursors.Hand;
            btnLoad.Click += BtnLoad_Click;
            flowButtons.Controls.Add(btnLoad);

            btnCancel = new FluentButton();
            btnCancel.Text = "CANCEL";
            btnCancel.Width = 100;
            btnCancel.Height = 36;
            btnCancel.Margin = new Padding(6, 0, 0, 0);
            btnCancel.Cursor = Cursors.Hand;
            // Cancel needs no handler: its DialogResult closes the modal form with Cancel.
            btnCancel.DialogResult = DialogResult.Cancel;
            flowButtons.Controls.Add(btnCancel);

            // Enter runs BtnLoad_Click through AcceptButton; Escape triggers Cancel.
            this.AcceptButton = btnLoad;
            this.CancelButton = btnCancel;

            // Docking is laid out from the back of the z-order forward, so bringing the split to
            // the front last makes it fill only what the bottom panel and top label leave.
            pnlButtons.BringToFront();
            lblMessage.BringToFront();
            split.BringToFront();
            ((System.ComponentModel.ISupportInitialize)split).EndInit();
        }

        private void PopulatePages(int currentSelectedIndex)
        {
            // Rounds up so a partial last page counts, e.g. 60 files give 3 pages: 1–25, 26–50 and
            // 51–60. An empty list gives 0 pages and no items.
            int pageCount = (int)Math.Ceiling(_allFiles.Count / (double)PageSize);
            int pageToSelect = 0; // default to first page

            // Pre-select the page that contains the currently selected track
            for (int p = 0; p < pageCount; p++)
            {
                // Start and end are 1-based and inclusive, for display only.
                int start = p * PageSize + 1;
                int end = Math.Min((p + 1) * PageSize, _allFiles.Count);

                // Get the first filename of the page as a preview
                string firstName = System.IO.Path.GetFileNameWithoutExtension(_allFiles[p * PageSize]);
                // Names longer than 30 characters are cut to 27 plus "...", keeping the preview at
                // 30 characters.
                if (firstName.Length > 30) firstName = firstName.Substring(0, 27) + "...";

                lstPages.Items.Add($"Page {p + 1}  ({start}–{end})  —  {firstName}");

                // A negative or out-of-range current index matches no page, so the first page
                // stays selected.
                if (currentSelectedIndex >= p * PageSize && currentSelectedIndex < (p + 1) * PageSize)
                    pageToSelect = p;
            }

            if (lstPages.Items.Count > 0)
                lstPages.SelectedIndex = pageToSelect;
        }

        private void LstPages_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Ignores the event when the selection has been cleared.
            if (lstPages.SelectedIndex < 0) return;

            // Uses the same page arithmetic as BtnLoad_Click. On page 3 of 60 files, start is 50
            // and end is 60.
            int start = lstPages.SelectedIndex * PageSize;
            int end = Math.Min(start + PageSize, _allFiles.Count);

            lstPreview.Items.Clear();
            for (int i = start; i < end; i++)
            {
                string fileName = System.IO.Path.GetFileNameWithoutExtension(_allFiles[i]);
                lstPreview.Items.Add($"{i + 1}. {fileName}");
            }

            // Shows the actual number of files on the page, which is below 25 only on the last
            // page.
            lblPreviewHeader.Text = $"Track Preview  ({end - start} files)";
        }

        private void BtnLoad_Click(object sender, EventArgs e)
        {
            if (lstPages.SelectedIndex < 0)
            {
                frmFancyMessage.Show("Please select a page first.", "No Page Selected",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            int start = lstPages.SelectedIndex * PageSize;
            int end = Math.Min(start + PageSize, _allFiles.Count);

            // GetRange returns a new list holding this page's entries, so later changes to it do
            // not touch _allFiles.
            SelectedFiles = _allFiles.GetRange(start, end - start);
            // Example: with the current index 30 on page 2 (start 25, end 50), SelectedIndexInPage
            // is 5.
            SelectedIndexInPage = (_currentSelectedIndex >= start && _currentSelectedIndex < end) ? (_currentSelectedIndex - start) : 0;

            // Setting DialogResult before Close makes ShowDialog return OK to the caller.
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void ApplyTheme()
        {
            string theme = SettingsManager.Current.Theme;
            Color backColor, foreColor, inputBack, inputFore, btnBack, cardHeader;
            // Only "Dark" and "Light" get fixed colors. Any other theme name, "Classic" included,
            // uses system colors.
            if (theme == "Dark")
            {
                backColor = Color.FromArgb(30, 30, 30);
                foreColor = Color.FromArgb(220, 220, 220);
                inputBack = Color.FromArgb(48, 48, 48);
                inputFore = foreColor;
                btnBack = Color.FromArgb(60, 60, 60);
                cardHeader = Fluent.CardHeader;
            }
            else if (theme == "Light")
            {
                backColor = Color.FromArgb(245, 245, 245);
                foreColor = Color.FromArgb(30, 30, 30);
                inputBack = Color.White;
                inputFore = foreColor;
                btnBack = Color.FromArgb(230, 230, 230);
                cardHeader = Fluent.CardHeader;
            }
            else
            {
                backColor = SystemColors.Control;
                foreColor = SystemColors.ControlText;
                inputBack = SystemColors.Window;
                inputFore = SystemColors.WindowText;
                btnBack = SystemColors.Control;
                cardHeader = Fluent.CardHeader;
            }

            this.BackColor = backColor;
            this.ForeColor = foreColor;
            lblMessage.BackColor = backColor;
            lblMessage.ForeColor = foreColor;
            lstPages.BackColor = inputBack;
            lstPages.ForeColor = inputFore;
            lstPreview.BackColor = inputBack;
            lstPreview.ForeColor = inputFore;

            // The page and preview headers are found by walking the split's two panels for Label
            // children, not through fields, and get the card header color.
            foreach (Control c in this.Controls)
            {
                if (c is SplitContainer split)
                {
                    foreach (Control panelChild in split.Panel1.Controls)
                    {
                        if (panelChild is Label lbl) { lbl.BackColor = cardHeader; lbl.ForeColor = foreColor; }
                    }
                    foreach (Control panelChild in split.Panel2.Controls)
                    {
                        if (panelChild is Label lbl) { lbl.BackColor = cardHeader; lbl.ForeColor = foreColor; }
                    }
                }
            }

            pnlButtons.BackColor = theme == "Dark" ? Color.FromArgb(40, 40, 40)
                : theme == "Light" ? Color.FromArgb(235, 235, 235)
                : SystemColors.Control;

            Color accent = Fluent.Accent;
            // Only "Classic" gets standard system-styled buttons. Every other theme name,
            // including unrecognized ones, gets the flat accent Load button and the flat Cancel
            // button.
            if (theme == "Classic")
            {
                btnLoad.BackColor = SystemColors.Control;
                btnLoad.ForeColor = SystemColors.ControlText;
                btnLoad.FlatStyle = FlatStyle.Standard;

                btnCancel.BackColor = SystemColors.Control;
                btnCancel.ForeColor = SystemColors.ControlText;
                btnCancel.FlatStyle = FlatStyle.Standard;
            }
            else
            {
                // The pattern match always succeeds, since btnLoad is created as a FluentButton in
                // BuildUI.
                if (btnLoad is FluentButton fluentBtn)
                    fluentBtn.Variant = FluentButtonVariant.Accent;

                btnLoad.BackColor = accent;
                btnLoad.ForeColor = Fluent.OnAccent;
                btnLoad.FlatStyle = FlatStyle.Flat;
                btnLoad.FlatAppearance.BorderColor = accent;

                btnCancel.BackColor = btnBack;
                btnCancel.ForeColor = inputFore;
                btnCancel.FlatStyle = FlatStyle.Flat;
                btnCancel.FlatAppearance.BorderColor = theme == "Dark" ? Color.FromArgb(80, 80, 80) : Color.DarkGray;
            }
        }
    }
}
