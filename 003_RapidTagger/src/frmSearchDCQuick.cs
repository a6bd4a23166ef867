/*
 * Searches Discogs for releases holding a track by the given artist and title, lists them, loads
 * the picked release's tracklist, and writes the picked track with the release's details and
 * cover. Search fills lstReleases and selects the first row, and that selection runs LoadTracks.
 * LoadTracks fills lstTracks and selects a track, which runs ShowTrack to preview it and enable
 * Write. Confirm, also run on a double-click, builds the tag data with TagDataAsync and passes it
 * to ConfirmAndWrite. Each lookup has its own request counter and cancellation source, so an
 * answer that arrives after a newer search or release pick is dropped.
 */
using System.Text.Json;

namespace RapidTagger;

/// <summary>
/// Quick Discogs search: releases by artist and track title, preloaded from the file's tags; the
/// picked release's tracklist, and the picked track written with the release's details and
/// cover. Discogs is asked without a credential.
/// </summary>
public class frmSearchDCQuick : OnlineSearchFormBase
{
    readonly TextBox txtTitle = new(), txtArtist = new();
    readonly RoundedButton btnSearch = new() { Text = "Search" };
    readonly ListBox lstReleases = new() { IntegralHeight = false }, lstTracks = new() { IntegralHeight = false };
    /// <summary>
    /// Separate sources for the release search and the tracklist load, so each kind of lookup is
    /// superseded on its own.
    /// </summary>
    CancellationTokenSource _searchCts = new(), _tracksCts = new();
    /// <summary>
    /// Each lookup captures its counter's new value; after the await, an answer whose value no
    /// longer matches the field is discarded.
    /// </summary>
    int _searchRequest, _tracksRequest;

    public frmSearchDCQuick(string sourcePath) : base(sourcePath, "Quick Discogs Search")
    {
        AddQueryRow(txtTitle, txtArtist, btnSearch, Search);
        var bold = new Font("Segoe UI", 9F, FontStyle.Bold);
        Controls.AddRange(new Control[]
        {
            new Label { Text = "Releases", Location = new Point(12, 56), AutoSize = true, Font = bold },
            new Label { Text = "Tracks", Location = new Point(390, 56), AutoSize = true, Font = bold },
            lstReleases, lstTracks
        });
        lstReleases.Bounds = new Rectangle(12, 84, 366, 284);
        lstTracks.Bounds = new Rectangle(390, 84, 358, 284);
        lstReleases.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
        lstTracks.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

        // A release row shows the album title over artist and year; its cover is keyed by "dc"
        // plus the release id and loaded from the thumbnail URL, with no cover when Thumb is
        // empty.
        new FluentList(lstReleases, o => o is DCQuickResult r ? new FluentList.Row(r.AlbumTitle, FluentList.Join(r.ArtistName, r.Year)) : new FluentList.Row(o?.ToString() ?? "", null),
            o => o is DCQuickResult r && r.Thumb.Length > 0 ? new FluentList.Cover("dc" + r.Id, r.Thumb, null) : null);
        new FluentList(lstTracks, o => o is DCQuickTrackResult t ? new FluentList.Row(t.ToString(), t.Artist) : new FluentList.Row(o?.ToString() ?? "", null));
        // These events chain the form: a release selection loads tracks, a track selection updates
        // the preview, and a double-click on a track confirms it.
        lstReleases.SelectedIndexChanged += (_, _) => LoadTracks();
        lstTracks.SelectedIndexChanged += (_, _) => ShowTrack();
        lstTracks.DoubleClick += (_, _) => Confirm();
    }

