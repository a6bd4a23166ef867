/*
 * Searches an online dance catalog by name, loads the versions of the chosen dance and hands the
 * selected version to the base form's write step. Typing restarts a debounce timer whose tick
 * calls StartSearch; that clears old results and runs PerformSearch, which fills the dance list in
 * pages of 25. Selecting a dance loads its versions, selecting a version shows a preview and
 * enables the confirm button, and Confirm passes the version to ConfirmAndWrite. The request
 * counters and cancellation sources are shared by the async loads so that a reply that arrives
 * after a newer request or a reset is dropped.
 */
namespace RapidTagger;

/// <summary>
/// Search Dances — find a dance in the online Ixrario catalog and write its
/// "ID_DK" tag to the track.
/// </summary>
public class frmSearchDances : DanceSearchFormBase
{
    readonly TextBox txtName = new();
    readonly RoundedButton btnReset = new();
    readonly ListBox lstDances = new();
    readonly LinkLabel lnkMore = new();
    readonly ListBox lstVersions = new();
    readonly DancePreviewPanel pnlPreview = new();
    readonly RoundedButton btnConfirm = new();
    readonly ToolStripStatusLabel sbStatus = new("Type part of a dance's name (English or Hebrew).");

    /// <summary>
    /// Each keystroke restarts this timer, so a search runs only once typing has paused for 350 ms.
    /// </summary>
    readonly System.Windows.Forms.Timer typingTimer = new() { Interval = 350 };
    /// <summary>
    /// Trimmed text of the current search; StartSearch does nothing when the text equals it, and it
    /// is blanked on clear or failure so the same text can be searched again.
    /// </summary>
    string _query = "";
    /// <summary>
    /// _offset is the offset of the last page that loaded; _totalCount is the match total returned
    /// by the search.
    /// </summary>
    int _offset, _totalCount;
    /// <summary>
    /// Each load copies the incremented counter before awaiting and drops its reply if the counter
    /// has moved on since, which happens on a newer request or on ClearResults.
    /// </summary>
    int _searchRequest, _versionsRequest;
    CancellationTokenSource _searchCts = new();
    CancellationTokenSource _versionsCts = new();

    protected override RoundedButton AccentButton => btnConfirm;

    public frmSearchDances(string sourcePath)
    {
        SourcePath = sourcePath;
        BuildLayout();

        // Setting the text fires TextChanged, since the handler is already attached, so a search
        // for the track title starts shortly after the form opens unless the title is empty.
        PreloadName();
    }

    protected override void ApplyFluent()
    {
        base.ApplyFluent();
        FluentStyle.SearchBox(txtName);
        // Dances show the English name, with choreographer, year and Hebrew name as the second
        // line; any other item falls back to its ToString.
        new FluentList(lstDances, o => o is DanceInfo d
            ? new FluentList.Row(d.EngName, FluentList.Join(d.Choreographer, d.Year, d.HebName))
            : new FluentList.Row(o.ToString() ?? "", null));
        new FluentList(lstVersions, o => o is DanceVersion v
            ? new FluentList.Row(v.IsPrimary ? v.Version.EngName + " (main version)" : v.Version.EngName,
                FluentList.Join(v.Version.Choreographer, v.Version.Year, v.Version.HebName))
            : new FluentList.Row(o.ToString() ?? "", null));

        lstDances.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
        lnkMore.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
        lstVersions.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        pnlPreview.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        btnReset.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnConfirm.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
        chkHebrew.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;

        // Only the bold labels built in BuildLayout get the section header style; LinkLabel
        // derives from Label, so it is excluded by name.
        foreach (Control c in Controls)
            if (c is Label l && l is not LinkLabel && l.Font.Bold)
                FluentStyle.SectionHeader(l);
    }

    void BuildLayout()
    {
        SuspendLayout();
        AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Font = new System.Drawing.Font("Segoe UI", 9F);
        ClientSize = new System.Drawing.Size(760, 520);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Text = "Search Dances";

        var lblName = new Label { Text = "Dance name:", Location = new System.Drawing.Point(12, 16), AutoSize = true };
        txtName.Location = new System.Drawing.Point(100, 12); txtName.Size = new System.Drawing.Size(530, 23);
        btnReset.Text = "Reset"; btnReset.Location = new System.Drawing.Point(648, 11); btnReset.Size = new System.Drawing.Size(100, 26);

        var lblDances = new Label { Text = "Dances", Location = new System.Drawing.Point(12, 50), AutoSize = true, Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold) };
        lstDances.Location = new System.Drawing.Point(12, 70); lstDances.Size = new System.Drawing.Size(366, 349);
        lstDances.IntegralHeight = false;
        lnkMore.Text = "More results..."; lnkMore.Location = new System.Drawing.Point(12, 424); lnkMore.AutoSize = true; lnkMore.Visible = false;

