/*
 * Runs a dialog that fingerprints one audio file, sends the fingerprint to Ixrario, and lists the
 * suggested dances and matching catalogue tracks so the user can pick one and write tags. Showing
 * the form starts IdentifyAsync, which fills both lists through ReadAnswer and then fetches
 * version names for each dance, putting each updated entry back into its row. The _loadingNames
 * flag blocks Confirm until that pass ends. Selection changes go through ShowPreview and
 * UpdateConfirm, and double-click, Enter or the button all lead to Confirm, which passes the
 * chosen dance and track to ConfirmAndWrite.
 */
using System.Text.Json;

namespace RapidTagger;

/// <summary>
/// Identifies an audio file with Ixrario’s own fingerprints and offers the
/// dances and catalogue tracks it suggests for tagging.
/// </summary>
public class frmSearchIxrarioAudio : DanceSearchFormBase
{
    readonly Label lblSummary = new();
    readonly ListBox lstDances = new();
    readonly ListBox lstTracks = new();
    readonly DancePreviewPanel pnlPreview = new();
    readonly RoundedButton btnConfirm = new();
    readonly ToolStripStatusLabel sbStatus = new("Ready.");

    /// <summary>
    /// Starts true and is cleared only in IdentifyAsync's finally block, whether identification
    /// succeeded or failed.
    /// </summary>
    bool _loadingNames = true;

    public frmSearchIxrarioAudio(string sourcePath)
    {
        SourcePath = sourcePath;
        BuildLayout();
    }

    protected override RoundedButton AccentButton => btnConfirm;

    protected override void ApplyFluent()
    {
        base.ApplyFluent();
        lblSummary.Font = new Font("Segoe UI Semibold", 11f);
        // Dance rows show the resolved version, or the raw keys until names arrive, with match
        // percentage, a singular or plural vote count and the version's HebName as detail.
        new FluentList(lstDances, o => o is DanceCandidate c
            ? new FluentList.Row(c.Version != null ? c.Version.ToString()
                                                    : $"Dance {c.DanceKey} / version {c.VersionKey}",
                                 FluentList.Join($"{c.Confidence:P0} match",
                                                 $"{c.Votes} vote{(c.Votes == 1 ? "" : "s")}",
                                                 c.Version?.Version.HebName))
            : new FluentList.Row(o.ToString() ?? "", null));
        // Track rows show the title, then artist, the dance or "not a dance", and the score
        // formatted with P0 (0.87 becomes 87%) followed by how it matched.
        new FluentList(lstTracks, o => o is MatchedTrack t
            ? new FluentList.Row(t.Title, FluentList.Join(t.Artist,
                                                          t.NoDance ? "not a dance" : t.Dance,
                                                          $"{t.Score:P0} {t.MatchedBy}{(t.Strong ? ", strong" : "")}"))
            : new FluentList.Row(o.ToString() ?? "", null));
        lblSummary.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        pnlPreview.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        lstTracks.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
        btnConfirm.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        chkHebrew.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        // Finds the bold local labels from BuildLayout by their font, since no field refers to
        // them; lblSummary is excluded by reference.
        foreach (Control c in Controls)
        {
            if (c is Label l && !ReferenceEquals(l, lblSummary) && l.Font.Bold) { FluentStyle.SectionHeader(l); }
        }
    }

