/*
 * Searches the Ixrario DJ-track catalogue by free text and writes the picked track's title,
 * artist, album, year and dance key through the base class's ConfirmAndWrite. The query box is
 * filled from the file's ID3v2 artist and title, or its file name, when the form is built, and the
 * first search runs once the form is shown. Search fills lstTracks and selects the first hit,
 * which runs ShowPreview. Confirm, run from the button, a double-click or Enter in the list,
 * passes a callback that copies the hit's fields into the tag data. A request counter and a
 * renewed cancellation source keep only the newest search's answer.
 */
using System.Text.Json;

namespace RapidTagger;

/// <summary>
/// Search DJ Tracks — a text search of the Ixrario DJ-track catalogue. The picked track's title,
/// artist, album and year are written with its dance key (ID_DK) and Ixrario track id.
/// </summary>
public class frmSearchIxrario : DanceSearchFormBase
{
    readonly TextBox txtQuery = new();
    readonly RoundedButton btnSearch = new();
    readonly ListBox lstTracks = new();
    readonly DancePreviewPanel pnlPreview = new();
    readonly RoundedButton btnConfirm = new();
    readonly ToolStripStatusLabel sbStatus = new("Type words of a track's title, artist or album.");
    /// <summary>
    /// Bumped by each search; an answer is used only if its captured value is still current.
    /// </summary>
    int _searchRequest;
    CancellationTokenSource _searchCts = new();

    protected override RoundedButton AccentButton => btnConfirm;

    public frmSearchIxrario(string sourcePath)
    {
        // SourcePath is needed before BuildLayout, which puts the file name in the caption, and
        // before PreloadQuery, which reads the file.
        SourcePath = sourcePath;
        BuildLayout();
        PreloadQuery();
    }

    protected override void ApplyFluent()
    {
        base.ApplyFluent();
        FluentStyle.SearchBox(txtQuery);
        // A row shows the title over artist, album, year and "ID_DK n" when the track has a dance
        // key.
        new FluentList(lstTracks, o => o is IDCatalogResult r
            ? new FluentList.Row(r.Title, FluentList.Join(r.ArtistName, r.AlbumTitle, r.Year, r.IdDk.Length > 0 ? "ID_DK " + r.IdDk : null))
            : new FluentList.Row(o?.ToString() ?? "", null));
        lstTracks.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
        pnlPreview.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        btnSearch.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnConfirm.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
        // In this form's own layout the only bold label is lblTracks, so it becomes the section
        // header.
        foreach (Control c in Controls)
            if (c is Label l && l is not LinkLabel && l.Font.Bold)
                FluentStyle.SectionHeader(l);
    }

