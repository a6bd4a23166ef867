/*
 * Searches MusicBrainz recordings by title and artist, lists each recording once for every release
 * the search gives with it, and writes the picked row. Search joins the non-blank fields into one
 * query, fills lstResults and selects the first row, which runs ShowHit to preview it with a Cover
 * Art Archive thumbnail. Confirm, also run on a double-click, fetches the full recording by id and
 * takes album, date, track number, release group and genre from the release ChooseRelease picks
 * for the row's release id. It then passes the MBTagData to ConfirmAndWrite. A request counter
 * with a renewed cancellation source drops late search answers, and CloseCts stops Confirm's
 * fetches.
 */
using System.Text.Json;

namespace RapidTagger;

/// <summary>
/// Quick MusicBrainz search: one recording search by title and artist, preloaded from the file's
/// tags. Each recording is listed once per release it is on; the picked one is confirmed and
/// written with its release's cover.
/// </summary>
public class frmSearchMBQuick : OnlineSearchFormBase
{
    readonly TextBox txtTitle = new(), txtArtist = new();
    readonly RoundedButton btnSearch = new() { Text = "Search" };
    readonly ListBox lstResults = new() { IntegralHeight = false };
    CancellationTokenSource _searchCts = new();
    /// <summary>
    /// Bumped by each search; an answer is used only if its captured value is still current.
    /// </summary>
    int _searchRequest;

    public frmSearchMBQuick(string sourcePath) : base(sourcePath, "Quick MusicBrainz Search")
    {
        AddQueryRow(txtTitle, txtArtist, btnSearch, Search);
        var bold = new Font("Segoe UI", 9F, FontStyle.Bold);
        Controls.AddRange(new Control[]
        {
            new Label { Text = "Recordings", Location = new Point(12, 56), AutoSize = true, Font = bold },
            lstResults
        });
        lstResults.Bounds = new Rectangle(12, 84, 736, 284);
        lstResults.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

        // A row's cover is the release's 250-pixel front image, keyed by release id; rows without
        // a release have none.
        new FluentList(lstResults, o => o is MBResultAudio r ? new FluentList.Row(r.Title, FluentList.Join(r.ArtistName, r.AlbumTitle, r.Year)) : new FluentList.Row(o?.ToString() ?? "", null),
            o => o is MBResultAudio r && r.ReleaseId.Length > 0 ? new FluentList.Cover(r.ReleaseId, $"{SettingsManager.Current.CoverArtArchiveUrl}/release/{r.ReleaseId}/front-250", null) : null);
        lstResults.SelectedIndexChanged += (_, _) => ShowHit();
        lstResults.DoubleClick += (_, _) => Confirm();
    }

    async void Search()
    {
        if (!CanSearch(txtTitle, txtArtist)) return;
        int request = ++_searchRequest;
        var ct = Renew(ref _searchCts);
        lstResults.Items.Clear();
        btnConfirm.Enabled = false;
        ShowHit();
        sbStatus.Text = "Searching recordings...";
        var clauses = new List<string>();
        // Only non-blank boxes add a clause: title only gives one clause with no AND, and both
        // give "recording clause AND artist clause".
        if (!string.IsNullOrWhiteSpace(txtTitle.Text)) clauses.Add(MusicBrainzJson.Field("recording", txtTitle.Text));
        if (!string.IsNullOrWhiteSpace(txtArtist.Text)) clauses.Add(MusicBrainzJson.Field("artist", txtArtist.Text));
        try
        {
            // The whole joined query is escaped as one URL parameter.
            string url = $"{SettingsManager.Current.MusicBrainzBaseUrl}/recording/?query={Uri.EscapeDataString(string.Join(" AND ", clauses))}&fmt=json";
            using var doc = JsonDocument.Parse(await ApiCacheManager.GetJsonAsync(url, CacheType.MusicBrainz, null, ct));
            if (IsDisposed || request != _searchRequest) return;
            if (doc.RootElement.TryGetProperty("recordings", out var recordings) && recordings.ValueKind == JsonValueKind.Array)
                foreach (var rec in recordings.EnumerateArray())
                {
                    var hit = new MBResultAudio { Title = Str(rec, "title"), ArtistName = MusicBrainzJson.ArtistCredit(rec), Id = Str(rec, "id") };
                    // One row per release, so the album (and its cover) is picked with the recording.
                    var releases = rec.TryGetProperty("releases", out var r) && r.ValueKind == JsonValueKind.Array ? r.EnumerateArray().ToList() : new List<JsonElement>();
                    // A recording without releases is still listed once, with no album, year or
                    // cover.
                    if (releases.Count == 0) lstResults.Items.Add(hit);
                    // A recording on three releases gives three rows sharing the same recording
                    // id.
                    foreach (var rel in releases)
                        lstResults.Items.Add(new MBResultAudio { Title = hit.Title, ArtistName = hit.ArtistName, Id = hit.Id, AlbumTitle = Str(rel, "title"), Year = YearOf(Str(rel, "date")), ReleaseId = Str(rel, "id") });
                }
            // The count is of rows, so one recording on several releases counts more than once.
            sbStatus.Text = lstResults.Items.Count == 0 ? "No matching recordings found." : $"Found {lstResults.Items.Count} recordings. Pick the right one, then Write Tags.";
            if (lstResults.Items.Count > 0) { lstResults.SelectedIndex = 0; lstResults.Focus(); }
        }
        catch (Exception ex)
        {
            if (IsDisposed || ct.IsCancellationRequested) return;
            ShowFailure(ex, "The search");
        }
    }

