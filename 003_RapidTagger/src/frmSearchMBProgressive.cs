/*
 * Runs a three-step MusicBrainz lookup for one audio file. An artist search fills the artist list,
 * selecting an artist loads its releases, selecting a release loads its tracks, and selecting a
 * track shows a preview with a front cover. Each Confirm button collapses its step to a linked
 * header, loads the full JSON for the pick into the data box and enables the next Confirm button.
 * The track confirm builds an MBTagData, asks for confirmation and writes the tags to SourcePath
 * while the caller's player is paused. Each stage pairs a request counter with a cancellation
 * source, and a handler drops its result after an await when the counter has moved or the form is
 * disposed; sources made by Renew are linked to one close token, so closing the form cancels them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using AudioGenie;

namespace RapidTagger
{
    /// <summary>
    /// The class sets DialogResult to OK in one place only: after a track was confirmed, the
    /// confirmation dialog returned OK and WriteTagData reported success. SelectedTagData then
    /// holds the values that were written.
    /// </summary>
    public class frmSearchMBProgressive : ZoomForm
    {
        /// <summary>
        /// Audio file whose artist tag seeds the search box and whose tags are written at the end;
        /// it is set once, by the constructor.
        /// </summary>
        public string SourcePath { get; private set; }
        /// <summary>
        /// Optional hook called just before the tag write. Its return value is taken as the
        /// playback position to resume from, and a negative value means there is nothing to resume.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public System.Func<long>? PausePlayer { get; set; }
        /// <summary>
        /// Called after the write with the position PausePlayer returned, and only when that
        /// position is zero or more. It runs from a finally block, so it also runs when the write
        /// throws.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Action<long>? ResumePlayer { get; set; }
        /// <summary>
        /// When set, each confirmed header shows this image at its left edge and pads its text with
        /// leading spaces so the words start past the image.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Image? LinkImage { get; set; }
        /// <summary>
        /// Offset of the last artist page loaded. The More link requests this offset plus 25 (0,
        /// then 25, then 50) and stores the new offset only after that page has arrived.
        /// </summary>
        private int _currentArtistOffset = 0;
        /// <summary>
        /// Total hit count from the search response across all pages, not the length of one page.
        /// More stays visible while the list holds fewer items than this.
        /// </summary>
        private int _totalArtists = 0;
        /// <summary>
        /// Release paging works like artist paging, but the More test compares offset + 25 with the
        /// total rather than the list length. Rows dropped by the CD filter therefore do not keep
        /// the link showing.
        /// </summary>
        private int _currentReleaseOffset = 0;
        private int _totalReleases = 0;
        /// <summary>
        /// Escaped query from the last search. The More link reuses it verbatim, so later pages
        /// match the first page even if the text box has changed since.
        /// </summary>
        private string _lastArtistQuery = "";
        /// <summary>
        /// Artist id whose releases are listed. The releases More link pages this id, not whatever
        /// artist is selected when the link is clicked.
        /// </summary>
        private string _lastReleaseArtistId = "";
        /// <summary>
        /// Cancelled once, in OnFormClosed. Sources made by Renew are linked to it, and the confirm
        /// handlers pass its token directly, so those fetches stop only when the form closes.
        /// </summary>
        private readonly CancellationTokenSource _closeCts = new();
        /// <summary>
        /// One source per list stage (search, releases, tracks, cover). Renew cancels the current
        /// source and swaps in a new one, so only the latest request for a stage keeps a live
        /// token.
        /// </summary>
        private CancellationTokenSource _searchCts = new();
        private CancellationTokenSource _releasesCts = new();
        private CancellationTokenSource _tracksCts = new();
        private CancellationTokenSource _coverCts = new();
        /// <summary>
        /// Generation counters, one per stage. A handler copies its counter before awaiting and
        /// throws the response away if the counter moved meanwhile. _stepRequest is bumped by
        /// search, by reset and by every confirm, so starting any of these retires a pending
        /// confirm fetch.
        /// </summary>
        private int _artistRequest, _releasesRequest, _tracksRequest, _coverRequest, _stepRequest;
        private System.ComponentModel.IContainer? components = null;

        /// <summary>
        /// InitializeComponent must run first because theming, styling and the tag preload all
        /// touch the controls it creates. Release and track confirm start disabled, so the steps
        /// can only be confirmed in order.
        /// </summary>
        public frmSearchMBProgressive(string sourcePath)
        {
            this.SourcePath = sourcePath;
            InitializeComponent();
            ImageHelper.DisposeImagesOnClose(this);
            ApplyTheme();
            ApplyFluent();
            PreloadTags();
            
            btnConfirmRelease.Enabled = false;
            btnConfirmTrack.Enabled = false;
        }

        /// <summary>
        /// Seeds the search box from the file's ID3v2 artist and falls back to ID3v1 when the v2
        /// value is blank. Any exception is swallowed, so a missing or unreadable file just leaves
        /// the box empty.
        /// </summary>
        private void PreloadTags()
        {
            try
            {
                if (!string.IsNullOrEmpty(SourcePath) && File.Exists(SourcePath))
                {
                    // The tag library hands back results through static properties such as
                    // ID3V2Artist. The analyse call and both artist reads therefore sit inside one
                    // hold of the shared AudioGenieGate.Sync lock, so another analysis cannot
                    // change the values between them.
                    lock (AudioGenieGate.Sync)
                    {
                        // A result above zero is treated as a successful analysis; zero or less
                        // skips the artist lookup.
                        if (AudioGenie4.AUDIOAnalyzeFile(SourcePath) > 0)
                        {
                            string artist = AudioGenie4.ID3V2Artist;
                            if (string.IsNullOrWhiteSpace(artist)) artist = AudioGenie4.ID3V1Artist;

                            if (!string.IsNullOrWhiteSpace(artist))
                            {
                                txtArtistSearch.Text = artist;
                            }
                        }
                    }
                }
            }
            catch { }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            FormPlacement.CenterOnOwner(this); // lands centred on the owner window
        }

        /// <summary>
        /// Only the Dark and Light settings recolour the form. Any other theme value keeps the
        /// designer colours and only sets the mirror badge to orange text on black; Dark and Light
        /// both use black text on orange.
        /// </summary>
        private void ApplyTheme()
        {
            string theme = SettingsManager.Current.Theme;
            Color bgColor, fgColor, txtBg, txtFg, btnBg;
            
            if (theme == "Dark")
            {
                bgColor = Color.FromArgb(30, 30, 30);
                fgColor = Color.FromArgb(220, 220, 220);
                txtBg = Color.FromArgb(48, 48, 48);
                txtFg = fgColor;
                btnBg = Color.FromArgb(60, 60, 60);
                sbMirrorStatus.BackColor = Color.Orange;
                sbMirrorStatus.ForeColor = Color.Black;
            }
            else if (theme == "Light")
            {
                bgColor = Color.FromArgb(245, 245, 245);
                fgColor = Color.FromArgb(30, 30, 30);
                txtBg = Color.White;
                txtFg = fgColor;
                btnBg = Color.FromArgb(230, 230, 230);
                sbMirrorStatus.BackColor = Color.Orange;
                sbMirrorStatus.ForeColor = Color.Black;
            }
            else
            {
                sbMirrorStatus.BackColor = Color.Black;
                sbMirrorStatus.ForeColor = Color.Orange;
                return;
            }
            
            this.BackColor = bgColor;
            this.ForeColor = fgColor;
            
            // Walks the whole control tree with the chosen palette; the form's own colours were
            // set just above.
            ApplyThemeToControls(this, bgColor, fgColor, txtBg, txtFg, btnBg);
        }

        /// <summary>
        /// Recolours controls by type, recursively. LinkLabel derives from Label, so its case has
        /// to come before the Label case or link colours would never be set. Split containers
        /// recurse into both panels themselves, and the generic recursion below skips them so their
        /// children are not visited twice.
        /// </summary>
        private void ApplyThemeToControls(Control parent, Color bg, Color fg, Color txtBg, Color txtFg, Color btnBg)
        {
            foreach (Control c in parent.Controls)
            {
                switch (c)
                {
                    case TextBox t: t.BackColor = txtBg; t.ForeColor = txtFg; break;
                    case Button b: b.BackColor = btnBg; b.ForeColor = txtFg; b.FlatStyle = FlatStyle.Flat; break;
                    case ListBox l: l.BackColor = txtBg; l.ForeColor = txtFg; break;
                    case LinkLabel link: link.LinkColor = txtFg; link.ActiveLinkColor = txtFg; break;
                    case Label lbl: lbl.ForeColor = fg; break;
                    case StatusStrip ss: ss.BackColor = bg; ss.ForeColor = fg; break;
                    case Panel p: p.BackColor = bg; p.ForeColor = fg; break;
                    case CheckBox chk: chk.ForeColor = fg; break;
                    case SplitContainer sc: 
                        sc.BackColor = bg; sc.ForeColor = fg; 
                        ApplyThemeToControls(sc.Panel1, bg, fg, txtBg, txtFg, btnBg); 
                        ApplyThemeToControls(sc.Panel2, bg, fg, txtBg, txtFg, btnBg); 
                        break;
                }
                if (c.HasChildren && !(c is SplitContainer))
                {
                    ApplyThemeToControls(c, bg, fg, txtBg, txtFg, btnBg);
                }
            }
        }

        /// <summary>
        /// Search box gets focus, and the mirror badge shows only when the mirror setting is on.
        /// The resize handler is called directly so the top bar is laid out once before any real
        /// resize happens.
        /// </summary>
        private void frmSearchMBProgressive_Load(object sender, EventArgs e)
        {
            this.ActiveControl = txtArtistSearch;
            
            // Show/hide mirror indicator based on setting
            sbMirrorStatus.Visible = SettingsManager.Current.UseMBMirror;
            frmSearchMBProgressive_Resize(this, EventArgs.Empty);
        }

        /// <summary>
        /// Lines the top-bar controls up with the artist confirm column. Reset goes at the confirm
        /// button's left edge (panel left plus button left), Search goes 6 px left of Reset at the
        /// same width, CD Only sits 3 px under Reset, and the search box stops 12 px short of
        /// Search. Example: panel at 624, button at 12, width 116 gives Reset at 636, Search at 514
        /// and a box 490 wide when it starts at 12.
        /// </summary>
        private void frmSearchMBProgressive_Resize(object sender, EventArgs e)
        {
            if (txtArtistSearch != null && btnSearchArtist != null && chkCDOnly != null && pnlArtistRight != null && btnConfirmArtist != null && btnReset != null)
            {
                int combinedRight = pnlArtistRight.Left + btnConfirmArtist.Left;
                // A position of zero or less leaves the top bar untouched.
                if (combinedRight > 0)
                {
                    btnReset.Left = combinedRight;
                    btnReset.Width = btnConfirmArtist.Width;

                    btnSearchArtist.Width = btnConfirmArtist.Width;
                    btnSearchArtist.Left = btnReset.Left - btnSearchArtist.Width - 6;
                    
                    chkCDOnly.Left = combinedRight;
                    chkCDOnly.Top = btnReset.Bottom + 3;

                    int baseRightMargin = 12;
                    // When the search box sits inside a RoundedCard, the card is resized instead
                    // of the box.
                    Control? wrapper = txtArtistSearch.Parent as RoundedCard;
                    Control w = wrapper != null ? wrapper : txtArtistSearch;
                    int newTxtWidth = btnSearchArtist.Left - w.Left - baseRightMargin;
                    // A width of zero or less is ignored, so a very narrow window never gets an
                    // invalid size.
                    if (newTxtWidth > 0)
                    {
                        w.Width = newTxtWidth;
                    }
                }
            }
        }

        /// <summary>
        /// Re-runs the release query for the selected artist so the CD filter applies at once. This
        /// happens only while the release step is still open (its confirm button visible), so a
        /// confirmed release list is not rebuilt.
        /// </summary>
        private void chkCDOnly_CheckedChanged(object sender, EventArgs e)
        {
            if (lstArtists.SelectedIndex != -1 && btnConfirmRelease.Visible)
            {
                lstArtists_SelectedIndexChanged(sender, e);
            }
        }

        /// <summary>
        /// Cancels every stage and retires any pending confirm, then puts the form back in its
        /// start layout: empty lists, an empty preview, artist and release steps open, artist
        /// confirm enabled and the later confirms disabled.
        /// </summary>
        private void btnReset_Click(object sender, EventArgs e)
        {
            Renew(ref _searchCts);
            Renew(ref _releasesCts);
            Renew(ref _tracksCts);
            Renew(ref _coverCts);
            _stepRequest++;
            
            txtArtistSearch.Clear();
            sbStatus.Text = "Ready";
            lstArtists.Items.Clear();
            lstReleases.Items.Clear();
            lstTracks.Items.Clear();
            txtMBData.Clear();
            lblPreviewData.Text = "No release selected.";
            ImageHelper.Replace(picCoverArt, null);
            
            lblArtists.Text = "Artists";
            lblArtists.Image = null;
            lblArtists.Links.Clear();
            lstArtists.Visible = true;
            pnlArtistRight.Visible = true;
            lblArtistResults.Visible = true;
            lblArtistResults.Text = "";
            
            lblReleases.Text = "Releases";
            lblReleases.Image = null;
            lblReleases.Links.Clear();
            lstReleases.Visible = true;
            pnlReleaseRight.Visible = true;
            lblReleaseResults.Visible = true;
            lblReleaseResults.Text = "";
            
            lnkMoreArtists.Visible = false;
            lnkMoreReleases.Visible = false;
            
            btnConfirmArtist.Enabled = true;
            btnConfirmArtist.Visible = true;
            btnConfirmRelease.Enabled = false;
            btnConfirmRelease.Visible = true;
            btnConfirmTrack.Enabled = false;
            splitMain.SplitterDistance = ZoomPx(150);
            // Recomputes both splitter positions from control heights and grows the form if the
            // release and track panes would not fit.
            EnsureProgressiveLayoutSizes();
            txtArtistSearch.Focus();
        }

        /// <summary>
        /// Starts a fresh artist search. It checks the input and the connection, cancels the
        /// previous search and every downstream stage, reopens both steps, then fetches the first
        /// artist page. Selecting the first hit raises lstArtists_SelectedIndexChanged, which
        /// cascades into releases and then tracks.
        /// </summary>
        private async void btnSearchArtist_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtArtistSearch.Text))
            {
                frmFancyMessage.Show("Please enter an artist name.", "Missing Data", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // When Require returns false the handler stops before any list or state is cleared.
            if (!Connectivity.Require(this)) { sbStatus.Text = "No internet connection."; return; }

            // Renewing the search source cancels an artist search still in flight; that handler's
            // catch then sees a cancelled token and stays silent.
            var ct = Renew(ref _searchCts);
            _stepRequest++; // retires any in-flight confirm step
            try
            {
                btnSearchArtist.Enabled = false;
                lstArtists.Items.Clear();
                lstReleases.Items.Clear();
                lstTracks.Items.Clear();
                // Bumping these counters makes any release, track or cover response already on its
                // way discard itself instead of filling the lists just cleared.
                _releasesRequest++;
                _tracksRequest++;
                _coverRequest++;
                Renew(ref _releasesCts);
                Renew(ref _tracksCts);
                Renew(ref _coverCts);
                txtMBData.Clear();
                lblPreviewData.Text = "No release selected.";
                ImageHelper.Replace(picCoverArt, null);
                lblArtists.Text = "Artists";
                lblArtists.Image = null;
                lblArtists.Links.Clear();
                lstArtists.Visible = true;
                pnlArtistRight.Visible = true;
                lblArtistResults.Visible = true;

                lblReleases.Text = "Releases";
                lblReleases.Image = null;
                lblReleases.Links.Clear();
                lstReleases.Visible = true;
                pnlReleaseRight.Visible = true;
                lblReleaseResults.Visible = true;

                lnkMoreArtists.Visible = false;
                lnkMoreReleases.Visible = false;

                btnConfirmArtist.Enabled = true;
                btnConfirmArtist.Visible = true;
                btnConfirmRelease.Enabled = false;
                btnConfirmRelease.Visible = true;
                btnConfirmTrack.Enabled = false;
                splitMain.SplitterDistance = ZoomPx(150);
                EnsureProgressiveLayoutSizes();
                sbStatus.Text = "Searching Artists...";

                _currentArtistOffset = 0;
                _totalArtists = 0;
                _artistRequest++;
                // The text is passed through MusicBrainzJson.Field with the artist key and then
                // URL-escaped; the escaped form is kept for the More link.
                _lastArtistQuery = Uri.EscapeDataString(MusicBrainzJson.Field("artist", txtArtistSearch.Text));

                // No offset is sent, so this is the first page in the service's default size; the
                // More link steps by 25 from here.
                string url = $"{SettingsManager.Current.MusicBrainzBaseUrl}/artist/?query={_lastArtistQuery}&fmt=json";
                string jsonStr = await ApiCacheManager.GetJsonAsync(url, CacheType.MusicBrainz, null, ct);
                // The form may have closed during the await, and touching its controls then would
                // fail, so the handler returns.
                if (IsDisposed) return;
                using JsonDocument doc = JsonDocument.Parse(jsonStr);

                if (doc.RootElement.TryGetProperty("count", out var countEl))
                    _totalArtists = countEl.GetInt32();

                if (doc.RootElement.TryGetProperty("artists", out var items))
                {
                    foreach (var item in items.EnumerateArray())
                    {
                        // A missing name becomes Unknown; a missing id or country becomes an empty
                        // string.
                        var artist = new MBArtist
                        {
                            Name = item.TryGetProperty("name", out var n) ? n.GetString() ?? "Unknown" : "Unknown",
                            Id = item.TryGetProperty("id", out var i) ? i.GetString() ?? "" : "",
                            Country = item.TryGetProperty("country", out var c) ? c.GetString() ?? "" : ""
                        };
                        lstArtists.Items.Add(artist);
                    }
                }

                sbStatus.Text = $"Found {lstArtists.Items.Count} of {_totalArtists} artists.";
                lblArtistResults.Text = $"Found {lstArtists.Items.Count} of {_totalArtists} artists.";
                // Example: 25 rows of 120 hits shows More; 7 rows of 7 hides it.
                lnkMoreArtists.Visible = lstArtists.Items.Count < _totalArtists;
                // Setting SelectedIndex raises SelectedIndexChanged, which starts the release
                // fetch for the top artist.
                if (lstArtists.Items.Count > 0) { lstArtists.SelectedIndex = 0; sbStatus.Text = "Downloaded matching Artists."; }
                else sbStatus.Text = "No matching Artists found.";
            }
            catch (Exception ex)
            {
                // A cancelled request is expected when a newer search or reset replaced it, so
                // nothing is reported.
                if (IsDisposed || ct.IsCancellationRequested) return;
                if (Connectivity.IsConnectionFailure(ex))
                {
                    sbStatus.Text = "No internet connection.";
                    Connectivity.ShowRequired(this);
                }
                else
                {
                    frmFancyMessage.Show("Error searching artists: " + ex.Message, "Search Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    sbStatus.Text = "Error.";
                }
            }
            finally
            {
                btnSearchArtist.Enabled = true;
                if (lstArtists.Items.Count > 0) lstArtists.Focus();
            }
        }

        /// <summary>
        /// Appends the next page of the last search. The counter is copied before the await, so a
        /// search started meanwhile makes this page discard itself. The offset is stored only after
        /// a page succeeds, so a failed page is requested again at the same offset next time.
        /// </summary>
        private async void lnkMoreArtists_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            int request = _artistRequest;
            // Example: after the first page the offset is 0 and this asks for offset 25; after
            // that page it asks for 50.
            int offset = _currentArtistOffset + 25;
            var ct = _searchCts.Token;
            try
            {
                lnkMoreArtists.Enabled = false;
                btnSearchArtist.Enabled = false;
                lnkMoreArtists.Text = "Loading...";
                string url = $"{SettingsManager.Current.MusicBrainzBaseUrl}/artist/?query={_lastArtistQuery}&offset={offset}&fmt=json";
                string jsonStr = await ApiCacheManager.GetJsonAsync(url, CacheType.MusicBrainz, null, ct);
                if (IsDisposed || request != _artistRequest) return;
                using JsonDocument doc = JsonDocument.Parse(jsonStr);

                if (doc.RootElement.TryGetProperty("artists", out var items))
                {
                    foreach (var item in items.EnumerateArray())
                    {
                        var artist = new MBArtist
                        {
                            Name = item.TryGetProperty("name", out var n) ? n.GetString() ?? "Unknown" : "Unknown",
                            Id = item.TryGetProperty("id", out var i) ? i.GetString() ?? "" : "",
                            Country = item.TryGetProperty("country", out var c) ? c.GetString() ?? "" : ""
                        };
                        lstArtists.Items.Add(artist);
                    }
                }

                _currentArtistOffset = offset;
                sbStatus.Text = $"Found {lstArtists.Items.Count} of {_totalArtists} artists.";
                lblArtistResults.Text = $"Found {lstArtists.Items.Count} of {_totalArtists} artists.";
                lnkMoreArtists.Visible = lstArtists.Items.Count < _totalArtists;
            }
            catch (Exception ex)
            {
                if (IsDisposed || ct.IsCancellationRequested) return;
                sbStatus.Text = Connectivity.IsConnectionFailure(ex) ? "No internet connection." : "Error fetching more: " + ex.Message;
                txtMBData.Clear();
            }
            finally
            {
                // Guarded because the form can be disposed during the await.
                if (!IsDisposed)
                {
                    lnkMoreArtists.Text = "More...";
                    lnkMoreArtists.Enabled = true;
                    btnSearchArtist.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Enter acts on whichever step has focus. In the search box it runs the search; in a list
        /// it presses that list's confirm button when enabled. Returning true consumes the key so
        /// nothing else handles it; in every other case Enter goes to normal handling.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Enter)
            {
                if (txtArtistSearch.Focused) { btnSearchArtist.PerformClick(); return true; }
                if (lstArtists.Focused && btnConfirmArtist.Enabled) { btnConfirmArtist.PerformClick(); return true; }
                if (lstReleases.Focused && btnConfirmRelease.Enabled) { btnConfirmRelease.PerformClick(); return true; }
                if (lstTracks.Focused && btnConfirmTrack.Enabled) { btnConfirmTrack.PerformClick(); return true; }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Cancelling the close source cancels every source Renew linked to it, and the tokens the
        /// confirm handlers hold, in one call.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _closeCts.Cancel();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Cancels and disposes the stage's current source, replaces it with a source linked to the
        /// close token, and returns the new token. The field is passed by ref so the field itself
        /// points at the new source; a handler still awaiting keeps the old token, which reports
        /// cancellation.
        /// </summary>
        private CancellationToken Renew(ref CancellationTokenSource cts)
        {
            cts.Cancel();
            cts.Dispose();
            cts = CancellationTokenSource.CreateLinkedTokenSource(_closeCts.Token);
            return cts.Token;
        }

        /// <summary>
        /// Loads the releases of the selected artist. Both the release and track counters are
        /// bumped and both sources renewed first, so loads for the previous artist can no longer
        /// fill the lists. With nothing selected, for example after the list is cleared, it stops
        /// after that cancellation.
        /// </summary>
        private async void lstArtists_SelectedIndexChanged(object sender, EventArgs e)
        {
            int releasesRequest = ++_releasesRequest;
            _tracksRequest++;
            var ct = Renew(ref _releasesCts);
            Renew(ref _tracksCts);
            if (lstArtists.SelectedItem is MBArtist artist)
            {
                try
                {
                    lstReleases.Items.Clear();
                    lstTracks.Items.Clear();
                    sbStatus.Text = "Fetching releases for " + artist.Name + "...";
                    _currentReleaseOffset = 0;
                    _totalReleases = 0;
                    _lastReleaseArtistId = artist.Id;
                    lblReleases.Text = "Releases";
                    lblReleases.Links.Clear();
                    lstReleases.Visible = true;
                    pnlReleaseRight.Visible = true;
                    lblReleaseResults.Visible = true;
                    lblReleaseResults.Text = "";
                    lnkMoreReleases.Visible = false;
                    btnConfirmRelease.Visible = true;

                    // The checkbox is read once, before the await, so one page is filtered
                    // consistently even if the box is toggled mid-request.
                    bool cdOnly = chkCDOnly.Checked;
                    // inc=media returns each release's media so its format can be shown and
                    // filtered; no offset is sent, so this is the first page.
                    string url = $"{SettingsManager.Current.MusicBrainzBaseUrl}/release/?artist={artist.Id}&inc=media&fmt=json";
                    string jsonStr = await ApiCacheManager.GetJsonAsync(url, CacheType.MusicBrainz, null, ct);
                    if (IsDisposed || releasesRequest != _releasesRequest) return;
                    using JsonDocument doc = JsonDocument.Parse(jsonStr);

                    // The release browse reports release-count; count is accepted as a fallback,
                    // and the total stays 0 if neither is present.
                    if (doc.RootElement.TryGetProperty("release-count", out var countEl))
                        _totalReleases = countEl.GetInt32();
                    else if (doc.RootElement.TryGetProperty("count", out var countEl2))
                        _totalReleases = countEl2.GetInt32();

                    if (doc.RootElement.TryGetProperty("releases", out var items))
                    {
                        foreach (var item in items.EnumerateArray())
                        {
                            string date = item.TryGetProperty("date", out var d) ? d.GetString() ?? "Unknown" : "Unknown";
                            // Year is the first four characters of the date: 2004-05-17 gives 2004
                            // and a bare 1999 stays 1999. Shorter dates and Unknown pass through
                            // unchanged.
                            string year = (date.Length >= 4 && date != "Unknown") ? date.Substring(0, 4) : date;

                            string format = "";
                            // Only the first medium's format counts, so a release whose first
                            // medium is a CD and second a DVD is labelled CD.
                            if (item.TryGetProperty("media", out var media) && media.ValueKind == JsonValueKind.Array && media.GetArrayLength() > 0)
                            {
                                var firstMedia = media[0];
                                if (firstMedia.TryGetProperty("format", out var f)) format = f.GetString() ?? "";
                            }

                            // CD Only keeps any format containing CD, ignoring case, so Enhanced
                            // CD and HDCD pass too; releases with no media format are dropped.
                            if (cdOnly && !format.Contains("CD", StringComparison.OrdinalIgnoreCase)) continue;

                            // Title gets the format appended for display, for example Blue [CD].
                            // Album keeps the bare title for tagging and is empty when the title
                            // was missing.
                            string originalTitle = item.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "";
                            string title = originalTitle.Length > 0 ? originalTitle : "Unknown";
                            if (!string.IsNullOrEmpty(format)) title += $" [{format}]";

                            var release = new MBRelease
                            {
                                Title = title,
                                Album = originalTitle,
                                Id = item.TryGetProperty("id", out var i) ? i.GetString() ?? "" : "",
                                Year = year,
                                TrackCount = item.TryGetProperty("track-count", out var tc) && tc.ValueKind == JsonValueKind.Number ? tc.GetInt32() : 0
                            };
                            lstReleases.Items.Add(release);
                        }
                    }

                    sbStatus.Text = $"Found {lstReleases.Items.Count} of {_totalReleases} releases.";
                    lblReleaseResults.Text = $"Found {lstReleases.Items.Count} of {_totalReleases} releases.";
                    // Example: with a total of 60, More shows at offsets 0 and 25 and hides at 50,
                    // because 75 < 60 fails.
                    lnkMoreReleases.Visible = _currentReleaseOffset + 25 < _totalReleases;
                    // Selecting the first release raises lstReleases_SelectedIndexChanged, which
                    // loads its tracks.
                    if (lstReleases.Items.Count > 0) lstReleases.SelectedIndex = 0;
                }
                catch (Exception ex)
                {
                    if (IsDisposed || ct.IsCancellationRequested) return;
                    sbStatus.Text = Connectivity.IsConnectionFailure(ex) ? "No internet connection." : "Error fetching releases: " + ex.Message;
                    txtMBData.Clear();
                }
            }
        }

        /// <summary>
        /// Appends the next release page for _lastReleaseArtistId. Its item parsing and CD filter
        /// repeat lstArtists_SelectedIndexChanged, so the two loops have to change together. The
        /// counter copied before the await discards the page if another artist was selected
        /// meanwhile.
        /// </summary>
        private async void lnkMoreReleases_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // The current release token is used without renewing it, so selecting another artist,
            // which renews this source, cancels the page.
            var ct = _releasesCts.Token;
            try
            {
                lnkMoreReleases.Enabled = false;
                lnkMoreReleases.Text = "Loading...";
                int offset = _currentReleaseOffset + 25;
                int releasesRequest = _releasesRequest;

                bool cdOnly = chkCDOnly.Checked;
                string url = $"{SettingsManager.Current.MusicBrainzBaseUrl}/release/?artist={_lastReleaseArtistId}&inc=media&offset={offset}&fmt=json";
                string jsonStr = await ApiCacheManager.GetJsonAsync(url, CacheType.MusicBrainz, null, ct);
                if (IsDisposed || releasesRequest != _releasesRequest) return;
                using JsonDocument doc = JsonDocument.Parse(jsonStr);

                if (doc.RootElement.TryGetProperty("releases", out var items))
                {
                    foreach (var item in items.EnumerateArray())
                    {
                        string date = item.TryGetProperty("date", out var d) ? d.GetString() ?? "Unknown" : "Unknown";
                        string year = (date.Length >= 4 && date != "Unknown") ? date.Substring(0, 4) : date;

                        string format = "";
                        if (item.TryGetProperty("media", out var media) && media.ValueKind == JsonValueKind.Array && media.GetArrayLength() > 0)
                        {
                            var firstMedia = media[0];
                            if (firstMedia.TryGetProperty("format", out var f)) format = f.GetString() ?? "";
                        }

                        if (cdOnly && !format.Contains("CD", StringComparison.OrdinalIgnoreCase)) continue;

                        string originalTitle = item.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "";
                        string title = originalTitle.Length > 0 ? originalTitle : "Unknown";
                        if (!string.IsNullOrEmpty(format)) title += $" [{format}]";

                        var release = new MBRelease
                        {
                            Title = title,
                            Album = originalTitle,
                            Id = item.TryGetProperty("id", out var i) ? i.GetString() ?? "" : "",
                            Year = year,
                            TrackCount = item.TryGetProperty("track-count", out var tc) && tc.ValueKind == JsonValueKind.Number ? tc.GetInt32() : 0
                        };
                        lstReleases.Items.Add(release);
                    }
                }

                // The offset advances by 25 no matter how many rows the CD filter kept from this
                // page.
                _currentReleaseOffset = offset;
                sbStatus.Text = $"Found {lstReleases.Items.Count} of {_totalReleases} releases.";
                lblReleaseResults.Text = $"Found {lstReleases.Items.Count} of {_totalReleases} releases.";
                lnkMoreReleases.Visible = _currentReleaseOffset + 25 < _totalReleases;
            }
            catch (Exception ex)
            {
                if (IsDisposed || ct.IsCancellationRequested) return;
                sbStatus.Text = Connectivity.IsConnectionFailure(ex) ? "No internet connection." : "Error fetching more: " + ex.Message;
                txtMBData.Clear();
            }
            finally
            {
                lnkMoreReleases.Text = "More...";
                lnkMoreReleases.Enabled = true;
            }
        }

        /// <summary>
        /// Lists the tracks of the selected release across all of its media, in order, and uses the
        /// recording id as each track's id. Only the track counter and source are renewed; the
        /// cover stage is renewed by the track selection that follows.
        /// </summary>
        private async void lstReleases_SelectedIndexChanged(object sender, EventArgs e)
        {
            int tracksRequest = ++_tracksRequest;
            var ct = Renew(ref _tracksCts);
            if (lstReleases.SelectedItem is MBRelease release)
            {
                try
                {
                    lstTracks.Items.Clear();
                    // Status is written only after the artist is confirmed (its button hidden), so
                    // while the artist step is open the release count stays in the status bar.
                    if (!btnConfirmArtist.Visible) sbStatus.Text = "Fetching tracks for " + release.Title + "...";
                    txtMBData.Clear();

                    string url = $"{SettingsManager.Current.MusicBrainzBaseUrl}/release/{release.Id}?inc=recordings&fmt=json";
                    string jsonStr = await ApiCacheManager.GetJsonAsync(url, CacheType.MusicBrainz, null, ct);
                    if (IsDisposed || tracksRequest != _tracksRequest) return;
                    using JsonDocument doc = JsonDocument.Parse(jsonStr);

                    if (doc.RootElement.TryGetProperty("media", out var mediaArray) && mediaArray.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var medium in mediaArray.EnumerateArray())
                        {
                            if (medium.TryGetProperty("tracks", out var tracks) && tracks.ValueKind == JsonValueKind.Array)
                            {
                                foreach (var item in tracks.EnumerateArray())
                                {
                                    if (item.TryGetProperty("recording", out var recording) && recording.ValueKind == JsonValueKind.Object)
                                    {
                                        // The track title on the medium wins and the recording
                                        // title is the fallback; Unknown is shown when both are
                                        // empty. Tracks without a recording object are skipped.
                                        string originalTitle = item.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() ?? "" : "";
                                        if (originalTitle.Length == 0 && recording.TryGetProperty("title", out var rt)) originalTitle = rt.GetString() ?? "";

                                        var track = new MBTrack
                                        {
                                            Title = originalTitle.Length > 0 ? originalTitle : "Unknown",
                                            Id = recording.TryGetProperty("id", out var i) ? i.GetString() ?? "" : ""
                                        };
                                        lstTracks.Items.Add(track);
                                    }
                                }
                            }
                        }
                    }
                    if (!btnConfirmArtist.Visible) sbStatus.Text = $"Found {lstTracks.Items.Count} tracks.";
                    // Selecting the first track raises lstTracks_SelectedIndexChanged, which
                    // builds the preview and fetches the cover.
                    if (lstTracks.Items.Count > 0) lstTracks.SelectedIndex = 0;
                }
                catch (Exception ex)
                {
                    if (IsDisposed || ct.IsCancellationRequested) return;
                    sbStatus.Text = Connectivity.IsConnectionFailure(ex) ? "No internet connection." : "Error fetching tracks: " + ex.Message;
                    txtMBData.Clear();
                }
            }
        }

        /// <summary>
        /// Undoes the collapse done by btnConfirmArtist_Click when its detail fetch fails. It
        /// restores the header text, splitter position and More visibility saved before the
        /// collapse and focuses the list.
        /// </summary>
        private void ReopenArtistStep(string header, int split, bool more)
        {
            lblArtists.Text = header;
            lblArtists.Image = null;
            lblArtists.Links.Clear();
            lstArtists.Visible = true;
            pnlArtistRight.Visible = true;
            lblArtistResults.Visible = true;
            lnkMoreArtists.Visible = more;
            btnConfirmArtist.Visible = true;
            splitMain.SplitterDistance = split;
            lstArtists.Focus();
        }

        /// <summary>
        /// Release-step counterpart of ReopenArtistStep, used when btnConfirmRelease_Click fails.
        /// </summary>
        private void ReopenReleaseStep(string header, int split, bool more)
        {
            lblReleases.Text = header;
            lblReleases.Image = null;
            lblReleases.Links.Clear();
            lstReleases.Visible = true;
            pnlReleaseRight.Visible = true;
            lblReleaseResults.Visible = true;
            lnkMoreReleases.Visible = more;
            btnConfirmRelease.Visible = true;
            splitSub.SplitterDistance = split;
            lstReleases.Focus();
        }

        /// <summary>
        /// Collapses the artist step to a one-line linked header, then fetches the full artist
        /// record with aliases, tags and ratings into the data box and enables Confirm Release. A
        /// step number is taken first: a later search, reset or confirm bumps _stepRequest, and
        /// then this result or error is ignored. Only the close token is passed, so nothing short
        /// of closing the form cancels the fetch.
        /// </summary>
        private async void btnConfirmArtist_Click(object sender, EventArgs e)
        {
            if (lstArtists.SelectedItem is MBArtist selectedArtist)
            {
                // Saved before anything is hidden so a failed fetch can restore the open step
                // exactly.
                string artistHeader = lblArtists.Text;
                int artistSplit = splitMain.SplitterDistance;
                bool moreArtists = lnkMoreArtists.Visible;
                int step = ++_stepRequest;
                try
                {
                    this.Cursor = Cursors.WaitCursor;
                    btnConfirmArtist.Visible = false;
                    lnkMoreArtists.Visible = false;
                    lstArtists.Visible = false;
                    pnlArtistRight.Visible = false;
                    lblArtistResults.Visible = false;
                    
                    if (LinkImage != null)
                    {
                        lblArtists.ImageAlign = ContentAlignment.MiddleLeft;
                        lblArtists.TextAlign = ContentAlignment.MiddleLeft;
                        lblArtists.Image = LinkImage;
                        lblArtists.Text = "      Artist = " + selectedArtist.Name;
                    }
                    else
                    {
                        lblArtists.Text = "Artist = " + selectedArtist.Name;
                    }
                    lblArtists.Links.Clear();
                    // The whole header text becomes one link carrying the artist page address,
                    // which lblArtists_LinkClicked opens.
                    lblArtists.Links.Add(0, lblArtists.Text.Length, "https://musicbrainz.org/artist/" + selectedArtist.Id);
                    // Shrinks the artist pane to the header height plus panel padding plus 5 px;
                    // with the designer's 23 px header and zero vertical padding that is 28.
                    splitMain.SplitterDistance = lblArtists.Height + splitMain.Panel1.Padding.Top + splitMain.Panel1.Padding.Bottom + 5;
                    lstReleases.Focus();

                    sbStatus.Text = "Fetching full artist detail json...";
                    string url = $"{SettingsManager.Current.MusicBrainzBaseUrl}/artist/{selectedArtist.Id}?inc=aliases+tags+ratings&fmt=json";
                    string jsonStr = await ApiCacheManager.GetJsonAsync(url, CacheType.MusicBrainz, null, _closeCts.Token);
                    if (IsDisposed || step != _stepRequest) return;
                    using JsonDocument doc = JsonDocument.Parse(jsonStr);
                    var options = new JsonSerializerOptions { WriteIndented = true };
                    // The response is re-serialised with indentation so it reads line by line in
                    // the data box.
                    txtMBData.Text = JsonSerializer.Serialize(doc.RootElement, options);

                    btnConfirmRelease.Enabled = true;
                    sbStatus.Text = "Downloaded Artist data.";
                }
                catch (Exception ex)
                {
                    // Returns silently when the form closed or a newer step has taken over;
                    // otherwise it reports the error and reopens the step.
                    if (IsDisposed || _closeCts.IsCancellationRequested || step != _stepRequest) return;
                    if (Connectivity.IsConnectionFailure(ex))
                    {
                        sbStatus.Text = "No internet connection.";
                        Connectivity.ShowRequired(this);
                    }
                    else
                        frmFancyMessage.Show("Error fetching artist details: " + ex.Message, "Fetch Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    txtMBData.Clear();
                    ReopenArtistStep(artistHeader, artistSplit, moreArtists);
                }
                finally { this.Cursor = Cursors.Default; }
            }
            else
            {
                frmFancyMessage.Show("Please select an artist from the list first.", "No Selection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Release-step counterpart of btnConfirmArtist_Click. It fetches artists, labels,
        /// recordings and release groups for the release, uses the same step-number guard, and
        /// enables Confirm Track on success.
        /// </summary>
        private async void btnConfirmRelease_Click(object sender, EventArgs e)
        {
            if (lstReleases.SelectedItem is MBRelease selectedRelease)
            {
                string releaseHeader = lblReleases.Text;
                int releaseSplit = splitSub.SplitterDistance;
                bool moreReleases = lnkMoreReleases.Visible;
                int step = ++_stepRequest;
                try
                {
                    this.Cursor = Cursors.WaitCursor;
                    btnConfirmRelease.Visible = false;
                    lnkMoreReleases.Visible = false;
                    lstReleases.Visible = false;
                    pnlReleaseRight.Visible = false;
                    lblReleaseResults.Visible = false;
                    
                    if (LinkImage != null)
                    {
                        lblReleases.ImageAlign = ContentAlignment.MiddleLeft;
                        lblReleases.TextAlign = ContentAlignment.MiddleLeft;
                        lblReleases.Image = LinkImage;
                        lblReleases.Text = "      Release = " + selectedRelease.Title;
                    }
                    else
                    {
                        lblReleases.Text = "Release = " + selectedRelease.Title;
                    }
                    lblReleases.Links.Clear();
                    lblReleases.Links.Add(0, lblReleases.Text.Length, "https://musicbrainz.org/release/" + selectedRelease.Id);
                    // Same collapse arithmetic as the artist step, applied to the lower splitter.
                    splitSub.SplitterDistance = lblReleases.Height + splitSub.Panel1.Padding.Top + splitSub.Panel1.Padding.Bottom + 5;
                    lstTracks.Focus();

                    sbStatus.Text = "Fetching full release detail json...";
                    string url = $"{SettingsManager.Current.MusicBrainzBaseUrl}/release/{selectedRelease.Id}?inc=artists+labels+recordings+release-groups&fmt=json";
                    string jsonStr = await ApiCacheManager.GetJsonAsync(url, CacheType.MusicBrainz, null, _closeCts.Token);
                    if (IsDisposed || step != _stepRequest) return;
                    using JsonDocument doc = JsonDocument.Parse(jsonStr);
                    var options = new JsonSerializerOptions { WriteIndented = true };
                    txtMBData.Text = JsonSerializer.Serialize(doc.RootElement, options);

                    btnConfirmTrack.Enabled = true;
                    sbStatus.Text = "Downloaded Release data.";
                }
                catch (Exception ex)
                {
                    if (IsDisposed || _closeCts.IsCancellationRequested || step != _stepRequest) return;
                    if (Connectivity.IsConnectionFailure(ex))
                    {
                        sbStatus.Text = "No internet connection.";
                        Connectivity.ShowRequired(this);
                    }
                    else
                        frmFancyMessage.Show("Error fetching release details: " + ex.Message, "Fetch Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    txtMBData.Clear();
                    ReopenReleaseStep(releaseHeader, releaseSplit, moreReleases);
                }
                finally { this.Cursor = Cursors.Default; }
            }
            else
            {
                frmFancyMessage.Show("Please select a release from the list first.", "No Selection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Set when a track is confirmed and cleared again if the user cancels the confirmation
        /// dialog.
        /// </summary>
        public MBTagData? SelectedTagData { get; private set; }

        /// <summary>
        /// Pauses the caller's player around the write and resumes at the returned position even
        /// when the write throws. Returns the result of WriteMBTagData.
        /// </summary>
        private bool WriteTagData(MBTagData data)
        {
            long resumePosition = -1;
            if (PausePlayer != null) resumePosition = PausePlayer();
            try
            {
                return AudioFingerprintWorkflow.WriteMBTagData(SourcePath, data);
            }
            finally
            {
                if (ResumePlayer != null && resumePosition >= 0) ResumePlayer(resumePosition);
            }
        }

        /// <summary>
        /// Shows preview text for the selected track, release and artist, then fetches the
        /// release's 250 px front cover. The cover counter and source are renewed first, so a
        /// slower response for an earlier track is discarded.
        /// </summary>
        private async void lstTracks_SelectedIndexChanged(object sender, EventArgs e)
        {
            int request = ++_coverRequest;
            var ct = Renew(ref _coverCts);
            // All three lists need a selection; otherwise the preview and the cover bytes are
            // cleared.
            if (lstTracks.SelectedItem is MBTrack track && lstReleases.SelectedItem is MBRelease release && lstArtists.SelectedItem is MBArtist artist)
            {
                lblPreviewData.Text = $"Track: {track.Title}\nArtist: {artist.Name}\nAlbum: {release.Title}";
                // The Year line is left out when the year is Unknown or empty.
                if (release.Year != "Unknown" && !string.IsNullOrEmpty(release.Year))
                {
                    lblPreviewData.Text += $"\nYear: {release.Year}";
                }

                ImageHelper.Replace(picCoverArt, null);
                // Cleared before the await so the previous track's cover cannot be attached to
                // this one.
                _currentCoverArtBytes = null;

                try
                {
                    string coverUrl = $"{SettingsManager.Current.CoverArtArchiveUrl}/release/{release.Id}/front-250";
                    var previewBytes = await ApiCacheManager.GetBytesAsync(coverUrl, null, null, ct);
                    if (IsDisposed || request != _coverRequest) return;
                    // The bytes kept here become the tag cover in btnConfirmTrack_Click.
                    _currentCoverArtBytes = FullSizeCover.ShowPreview(picCoverArt, previewBytes);
                }
                catch
                {
                    // Ignore if no cover art is found
                }
            }
            else
            {
                lblPreviewData.Text = "No release selected.";
                ImageHelper.Replace(picCoverArt, null);
                _currentCoverArtBytes = null;
            }
        }

        /// <summary>
        /// Cover bytes for the current preview; null while loading or when no cover was found.
        /// </summary>
        private byte[]? _currentCoverArtBytes = null;

        /// <summary>
        /// Final step. It fetches the full recording with artists, releases, release groups and
        /// genres, and builds SelectedTagData from it plus the selected artist and release. It
        /// swaps in a full-size cover when a preview exists, then shows the confirmation dialog. On
        /// OK the tags are written and, if that succeeds, the form closes with DialogResult.OK; on
        /// cancel SelectedTagData is cleared.
        /// </summary>
        private async void btnConfirmTrack_Click(object sender, EventArgs e)
        {
            if (lstTracks.SelectedItem is MBTrack selectedTrack && lstArtists.SelectedItem is MBArtist selectedArtist && lstReleases.SelectedItem is MBRelease selectedRelease)
            {
                byte[]? cover = _currentCoverArtBytes;
                int coverRequest = _coverRequest;
                try
                {
                    btnConfirmTrack.Enabled = false;
                    sbStatus.Text = "Fetching full track detail json...";
                    string url = $"{SettingsManager.Current.MusicBrainzBaseUrl}/recording/{selectedTrack.Id}?inc=artists+releases+release-groups+genres&fmt=json";
                    string jsonStr = await ApiCacheManager.GetJsonAsync(url, CacheType.MusicBrainz, null, _closeCts.Token);
                    if (IsDisposed) return;
                    using JsonDocument doc = JsonDocument.Parse(jsonStr);
                    
                    var options = new JsonSerializerOptions { WriteIndented = true };
                    txtMBData.Text = JsonSerializer.Serialize(doc.RootElement, options);

                    SelectedTagData = new MBTagData();
                    // Title comes from the recording record and falls back to the list title when
                    // the property is absent.
                    SelectedTagData.Title = doc.RootElement.TryGetProperty("title", out var tEl) ? tEl.GetString() ?? "" : selectedTrack.Title;
                    string credit = MusicBrainzJson.ArtistCredit(doc.RootElement);
                    // The joined artist credit from the record wins; the selected artist's name is
                    // used when the credit is empty.
                    SelectedTagData.Artist = credit.Length > 0 ? credit : selectedArtist.Name;
                    // Album prefers the bare title; the display title is used only when that is
                    // empty, for example a release shown as Unknown [CD].
                    SelectedTagData.Album = selectedRelease.Album.Length > 0 ? selectedRelease.Album : selectedRelease.Title;
                    // Unknown becomes an empty string, and Year and Date get the same value.
                    string tagYear = selectedRelease.Year == "Unknown" ? "" : selectedRelease.Year;
                    SelectedTagData.Year = tagYear;
                    SelectedTagData.Date = tagYear;
                    SelectedTagData.MusicBrainzRecordingId = selectedTrack.Id;
                    SelectedTagData.MusicBrainzReleaseId = selectedRelease.Id;
                    // If no cover was ready at the click but the same track's preview finished
                    // during the fetch, the counter is unchanged and those bytes are used.
                    // Selecting another track meanwhile changes the counter and gives null.
                    SelectedTagData.CoverArtData = cover ?? (coverRequest == _coverRequest ? _currentCoverArtBytes : null);

                    // The release-group id comes from the entry in the recording's releases whose
                    // id matches the selected release; it stays unset when none matches.
                    if (doc.RootElement.TryGetProperty("releases", out var releases))
                    {
                        foreach (var r in releases.EnumerateArray())
                        {
                            if (r.TryGetProperty("id", out var idEl) && idEl.GetString() == selectedRelease.Id
                                && r.TryGetProperty("release-group", out var rgEl) && rgEl.TryGetProperty("id", out var rgIdEl))
                            {
                                SelectedTagData.MusicBrainzReleaseGroupId = rgIdEl.GetString() ?? "";
                                break;
                            }
                        }
                    }

                    if (doc.RootElement.TryGetProperty("genres", out var genres))
                    {
                        SelectedTagData.Genre = MusicBrainzJson.TopGenre(genres);
                    }

                    // A full-size cover is sought only when a preview existed, and the preview
                    // bytes stay if that fetch returns null.
                    if (SelectedTagData.CoverArtData != null)
                    {
                        sbStatus.Text = "Fetching the full-size cover...";
                        SelectedTagData.CoverArtData = await FullSizeCover.MusicBrainzAsync(selectedRelease.Id, _closeCts.Token) ?? SelectedTagData.CoverArtData;
                        if (IsDisposed) return;
                    }

                    using frmConfirmTagWrite confirmWrite = new frmConfirmTagWrite(SourcePath, SelectedTagData);
                    if (confirmWrite.ShowDialog(this) == DialogResult.OK)
                    {
                        if (WriteTagData(SelectedTagData))
                        {
                            this.DialogResult = DialogResult.OK;
                            this.Close();
                        }
                    }
                    else
                    {
                        sbStatus.Text = "Tag write cancelled by user.";
                        SelectedTagData = null;
                    }
                }
                catch (Exception ex)
                {
                    // A closed form or cancelled close token ends silently; connection failures
                    // and other errors are reported and the data box is cleared.
                    if (IsDisposed || _closeCts.IsCancellationRequested) return;
                    if (Connectivity.IsConnectionFailure(ex))
                    {
                        sbStatus.Text = "No internet connection.";
                        Connectivity.ShowRequired(this);
                    }
                    else
                        frmFancyMessage.Show("Error fetching final details: " + ex.Message, "Fetch Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    txtMBData.Clear();
                }
                finally
                {
                    // Re-enabled after every attempt, including a cancelled dialog, so the user
                    // can confirm again.
                    if (!IsDisposed) btnConfirmTrack.Enabled = true;
                }
            }
            else
            {
                frmFancyMessage.Show("Please ensure an artist, release, and track are fully selected.", "Incomplete Selection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Puts the artist splitter below header, five rows, results line and More link, and the
        /// release splitter below ten rows plus the same extras; seven track rows are also
        /// reserved. If the lower split is shorter than releases plus tracks plus a splitter, the
        /// form grows by the shortfall. Example with 15 px rows and the designer heights: artist
        /// 23+75+20+15+5 = 138, releases 23+150+20+15+5 = 213, tracks 23+105+5 = 133, needing
        /// 213+133+4 = 350.
        /// </summary>
        private void EnsureProgressiveLayoutSizes()
        {
            int artistMinHeight = lblArtists.Height + (lstArtists.ItemHeight * 5) + lblArtistResults.Height + lnkMoreArtists.Height + splitMain.Panel1.Padding.Top + splitMain.Panel1.Padding.Bottom + 5;
            int releaseMinHeight = lblReleases.Height + (lstReleases.ItemHeight * 10) + lblReleaseResults.Height + lnkMoreReleases.Height + splitSub.Panel1.Padding.Top + splitSub.Panel1.Padding.Bottom + 5;
            int trackMinHeight = lblTracks.Height + (lstTracks.ItemHeight * 7) + splitSub.Panel2.Padding.Top + splitSub.Panel2.Padding.Bottom + 5;

            int expectedMinSub = releaseMinHeight + trackMinHeight + splitSub.SplitterWidth;

            splitMain.SplitterDistance = artistMinHeight;
            splitSub.SplitterDistance = releaseMinHeight;

            int subAvailable = splitMain.Height - splitMain.SplitterDistance - splitMain.SplitterWidth;
            // Continuing the example: a 438 px main split leaves 438−138−4 = 296, which is below
            // 350, so the form grows by 54.
            if (subAvailable < expectedMinSub)
            {
                int diff = expectedMinSub - subAvailable;
                if (diff > 0)
                {
                    this.Height += diff;
                }
            }
        }

        /// <summary>
        /// Opens the page address stored as link data by btnConfirmArtist_Click; links without
        /// string data do nothing.
        /// </summary>
        private void lblArtists_LinkClicked(object? sender, LinkLabelLinkClickedEventArgs e)
        {
            if (e.Link?.LinkData is string url && !string.IsNullOrEmpty(url))
            {
                // Failures to launch are ignored.
                IxrarioAuth.OpenBrowser(url);
            }
        }

        /// <summary>
        /// Same as lblArtists_LinkClicked, for the release header set by btnConfirmRelease_Click.
        /// </summary>
        private void lblReleases_LinkClicked(object? sender, LinkLabelLinkClickedEventArgs e)
        {
            if (e.Link?.LinkData is string url && !string.IsNullOrEmpty(url))
            {
                IxrarioAuth.OpenBrowser(url);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Layout: a top bar with the search box, Search, Reset and CD Only; splitMain holds the
        /// artist step above splitSub, which holds releases above tracks. The bottom panel stacks
        /// the raw JSON box, which starts hidden, over the preview card. Each results label hosts
        /// its More link docked to the right.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmSearchMBProgressive));
            this.lblArtistSearch = new System.Windows.Forms.Label();
            this.txtArtistSearch = new System.Windows.Forms.TextBox();
            this.btnSearchArtist = new RoundedButton();
            this.btnReset = new RoundedButton();
            this.chkCDOnly = new System.Windows.Forms.CheckBox();
            this.lblArtists = new System.Windows.Forms.LinkLabel();
            this.lstArtists = new System.Windows.Forms.ListBox();
            this.lblReleases = new System.Windows.Forms.LinkLabel();
            this.lstReleases = new System.Windows.Forms.ListBox();
            this.lblTracks = new System.Windows.Forms.Label();
            this.lstTracks = new System.Windows.Forms.ListBox();
            this.lnkMoreArtists = new System.Windows.Forms.LinkLabel();
            this.lnkMoreReleases = new System.Windows.Forms.LinkLabel();
            this.lblArtistResults = new System.Windows.Forms.Label();
            this.lblReleaseResults = new System.Windows.Forms.Label();
            this.txtMBData = new System.Windows.Forms.TextBox();
            this.btnConfirmArtist = new RoundedButton();
            this.btnConfirmRelease = new RoundedButton();
            this.btnConfirmTrack = new RoundedButton();
            this.pnlTopBar = new System.Windows.Forms.Panel();
            this.pnlPreview = new System.Windows.Forms.Panel();
            this.lblPreviewData = new System.Windows.Forms.Label();
            this.picCoverArt = new System.Windows.Forms.PictureBox();
            this.pnlBottom = new System.Windows.Forms.Panel();
            this.splitMain = new System.Windows.Forms.SplitContainer();
            this.pnlArtistRight = new System.Windows.Forms.Panel();
            this.splitSub = new System.Windows.Forms.SplitContainer();
            this.pnlReleaseRight = new System.Windows.Forms.Panel();
            this.pnlTrackRight = new System.Windows.Forms.Panel();
            this.statusStrip = new FluentStatusStrip();
            this.sbStatus = new System.Windows.Forms.ToolStripStatusLabel();
            this.sbSpacer = new System.Windows.Forms.ToolStripStatusLabel();
            this.sbMirrorStatus = new System.Windows.Forms.ToolStripStatusLabel();
            this.lblArtistResults.SuspendLayout();
            this.lblReleaseResults.SuspendLayout();
            this.pnlTopBar.SuspendLayout();
            this.pnlPreview.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picCoverArt)).BeginInit();
            this.pnlBottom.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitMain)).BeginInit();
            this.splitMain.Panel1.SuspendLayout();
            this.splitMain.Panel2.SuspendLayout();
            this.splitMain.SuspendLayout();
            this.pnlArtistRight.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitSub)).BeginInit();
            this.splitSub.Panel1.SuspendLayout();
            this.splitSub.Panel2.SuspendLayout();
            this.splitSub.SuspendLayout();
            this.pnlReleaseRight.SuspendLayout();
            this.pnlTrackRight.SuspendLayout();
            this.statusStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblArtistSearch
            // 
            this.lblArtistSearch.AutoSize = true;
            this.lblArtistSearch.Location = new System.Drawing.Point(12, 12);
            this.lblArtistSearch.Name = "lblArtistSearch";
            this.lblArtistSearch.Size = new System.Drawing.Size(76, 15);
            this.lblArtistSearch.TabIndex = 3;
            this.lblArtistSearch.Text = "Search Artist:";
            // 
            // txtArtistSearch
            // 
            this.txtArtistSearch.Location = new System.Drawing.Point(12, 32);
            this.txtArtistSearch.Name = "txtArtistSearch";
            this.txtArtistSearch.Size = new System.Drawing.Size(542, 23);
            this.txtArtistSearch.TabIndex = 2;
            // 
            // btnSearchArtist
            // 
            this.btnSearchArtist.Location = new System.Drawing.Point(568, 31);
            this.btnSearchArtist.Name = "btnSearchArtist";
            this.btnSearchArtist.Size = new System.Drawing.Size(100, 25);
            this.btnSearchArtist.TabIndex = 2;
            this.btnSearchArtist.Text = "Search";
            this.btnSearchArtist.UseVisualStyleBackColor = true;
            this.btnSearchArtist.Click += new System.EventHandler(this.btnSearchArtist_Click);
            // 
            // btnReset
            // 
            this.btnReset.Location = new System.Drawing.Point(648, 31);
            this.btnReset.Name = "btnReset";
            this.btnReset.Size = new System.Drawing.Size(100, 25);
            this.btnReset.TabIndex = 15;
            this.btnReset.Text = "Reset";
            this.btnReset.UseVisualStyleBackColor = true;
            this.btnReset.Click += new System.EventHandler(this.btnReset_Click);
            // 
            // chkCDOnly
            // 
            this.chkCDOnly.AutoSize = true;
            this.chkCDOnly.Location = new System.Drawing.Point(655, 35);
            this.chkCDOnly.Name = "chkCDOnly";
            this.chkCDOnly.Size = new System.Drawing.Size(70, 19);
            this.chkCDOnly.TabIndex = 1;
            this.chkCDOnly.Text = "CD Only";
            this.chkCDOnly.UseVisualStyleBackColor = true;
            this.chkCDOnly.CheckedChanged += new System.EventHandler(this.chkCDOnly_CheckedChanged);
            // 
            // lblArtists
            // 
            this.lblArtists.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblArtists.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
            this.lblArtists.Location = new System.Drawing.Point(12, 0);
            this.lblArtists.Name = "lblArtists";
            this.lblArtists.Padding = new System.Windows.Forms.Padding(0, 5, 0, 5);
            this.lblArtists.Size = new System.Drawing.Size(740, 23);
            this.lblArtists.TabIndex = 3;
            this.lblArtists.TabStop = true;
            this.lblArtists.Text = "Artists";
            this.lblArtists.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lblArtists_LinkClicked);
            // 
            // lstArtists
            // 
            this.lstArtists.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lstArtists.Location = new System.Drawing.Point(12, 23);
            this.lstArtists.Name = "lstArtists";
            this.lstArtists.Size = new System.Drawing.Size(655, 267);
            this.lstArtists.TabIndex = 0;
            this.lstArtists.SelectedIndexChanged += new System.EventHandler(this.lstArtists_SelectedIndexChanged);
            // 
            // lblReleases
            // 
            this.lblReleases.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblReleases.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
            this.lblReleases.Location = new System.Drawing.Point(12, 0);
            this.lblReleases.Name = "lblReleases";
            this.lblReleases.Padding = new System.Windows.Forms.Padding(0, 5, 0, 5);
            this.lblReleases.Size = new System.Drawing.Size(740, 23);
            this.lblReleases.TabIndex = 3;
            this.lblReleases.TabStop = true;
            this.lblReleases.Text = "Releases";
            this.lblReleases.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lblReleases_LinkClicked);
            // 
            // lstReleases
            // 
            this.lstReleases.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lstReleases.Location = new System.Drawing.Point(12, 23);
            this.lstReleases.Name = "lstReleases";
            this.lstReleases.Size = new System.Drawing.Size(655, 45);
            this.lstReleases.TabIndex = 0;
            this.lstReleases.SelectedIndexChanged += new System.EventHandler(this.lstReleases_SelectedIndexChanged);
            // 
            // lblTracks
            // 
            this.lblTracks.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblTracks.Location = new System.Drawing.Point(12, 0);
            this.lblTracks.Name = "lblTracks";
            this.lblTracks.Padding = new System.Windows.Forms.Padding(0, 5, 0, 5);
            this.lblTracks.Size = new System.Drawing.Size(740, 23);
            this.lblTracks.TabIndex = 2;
            this.lblTracks.Text = "Tracks";
            // 
            // lstTracks
            // 
            this.lstTracks.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lstTracks.Location = new System.Drawing.Point(12, 23);
            this.lstTracks.Name = "lstTracks";
            this.lstTracks.Size = new System.Drawing.Size(655, 9);
            this.lstTracks.TabIndex = 0;
            this.lstTracks.SelectedIndexChanged += new System.EventHandler(this.lstTracks_SelectedIndexChanged);
            // 
            // lnkMoreArtists
            // 
            this.lnkMoreArtists.AutoSize = true;
            this.lnkMoreArtists.Dock = System.Windows.Forms.DockStyle.Right;
            this.lnkMoreArtists.Location = new System.Drawing.Point(611, 0);
            this.lnkMoreArtists.Name = "lnkMoreArtists";
            this.lnkMoreArtists.Size = new System.Drawing.Size(44, 15);
            this.lnkMoreArtists.TabIndex = 0;
            this.lnkMoreArtists.TabStop = true;
            this.lnkMoreArtists.Text = "More...";
            this.lnkMoreArtists.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.lnkMoreArtists.Visible = false;
            this.lnkMoreArtists.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkMoreArtists_LinkClicked);
            // 
            // lnkMoreReleases
            // 
            this.lnkMoreReleases.AutoSize = true;
            this.lnkMoreReleases.Dock = System.Windows.Forms.DockStyle.Right;
            this.lnkMoreReleases.Location = new System.Drawing.Point(611, 0);
            this.lnkMoreReleases.Name = "lnkMoreReleases";
            this.lnkMoreReleases.Size = new System.Drawing.Size(44, 15);
            this.lnkMoreReleases.TabIndex = 0;
            this.lnkMoreReleases.TabStop = true;
            this.lnkMoreReleases.Text = "More...";
            this.lnkMoreReleases.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.lnkMoreReleases.Visible = false;
            this.lnkMoreReleases.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkMoreReleases_LinkClicked);
            // 
            // lblArtistResults
            // 
            this.lblArtistResults.Controls.Add(this.lnkMoreArtists);
            this.lblArtistResults.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.lblArtistResults.Location = new System.Drawing.Point(12, 290);
            this.lblArtistResults.Name = "lblArtistResults";
            this.lblArtistResults.Size = new System.Drawing.Size(655, 20);
            this.lblArtistResults.TabIndex = 1;
            this.lblArtistResults.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblArtistResults.UseMnemonic = false;
            // 
            // lblReleaseResults
            // 
            this.lblReleaseResults.Controls.Add(this.lnkMoreReleases);
            this.lblReleaseResults.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.lblReleaseResults.Location = new System.Drawing.Point(12, 68);
            this.lblReleaseResults.Name = "lblReleaseResults";
            this.lblReleaseResults.Size = new System.Drawing.Size(655, 20);
            this.lblReleaseResults.TabIndex = 1;
            this.lblReleaseResults.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblReleaseResults.UseMnemonic = false;
            // 
            // txtMBData
            // 
            this.txtMBData.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtMBData.Location = new System.Drawing.Point(12, 12);
            this.txtMBData.Margin = new System.Windows.Forms.Padding(0);
            this.txtMBData.Multiline = true;
            this.txtMBData.Name = "txtMBData";
            this.txtMBData.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtMBData.Size = new System.Drawing.Size(740, 126);
            this.txtMBData.TabIndex = 0;
            this.txtMBData.Visible = false;
            // 
            // btnConfirmArtist
            // 
            this.btnConfirmArtist.Dock = System.Windows.Forms.DockStyle.Top;
            this.btnConfirmArtist.Location = new System.Drawing.Point(12, 0);
            this.btnConfirmArtist.Name = "btnConfirmArtist";
            this.btnConfirmArtist.Size = new System.Drawing.Size(73, 40);
            this.btnConfirmArtist.TabIndex = 0;
            this.btnConfirmArtist.Text = "Confirm Artist";
            this.btnConfirmArtist.UseVisualStyleBackColor = true;
            this.btnConfirmArtist.Click += new System.EventHandler(this.btnConfirmArtist_Click);
            // 
            // btnConfirmRelease
            // 
            this.btnConfirmRelease.Dock = System.Windows.Forms.DockStyle.Top;
            this.btnConfirmRelease.Location = new System.Drawing.Point(12, 0);
            this.btnConfirmRelease.Name = "btnConfirmRelease";
            this.btnConfirmRelease.Size = new System.Drawing.Size(73, 40);
            this.btnConfirmRelease.TabIndex = 0;
            this.btnConfirmRelease.Text = "Confirm Release";
            this.btnConfirmRelease.UseVisualStyleBackColor = true;
            this.btnConfirmRelease.Click += new System.EventHandler(this.btnConfirmRelease_Click);
            // 
            // btnConfirmTrack
            // 
            this.btnConfirmTrack.Dock = System.Windows.Forms.DockStyle.Top;
            this.btnConfirmTrack.Location = new System.Drawing.Point(12, 0);
            this.btnConfirmTrack.Name = "btnConfirmTrack";
            this.btnConfirmTrack.Size = new System.Drawing.Size(73, 40);
            this.btnConfirmTrack.TabIndex = 0;
            this.btnConfirmTrack.Text = "Confirm Track";
            this.btnConfirmTrack.UseVisualStyleBackColor = true;
            this.btnConfirmTrack.Click += new System.EventHandler(this.btnConfirmTrack_Click);
            // 
            // pnlTopBar
            // 
            this.pnlTopBar.Controls.Add(this.btnSearchArtist);
            this.pnlTopBar.Controls.Add(this.btnReset);
            this.pnlTopBar.Controls.Add(this.chkCDOnly);
            this.pnlTopBar.Controls.Add(this.txtArtistSearch);
            this.pnlTopBar.Controls.Add(this.lblArtistSearch);
            this.pnlTopBar.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlTopBar.Location = new System.Drawing.Point(0, 0);
            this.pnlTopBar.Name = "pnlTopBar";
            this.pnlTopBar.Padding = new System.Windows.Forms.Padding(12);
            this.pnlTopBar.Size = new System.Drawing.Size(764, 90);
            this.pnlTopBar.TabIndex = 1;
            // 
            // pnlPreview
            // 
            this.pnlPreview.Controls.Add(this.lblPreviewData);
            this.pnlPreview.Controls.Add(this.picCoverArt);
            this.pnlPreview.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlPreview.Location = new System.Drawing.Point(12, 12);
            this.pnlPreview.Name = "pnlPreview";
            this.pnlPreview.Size = new System.Drawing.Size(740, 126);
            this.pnlPreview.TabIndex = 1;
            // 
            // lblPreviewData
            // 
            this.lblPreviewData.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblPreviewData.Font = new System.Drawing.Font("Segoe UI", 10F);
            this.lblPreviewData.Location = new System.Drawing.Point(126, 0);
            this.lblPreviewData.Name = "lblPreviewData";
            this.lblPreviewData.Size = new System.Drawing.Size(614, 126);
            this.lblPreviewData.TabIndex = 0;
            this.lblPreviewData.Text = "No release selected.";
            this.lblPreviewData.UseMnemonic = false;
            // 
            // picCoverArt
            // 
            this.picCoverArt.Dock = System.Windows.Forms.DockStyle.Left;
            this.picCoverArt.Location = new System.Drawing.Point(0, 0);
            this.picCoverArt.Name = "picCoverArt";
            this.picCoverArt.Padding = new System.Windows.Forms.Padding(0, 0, 12, 0);
            this.picCoverArt.Size = new System.Drawing.Size(126, 126);
            this.picCoverArt.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picCoverArt.TabIndex = 1;
            this.picCoverArt.TabStop = false;
            // 
            // pnlBottom
            // 
            this.pnlBottom.Controls.Add(this.txtMBData);
            this.pnlBottom.Controls.Add(this.pnlPreview);
            this.pnlBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlBottom.Location = new System.Drawing.Point(0, 528);
            this.pnlBottom.Name = "pnlBottom";
            this.pnlBottom.Padding = new System.Windows.Forms.Padding(12);
            this.pnlBottom.Size = new System.Drawing.Size(764, 150);
            this.pnlBottom.TabIndex = 2;
            // 
            // splitMain
            // 
            this.splitMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitMain.Location = new System.Drawing.Point(0, 90);
            this.splitMain.Name = "splitMain";
            this.splitMain.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitMain.Panel1
            // 
            this.splitMain.Panel1.Controls.Add(this.lstArtists);
            this.splitMain.Panel1.Controls.Add(this.lblArtistResults);
            this.splitMain.Panel1.Controls.Add(this.pnlArtistRight);
            this.splitMain.Panel1.Controls.Add(this.lblArtists);
            this.splitMain.Panel1.Padding = new System.Windows.Forms.Padding(12, 0, 12, 0);
            // 
            // splitMain.Panel2
            // 
            this.splitMain.Panel2.Controls.Add(this.splitSub);
            this.splitMain.Size = new System.Drawing.Size(764, 438);
            this.splitMain.SplitterDistance = 310;
            this.splitMain.TabIndex = 0;
            // 
            // pnlArtistRight
            // 
            this.pnlArtistRight.Controls.Add(this.btnConfirmArtist);
            this.pnlArtistRight.Dock = System.Windows.Forms.DockStyle.Right;
            this.pnlArtistRight.Location = new System.Drawing.Point(667, 23);
            this.pnlArtistRight.Name = "pnlArtistRight";
            this.pnlArtistRight.Padding = new System.Windows.Forms.Padding(12, 0, 0, 0);
            this.pnlArtistRight.Size = new System.Drawing.Size(85, 287);
            this.pnlArtistRight.TabIndex = 2;
            // 
            // splitSub
            // 
            this.splitSub.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitSub.Location = new System.Drawing.Point(0, 0);
            this.splitSub.Name = "splitSub";
            this.splitSub.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitSub.Panel1
            // 
            this.splitSub.Panel1.Controls.Add(this.lstReleases);
            this.splitSub.Panel1.Controls.Add(this.lblReleaseResults);
            this.splitSub.Panel1.Controls.Add(this.pnlReleaseRight);
            this.splitSub.Panel1.Controls.Add(this.lblReleases);
            this.splitSub.Panel1.Padding = new System.Windows.Forms.Padding(12, 0, 12, 0);
            // 
            // splitSub.Panel2
            // 
            this.splitSub.Panel2.Controls.Add(this.lstTracks);
            this.splitSub.Panel2.Controls.Add(this.pnlTrackRight);
            this.splitSub.Panel2.Controls.Add(this.lblTracks);
            this.splitSub.Panel2.Padding = new System.Windows.Forms.Padding(12, 0, 12, 0);
            this.splitSub.Size = new System.Drawing.Size(764, 124);
            this.splitSub.SplitterDistance = 88;
            this.splitSub.TabIndex = 0;
            // 
            // pnlReleaseRight
            // 
            this.pnlReleaseRight.Controls.Add(this.btnConfirmRelease);
            this.pnlReleaseRight.Dock = System.Windows.Forms.DockStyle.Right;
            this.pnlReleaseRight.Location = new System.Drawing.Point(667, 23);
            this.pnlReleaseRight.Name = "pnlReleaseRight";
            this.pnlReleaseRight.Padding = new System.Windows.Forms.Padding(12, 0, 0, 0);
            this.pnlReleaseRight.Size = new System.Drawing.Size(85, 65);
            this.pnlReleaseRight.TabIndex = 2;
            // 
            // pnlTrackRight
            // 
            this.pnlTrackRight.Controls.Add(this.btnConfirmTrack);
            this.pnlTrackRight.Dock = System.Windows.Forms.DockStyle.Right;
            this.pnlTrackRight.Location = new System.Drawing.Point(667, 23);
            this.pnlTrackRight.Name = "pnlTrackRight";
            this.pnlTrackRight.Padding = new System.Windows.Forms.Padding(12, 0, 0, 0);
            this.pnlTrackRight.Size = new System.Drawing.Size(85, 9);
            this.pnlTrackRight.TabIndex = 1;
            // 
            // statusStrip
            // 
            this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.sbStatus,
            this.sbSpacer,
            this.sbMirrorStatus});
            this.statusStrip.Location = new System.Drawing.Point(0, 678);
            this.statusStrip.Name = "statusStrip";
            this.statusStrip.Size = new System.Drawing.Size(764, 22);
            this.statusStrip.TabIndex = 3;
            this.statusStrip.Text = "statusStrip";
            // 
            // sbStatus
            // 
            this.sbStatus.Name = "sbStatus";
            this.sbStatus.Size = new System.Drawing.Size(39, 17);
            this.sbStatus.Text = "Ready";
            // 
            // sbSpacer
            // 
            this.sbSpacer.Name = "sbSpacer";
            this.sbSpacer.Size = new System.Drawing.Size(0, 17);
            this.sbSpacer.Spring = true;
            // 
            // sbMirrorStatus
            // 
            this.sbMirrorStatus.Name = "sbMirrorStatus";
            this.sbMirrorStatus.Size = new System.Drawing.Size(100, 17);
            this.sbMirrorStatus.Text = "[Mirror Database]";
            this.sbMirrorStatus.Visible = false;
            this.sbMirrorStatus.ForeColor = System.Drawing.Color.Orange;
            this.sbMirrorStatus.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.sbMirrorStatus.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // frmSearchMBProgressive
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(764, 700);
            this.Controls.Add(this.splitMain);
            this.Controls.Add(this.pnlTopBar);
            this.Controls.Add(this.pnlBottom);
            this.Controls.Add(this.statusStrip);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "frmSearchMBProgressive";
            this.Text = "Progressive MusicBrainz Search";
            this.Load += new System.EventHandler(this.frmSearchMBProgressive_Load);
            this.Resize += new System.EventHandler(this.frmSearchMBProgressive_Resize);
            this.lblArtistResults.ResumeLayout(false);
            this.lblArtistResults.PerformLayout();
            this.lblReleaseResults.ResumeLayout(false);
            this.lblReleaseResults.PerformLayout();
            this.pnlTopBar.ResumeLayout(false);
            this.pnlTopBar.PerformLayout();
            this.pnlPreview.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.picCoverArt)).EndInit();
            this.pnlBottom.ResumeLayout(false);
            this.pnlBottom.PerformLayout();
            this.splitMain.Panel1.ResumeLayout(false);
            this.splitMain.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitMain)).EndInit();
            this.splitMain.ResumeLayout(false);
            this.pnlArtistRight.ResumeLayout(false);
            this.splitSub.Panel1.ResumeLayout(false);
            this.splitSub.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitSub)).EndInit();
            this.splitSub.ResumeLayout(false);
            this.pnlReleaseRight.ResumeLayout(false);
            this.pnlTrackRight.ResumeLayout(false);
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Replaces the default list drawing. Artist rows show name and country; release rows show
        /// the display title with year and track count (count omitted when zero), plus a
        /// front-cover thumbnail when the release has an id; track rows show their text. All three
        /// confirm columns are widened to 128 px, and the resize handler aligns the top bar to the
        /// artist one.
        /// </summary>
        private void ApplyFluent()
        {
            FluentStyle.SearchBox(txtArtistSearch);
            foreach (var header in new Label[] { lblArtists, lblReleases, lblTracks })
                FluentStyle.SectionHeader(header);
            lblArtistResults.ForeColor = lblReleaseResults.ForeColor = FluentStyle.Grey;

            new FluentList(lstArtists, o => o is MBArtist a ? new FluentList.Row(a.Name, a.Country) : new FluentList.Row(o.ToString() ?? "", null));
            new FluentList(lstReleases, o => o is MBRelease r ? new FluentList.Row(r.Title, FluentList.Join(r.Year, r.TrackCount > 0 ? r.TrackCount + " tracks" : null)) : new FluentList.Row(o.ToString() ?? "", null),
                o => !(o is MBRelease r && r.Id.Length > 0) ? null : new FluentList.Cover(r.Id, $"{SettingsManager.Current.CoverArtArchiveUrl}/release/{r.Id}/front-250", null));
            new FluentList(lstTracks, o => new FluentList.Row(o.ToString() ?? "", null));

            FluentStyle.PreviewCard(pnlPreview, picCoverArt, lblPreviewData);
            foreach (var panel in new[] { pnlArtistRight, pnlReleaseRight, pnlTrackRight })
                panel.Width = 128;
            FluentStyle.Buttons(this, btnConfirmTrack);
        }

        /// <summary>
        /// Controls assigned in InitializeComponent; the null-forgiving initialisers only satisfy
        /// nullable analysis before that call.
        /// </summary>
        private System.Windows.Forms.Label lblArtistSearch = null!;
        private System.Windows.Forms.TextBox txtArtistSearch = null!;
        private RoundedButton btnSearchArtist = null!;
        private RoundedButton btnReset = null!;
        private System.Windows.Forms.CheckBox chkCDOnly = null!;
        private System.Windows.Forms.ListBox lstArtists = null!;
        private System.Windows.Forms.ListBox lstReleases = null!;
        private System.Windows.Forms.ListBox lstTracks = null!;
        private System.Windows.Forms.LinkLabel lblArtists = null!;
        private System.Windows.Forms.LinkLabel lblReleases = null!;
        private System.Windows.Forms.Label lblTracks = null!;
        private System.Windows.Forms.Label lblArtistResults = null!;
        private System.Windows.Forms.Label lblReleaseResults = null!;
        private System.Windows.Forms.LinkLabel lnkMoreArtists = null!;
        private System.Windows.Forms.LinkLabel lnkMoreReleases = null!;
        private System.Windows.Forms.TextBox txtMBData = null!;
        private RoundedButton btnConfirmArtist = null!;
        private RoundedButton btnConfirmRelease = null!;
        private RoundedButton btnConfirmTrack = null!;
        private System.Windows.Forms.Panel pnlPreview = null!;
        private System.Windows.Forms.PictureBox picCoverArt = null!;
        private System.Windows.Forms.Label lblPreviewData = null!;
        private System.Windows.Forms.Panel pnlTopBar = null!;
        private System.Windows.Forms.Panel pnlBottom = null!;
        private System.Windows.Forms.SplitContainer splitMain = null!;
        private System.Windows.Forms.SplitContainer splitSub = null!;
        private System.Windows.Forms.Panel pnlArtistRight = null!;
        private System.Windows.Forms.Panel pnlReleaseRight = null!;
        private System.Windows.Forms.Panel pnlTrackRight = null!;
        private FluentStatusStrip statusStrip = null!;
        private System.Windows.Forms.ToolStripStatusLabel sbStatus = null!;
        private System.Windows.Forms.ToolStripStatusLabel sbSpacer = null!;
        private System.Windows.Forms.ToolStripStatusLabel sbMirrorStatus = null!;
        #endregion
    }
}