    void BuildLayout()
    {
        // Layout is suspended while controls are placed and run once at the end.
        SuspendLayout();
        // Sizes here are set for a 7×15 font unit and scaled by the form's actual font.
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Font = new Font("Segoe UI", 9F);
        ClientSize = new Size(760, 520);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Text = "Search DJ Tracks - " + Path.GetFileName(SourcePath);

        var lblQuery = new Label { Text = "Track:", Location = new Point(12, 16), AutoSize = true };
        txtQuery.Location = new Point(100, 12); txtQuery.Size = new Size(530, 23);
        btnSearch.Text = "Search"; btnSearch.Location = new Point(648, 11); btnSearch.Size = new Size(100, 26);
        var lblTracks = new Label { Text = "DJ Tracks", Location = new Point(12, 50), AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
        lstTracks.Location = new Point(12, 70); lstTracks.Size = new Size(366, 349);
        lstTracks.IntegralHeight = false;
        pnlPreview.Location = new Point(390, 70); pnlPreview.Size = new Size(358, 349);
        btnConfirm.Text = "Write Tags"; btnConfirm.Location = new Point(588, 436); btnConfirm.Size = new Size(160, 32);
        btnConfirm.Enabled = false;

        var status = new FluentStatusStrip();
        status.Items.Add(sbStatus);
        Controls.AddRange(new Control[] { lblQuery, txtQuery, btnSearch, lblTracks, lstTracks, pnlPreview, btnConfirm, status });

        btnSearch.Click += (_, _) => Search();
        // Enter in the query box searches; SuppressKeyPress keeps the key from reaching the box.
        txtQuery.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Search(); } };
        lstTracks.SelectedIndexChanged += (_, _) => ShowPreview();
        lstTracks.DoubleClick += (_, _) => Confirm();
        // Enter in the list confirms the selected track, like a double-click.
        lstTracks.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Confirm(); } };
        btnConfirm.Click += (_, _) => Confirm();
        // The first search runs when the form is shown, with the preloaded query.
        Shown += (_, _) => Search();
        ResumeLayout(performLayout: false);
        PerformLayout();
    }

    // The track's artist and title, else the file name.
    void PreloadQuery()
    {
        // Stays empty if the file is missing, analysis fails or throws, or both tags are empty.
        string query = "";
        try
        {
            // The lock keeps this analysis and the reads of AudioGenie4's static ID3V2 properties
            // together; only a positive result from the analysis is used.
            if (File.Exists(SourcePath))
                lock (AudioGenieGate.Sync)
                    if (AudioGenie.AudioGenie4.AUDIOAnalyzeFile(SourcePath) > 0)
                        query = (AudioGenie.AudioGenie4.ID3V2Artist + " " + AudioGenie.AudioGenie4.ID3V2Title).Trim();
        }
        catch { }
        // Artist "" and title "Song" trim to "Song"; both empty fall back to the file name without
        // extension.
        txtQuery.Text = query.Length > 0 ? query : Path.GetFileNameWithoutExtension(SourcePath);
        // Selected so typing replaces the preloaded text.
        txtQuery.SelectAll();
    }

    async void Search()
    {
        string query = txtQuery.Text.Trim();
        // Fewer than two characters after trimming shows a hint and leaves the list as it is.
        if (query.Length < 2) { sbStatus.Text = "Type at least two letters."; return; }
        if (Connectivity.Offline) { sbStatus.Text = Connectivity.Message; return; }
        int request = ++_searchRequest;
        var ct = Renew(ref _searchCts);
        lstTracks.Items.Clear();
        // With the list cleared, ShowPreview disables Write and empties the preview panel.
        ShowPreview();
        sbStatus.Text = "Searching for \"" + query + "\"...";
        try
        {
            // Only the first page is asked for (offset 0), so the list can hold fewer tracks than
            // the total.
            using var doc = JsonDocument.Parse(await ApiCacheManager.GetJsonAsync(
                $"{SettingsManager.Current.IxrarioCatalogUrl}/api/v2/track?query={Uri.EscapeDataString(query)}&offset=0", CacheType.Ixrario, ct: ct));
            if (IsDisposed || request != _searchRequest) return;
            // Only string values count; a missing field or one of another JSON kind gives "".
            static string Str(JsonElement at, string name) =>
                at.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            if (doc.RootElement.TryGetProperty("tracks", out var tracks) && tracks.ValueKind == JsonValueKind.Array)
                foreach (var t in tracks.EnumerateArray())
                    lstTracks.Items.Add(new IDCatalogResult
                    {
                        Id = Str(t, "id"), Title = Str(t, "title"), ArtistName = Str(t, "artist"), AlbumTitle = Str(t, "album"), Year = Str(t, "year"),
                        IdDk = DanceKeyTag.FromIsraeliDanceIds(Str(t, "idDk"), Str(t, "idVk"))
                    });
            // The reported total is "count" when it is a number, else the number listed: count 120
            // with 25 rows gives "Showing 25 of 120 tracks."
            int total = doc.RootElement.TryGetProperty("count", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetInt32() : lstTracks.Items.Count;
            sbStatus.Text = total == 0 ? "No DJ tracks found for \"" + query + "\"." : $"Showing {lstTracks.Items.Count} of {total} tracks.";
            if (lstTracks.Items.Count > 0) { lstTracks.SelectedIndex = 0; lstTracks.Focus(); }
        }
        catch (Exception ex)
        {
            // A superseded or closed search ends without a message.
            if (IsDisposed || ct.IsCancellationRequested) return;
            sbStatus.Text = Connectivity.IsConnectionFailure(ex) ? Connectivity.Message : "Search failed: " + ex.Message;
        }
    }

    void ShowPreview()
    {
        var hit = lstTracks.SelectedItem as IDCatalogResult;
        btnConfirm.Enabled = hit != null;
        if (hit == null) { pnlPreview.Clear(); return; }
        var lines = new List<string> { "Title: " + hit.Title };
        if (hit.ArtistName.Length > 0) lines.Add("Artist: " + hit.ArtistName);
        if (hit.AlbumTitle.Length > 0) lines.Add("Album: " + hit.AlbumTitle);
        if (hit.Year.Length > 0) lines.Add("Year: " + hit.Year);
        // The not-a-dance value is shown in words, and an empty key as "none".
        lines.Add(hit.IdDk == DanceKeyTag.NotADance ? "Not a dance (ID_DK -1)" : "ID_DK: " + (hit.IdDk.Length > 0 ? hit.IdDk : "none"));
        lines.Add("Ixrario Track Id: " + hit.Id);
        pnlPreview.ShowText(string.Join("\n", lines));
    }

    void Confirm()
    {
        if (lstTracks.SelectedItem is not IDCatalogResult hit) return;
        ConfirmAndWrite(null, sbStatus, null, hit.Id, fillWithoutDance: d =>
        {
            d.Title = hit.Title;
            d.Artist = hit.ArtistName;
            d.Album = hit.AlbumTitle;
            // Year and Date both get the catalogue's year text.
            d.Year = d.Date = hit.Year;
            d.IdDk = hit.IdDk;
        });
    }
}