    void ShowHit()
    {
        var hit = lstResults.SelectedItem as MBResultAudio;
        btnConfirm.Enabled = hit != null;
        lblPreviewData.Text = hit == null ? "No recording selected."
            : $"Track: {hit.Title}\nArtist: {hit.ArtistName}\nAlbum: {hit.AlbumTitle}" + (hit.Year.Length > 0 ? $"\nYear: {hit.Year}" : "");
        // The thumbnail URL is built from the release id; no selection or no release clears the
        // cover.
        ShowCover(hit == null || hit.ReleaseId.Length == 0 ? null : $"{SettingsManager.Current.CoverArtArchiveUrl}/release/{hit.ReleaseId}/front-250");
    }

    protected override async void Confirm()
    {
        // Rows without a recording id cannot be fetched and are ignored.
        if (lstResults.SelectedItem is not MBResultAudio hit || hit.Id.Length == 0) return;
        // The preview bytes are taken before any await, so the cover fallback is the one shown
        // when Write was pressed.
        byte[]? cover = CoverBytes;
        try
        {
            btnConfirm.Enabled = false;
            sbStatus.Text = "Fetching full recording details from MusicBrainz...";
            string json = await ApiCacheManager.GetJsonAsync($"{SettingsManager.Current.MusicBrainzBaseUrl}/recording/{hit.Id}?inc=artists+releases+release-groups+media+genres&fmt=json", CacheType.MusicBrainz, null, CloseCts.Token);
            if (IsDisposed) return;
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var data = new MBTagData { Title = Str(root, "title"), Artist = MusicBrainzJson.ArtistCredit(root), MusicBrainzRecordingId = hit.Id };
            // Stays false when the recording has no releases, so no cover is written then.
            bool coverMatches = false;
            if (root.TryGetProperty("releases", out var releases) && releases.ValueKind == JsonValueKind.Array && releases.GetArrayLength() > 0)
            {
                // The listed release, so album, date, track number and cover all belong to the row picked.
                var rel = MusicBrainzJson.ChooseRelease(releases, hit.ReleaseId, out coverMatches);
                data.Album = Str(rel, "title");
                data.MusicBrainzReleaseId = Str(rel, "id");
                // Year and Date both hold the year taken from the release date.
                data.Year = data.Date = YearOf(Str(rel, "date"));
                data.TrackNumber = MusicBrainzJson.TrackNumberOnRelease(rel);
                if (rel.TryGetProperty("release-group", out var rg))
                {
                    data.MusicBrainzReleaseGroupId = Str(rg, "id");
                    if (rg.TryGetProperty("genres", out var rgGenres)) data.Genre = MusicBrainzJson.TopGenre(rgGenres);
                }
            }
            // Without a release date, the recording's first release date supplies the year.
            if (string.IsNullOrEmpty(data.Year)) data.Year = data.Date = YearOf(Str(root, "first-release-date"));
            // Recording genres are used only when the release group gave none.
            if (string.IsNullOrEmpty(data.Genre) && root.TryGetProperty("genres", out var genres)) data.Genre = MusicBrainzJson.TopGenre(genres);
            // The preview is upgraded to the full-size scan; a miss keeps the preview.
            if (coverMatches && cover != null)
            {
                sbStatus.Text = "Fetching the full-size cover...";
                data.CoverArtData = await FullSizeCover.MusicBrainzAsync(data.MusicBrainzReleaseId, CloseCts.Token) ?? cover;
                if (IsDisposed) return;
            }
            sbStatus.Text = "Confirm the tags to write.";
            ConfirmAndWrite(data);
        }
        catch (Exception ex)
        {
            // Cancellation by closing ends quietly; other failures are reported.
            if (IsDisposed || CloseCts.IsCancellationRequested) return;
            ShowFailure(ex, "Fetching the recording");
        }
        finally
        {
            // Re-enabled only if a row is still selected.
            if (!IsDisposed) btnConfirm.Enabled = lstResults.SelectedItem != null;
        }
    }
}
