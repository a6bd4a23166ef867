/*
 * Steps through a list of audio files, finds a MusicBrainz release for each, previews its Cover
 * Art Archive front cover and writes that cover into the file. ShowFile reads the file's tags
 * under the AudioGenie lock and starts FindReleases. FindReleases either looks up the tagged
 * release id or searches with the album and artist boxes, then fills the list; selecting a row
 * starts ShowCover. ShowCover downloads the cover and enables Write, and WriteCover writes it with
 * the player paused before moving on. Each async step bumps its own request counter and renews a
 * cancellation source linked to the close token, so a late or stale reply is dropped.
 */
using System.ComponentModel;
using System.Text.Json;
using AudioGenie;

namespace RapidTagger;

/// <summary>
/// Cover Art Wizard: steps through the files from the start index. For each it finds the
/// MusicBrainz release (the release id in its tag, else a release search by album and artist),
/// previews the release's Cover Art Archive front cover and writes it as the file's front cover.
/// The release written last is picked again for the next file, so an album goes quickly.
/// </summary>
public class frmCoverWizard : ZoomForm
{
    // The multi-file windows get the caller's pause and resume unbound and pass each file's path.
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<string, long>? PausePlayer { get; set; }
    /// <summary>
    /// Receives the path and the position that PausePlayer returned; it is called only when that
    /// position is zero or more.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Action<string, long>? ResumePlayer { get; set; }

    /// <summary>True once any file got a new cover, so the caller refreshes the files.</summary>
    public bool ArtUpdated { get; private set; }

    /// <summary>
    /// The caller's list itself, not a copy; _index and the button states assume its length does
    /// not change while the wizard is open.
    /// </summary>
    readonly List<string> _files;
    int _index;
    /// <summary>
    /// Empty until the first successful write; after that FindReleases selects the row with this id
    /// if one appears.
    /// </summary>
    string _lastReleaseId = "";
    readonly Label lblFile = new() { AutoEllipsis = true, UseMnemonic = false }, lblTags = new() { AutoEllipsis = true, UseMnemonic = false };
    readonly TextBox txtAlbum = new(), txtArtist = new();
    readonly RoundedButton btnSearch = new() { Text = "Search" }, btnBack = new() { Text = "Previous" }, btnSkip = new() { Text = "Skip" },
        btnClose = new() { Text = "Close" }, btnWrite = new() { Text = "Write Cover", Enabled = false };
    readonly ListBox lstReleases = new() { IntegralHeight = false };
    readonly PictureBox picCover = new() { SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle };
    readonly Label lblCover = new() { TextAlign = ContentAlignment.TopCenter, UseMnemonic = false };
    readonly ToolStripStatusLabel sbStatus = new("Ready");
    /// <summary>
    /// Cancelled when the form closes. Every renewed search and cover source is linked to it, so
    /// closing stops their pending requests.
    /// </summary>
    readonly CancellationTokenSource _closeCts = new();
    CancellationTokenSource _searchCts = new(), _coverCts = new();
    /// <summary>
    /// Each call increments its counter. A reply is used only if the counter still holds the value
    /// taken at the start, that is, if no newer call has begun.
    /// </summary>
    int _searchRequest, _coverRequest;
    /// <summary>
    /// The bytes of the previewed cover, or null when nothing is shown; WriteCover does nothing
    /// without them.
    /// </summary>
    byte[]? _coverBytes;