    void BuildLayout()
    {
        // Coordinates are fixed pixels for a 760x520 client area; AutoScaleMode.Font with 7x15
        // base dimensions lets WinForms rescale them when the actual font differs.
        SuspendLayout();
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Font = new Font("Segoe UI", 9F);
        ClientSize = new Size(760, 520);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Text = "Audio Search Ixrario - " + Path.GetFileName(SourcePath);

        lblSummary.Location = new Point(12, 12);
        lblSummary.Size = new Size(736, 22);
        lblSummary.Font = new Font("Segoe UI", 10F, FontStyle.Bold);

        var bold = new Font("Segoe UI", 9F, FontStyle.Bold);
        var lblDances = new Label { Text = "Dances", Location = new Point(12, 44), AutoSize = true, Font = bold };
        lstDances.Location = new Point(12, 64);
        lstDances.Size = new Size(366, 200);
        lstDances.IntegralHeight = false;

        var lblTracks = new Label { Text = "Matching Ixrario tracks", Location = new Point(12, 274), AutoSize = true, Font = bold };
        lstTracks.Location = new Point(12, 294);
        lstTracks.Size = new Size(736, 130);
        lstTracks.IntegralHeight = false;

        pnlPreview.Location = new Point(390, 64);
        pnlPreview.Size = new Size(358, 200);

        btnConfirm.Text = "Write Tags";
        btnConfirm.Location = new Point(588, 436);
        btnConfirm.Size = new Size(160, 32);
        // Stays disabled until UpdateConfirm sees a selection after loading has ended.
        btnConfirm.Enabled = false;

        var status = new FluentStatusStrip();
        status.Items.Add(sbStatus);

        Controls.AddRange([lblSummary, lblDances, lstDances, lblTracks, lstTracks,
            pnlPreview, btnConfirm, status]);
        AddHebrewOption(new Point(12, 443));
        // Hidden at first; UpdateConfirm shows it only while a dance is selected.
        chkHebrew.Visible = false;

        lstDances.SelectedIndexChanged += (_, _) => ShowPreview();
        lstTracks.SelectedIndexChanged += (_, _) => ShowPreview();
        // Both lists confirm on double-click or Enter; SuppressKeyPress keeps the Enter key from
        // being processed further by the form.
        foreach (ListBox list in new[] { lstDances, lstTracks })
        {
            list.DoubleClick += (_, _) => Confirm();
            list.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Confirm(); }
            };
        }
        btnConfirm.Click += (_, _) => Confirm();
        // Identification starts only once the form is visible, so the progress text in lblSummary
        // can be seen; the awaits resume on the UI thread, which the direct control updates after
        // them rely on.
        Shown += async (_, _) => await IdentifyAsync();

        ResumeLayout(false);
        PerformLayout();
    }

    async Task IdentifyAsync()
    {
        // Read once, so every await and cancellation check below uses the same token.
        var ct = CloseCts.Token;
        // Returning here, before the try, means the finally block does not run, so _loadingNames
        // stays true and the wait cursor is never set.
        if (!Connectivity.Require(this))
        {
            lblSummary.Text = "No internet connection.";
            sbStatus.Text = "An internet connection is required to use this search tool. Check your connection, then search again.";
            return;
        }
        try
        {
            UseWaitCursor = true;
            lblSummary.Text = "Fingerprinting...";
            var (fp, error) = await FingerprintServices.RunFpcalcAsync(SourcePath, ct);
            // After each await the form may have been closed or cancelled; returning leaves its
            // controls untouched.
            if (IsDisposed || ct.IsCancellationRequested) { return; }
            if (fp == null)
            {
                lblSummary.Text = "The file could not be fingerprinted.";
                sbStatus.Text = error ?? "";
                return;
            }

            lblSummary.Text = "Asking Ixrario...";
            // Collects the messages passed to the callback; only the first is shown when no
            // document comes back.
            var errors = new List<string>();
            using JsonDocument? doc = await FingerprintServices.IdentifyWithIxrarioAsync(
                fp.Fingerprint, fp.Duration, errors.Add, ct);
            if (IsDisposed || ct.IsCancellationRequested) { return; }
            if (doc == null)
            {
                lblSummary.Text = "Ixrario could not identify the file.";
                sbStatus.Text = errors.Count > 0 ? errors[0] : "";
                return;
            }

            // ReadAnswer fills both list boxes itself and returns the dance candidates for the
            // name pass below; an answer without a status leaves "unidentified", which takes the
            // default arm.
            var candidates = ReadAnswer(doc.RootElement, out var status);
            lblSummary.Text = status switch
            {
                "exact" => "Ixrario knows this track.",
                "candidates" => "Ixrario suggests these dances.",
                "no-dance" => "Ixrario knows this track; it is marked as not a dance.",
                "untagged" => "Ixrario knows this track, but hasn't been told whether it's a dance.",
                _ => "Ixrario doesn't know this track."
            };
            sbStatus.Text = $"{lstDances.Items.Count} dance{(lstDances.Items.Count == 1 ? "" : "s")}, " +
                            $"{lstTracks.Items.Count} matching track{(lstTracks.Items.Count == 1 ? "" : "s")}.";
            // Preselects the first track flagged strong, if any. A dance selection still gets the
            // focus first, so the track list gets focus only when there are no dances.
            for (int i = 0; i < lstTracks.Items.Count; i++)
            {
                if (lstTracks.Items[i] is MatchedTrack t && t.Strong) { lstTracks.SelectedIndex = i; break; }
            }
            if (lstDances.Items.Count > 0) { lstDances.SelectedIndex = 0; lstDances.Focus(); }
            else if (lstTracks.SelectedIndex >= 0) { lstTracks.Focus(); }

            // Resolve version names for dances the catalogue mentioned. ReadAnswer knows the
            // versionKey but not the version's name; ask the dance itself once per dance.
            foreach (DanceCandidate candidate in candidates)
            {
                List<DanceVersion>? versions;
                // A failure other than cancellation only writes a status message and leaves that
                // candidate showing raw keys, so the remaining dances still resolve; cancellation
                // is not caught here and reaches the outer catch.
                try { versions = await IxrarioDances.GetVersionsAsync(candidate.DanceKey, ct); }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    sbStatus.Text = Connectivity.IsConnectionFailure(ex)
                        ? "Some dance names could not be loaded: no internet connection."
                        : "Some dance names could not be loaded: " + ex.Message;
                    continue;
                }
                if (IsDisposed || ct.IsCancellationRequested) { return; }
                // Prefers the version whose key matches the candidate's; otherwise falls back to
                // the dance's first listed version.
                candidate.Version = versions?.Find(v => v.Version.Key == candidate.VersionKey);
                candidate.Version ??= versions?[0];
                // Putting the same object back at its index makes the ListBox redraw that row with
                // the resolved name; IndexOf finds it by reference because DanceCandidate does not
                // override Equals.
                int at = lstDances.Items.IndexOf(candidate);
                if (at >= 0) { lstDances.Items[at] = candidate; }
            }
            // Refreshes the preview with the resolved version unless the user has moved focus to
            // the track list.
            if (lstDances.SelectedItem is DanceCandidate && !lstTracks.Focused) { ShowPreview(); }
        }
        catch (Exception ex)
        {
            // A closed or cancelled form ends quietly. Connection failures get the same text as
            // the check before the try plus ShowRequired, and any other error shows its message.
            if (IsDisposed || ct.IsCancellationRequested) { return; }
            if (Connectivity.IsConnectionFailure(ex))
            {
                lblSummary.Text = "No internet connection.";
                sbStatus.Text = "An internet connection is required to use this search tool. Check your connection, then search again.";
                Connectivity.ShowRequired(this);
                return;
            }
            lblSummary.Text = "Ixrario search failed.";
            sbStatus.Text = ex.Message;
        }
        finally
        {
            // Cleared even after a failure, so the rows that did load can still be confirmed;
            // control updates are skipped once the form is disposed.
            _loadingNames = false;
            if (!IsDisposed)
            {
                UseWaitCursor = false;
                UpdateConfirm();
            }
        }
    }

    /// <summary>Reads the catalogue’s answer into the dance and track lists.</summary>
    List<DanceCandidate> ReadAnswer(JsonElement root, out string status)
    {
        // Returns the property only when it is a JSON string; a missing property, a JSON null or
        // any other kind yields "", so track fields are never null.
        static string Str(JsonElement at, string name) =>
            at.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

        status = "unidentified";
        var candidates = new List<DanceCandidate>();

        // Dance suggestions come from root.danceKeys, which holds a status string and a candidates
        // array.
        if (root.TryGetProperty("danceKeys", out JsonElement tagged) && tagged.ValueKind == JsonValueKind.Object)
        {
            if (tagged.TryGetProperty("status", out JsonElement s) && s.ValueKind == JsonValueKind.String)
            {
                status = s.GetString() ?? status;
            }
            if (tagged.TryGetProperty("candidates", out JsonElement items) && items.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in items.EnumerateArray())
                {
                    // Entries without danceKey or versionKey, or whose numbers don't fit an int,
                    // are skipped; votes and confidence default to 0 when absent.
                    if (!item.TryGetProperty("danceKey", out JsonElement dk) || !dk.TryGetInt32(out int danceKey) ||
                        !item.TryGetProperty("versionKey", out JsonElement vk) || !vk.TryGetInt32(out int versionKey))
                    {
                        continue;
                    }
                    var candidate = new DanceCandidate
                    {
                        DanceKey = danceKey,
                        VersionKey = versionKey,
                        Votes = item.TryGetProperty("votes", out JsonElement v) && v.TryGetInt32(out int votes) ? votes : 0,
                        Confidence = item.TryGetProperty("confidence", out JsonElement c) && c.TryGetDouble(out double conf) ? conf : 0
                    };
                    candidates.Add(candidate);
                    // The same object goes into the returned list and into lstDances, so the name
                    // pass can locate and update its row.
                    lstDances.Items.Add(candidate);
                }
            }
        }

        // Track matches come from root.ixrario.matches; each match's track object supplies the tag
        // fields, while matchedBy, score and strong are read from the match itself.
        if (root.TryGetProperty("ixrario", out JsonElement db) &&
            db.TryGetProperty("matches", out JsonElement matches) && matches.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement match in matches.EnumerateArray())
            {
                JsonElement track = match.GetProperty("track");
                lstTracks.Items.Add(new MatchedTrack
                {
                    Id = Str(track, "id"),
                    Title = Str(track, "title"),
                    Artist = Str(track, "artist"),
                    Album = Str(track, "album"),
                    Dance = Str(track, "dance"),
                    AcoustId = Str(track, "acoustId"),
                    NoDance = track.TryGetProperty("noDance", out JsonElement nd) && nd.ValueKind == JsonValueKind.True,
                    CutType = Str(track, "cutType"),
                    MatchedBy = Str(match, "matchedBy"),
                    Score = match.TryGetProperty("score", out JsonElement sc) ? sc.GetDouble() : 0,
                    Strong = match.TryGetProperty("strong", out JsonElement st) && st.ValueKind == JsonValueKind.True
                });
            }
        }
        return candidates;
    }

    void ShowPreview()
    {
        // Runs first, so the button and the Hebrew option follow every selection change, including
        // the ones that return early below.
        UpdateConfirm();
        var track = lstTracks.SelectedItem as MatchedTrack;
        // With no dance selected, the preview shows the selected track's description, or stays
        // unchanged if no track is selected either.
        if (lstDances.SelectedItem is not DanceCandidate candidate)
        {
            if (track != null) { pnlPreview.ShowText(track.Describe()); }
            return;
        }
        // A note naming the parent dance's EngName appears only for a resolved version that is not
        // primary.
        string versionNote = candidate.Version == null || candidate.Version.IsPrimary
            ? ""
            : "Version of: " + candidate.Version.Dance.EngName + "\n";
        string matched = track == null
            ? ""
            : $"\nTrack: {track.Title}{(track.Artist.Length > 0 ? " — " + track.Artist : "")}" +
              $" ({track.Score:P0} {track.MatchedBy}{(track.Strong ? ", strong" : "")})";
        // Passes the version's DanceInfo, which is null until names load, with text that combines
        // confidence, votes, the ID_DK value from DanceKeyTag.Format and the selected track, if
        // any.
        pnlPreview.ShowDance(candidate.Version?.Version,
            versionNote +
            $"Confidence: {candidate.Confidence:P0} ({candidate.Votes} vote{(candidate.Votes == 1 ? "" : "s")})  ·  " +
            $"ID_DK: {DanceKeyTag.Format(candidate.DanceKey, candidate.VersionKey)}" +
            matched);
    }

    void UpdateConfirm()
    {
        // Requires loading to have finished and a selection in at least one list.
        btnConfirm.Enabled = !_loadingNames &&
            (lstDances.SelectedItem is DanceCandidate || lstTracks.SelectedItem is MatchedTrack);
        chkHebrew.Visible = lstDances.SelectedItem is DanceCandidate;
    }

    void Confirm()
    {
        // Checked here as well, since double-click and Enter bypass the disabled button.
        if (_loadingNames) { return; }
        var candidate = lstDances.SelectedItem as DanceCandidate;
        var track = lstTracks.SelectedItem as MatchedTrack;
        if (candidate == null && track == null) { return; }
        // Built from the candidate's keys, so tagging still works when names never resolved; the
        // EngName values are then empty.
        DanceVersion? version = candidate == null ? null : new DanceVersion
        {
            Dance = new DanceInfo { Key = candidate.DanceKey, EngName = candidate.Version?.Dance.EngName ?? "" },
            Version = new DanceInfo { Key = candidate.VersionKey, EngName = candidate.Version?.Version.EngName ?? "" }
        };
        // The track's id and NoDance flag are passed in either case. fillWithoutDance is set only
        // when a track is chosen with no dance, and copies its title, artist and album into the
        // tag data.
        ConfirmAndWrite(version, sbStatus, candidate?.Version?.Version, track?.Id,
            notADance: track?.NoDance ?? false,
            fillWithoutDance: track == null || candidate != null ? null : delegate (MBTagData d)
            {
                d.Title = track.Title;
                d.Artist = track.Artist;
                d.Album = track.Album;
            });
    }

    /// <summary>
    /// Version is null until the name pass sets it; meanwhile ToString falls back to the raw keys,
    /// as the row renderer does.
    /// </summary>
    sealed class DanceCandidate
    {
        public int DanceKey;
        public int VersionKey;
        public int Votes;
        public double Confidence;
        public DanceVersion? Version;
        public override string ToString() =>
            (Version != null ? Version.ToString() : $"Dance {DanceKey} / version {VersionKey}") +
            $"  ({Confidence:P0}, {Votes} vote{(Votes == 1 ? "" : "s")})";
    }

    sealed class MatchedTrack
    {
        /// <summary>
        /// Every string defaults to empty, so the Length checks in Describe and ToString never see
        /// null.
        /// </summary>
        public string Id = "", Title = "", Artist = "", Album = "", Dance = "", AcoustId = "", MatchedBy = "", CutType = "";
        public double Score;
        public bool Strong, NoDance;
        public override string ToString() =>
            $"{Title}{(Artist.Length > 0 ? " by " + Artist : "")}  ({Score:P0} {MatchedBy}{(Strong ? ", strong" : "")})";

        public string Describe()
        {
            var lines = new List<string> { "Title: " + Title };
            if (Artist.Length > 0) { lines.Add("Artist: " + Artist); }
            if (Album.Length > 0) { lines.Add("Album: " + Album); }
            // NoDance takes precedence over any dance name.
            if (NoDance) { lines.Add("Not a dance (ID_DK -1)"); }
            else if (Dance.Length > 0) { lines.Add("Dance: " + Dance); }
            // The cut type is left out when empty or "original".
            if (CutType.Length > 0 && CutType != "original") { lines.Add("Cut: " + CutType); }
            lines.Add($"Match: {Score:P0} {MatchedBy}{(Strong ? ", strong" : "")}");
            if (AcoustId.Length > 0) { lines.Add("AcoustID: " + AcoustId); }
            // The id line is always added, even when the id is empty.
            lines.Add("Ixrario Track Id: " + Id);
            return string.Join("\n", lines);
        }
    }
}