    async void Search()
    {
        if (!CanSearch(txtTitle, txtArtist)) return;
        int request = ++_searchRequest;
        var ct = Renew(ref _searchCts);
        lstReleases.Items.Clear();
        // With the release list now empty, LoadTracks supersedes any pending tracklist load,
        // clears the tracks and disables Write, then returns because nothing is selected.
        LoadTracks();
        sbStatus.Text = "Searching Discogs releases...";
        try
        {
            // The search is by artist and track, not release title, so each row is a release
            // containing a matching track.
            using var doc = await GetAsync($"/database/search?type=release&artist={Uri.EscapeDataString(txtArtist.Text.Trim())}&track={Uri.EscapeDataString(txtTitle.Text.Trim())}", ct);
            // A form closed meanwhile, or a newer search, makes this answer stale.
            if (IsDisposed || request != _searchRequest) return;
            if (doc.RootElement.TryGetProperty("results", out var results) && results.ValueKind == JsonValueKind.Array)
                foreach (var r in results.EnumerateArray())
                {
                    // A search row's title is "Artist - Title".
                    string title = Str(r, "title");
                    // Only the first " - " splits: "Band - Album" gives index 4, artist "Band" and
                    // album "Album"; "A - B - C" gives album "B - C"; no dash leaves the whole
                    // title as album and the artist empty.
                    int dash = title.IndexOf(" - ", StringComparison.Ordinal);
                    lstReleases.Items.Add(new DCQuickResult
                    {
                        Title = title, Id = r.TryGetProperty("id", out var id) ? id.ToString() : "", Year = Str(r, "year"), Thumb = Str(r, "thumb"), CoverUri = Str(r, "cover_image"),
                        ArtistName = dash < 0 ? "" : DiscogsText.ArtistName(title.Substring(0, dash)), AlbumTitle = dash < 0 ? title : title.Substring(dash + 3)
                    });
                }
            sbStatus.Text = lstReleases.Items.Count == 0 ? "No matching releases found." : $"Found {lstReleases.Items.Count} releases.";
            // Setting the index fires SelectedIndexChanged, which loads that release's tracks.
            if (lstReleases.Items.Count > 0) { lstReleases.SelectedIndex = 0; lstReleases.Focus(); }
        }
        catch (Exception ex)
        {
            // A cancelled or closed search ends silently; only a real failure is reported.
            if (IsDisposed || ct.IsCancellationRequested) return;
            ShowFailure(ex, "The search");
        }
    }

    async void LoadTracks()
    {
        int request = ++_tracksRequest;
        var ct = Renew(ref _tracksCts);
        lstTracks.Items.Clear();
        ShowTrack();
        // Without a selected release the list stays empty and Write stays disabled.
        if (lstReleases.SelectedItem is not DCQuickResult release) return;
        // The release thumbnail shows at once, before the tracklist arrives.
        ShowCover(release.Thumb);
        try
        {
            var tracks = await TracksAsync(release, ct);
            if (IsDisposed || request != _tracksRequest) return;
            foreach (var t in tracks) lstTracks.Items.Add(t);
            // The track named like the file's title is picked, else the first.
            var same = tracks.FindIndex(t => t.Title.EndsWith(txtTitle.Text.Trim(), StringComparison.OrdinalIgnoreCase));
            // FindIndex gives -1 when nothing matches, and Math.Max turns that into the first
            // track.
            if (tracks.Count > 0) lstTracks.SelectedIndex = Math.Max(0, same);
        }
        catch (Exception ex)
        {
            if (IsDisposed || ct.IsCancellationRequested) return;
            ShowFailure(ex, "Loading the tracklist");
        }
    }

    void ShowTrack()
    {
        // Write is enabled only for a real track row.
        btnConfirm.Enabled = lstTracks.SelectedItem is DCQuickTrackResult;
        lblPreviewData.Text = lstTracks.SelectedItem is DCQuickTrackResult t ? Describe(t) : "No track selected.";
    }

    protected override async void Confirm()
    {
        if (lstTracks.SelectedItem is not DCQuickTrackResult track) return;
        try
        {
            // Disabled during the await so a second click or double-click cannot start a second
            // write.
            btnConfirm.Enabled = false;
            sbStatus.Text = "Fetching the cover...";
            // CoverBytes, the preview currently shown, is the fallback when the full-size cover
            // cannot be had.
            var data = await TagDataAsync(track, CoverBytes, CloseCts.Token);
            if (IsDisposed) return;
            sbStatus.Text = "Confirm the tags to write.";
            ConfirmAndWrite(data);
        }
        catch (OperationCanceledException) when (CloseCts.IsCancellationRequested) { }
        finally
        {
            // Re-enabled only if a track is still selected when the work ends.
            if (!IsDisposed) btnConfirm.Enabled = lstTracks.SelectedItem != null;
        }
    }