    public frmCoverWizard(List<string> files, int startIndex)
    {
        _files = files;
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Font = new Font("Segoe UI", 9F);
        ClientSize = new Size(760, 540);
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Text = "Cover Art Wizard";

        var bold = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblFile.Bounds = new Rectangle(12, 10, 736, 24);
        lblFile.Font = new Font("Segoe UI Semibold", 11F);
        lblTags.Bounds = new Rectangle(12, 36, 736, 20);
        txtAlbum.Bounds = new Rectangle(60, 70, 264, 23);
        txtArtist.Bounds = new Rectangle(392, 70, 240, 23);
        btnSearch.Bounds = new Rectangle(648, 67, 100, 30);
        lstReleases.Bounds = new Rectangle(12, 136, 366, 318);
        picCover.Bounds = new Rectangle(390, 136, 358, 280);
        lblCover.Bounds = new Rectangle(390, 420, 358, 34);
        btnBack.Bounds = new Rectangle(12, 468, 110, 32);
        btnSkip.Bounds = new Rectangle(130, 468, 110, 32);
        btnClose.Bounds = new Rectangle(470, 468, 110, 32);
        btnWrite.Bounds = new Rectangle(588, 468, 160, 32);
        var status = new FluentStatusStrip();
        status.Items.Add(sbStatus);
        Controls.AddRange(new Control[]
        {
            lblFile, lblTags,
            new Label { Text = "Album:", Location = new Point(12, 74), AutoSize = true }, txtAlbum,
            new Label { Text = "Artist:", Location = new Point(340, 74), AutoSize = true }, txtArtist, btnSearch,
            new Label { Text = "Releases", Location = new Point(12, 110), AutoSize = true, Font = bold },
            new Label { Text = "Front cover", Location = new Point(390, 110), AutoSize = true, Font = bold },
            lstReleases, picCover, lblCover, btnBack, btnSkip, btnClose, btnWrite, status
        });

        // List rows show the release title and year, and each thumbnail URL is built from the
        // configured Cover Art Archive base and the release id.
        new FluentList(lstReleases, o => o is MBRelease r ? new FluentList.Row(r.Title, r.Year) : new FluentList.Row(o?.ToString() ?? "", null),
            o => o is MBRelease r ? new FluentList.Cover(r.Id, $"{SettingsManager.Current.CoverArtArchiveUrl}/release/{r.Id}/front-250", null) : null);
        btnSearch.Click += (_, _) => FindReleases("");
        foreach (var box in new[] { txtAlbum, txtArtist })
            box.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; FindReleases(""); } };
        lstReleases.SelectedIndexChanged += (_, _) => ShowCover();
        btnBack.Click += (_, _) => ShowFile(_index - 1);
        btnSkip.Click += (_, _) => ShowFile(_index + 1);
        btnClose.Click += (_, _) => Close();
        btnWrite.Click += (_, _) => WriteCover();
        ImageHelper.DisposeImagesOnClose(this);
        // The start index is clamped into the list's range: with five files, 9 becomes 4 and -2
        // becomes 0.
        Shown += (_, _) => ShowFile(Math.Max(0, Math.Min(startIndex, _files.Count - 1)));
    }

    protected override void OnLoad(EventArgs e)
    {
        BackColor = Fluent.PageBack;
        ForeColor = FluentStyle.Text;
        lblTags.ForeColor = lblCover.ForeColor = FluentStyle.Grey;
        FluentStyle.Buttons(this, btnWrite);
        FluentStyle.SearchBox(txtAlbum);
        FluentStyle.SearchBox(txtArtist);
        // Only the "Releases" and "Front cover" labels use a bold font; lblFile's semibold face is
        // not a bold style.
        foreach (Control c in Controls)
            if (c is Label l && l.Font.Bold) FluentStyle.SectionHeader(l);
        base.OnLoad(e);
        FormPlacement.CenterOnOwner(this);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _closeCts.Cancel();
        base.OnFormClosed(e);
    }

    /// <summary>
    /// Cancels and disposes the previous source, which stops that request, then replaces the field
    /// with a new source linked to _closeCts and returns its token.
    /// </summary>
    CancellationToken Renew(ref CancellationTokenSource cts)
    {
        cts.Cancel();
        cts.Dispose();
        cts = CancellationTokenSource.CreateLinkedTokenSource(_closeCts.Token);
        return cts.Token;
    }

    // Shows the file's tags and looks for its release.
    void ShowFile(int index)
    {
        _index = index;
        string path = _files[index], title = "", artist = "", album = "", releaseId = "";
        bool hasCover = false;
        // Any failure while reading leaves the empty defaults, so the file is still shown and the
        // search gets nothing from its tags.
        try
        {
            lock (AudioGenieGate.Sync)
                if (AudioGenie4.AUDIOAnalyzeFile(path) > 0)
                {
                    title = AudioGenie4.ID3V2Title;
                    artist = AudioGenie4.ID3V2Artist;
                    album = AudioGenie4.ID3V2Album;
                    // The release id SaveReleaseId writes, under either of its names.
                    short txxx = AudioGenie4.ID3V2GetFrameCount(ID3V2FRAMES.ID3F_TXXX);
                    // The description must match exactly. The loop stops at the first id that is
                    // non-blank after trimming, and a blank one lets it keep looking.
                    for (short f = 1; f <= txxx && releaseId.Length == 0; f++)
                        if (AudioGenie4.ID3V2GetUserTextDescription(f) is "MusicBrainz Release Id" or "MusicBrainz Album Id")
                            releaseId = (AudioGenie4.ID3V2GetUserText(f) ?? "").Trim();
                    short pictures = AudioGenie4.ID3V2GetFrameCount(ID3V2FRAMES.ID3F_APIC);
                    // Picture type 3 is the ID3v2 front cover type; other pictures do not count.
                    for (short i = 1; i <= pictures; i++)
                        hasCover |= AudioGenie4.ID3V2GetPictureType(i) == 3;
                }
        }
        catch { }
        lblFile.Text = $"File {index + 1} of {_files.Count}: {Path.GetFileName(path)}";
        lblTags.Text = FluentList.Join(artist, album, title, hasCover ? "has a front cover" : "no front cover");
        txtAlbum.Text = album.Trim();
        txtArtist.Text = artist.Trim();
        btnBack.Enabled = index > 0;
        btnSkip.Enabled = index < _files.Count - 1;
        // An empty releaseId makes FindReleases search with the boxes instead of looking up an id.
        FindReleases(releaseId);
    }

    // The release of the id given, else the releases the album and artist boxes find.
    async void FindReleases(string releaseId)
    {
        int request = ++_searchRequest;
        var ct = Renew(ref _searchCts);
        // Clearing the list first makes ShowCover find nothing selected, so the old preview and
        // the Write button are reset.
        lstReleases.Items.Clear();
        ShowCover();
        var clauses = new List<string>();
        if (!string.IsNullOrWhiteSpace(txtAlbum.Text)) clauses.Add(MusicBrainzJson.Field("release", txtAlbum.Text));
        if (!string.IsNullOrWhiteSpace(txtArtist.Text)) clauses.Add(MusicBrainzJson.Field("artist", txtArtist.Text));
        // A lookup by id needs no search terms; only a search with both boxes blank stops here.
        if (releaseId.Length == 0 && clauses.Count == 0) { sbStatus.Text = "Enter an album or an artist to search for."; return; }
        if (!Connectivity.Require(this)) { sbStatus.Text = "No internet connection."; return; }
        sbStatus.Text = "Searching releases...";
        try
        {
            string mb = SettingsManager.Current.MusicBrainzBaseUrl;
            // An id goes into a direct release lookup, while a search escapes the clauses joined
            // with " AND " into the query parameter.
            string url = releaseId.Length > 0 ? $"{mb}/release/{Uri.EscapeDataString(releaseId)}?fmt=json"
                : $"{mb}/release/?query={Uri.EscapeDataString(string.Join(" AND ", clauses))}&fmt=json";
            using var doc = JsonDocument.Parse(await ApiCacheManager.GetJsonAsync(url, CacheType.MusicBrainz, null, ct));
            // A newer search or a closed form discards this reply.
            if (IsDisposed || request != _searchRequest) return;
            // A lookup returns the release object itself, while a search returns a "releases"
            // array; a missing or non-array property gives no rows.
            var rows = releaseId.Length > 0 ? new List<JsonElement> { doc.RootElement }
                : doc.RootElement.TryGetProperty("releases", out var r) && r.ValueKind == JsonValueKind.Array ? r.EnumerateArray().ToList() : new List<JsonElement>();
            foreach (var row in rows)
            {
                string date = row.TryGetProperty("date", out var d) ? d.GetString() ?? "" : "";
                string title = row.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "";
                // The year is the first four characters of the date, so "2003-05-12" gives "2003",
                // and a shorter or missing date gives "Unknown".
                lstReleases.Items.Add(new MBRelease { Title = title, Album = title, Id = row.TryGetProperty("id", out var i) ? i.GetString() ?? "" : "", Year = date.Length >= 4 ? date.Substring(0, 4) : "Unknown" });
            }
            sbStatus.Text = lstReleases.Items.Count == 0 ? "No matching releases found." : $"Found {lstReleases.Items.Count} releases.";
            if (lstReleases.Items.Count > 0)
                lstReleases.SelectedIndex = Math.Max(0, lstReleases.Items.Cast<MBRelease>().ToList().FindIndex(x => x.Id == _lastReleaseId));
        }
        catch (Exception ex)
        {
            // A cancelled search or a closed form ends silently, because a newer request or the
            // closing has taken over.
            if (IsDisposed || ct.IsCancellationRequested) return;
            sbStatus.Text = Connectivity.IsConnectionFailure(ex) ? "No internet connection." : "The release search failed: " + ex.Message;
        }
    }

    // The selected release's full-size front cover, previewed; Write is offered once it is there.
    async void ShowCover()
    {
        int request = ++_coverRequest;
        var ct = Renew(ref _coverCts);
        _coverBytes = null;
        ImageHelper.Replace(picCover, null);
        btnWrite.Enabled = false;
        lblCover.Text = "";
        if (lstReleases.SelectedItem is not MBRelease release) return;
        lblCover.Text = "Loading the front cover...";
        try
        {
            // A newer selection, a new search or closing cancels this download through ct; the
            // catch below swallows the resulting exception.
            var bytes = await FullSizeCover.MusicBrainzAsync(release.Id, ct);
            if (IsDisposed || request != _coverRequest) return;
            _coverBytes = FullSizeCover.ShowPreview(picCover, bytes);
            // A null result from ShowPreview, or no image in the box, is reported as no front
            // cover and leaves Write disabled.
            lblCover.Text = _coverBytes == null || picCover.Image == null ? "The Cover Art Archive has no front cover for this release."
                : $"{picCover.Image.Width} × {picCover.Image.Height}, {_coverBytes.Length / 1024:N0} KB";
            btnWrite.Enabled = _coverBytes != null;
        }
        catch (OperationCanceledException) { }
    }

    // Writes the previewed cover as the front cover, with the player paused for that file, and
    // moves on to the next file.
    void WriteCover()
    {
        if (_coverBytes == null || lstReleases.SelectedItem is not MBRelease release) return;
        string path = _files[_index];
        // -1 means no pause happened, and only a value of zero or more leads to a resume. The
        // finally clause resumes playback even if the write throws.
        long pausedAt = PausePlayer?.Invoke(path) ?? -1L;
        bool ok;
        // Only CoverArtData is set on the tag data passed to the write.
        try { ok = AudioFingerprintWorkflow.WriteMBTagData(path, new MBTagData { CoverArtData = _coverBytes }); }
        finally { if (ResumePlayer != null && pausedAt >= 0) ResumePlayer(path, pausedAt); }
        // A failed write stays on the same file and leaves ArtUpdated and _lastReleaseId
        // unchanged.
        if (!ok) return;
        ArtUpdated = true;
        _lastReleaseId = release.Id;
        // After the last file the wizard stays open with Write disabled, so the same cover is not
        // written twice.
        if (_index < _files.Count - 1) ShowFile(_index + 1);
        else
        {
            btnWrite.Enabled = false;
            sbStatus.Text = "Front cover written to " + Path.GetFileName(path) + ". That was the last file.";
        }
    }
}