        var lblVersions = new Label { Text = "Versions", Location = new System.Drawing.Point(390, 50), AutoSize = true, Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold) };
        lstVersions.Location = new System.Drawing.Point(390, 70); lstVersions.Size = new System.Drawing.Size(358, 140);
        lstVersions.IntegralHeight = false;
        pnlPreview.Location = new System.Drawing.Point(390, 222); pnlPreview.Size = new System.Drawing.Size(358, 197);

        btnConfirm.Text = "Write Dance IDs"; btnConfirm.Location = new System.Drawing.Point(588, 436); btnConfirm.Size = new System.Drawing.Size(160, 32);
        btnConfirm.Enabled = false;

        var status = new FluentStatusStrip();
        status.Items.Add(sbStatus);
        Controls.AddRange(new Control[] { lblName, txtName, btnReset, lblDances, lstDances, lnkMore, lblVersions, lstVersions, pnlPreview, btnConfirm, status });
        AddHebrewOption(new System.Drawing.Point(12, 443));

        txtName.TextChanged += (_, _) => { typingTimer.Stop(); typingTimer.Start(); };
        txtName.KeyDown += txtName_KeyDown;
        typingTimer.Tick += (_, _) => { typingTimer.Stop(); StartSearch(); };
        // Clearing the text fires TextChanged, but when the timer ticks StartSearch finds the
        // empty text equal to the blanked _query and returns, so no request is made.
        btnReset.Click += (_, _) => { txtName.Clear(); ClearResults(); sbStatus.Text = "Ready."; txtName.Focus(); };
        // The next page starts 25 past the last loaded offset and its items are appended to the
        // list, not swapped in.
        lnkMore.LinkClicked += (_, _) => PerformSearch(_offset + 25);
        lstDances.SelectedIndexChanged += lstDances_SelectedIndexChanged;
        lstDances.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter && lstVersions.Items.Count > 0) { e.SuppressKeyPress = true; lstVersions.Focus(); } };
        lstVersions.SelectedIndexChanged += (_, _) => ShowPreview();
        lstVersions.DoubleClick += (_, _) => Confirm();
        lstVersions.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Confirm(); } };
        btnConfirm.Click += (_, _) => Confirm();
        FormClosed += (_, _) => typingTimer.Dispose();
        ResumeLayout(performLayout: false);
        PerformLayout();
    }

    void PreloadName()
    {
        // Pre-load the track's title, falling back to the file name.
        string title = "";
        try
        {
            // The analyze call and the title reads stay inside one lock, because the titles are
            // read back through static properties after the analyze call.
            if (File.Exists(SourcePath))
                lock (AudioGenieGate.Sync)
                    if (AudioGenie.AudioGenie4.AUDIOAnalyzeFile(SourcePath) > 0)
                    {
                        title = AudioGenie.AudioGenie4.ID3V2Title;
                        // The ID3v2 title is preferred and the ID3v1 title used only when the
                        // first is blank.
                        if (string.IsNullOrWhiteSpace(title)) title = AudioGenie.AudioGenie4.ID3V1Title;
                    }
        }
        catch { }
        // A missing file, a failed analysis or a blank title leaves the file name: for example,
        // "Mayim.mp3" gives "Mayim".
        if (string.IsNullOrWhiteSpace(title)) title = Path.GetFileNameWithoutExtension(SourcePath);
        txtName.Text = title.Trim();
        // Selecting the whole text lets the user type over the preloaded title in one go.
        txtName.SelectAll();
    }

    void txtName_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter)
        {
            // Enter searches at once, skipping the debounce wait.
            e.SuppressKeyPress = true;
            typingTimer.Stop();
            StartSearch();
        }
        else if (e.KeyCode == Keys.Down && lstDances.Items.Count > 0)
        {
            // Down arrow moves into the dance list, but only when it has items.
            e.Handled = true;
            lstDances.Focus();
        }
    }

    void ClearResults()
    {
        // Raising both counters and cancelling both tokens makes any search or version load that
        // is still running discard its result.
        _searchRequest++; _versionsRequest++;
        _searchCts.Cancel(); _versionsCts.Cancel();
        lstDances.Items.Clear();
        lstVersions.Items.Clear();
        pnlPreview.Clear();
        lnkMore.Visible = false;
        btnConfirm.Enabled = false;
        _query = ""; _offset = _totalCount = 0;
    }

    void StartSearch()
    {
        var query = txtName.Text.Trim();
        // Text that only differs by outer spaces from the current search counts as the same search
        // and is ignored.
        if (query == _query) return;
        ClearResults();
        // Results are already cleared here, so text shorter than two letters leaves an empty form
        // with a hint.
        if (query.Length < 2) { sbStatus.Text = query.Length == 0 ? "Ready." : "Type at least two letters."; return; }
        if (Connectivity.Offline) { sbStatus.Text = "An internet connection is required to use this search tool. Check your connection, then search again."; return; }
        _query = query;
        _ = PerformSearch(0);
    }

    async Task PerformSearch(int offset)
    {
        int request = ++_searchRequest;
        // Renew yields the token for this request; a later request or ClearResults cancels it,
        // which the catch block below treats as silent.
        var ct = Renew(ref _searchCts);
        // The query is copied so the status message names the text this request searched for.
        var query = _query;
        try
        {
            lnkMore.Visible = false;
            sbStatus.Text = offset == 0 ? "Searching for \"" + query + "\"..." : "Fetching more results...";
            var (total, dances) = await IxrarioDances.SearchAsync(query, offset, ct);
            if (IsDisposed || request != _searchRequest) return;
            _totalCount = total;
            foreach (var d in dances) lstDances.Items.Add(d);
            // _offset moves only after a page loads, so a failed "More results" click retries the
            // same offset.
            _offset = offset;
            sbStatus.Text = _totalCount == 0 ? "No dances found for \"" + query + "\"." : $"Showing {lstDances.Items.Count} of {_totalCount} dances.";
            // For example, 25 shown of 60 keeps the link; after two more pages 60 of 60 hides it.
            lnkMore.Visible = lstDances.Items.Count < _totalCount;
            // Selecting the first dance triggers its version load through SelectedIndexChanged.
            if (offset == 0 && lstDances.Items.Count > 0) lstDances.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            // Cancellation and a closed form end quietly; only real failures reach the status bar.
            if (IsDisposed || ct.IsCancellationRequested) return;
            // Forget the failed text so pressing Enter with the same text searches again.
            _query = "";
            sbStatus.Text = Connectivity.IsConnectionFailure(ex)
                ? "An internet connection is required to use this search tool. Check your connection, then search again."
                : "Search failed: " + ex.Message;
        }
    }

    /// <summary>
    /// This handler also runs when the list is cleared, since the selection then becomes null; it
    /// bumps the counter and cancels any older version load.
    /// </summary>
    async void lstDances_SelectedIndexChanged(object? sender, EventArgs e)
    {
        int request = ++_versionsRequest;
        var ct = Renew(ref _versionsCts);
        lstVersions.Items.Clear();
        btnConfirm.Enabled = false;
        if (lstDances.SelectedItem is not DanceInfo d) { pnlPreview.Clear(); return; }
        // The dance is previewed from its search data while its versions are still loading.
        pnlPreview.ShowDance(d);     // shown while the versions load
        try
        {
            var versions = await IxrarioDances.GetVersionsAsync(d.Key, ct);
            if (IsDisposed || request != _versionsRequest) return;
            // A null reply means the catalog has no entry for the dance key.
            if (versions == null) { sbStatus.Text = d.EngName + ": not found in the catalog."; return; }
            foreach (var v in versions) lstVersions.Items.Add(v);
            // Selecting the first version runs ShowPreview, which enables the confirm button.
            lstVersions.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            if (IsDisposed || ct.IsCancellationRequested) return;
            // Forget the search text too, so searching again with it runs the search and asks
            // for the versions again.
            _query = "";
            sbStatus.Text = Connectivity.IsConnectionFailure(ex)
                ? "An internet connection is required to use this search tool. Check your connection, then search again."
                : "Loading the versions failed: " + ex.Message;
        }
    }

    void ShowPreview()
    {
        if (lstVersions.SelectedItem is not DanceVersion v) { btnConfirm.Enabled = false; return; }
        // A version that is not the main one gets a "Version of:" line naming its parent dance
        // above the ID_DK tag, e.g. "Version of: X\nID_DK: T".
        var extra = (v.IsPrimary ? "" : "Version of: " + v.Dance.EngName + "\n")
                  + "ID_DK: " + v.Tag;
        pnlPreview.ShowDance(v.Version, extra);
        btnConfirm.Enabled = true;
    }

    void Confirm()
    {
        // Double-click, Enter in the version list and the button all end here; with no selected
        // version nothing is written.
        if (lstVersions.SelectedItem is DanceVersion v)
            ConfirmAndWrite(v, sbStatus, v.Version);
    }

}