    // ---- Discogs requests and tag data, shared with the progressive search ------------------

    // A Discogs API answer, cached in the Discogs cache; no credential is sent.
    internal static async Task<JsonDocument> GetAsync(string pathAndQuery, CancellationToken ct) =>
        JsonDocument.Parse(await ApiCacheManager.GetJsonAsync(SettingsManager.Current.DiscogsApiUrl.TrimEnd('/') + pathAndQuery, CacheType.Discogs, null, ct));

    // The release's playable tracks. The release itself fills in the album, artist and year the
    // list row lacks, and gives its primary image as the cover.
    internal static async Task<List<DCQuickTrackResult>> TracksAsync(DCQuickResult release, CancellationToken ct)
    {
        // The full release record gives the tracklist and the fields that a search row lacks.
        using var doc = await GetAsync("/releases/" + release.Id, ct);
        var root = doc.RootElement;
        // Only empty fields are filled, and the release object itself is changed, so every track
        // built from it and later tag data see these values.
        if (release.AlbumTitle.Length == 0) release.AlbumTitle = Str(root, "title");
        if (release.ArtistName.Length == 0 && root.TryGetProperty("artists", out var artists)) release.ArtistName = DiscogsText.Artists(artists);
        // A year is taken only when it is a positive number; a missing or zero year leaves it
        // empty.
        if (release.Year.Length == 0 && root.TryGetProperty("year", out var y) && y.ValueKind == JsonValueKind.Number && y.GetInt32() > 0) release.Year = y.GetInt32().ToString();
        // The release's own cover URI replaces the search row's cover_image only when it is not
        // empty.
        if (DiscogsText.CoverUri(root) is { Length: > 0 } cover) release.CoverUri = cover;
        // Only the first listed genre is kept; no genres, or an empty list, gives "".
        string genre = root.TryGetProperty("genres", out var g) && g.ValueKind == JsonValueKind.Array && g.GetArrayLength() > 0 ? g[0].GetString() ?? "" : "";
        var tracklist = root.TryGetProperty("tracklist", out var tl) ? tl : default;
        // Every track shares the same release object and genre.
        return DiscogsText.TracksWithWork(tracklist).Select(t => new DCQuickTrackResult
        {
            Title = DiscogsText.TrackTitle(t.Track, t.Work, ""), Position = Str(t.Track, "position"),
            Artist = DiscogsText.TrackArtist(root, t.Track), ParentRelease = release, ReleaseGenre = genre
        }).ToList();
    }

    /// <summary>
    /// The year line is left out when the release has no year.
    /// </summary>
    internal static string Describe(DCQuickTrackResult t) =>
        $"Track: {t.Title}\nArtist: {t.Artist}\nAlbum: {t.ParentRelease.AlbumTitle}" + (t.ParentRelease.Year.Length > 0 ? $"\nYear: {t.ParentRelease.Year}" : "");

    // The track's tag data, with the release's full-size primary image as the cover (the preview
    // when that cannot be had).
    internal static async Task<MBTagData> TagDataAsync(DCQuickTrackResult t, byte[]? preview, CancellationToken ct) => new MBTagData
    {
        Title = t.Title, Artist = t.Artist, Album = t.ParentRelease.AlbumTitle, Year = t.ParentRelease.Year, Date = t.ParentRelease.Year,
        // A position with no number ("A2") clears the file's old track number.
        TrackNumber = MusicBrainzJson.NumericTrack(t.Position), ClearFields = { "TrackNumber" }, Genre = t.ReleaseGenre, DiscogsReleaseId = t.ParentRelease.Id,
        CoverArtData = await FullSizeCover.DiscogsAsync(t.ParentRelease.CoverUri, null, ct) ?? preview
    };
}
