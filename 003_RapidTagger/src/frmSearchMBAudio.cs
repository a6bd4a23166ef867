/*
 * Identifies one audio file through AcoustID and writes MusicBrainz tags to it. When the form is
 * shown it either reuses a fingerprint read from the file's TXXX frames or runs fpcalc and saves
 * the result. It then looks up recordings, by a known AcoustID ID or by POSTing the
 * gzip-compressed fingerprint. Parsed recordings are held in _allFetchedTracks and paged into an
 * owner-drawn list; selecting a row loads that release's cover into the details card. Confirm
 * fetches the full MusicBrainz recording, builds MBTagData, asks frmConfirmTagWrite and writes the
 * tag, pausing and resuming the player around every file write. The counters _lookupRequest and
 * _coverRequest, together with _closeCts, let late async results be dropped after a newer request
 * or after the form closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AudioGenie;

namespace RapidTagger
{
    public partial class frmSearchMBAudio : ZoomForm
    {
        /// <summary>
        /// Read from FingerprintServices on every use; the same key goes into the GET lookup URL
        /// and into the POST form body.
        /// </summary>
        private static string AcoustIdKey => FingerprintServices.AcoustIdClientKey;
        /// <summary>
        /// Duration in milliseconds as returned by fpcalc or read from the tag.
        /// AudioDuration.Seconds converts it for display and for the AcoustID duration parameter.
        /// AnalyzeAsync resets it to 0 at the start of every analysis.
        /// </summary>
        private long CurrentDurationMs = 0;
        /// <summary>
        /// When true and the file is an MP3, Load tries to take the fingerprint from the tag, so
        /// the Shown pass can skip fpcalc and go straight to the lookup.
        /// </summary>
        private bool PreloadFingerprint = false;
        private string SourcePath = "";
        /// <summary>
        /// An empty string means "no fingerprint yet". RunAutomaticallyAsync, FindRecordingsAsync
        /// and cmdGetID_Click test this, and AnalyzeAsync's return value and Refresh-button
        /// visibility are derived from it.
        /// </summary>
        private string CurrentFingerprint = "";
        /// <summary>
        /// PausePlayer returns a position to resume from, and a negative value means there is
        /// nothing to resume. Every write path resumes only when ResumePlayer is set and that
        /// position is 0 or more.
        /// </summary>
        private Func<long> PausePlayer;
        private Action<long> ResumePlayer;
        /// <summary>
        /// Set by any successful write: the fingerprint frame, the AcoustID ID frame or the full
        /// tag. It stays true even if the user later cancels, so the caller can tell that the file
        /// changed.
        /// </summary>
        public bool TagUpdated { get; private set; } = false;
        /// <summary>
        /// Assigned just before the confirmation dialog opens and reset to null when the user
        /// cancels that dialog.
        /// </summary>
        public MBTagData ConfirmedTagData { get; private set; }

        /// <summary>
        /// Both are created in CreateProgressList. ApplyFluentLayout and ApplyFluentTheme
        /// dereference them, so that method must run first.
        /// </summary>
        private StepList progressSteps;
        private PaneHeader pnlFileTitle;
        private int _lookupRequest;               // superseded lookups ignore their result
        /// <summary>
        /// Index of the next fetched recording not yet added to the list box. Each parse of a new
        /// response resets it to 0.
        /// </summary>
        private int _currentTracksOffset;
        /// <summary>
        /// Bytes of the cover now shown in the preview. It is null while a cover is loading, when
        /// the release has none, or when nothing is selected. btnConfirmTrack_Click reuses it to
        /// avoid downloading the cover twice.
        /// </summary>
        private byte[] _currentCoverArtBytes;
        /// <summary>
        /// Bumped on every selection change. A cover fetch that finishes after the number has moved
        /// on discards its result.
        /// </summary>
        private int _coverRequest;
        /// <summary>
        /// Read by PicCoverArt_Paint to choose between drawing nothing, the spinner or the no-art
        /// picture.
        /// </summary>
        private CoverState _coverState = CoverState.Shown;
        /// <summary>
        /// Created lazily by the first SetCoverState call and disposed when the form closes.
        /// </summary>
        private System.Windows.Forms.Timer _coverSpinner;
        /// <summary>
        /// Advanced 30 degrees per 60 ms tick, so the arc completes a full turn in 12 ticks (720
        /// ms).
        /// </summary>
        private int _coverSpinAngle;
        // One client for every AcoustID lookup (plain + gzip): a new HttpClient per
        // request would never reuse its connection pool (socket exhaustion).
        private static readonly HttpClient _acoustIdClient =
            new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        // Cancelled on close so a still-running MusicBrainz fetch can't reopen the
        // dialog (ShowDialog on a closed, disposed form) after we've been shut.
        private readonly CancellationTokenSource _closeCts = new CancellationTokenSource();
        /// <summary>
        /// Replaced through Renew on each selection. Because it is linked to _closeCts, closing the
        /// form also cancels a cover fetch in flight.
        /// </summary>
        private CancellationTokenSource _coverCts = new CancellationTokenSource();
        /// <summary>
        /// Lines shown by the steps panel, each prefixed "… " (running), "✓ " (done) or "✗ "
        /// (failed). SetProgress looks for the "… " prefix to find the step to resolve.
        /// </summary>
        private readonly List<string> _progress = new List<string>();
        /// <summary>
        /// Every recording parsed from the latest lookup. The list box shows only the first
        /// _currentTracksOffset of them.
        /// </summary>
        private List<MBResultAudio> _allFetchedTracks = new List<MBResultAudio>();

        /// <summary>
        /// The order of calls matters. CreateProgressList makes progressSteps and pnlFileTitle,
        /// which ApplyFluentLayout then positions. ApplyFluentLayout creates lblHint, cardPreview,
        /// pnlDetails and btnCancel, which ApplyFluentTheme dereferences. ApplyTheme walks every
        /// control, including those just added, and ApplyFluentTheme then overrides colours on the
        /// Fluent ones.
        /// </summary>
        public frmSearchMBAudio(string filePath, bool preloadFingerprint = false, Func<long> pausePlayer = null, Action<long> resumePlayer = null)
        {
            InitializeComponent();
            ImageHelper.DisposeImagesOnClose(this);
            SourcePath = filePath;
            PreloadFingerprint = preloadFingerprint;
            PausePlayer = pausePlayer;
            ResumePlayer = resumePlayer;

            CreateProgressList();
            // The designer's "Analyze" becomes "Refresh". Clicking it always reruns fpcalc, even
            // when a fingerprint or ID is already known.
            btnAnalyze.Text = "Refresh";
            new System.Windows.Forms.ToolTip().SetToolTip(btnAnalyze,
                "Rebuild the fingerprint and submit it again (ignores the stored AcoustID ID)");
            ApplyFluentLayout();
            ApplyTheme();
            ApplyFluentTheme();

            // The automatic pass starts only after the form is visible, so the progress lines and
            // status text update in front of the user.
            Shown += async (s, e) => { await RunAutomaticallyAsync(); };
        }

        private void CreateProgressList()
        {
            // The steps list takes the combined area of the two fingerprint text boxes it
            // replaces; ApplyFluentLayout later sets its final bounds.
            progressSteps = new StepList
            {
                TabStop = false,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Bounds = Rectangle.FromLTRB(txtFingerprint.Left, txtFingerprint.Top,
                                            txtFingerprint.Right, txtFingerprintID.Bottom)
            };
            txtFingerprint.Visible = false;      // superseded by the steps; kept for callers
            txtFingerprintID.Visible = false;    // superseded by the ID step line
            Controls.Add(progressSteps);
            // The header replaces the read-only path box. Load fills its title with the file name
            // and its detail with the folder.
            pnlFileTitle = new PaneHeader
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Bounds = new Rectangle(txtSource.Left, 6, txtSource.Width, 32),
                Padding = new System.Windows.Forms.Padding(2, 0, 4, 0)
            };
            txtSource.Visible = false;
            Controls.Add(pnlFileTitle);
        }
        /// <summary>
        /// StepRunning always appends a line. StepDone and StepFailed replace a trailing running
        /// line, or append when there is none. For example, "… Analyzing the audio (fpcalc)"
        /// followed by StepDone("Fingerprint generated (215 s)") leaves a single "✓ Fingerprint
        /// generated (215 s)" line. ExtractExistingFingerprint has no running step, so its StepDone
        /// lines are appended.
        /// </summary>
        private void StepRunning(string text) => SetProgress("… " + text, add: true);
        private void StepDone(string text) => SetProgress("✓ " + text, add: false);
        private void StepFailed(string text) => SetProgress("✗ " + text, add: false);
        private void SetProgress(string line, bool add)
        {
            // Async continuations can call this after the form has closed, so a disposed form
            // ignores progress updates.
            if (IsDisposed) return;
            if (!add && _progress.Count > 0 && _progress[_progress.Count - 1].StartsWith("… "))
                _progress[_progress.Count - 1] = line;        // resolve the running step in place
            else
                _progress.Add(line);
            ShowProgress();
        }
        // Extends the last resolved line ("✓ done — saved to the tag").
        private void AmendStep(string suffix)
        {
            if (IsDisposed || _progress.Count == 0) return;
            _progress[_progress.Count - 1] = _progress[_progress.Count - 1] + suffix;
            ShowProgress();
        }
        /// <summary>
        /// The whole list is pushed to the control on every change rather than one line at a time.
        /// </summary>
        private void ShowProgress() => progressSteps.SetLines(_progress);

        // The whole flow is online-only; with no connection it can't produce anything,
        // so say so and stop before touching the network or fpcalc.
        private bool StopIfOffline()
        {
            if (!Connectivity.Offline) return false;
            StepFailed("No internet connection: AcoustID can't be reached");
            sbStatus.Text = "An internet connection is required to use this search tool. Check your connection, then search again.";
            return true;
        }

        /// <summary>
        /// Runs once from Shown. It fingerprints only when there is no fingerprint yet, then looks
        /// up recordings.
        /// </summary>
        private async Task RunAutomaticallyAsync()
        {
            // A disabled Analyze button with no fingerprint means Load rejected the file as
            // non-MP3. For example, a .flac file returns here without touching the network.
            if (!btnAnalyze.Enabled && string.IsNullOrEmpty(CurrentFingerprint))
            {
                return; // Stop if we are not ready to analyze and don't have a fingerprint yet (fail-safe)
            }

            // No connection at all? Say so plainly.
            if (StopIfOffline()) return;

            // With a fingerprint preloaded from the tag, AnalyzeAsync is skipped.
            // FindRecordingsAsync then uses the stored AcoustID ID when one was found.
            bool noFingerprint = string.IsNullOrEmpty(CurrentFingerprint);
            if (noFingerprint && !await AnalyzeAsync())
            {
                return; // Stop if analysis fails
            }

            // The user can close the form while fpcalc runs; stop before starting a lookup on a
            // disposed form.
            if (IsDisposed) return;
            await FindRecordingsAsync();
        }

        protected override void OnLoad(EventArgs e)
        {
            // base.OnLoad raises Load, so frmSearchMBAudio_Load has already filled the header
            // before the form is centred.
            base.OnLoad(e);
            FormPlacement.CenterOnOwner(this);
        }

        private void frmSearchMBAudio_Load(object sender, EventArgs e)
        {
            txtSource.Text = SourcePath;
            pnlFileTitle.Title = Path.GetFileName(SourcePath);
            pnlFileTitle.Detail = Path.GetDirectoryName(SourcePath) ?? "";
            new System.Windows.Forms.ToolTip().SetToolTip(pnlFileTitle, SourcePath);
            // Only the mirror label is toggled here. ApplyFluentLayout separately hides the whole
            // status strip when the mirror is off.
            sbMirrorStatus.Visible = SettingsManager.Current.UseMBMirror;
            
            // The extension is compared in lower case, so ".MP3" is accepted. On a non-MP3 the
            // Analyze button stays disabled, which RunAutomaticallyAsync reads as "not ready".
            if (Path.GetExtension(SourcePath).ToLower() != ".mp3")
            {
                btnAnalyze.Enabled = false;
                txtFingerprint.Text = "Selected file is not an MP3. Audio analysis is disabled.";
                StepFailed("Not an MP3: audio analysis is disabled.");
            }
            else if (PreloadFingerprint)
            {
                ExtractExistingFingerprint();
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Enter confirms only while the result list has focus and a track can be confirmed.
            // Every other key, including Escape for CancelButton, goes to the base handling.
            if (keyData == Keys.Enter && lstMBResults.Focused && btnConfirmTrack.Enabled)
            {
                btnConfirmTrack.PerformClick();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void ApplyTheme()
        {
            // Only "Dark" and "Light" get explicit colours. Any other value recolours the mirror
            // label and returns, leaving the other controls at their defaults.
            string theme = SettingsManager.Current.Theme;
            Color bg, fg, txtBg, txtFg, btnBg;
            if (theme == "Dark")
            {
                bg = Color.FromArgb(30, 30, 30);
                fg = Color.FromArgb(220, 220, 220);
                txtBg = Color.FromArgb(48, 48, 48);
                txtFg = fg;
                btnBg = Color.FromArgb(60, 60, 60);
                sbMirrorStatus.BackColor = Color.Orange;
                sbMirrorStatus.ForeColor = Color.Black;
            }
            else if (theme == "Light")
            {
                bg = Color.FromArgb(245, 245, 245);
                fg = Color.FromArgb(30, 30, 30);
                txtBg = Color.White;
                txtFg = fg;
                btnBg = Color.FromArgb(230, 230, 230);
                sbMirrorStatus.BackColor = Color.Orange;
                sbMirrorStatus.ForeColor = Color.Black;
            }
            else
            {
                sbMirrorStatus.BackColor = Color.Black;
                sbMirrorStatus.ForeColor = Color.Orange;
                return; // System theme uses OS default controls, which look fine
            }

            this.BackColor = bg;
            this.ForeColor = fg;
            ApplyThemeToControls(this, bg, fg, txtBg, txtFg, btnBg);
        }

        private void ApplyThemeToControls(Control parent, Color bg, Color fg, Color txtBg, Color txtFg, Color btnBg)
        {
            // LinkLabel is tested before Label because a LinkLabel is also a Label and would
            // otherwise only get its ForeColor set. The first matching branch wins for each
            // control.
            foreach (Control c in parent.Controls)
            {
                if (c is TextBox txt)
                {
                    txt.BackColor = txtBg;
                    txt.ForeColor = txtFg;
                }
                else if (c is Button btn)
                {
                    btn.BackColor = btnBg;
                    btn.ForeColor = txtFg;
                    btn.FlatStyle = FlatStyle.Flat;
                }
                else if (c is ListBox lst)
                {
                    lst.BackColor = txtBg;
                    lst.ForeColor = txtFg;
                }
                else if (c is LinkLabel link)
                {
                    link.LinkColor = txtFg;
                    link.ActiveLinkColor = txtFg;
                }
                else if (c is Label lbl)
                {
                    lbl.ForeColor = fg;
                }
                else if (c is StatusStrip ss)
                {
                    ss.BackColor = bg;
                    ss.ForeColor = fg;
                }
                else if (c is Panel pnl)
                {
                    pnl.BackColor = bg;
                    pnl.ForeColor = fg;
                }
                else if (c is SplitContainer sc)
                {
                    sc.BackColor = bg;
                    sc.ForeColor = fg;
                    // A SplitContainer's two panels are themed explicitly here, which is why the
                    // generic recursion below skips SplitContainers.
                    ApplyThemeToControls(sc.Panel1, bg, fg, txtBg, txtFg, btnBg);
                    ApplyThemeToControls(sc.Panel2, bg, fg, txtBg, txtFg, btnBg);
                }

                // Descends into every container except SplitContainer, so nested text boxes,
                // buttons and lists get the same colours.
                if (c.HasChildren && !(c is SplitContainer))
                {
                    ApplyThemeToControls(c, bg, fg, txtBg, txtFg, btnBg);
                }
            }
        }

        /// <summary>
        /// Fills the fingerprint state from the file's own TXXX frames, so no fpcalc run is needed.
        /// Any read failure is swallowed and leaves the state empty, in which case the Shown pass
        /// fingerprints the file normally.
        /// </summary>
        private void ExtractExistingFingerprint()
        {
            string existingFingerprint = "";
            string existingAcoustid = "";
            long duration = 0;

            // The player may be reading this very file on another thread.
            try
            {
                // The lock serialises AudioGenie use with the player's thread, because the library
                // works on a single analysed file at a time.
                lock (AudioGenieGate.Sync)
                {
                    // Returning from inside the lock releases it. Both values are still empty, so
                    // nothing is loaded.
                    if (AudioGenie4.AUDIOAnalyzeFile(SourcePath) <= 0) return;
                    // The duration is read before the frame loop so it pairs with any fingerprint
                    // found.
                    duration = AudioGenie4.AUDIOGetDurationMillis();

                    int frameCount = AudioGenie4.ID3V2GetFrameCount(ID3V2FRAMES.ID3F_TXXX);
                    // TXXX frames are indexed from 1 to frameCount inclusive.
                    for (short i = 1; i <= frameCount; i++)
                    {
                        string desc = AudioGenie4.ID3V2GetUserTextDescription(i) ?? "";
                        string val = AudioGenie4.ID3V2GetUserText(i) ?? "";
                        // If several frames match the same kind, the last one read wins.
                        if (FingerprintServices.IsAcoustIdFrame(desc)) existingAcoustid = val;
                        else if (FingerprintServices.IsFingerprintFrame(desc)) existingFingerprint = val;
                    }
                }
            }
            catch { /* Ignore read issues */ }

            // Only a fingerprint gates loading; an AcoustID ID found without a fingerprint is not
            // used.
            if (!string.IsNullOrEmpty(existingFingerprint))
            {
                CurrentFingerprint = existingFingerprint;
                CurrentDurationMs = duration;

                txtFingerprint.Text = $"Duration: {AudioDuration.Seconds(CurrentDurationMs)}s\r\nFingerprint: {CurrentFingerprint}";
                btnQueryMB.Enabled = true;
                // Refresh stays available so the user can rebuild a fingerprint taken from the
                // tag.
                btnAnalyze.Enabled = true;
                btnAnalyze.Visible = true;
                txtFingerprintID.Text = existingAcoustid;

                StepDone($"Fingerprint loaded from the tag ({AudioDuration.Seconds(CurrentDurationMs)} s)");
                if (!string.IsNullOrEmpty(existingAcoustid))
                    StepDone("AcoustID ID from the tag: " + existingAcoustid);

                // "Get ID" is offered only when the tag held no AcoustID ID.
                bool idMissing = string.IsNullOrEmpty(existingAcoustid);
                cmdGetID.Enabled = idMissing;
                cmdGetID.Visible = idMissing;
            }
        }

        // One shared pass for the button click and the Shown path.
        private async void btnAnalyze_Click(object sender, EventArgs e)
        {
            // AnalyzeAsync clears the ID box, so after a successful Refresh the lookup always goes
            // by fingerprint (POST) rather than by the stored ID. The IsDisposed check stops a
            // lookup from starting on a form closed during analysis.
            if (await AnalyzeAsync() && !IsDisposed) await FindRecordingsAsync();
        }

        // Returns true when a fingerprint is ready for the lookup.
        private async Task<bool> AnalyzeAsync()
        {
            // Every piece of state tied to the old fingerprint is reset before fpcalc runs. If the
            // run fails, the form is back in the "no fingerprint" state.
            try
            {
                btnAnalyze.Enabled = false;
                _lookupRequest++; // a "Refresh" supersedes any lookup still in flight
                txtFingerprint.Text = "Analyzing audio... Please wait.";
                StepRunning("Analyzing the audio (fpcalc)");
                sbStatus.Text = "Analyzing audio... Please wait.";
                // Clearing the fingerprint first makes a failed or thrown analysis return false,
                // and makes the finally block show the Refresh button again.
                CurrentFingerprint = "";
                CurrentDurationMs = 0;
                btnQueryMB.Enabled = false;
                cmdGetID.Enabled = false;

                btnConfirmTrack.Enabled = false;
                // An empty ID box sends the following lookup down the fingerprint path.
                // ParseAndDisplayAcoustIdResults then adopts the ID returned and saves it.
                txtFingerprintID.Text = "";
                lstMBResults.Items.Clear();

                // The close token is passed so closing the form can cancel the fpcalc run.
                var (result, err) = await FingerprintServices.RunFpcalcAsync(SourcePath, _closeCts.Token);
                if (IsDisposed) return false;
                // A null result signals failure, with err holding the message shown in the step
                // and text box.
                if (result == null)
                {
                    txtFingerprint.Text = "Audio fingerprint calculation failed: " + err;
                    StepFailed("Fingerprint failed: " + err);
                    sbStatus.Text = "Analysis failed.";
                    return false;
                }

                CurrentDurationMs = result.DurationMs;
                CurrentFingerprint = result.Fingerprint;

                // The text box is hidden but still kept up to date, as Load and
                // ExtractExistingFingerprint do.
                txtFingerprint.Text = $"Duration: {AudioDuration.Seconds(CurrentDurationMs)}s\r\nFingerprint: {CurrentFingerprint}";
                sbStatus.Text = "Analysis complete.";
                StepDone($"Fingerprint generated ({AudioDuration.Seconds(CurrentDurationMs)} s)");
                btnQueryMB.Enabled = true;
                cmdGetID.Enabled = true;

                // Save fingerprint to the mp3. A failed save is already on screen.
                SaveFingerprintToTag();
            }
            catch (Exception ex)
            {
                StepFailed("Fingerprint failed: " + ex.Message);
                txtFingerprint.Text = "";
            }
            finally
            {
                if (!IsDisposed)
                {
                    // The Refresh button is shown only while there is no fingerprint. After a
                    // successful analysis it is hidden, and after a failure it comes back for a
                    // retry.
                    bool need = string.IsNullOrEmpty(CurrentFingerprint);
                    btnAnalyze.Enabled = need;
                    btnAnalyze.Visible = need;
                }
            }
            return !string.IsNullOrEmpty(CurrentFingerprint);
        }

        /// <summary>
        /// Writes the current fingerprint into a TXXX frame while the player is paused. Errors are
        /// collected inside the lock and reported after it is released, so the message box does not
        /// open while the lock is held.
        /// </summary>
        private void SaveFingerprintToTag()
        {
            // -1 means "do not resume" unless PausePlayer supplies a real position.
            long resumePosition = -1;
            if (PausePlayer != null)
            {
                resumePosition = PausePlayer();
            }

            try
            {
                string error = null;
                lock (AudioGenieGate.Sync)
                {
                    if (AudioGenie4.AUDIOAnalyzeFile(SourcePath) <= 0)
                    {
                        error = "the file could not be read: " + AudioGenieGate.LastError();
                    }
                    else
                    {
                        // PrepareNewId3v2 runs only after the file analysed successfully; an error
                        // skips both the frame write and the save.
                        AudioGenieGate.PrepareNewId3v2();
                    }
                    if (error == null)
                    {
                        SaveTxxxFrame("CHROMAPRINT_FINGERPRINT", CurrentFingerprint);
                        if (!AudioGenieGate.Succeeded(AudioGenie4.ID3V2SaveChangesToFile(SourcePath)))
                            error = "saving failed: " + AudioGenieGate.LastError();
                    }
                }

                if (error != null)
                {
                    sbStatus.Text = "Fingerprint could not be saved to the tag.";
                    StepFailed("Fingerprint not saved to the tag: " + error);
                    frmFancyMessage.Show("Could not save fingerprint to " + Path.GetFileName(SourcePath) + ": " + error,
                        "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    // Success also extends the "Fingerprint generated" step line with the saved
                    // suffix.
                    TagUpdated = true;
                    sbStatus.Text = "Fingerprint saved to ID3v2 tag.";
                    AmendStep(" — saved to the tag");
                }
            }
            catch (Exception ex)
            {
                // Exceptions only raise a message box; no failed step is logged on this path.
                frmFancyMessage.Show("Could not save fingerprint to tag: " + ex.Message, "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The player resumes whether the save succeeded, failed or threw.
                if (ResumePlayer != null && resumePosition >= 0)
                {
                    ResumePlayer(resumePosition);
                }
            }
        }

        private async void btnQueryMB_Click(object sender, EventArgs e)
        {
            await FindRecordingsAsync();
        }

        // Looks up recordings by the AcoustID ID when one is known, else by the fingerprint.
        private async Task<bool> FindRecordingsAsync()
        {
            // Either a fingerprint or a known AcoustID ID is enough. With only an ID, the lookup
            // goes by ID.
            if (string.IsNullOrEmpty(CurrentFingerprint) && string.IsNullOrEmpty(txtFingerprintID.Text)) return false;
            if (StopIfOffline()) return false;
            
            int requestId = ++_lookupRequest; // supersedes any lookup still in flight
            try
            {
                // The lookup buttons are hidden while the request runs and are shown again on
                // failure or when no recordings are found.
                btnQueryMB.Enabled = false;
                btnQueryMB.Visible = false;
                cmdGetID.Visible = false;
                lstMBResults.Items.Clear();
                // Old results are dropped before the request, so a failed lookup leaves an empty
                // list.
                _allFetchedTracks.Clear();
                lnkMoreTracks.Visible = false;

                string json;
                // A known ID takes priority over the fingerprint.
                if (!string.IsNullOrEmpty(txtFingerprintID.Text))
                {
                    sbStatus.Text = "Querying AcoustID by ID...";
                    StepRunning("Looking up recordings by AcoustID ID");
                    // The meta value is written with literal '+' separators. The trimmed ID and
                    // the client key are percent-escaped.
                    string directUrl = SettingsManager.Current.AcoustIdApiUrl + "/v2/lookup?client=" + Uri.EscapeDataString(AcoustIdKey) +
                                             "&meta=recordings+releases+compress&trackid=" + Uri.EscapeDataString(txtFingerprintID.Text.Trim());
                    
                    json = await ApiCacheManager.GetJsonAsync(directUrl, CacheType.AcoustID, null, _closeCts.Token);
                }
                else
                {
                    sbStatus.Text = "Querying AcoustID by Fingerprint...";
                    StepRunning("Looking up recordings by fingerprint");
                    // AcoustID receives the duration in seconds as text alongside the fingerprint.
                    json = await PostAcoustIdAsync(AudioDuration.Seconds(CurrentDurationMs).ToString(), CurrentFingerprint, _closeCts.Token);
                }
                
                // The result is dropped if a newer lookup or a Refresh has bumped _lookupRequest
                // meanwhile. For example, Refresh clicked mid-lookup increments the counter, so
                // this response never reaches the list.
                if (IsDisposed || requestId != _lookupRequest) return false;
                // Malformed JSON throws here and lands in the catch, where it is reported as a
                // lookup failure.
                ParseAndDisplayAcoustIdResults(json);
                if (_allFetchedTracks.Count == 0)
                {
                    StepFailed("No recordings found for this fingerprint");
                    if (!IsDisposed) btnQueryMB.Visible = true;
                }
                else
                {
                    // Ready to pick a track; the form also listens for Enter via
                    // ProcessCmdKey while the list keeps focus.
                    btnConfirmTrack.Enabled = true;
                    lstMBResults.SelectedIndex = 0;   // loads that recording's cover + details
                    lstMBResults.Focus();
                    sbStatus.Text = $"Found {_allFetchedTracks.Count} recordings. Pick the right one, then Confirm (or press Enter).";
                    StepDone($"{_allFetchedTracks.Count} recordings found");
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Shut while the lookup was in flight: stay shut, don't report a
                // failure that belongs to a closed dialog.
                if (IsDisposed || _closeCts.IsCancellationRequested || requestId != _lookupRequest) return false;
                // Connection failures get a plain "no internet" message; other errors show the
                // exception text.
                StepFailed(Connectivity.IsConnectionFailure(ex)
                    ? "AcoustID lookup failed: no internet connection"
                    : "AcoustID lookup failed: " + ex.Message);
                btnQueryMB.Visible = true;
                cmdGetID.Visible = true;
            }
            finally
            {
                // Only the lookup that is still current re-enables the Find button, because a
                // newer lookup owns the button. After success the button is enabled but stays
                // hidden.
                if (!IsDisposed && requestId == _lookupRequest) btnQueryMB.Enabled = true;
            }
            return false;
        }

        /// <summary>
        /// Appends the next page of up to 25 recordings and shows the "more..." link while any
        /// remain. With 60 recordings, the first call adds indices 0 to 24 (offset 25, link shown),
        /// the next 25 to 49 (offset 50), and the third 50 to 59 (offset 60, link hidden).
        /// </summary>
        private void LoadMoreTracks()
        {
            int pageSize = 25;
            int count = 0;
            for (int i = _currentTracksOffset; i < _allFetchedTracks.Count && count < pageSize; i++)
            {
                lstMBResults.Items.Add(_allFetchedTracks[i]);
                count++;
                _currentTracksOffset++;
            }
            lnkMoreTracks.Visible = (_currentTracksOffset < _allFetchedTracks.Count);
        }

        private void lnkMoreTracks_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            LoadMoreTracks();
        }

        /// <summary>
        /// Flattens every result's recordings, in response order, into _allFetchedTracks and then
        /// shows the first page. A recording listed under two results is added twice. Missing
        /// fields fall back to empty strings or "Unknown Title".
        /// </summary>
        private void ParseAndDisplayAcoustIdResults(string jsonResponse)
        {
            using (var doc = JsonDocument.Parse(jsonResponse))
            {
                var root = doc.RootElement;
                if (root.TryGetProperty("results", out var results) && results.ValueKind == JsonValueKind.Array)
                {
                    // Only the first result's ID is adopted, and only when no ID was known. It is
                    // also written to the tag immediately.
                    if (results.GetArrayLength() > 0 && string.IsNullOrEmpty(txtFingerprintID.Text))
                    {
                        var res0 = results[0];
                        if (res0.TryGetProperty("id", out var aidEl))
                        {
                            string aid = aidEl.GetString() ?? "";
                            if (!string.IsNullOrEmpty(aid))
                            {
                                txtFingerprintID.Text = aid;
                                cmdGetID.Enabled = false;
                                StepDone("AcoustID ID " + aid);
                                SaveAcoustidToTag(aid);
                            }
                        }
                    }

                    foreach (var res in results.EnumerateArray())
                    {
                        if (res.TryGetProperty("recordings", out var recordings) && recordings.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var rec in recordings.EnumerateArray())
                            {
                                // An empty Id is kept in the list, but btnConfirmTrack_Click
                                // refuses to confirm it.
                                var item = new MBResultAudio
                                {
                                    Title = rec.TryGetProperty("title", out var t) ? (t.GetString() ?? "Unknown Title") : "Unknown Title",
                                    Id = rec.TryGetProperty("id", out var id) ? (id.GetString() ?? "") : ""
                                };

                                // Only the first credited artist is shown in the list; the full
                                // joined credit comes later from MusicBrainz on Confirm.
                                if (rec.TryGetProperty("artists", out var artists) && artists.ValueKind == JsonValueKind.Array && artists.GetArrayLength() > 0)
                                {
                                    var artist = artists[0];
                                    if (artist.TryGetProperty("name", out var name))
                                        item.ArtistName = name.GetString() ?? "";
                                }

                                // Only the first release supplies the album, the ReleaseId (used
                                // for the cover and thumbnail) and the year. The year is taken
                                // only when date is an object holding a numeric year.
                                if (rec.TryGetProperty("releases", out var releases) && releases.ValueKind == JsonValueKind.Array && releases.GetArrayLength() > 0)
                                {
                                    var release = releases[0];
                                    if (release.TryGetProperty("title", out var albumTitle))
                                        item.AlbumTitle = albumTitle.GetString() ?? "";

                                    if (release.TryGetProperty("id", out var releaseId))
                                        item.ReleaseId = releaseId.GetString() ?? "";

                                    if (release.TryGetProperty("date", out var releaseDate) && releaseDate.ValueKind == JsonValueKind.Object)
                                    {
                                        if (releaseDate.TryGetProperty("year", out var year) && year.ValueKind == JsonValueKind.Number)
                                            item.Year = year.GetInt32().ToString();
                                    }
                                }
                                _allFetchedTracks.Add(item);
                            }
                        }
                    }
                }
            }
            
            // Resets paging for the fresh result set. The caller already cleared the list box.
            _currentTracksOffset = 0;
            LoadMoreTracks();
            
            // On success the caller overwrites this status with a line that also tells the user
            // how to confirm.
            sbStatus.Text = $"Found {_allFetchedTracks.Count} recordings.";
        }

        // Lands with whichever recording is selected: the list's SelectedIndexChanged
        // fires for pick, arrow keys or a programmatic index just the same.
        private async void lstMBResults_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Cancels any cover download for the previous selection; the new token is still
            // cancelled if the form closes.
            CancellationToken token = Renew(ref _coverCts); // supersedes the previous cover fetch
            int request = ++_coverRequest;
            // Cleared first, so Confirm never pairs a new selection with the previous cover's
            // bytes.
            _currentCoverArtBytes = null;

            if (lstMBResults.SelectedItem is MBResultAudio res)
            {
                // These "Label: value" lines are what PnlDetails_Paint splits into aligned rows.
                // The Year line is added only when a year was parsed.
                lblPreviewData.Text = $"Track: {res.Title}\nArtist: {res.ArtistName}\nAlbum: {res.AlbumTitle}";
                if (!string.IsNullOrEmpty(res.Year)) lblPreviewData.Text += $"\nYear: {res.Year}";

                // Null the cover first (Replace disposes the thumbnail still assigned).
                ImageHelper.Replace(picCoverArt, null);
                _currentCoverArtBytes = null;

                // Without a release ID there is no cover to ask for, so the panel goes straight to
                // the no-art picture.
                if (string.IsNullOrEmpty(res.ReleaseId))
                {
                    SetCoverState(CoverState.NoArt);
                    return;
                }

                SetCoverState(CoverState.Loading);
                try
                {
                    // Requests the 250-pixel front image of the release, cancelled by the token
                    // when the selection changes or the form closes.
                    byte[] coverBytes = await ApiCacheManager.GetBytesAsync(
                        $"{SettingsManager.Current.CoverArtArchiveUrl}/release/{res.ReleaseId}/front-250", ct: token);
                    if (IsDisposed || request != _coverRequest) return; // shut, or superseded by a re-select

                    // Show the cover and keep its bytes as the tagging source.
                    _currentCoverArtBytes = FullSizeCover.ShowPreview(picCoverArt, coverBytes);
                }
                catch
                {
                    // No cover for this release: say so, don't spin forever.
                }
                // After the fetch, or after its exception, the final state is Shown when an image
                // was set and NoArt otherwise, so the spinner stops in both cases. Only the
                // current request may change the state.
                if (!IsDisposed && request == _coverRequest)
                {
                    SetCoverState(picCoverArt.Image != null ? CoverState.Shown : CoverState.NoArt);
                }
            }
        }

        // Three states for the cover panel: shown, loading (spinner) or no art.
        private void SetCoverState(CoverState state)
        {
            // The first call creates the timer, hooks the paint handler and arranges disposal on
            // close; later calls only switch state.
            if (_coverSpinner == null)
            {
                _coverSpinner = new System.Windows.Forms.Timer { Interval = 60 };
                _coverSpinner.Tick += (s, e) => { _coverSpinAngle = (_coverSpinAngle + 30) % 360; picCoverArt.Invalidate(); };
                picCoverArt.Paint += PicCoverArt_Paint;
                FormClosed += (s, e) => _coverSpinner.Dispose();
            }
            _coverState = state;
            // The timer runs only in the Loading state, so Shown and NoArt cost no ticks.
            _coverSpinner.Enabled = state == CoverState.Loading;
            picCoverArt.Invalidate();
        }

        // Drawn only when there is no cover, so once one loads it paints over normally.
        private void PicCoverArt_Paint(object sender, PaintEventArgs e)
        {
            // Nothing is drawn once an image is present or the state is Shown, so the PictureBox
            // paints the cover normally.
            if (picCoverArt.Image != null || _coverState == CoverState.Shown) return;
            Rectangle bounds = picCoverArt.ClientRectangle;
            if (_coverState == CoverState.NoArt)
            {
                NoArtPicture.Draw(e.Graphics, bounds);
                return;
            }
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The 36-pixel ring is centred and lifted 12 pixels to leave room for the caption
            // below it; both are scaled by UiZoom.
            int d = UiZoom.Px(36);
            Rectangle ring = new Rectangle(bounds.X + (bounds.Width - d) / 2, bounds.Y + (bounds.Height - d) / 2 - UiZoom.Px(12), d, d);
            using (Pen track = new Pen(Color.FromArgb(70, 128, 128, 128), 4f)) g.DrawEllipse(track, ring);
            using (Pen arc = new Pen(Fluent.Accent, 4f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawArc(arc, ring, _coverSpinAngle, 90);
            TextRenderer.DrawText(g, "Loading cover…", Font, new Rectangle(bounds.X, ring.Bottom + UiZoom.Px(8), bounds.Width, UiZoom.Px(20)),
                Color.FromArgb(128, 128, 128), TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
        }

        private async void cmdGetID_Click(object sender, EventArgs e)
        {
            // Needs a fingerprint, because the ID is obtained by POSTing it; the lookup results
            // themselves are not listed here.
            if (string.IsNullOrEmpty(CurrentFingerprint)) return;
            if (StopIfOffline()) return;
            try
            {
                cmdGetID.Enabled = false;
                cmdGetID.Visible = false;
                txtFingerprintID.Text = "";
                sbStatus.Text = "Fetching ID...";
                StepRunning("Getting the AcoustID ID");
                
                // Same POST as the fingerprint lookup. Only the first result's id is used from the
                // response.
                string responseBody = await PostAcoustIdAsync(AudioDuration.Seconds(CurrentDurationMs).ToString(), CurrentFingerprint, _closeCts.Token);
                if (IsDisposed) return;
                using (var doc = JsonDocument.Parse(responseBody))
                {
                    var root = doc.RootElement;
                    if (root.TryGetProperty("results", out var results) && results.ValueKind == JsonValueKind.Array && results.GetArrayLength() > 0)
                    {
                        var res0 = results[0];
                        if (res0.TryGetProperty("id", out var id))
                        {
                            string acoustId = id.GetString() ?? "";
                            txtFingerprintID.Text = acoustId;
                            // The ID is saved and logged only when non-empty. Once results[0] has
                            // an id field the method returns without re-offering the button.
                            if (!string.IsNullOrEmpty(acoustId))
                            {
                                StepDone("AcoustID ID " + acoustId);
                                SaveAcoustidToTag(acoustId);
                            }
                            return;
                        }
                    }
                }
                
                // Reached when there are no results or the first one has no id; the button is
                // offered again for a retry.
                txtFingerprintID.Text = "";
                StepFailed("No AcoustID ID found for this fingerprint");
                cmdGetID.Enabled = true;
                cmdGetID.Visible = true;
            }
            catch (Exception ex)
            {
                // A failure after the form closed is dropped instead of being reported on a
                // disposed form.
                if (IsDisposed || _closeCts.IsCancellationRequested) return;
                StepFailed(Connectivity.IsConnectionFailure(ex)
                    ? "Getting the AcoustID ID failed: no internet connection"
                    : "Getting the AcoustID ID failed: " + ex.Message);
                txtFingerprintID.Text = "";
                cmdGetID.Enabled = true;
                cmdGetID.Visible = true;
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Cancelling here also cancels _coverCts, since it is linked to this source, and stops
            // pending lookups, fpcalc and thumbnail loads that received the token.
            _closeCts.Cancel();
            base.OnFormClosed(e);
        }

        // Supersede the previous fetch with one still tied to the form's lifetime.
        private CancellationToken Renew(ref CancellationTokenSource cts)
        {
            // The old source is cancelled before it is disposed so its fetch stops. The new source
            // is linked to _closeCts so closing the form still cancels it.
            cts.Cancel();
            cts.Dispose();
            cts = CancellationTokenSource.CreateLinkedTokenSource(_closeCts.Token);
            return cts.Token;
        }

        /// <summary>
        /// Sends the lookup as a gzip-compressed form body with Content-Encoding gzip through the
        /// shared client. Each value is percent-escaped before joining, so the fingerprint's
        /// characters survive form decoding.
        /// </summary>
        private async Task<string> PostAcoustIdAsync(string duration, string fingerprint, CancellationToken ct = default)
        {
            var parameters = new List<string>
            {
                "client=" + Uri.EscapeDataString(AcoustIdKey),
                "meta=recordings+releases+compress",
                "duration=" + Uri.EscapeDataString(duration),
                "fingerprint=" + Uri.EscapeDataString(fingerprint)
            };
            string contentStr = string.Join("&", parameters);
            byte[] content = Encoding.UTF8.GetBytes(contentStr);

            using var ms = new MemoryStream();
            // The GZipStream is disposed inside its own using before ms.ToArray, which flushes the
            // compressed block and footer into the buffer.
            using (var gzip = new GZipStream(ms, CompressionMode.Compress)) { await gzip.WriteAsync(content, 0, content.Length); }
            var gzipContent = new System.Net.Http.ByteArrayContent(ms.ToArray());
            gzipContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-www-form-urlencoded");
            gzipContent.Headers.ContentEncoding.Add("gzip");

            using (var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, SettingsManager.Current.AcoustIdApiUrl + "/v2/lookup"))
            {
                request.Content = gzipContent;
                request.Headers.Add("User-Agent", AppInfo.UserAgentWithContact);

                using (var response = await _acoustIdClient.SendAsync(request, ct))
                {
                    // A non-success status throws HttpRequestException; the callers' catch blocks
                    // turn it into a failed step.
                    response.EnsureSuccessStatusCode();
                    return await response.Content.ReadAsStringAsync(ct);
                }
            }
        }

        /// <summary>
        /// Turns the selected recording into MBTagData from a full MusicBrainz fetch, asks
        /// frmConfirmTagWrite, and writes the tag on OK. Connection failures in mirror mode can
        /// switch to the origin server and re-enter this method.
        /// </summary>
        private async void btnConfirmTrack_Click(object sender, EventArgs e)
        {
            // A selection without a recording ID cannot be fetched from MusicBrainz, so it is
            // rejected.
            var selectedTrack = lstMBResults.SelectedItem as MBResultAudio;
            if (selectedTrack == null || string.IsNullOrEmpty(selectedTrack.Id))
            {
                frmFancyMessage.Show("Please select a track from the results list first.", "No Selection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Capture the cover the user is looking at so the dialog can seed its
            // preview without a second download.
            byte[] cover = _currentCoverArtBytes;
            bool coverMatches = false; // true once chosenRelease is the release we downloaded the cover for
            // Snapshot of the cover request, used later to tell whether bytes that finished
            // loading during the fetch still belong to this selection.
            int coverRequest = _coverRequest;
            bool retrying = false;     // a mirror fallback re-enters on success; the re-entry owns the UI
            try
            {
                btnConfirmTrack.Enabled = false;
                sbStatus.Text = "Fetching full recording details from MusicBrainz...";
                // Asks for the artist credit, releases with their groups and media, and genres in
                // one request.
                string jsonBody = await ApiCacheManager.GetJsonAsync($"{SettingsManager.Current.MusicBrainzBaseUrl}/recording/{selectedTrack.Id}?inc=artists+releases+release-groups+media+genres&fmt=json", CacheType.MusicBrainz, null, _closeCts.Token);
                if (IsDisposed) return;
                using (var doc = JsonDocument.Parse(jsonBody))
                {
                    var root = doc.RootElement;
                    MBTagData tagData = new MBTagData();

                    if (root.TryGetProperty("title", out var title))
                        tagData.Title = title.GetString() ?? "";

                    // The artist credit is rebuilt by joining each name with its joinphrase:
                    // [{"name":"A","joinphrase":" & "},{"name":"B"}] gives "A & B". Trim removes a
                    // trailing join phrase's spaces.
                    if (root.TryGetProperty("artist-credit", out var acArray) && acArray.ValueKind == JsonValueKind.Array && acArray.GetArrayLength() > 0)
                    {
                        var nameParts = new List<string>();
                        foreach (var credit in acArray.EnumerateArray())
                        {
                            string name = credit.TryGetProperty("name", out var n) ? (n.GetString() ?? "") : "";
                            string joinphrase = credit.TryGetProperty("joinphrase", out var jp) ? (jp.GetString() ?? "") : "";
                            nameParts.Add(name + joinphrase);
                        }
                        tagData.Artist = string.Join("", nameParts).Trim();
                    }

                    if (root.TryGetProperty("first-release-date", out var firstReleaseDate))
                    {
                        // Only the first four characters become the year: "1999-05-01" gives
                        // "1999", and strings shorter than four characters are ignored. Date is
                        // set to the same year.
                        string dateStr = firstReleaseDate.GetString() ?? "";
                        if (dateStr.Length >= 4)
                        {
                            tagData.Year = dateStr.Substring(0, 4);
                            tagData.Date = tagData.Year;
                        }
                    }

                    if (root.TryGetProperty("id", out var recId))
                        tagData.MusicBrainzRecordingId = recId.GetString() ?? "";

                    if (root.TryGetProperty("releases", out var releases) && releases.ValueKind == JsonValueKind.Array && releases.GetArrayLength() > 0)
                    {
                        // The release matching the list row's ReleaseId is preferred, and
                        // coverMatches reports whether the chosen release is the one whose cover
                        // was previewed.
                        var chosenRelease = MusicBrainzJson.ChooseRelease(releases, selectedTrack.ReleaseId, out coverMatches);

                        if (chosenRelease.TryGetProperty("title", out var albumTitle))
                            tagData.Album = albumTitle.GetString() ?? "";

                        if (chosenRelease.TryGetProperty("id", out var releaseId))
                            tagData.MusicBrainzReleaseId = releaseId.GetString() ?? "";

                        // The release date is used only when the recording had no first-release
                        // date.
                        if (string.IsNullOrEmpty(tagData.Year) && chosenRelease.TryGetProperty("date", out var date))
                        {
                            string dateStr = date.GetString() ?? "";
                            if (dateStr.Length >= 4)
                            {
                                tagData.Year = dateStr.Substring(0, 4);
                                tagData.Date = tagData.Year;
                            }
                        }

                        // The track number comes from the chosen release's media.
                        tagData.TrackNumber = MusicBrainzJson.TrackNumberOnRelease(chosenRelease);

                        if (chosenRelease.TryGetProperty("release-group", out var rg))
                        {
                            if (rg.TryGetProperty("id", out var rgId))
                                tagData.MusicBrainzReleaseGroupId = rgId.GetString() ?? "";

                            // Genre from the release group of the chosen release.
                            if (rg.TryGetProperty("genres", out var rgGenres))
                                tagData.Genre = MusicBrainzJson.TopGenre(rgGenres);
                        }
                    }

                    // Falls back to the recording's own genres when the release group gave none.
                    if (string.IsNullOrEmpty(tagData.Genre) && root.TryGetProperty("genres", out var recGenres))
                        tagData.Genre = MusicBrainzJson.TopGenre(recGenres);

                    // Use the preview cover only if it belongs to this release
                    tagData.CoverArtData = coverMatches ? (cover ?? (coverRequest == _coverRequest ? _currentCoverArtBytes : null)) : null;

                    // Upgrade to the full-size scan when reachable; any miss keeps the
                    // preview art.
                    if (tagData.CoverArtData != null)
                    {
                        sbStatus.Text = "Fetching the full-size cover...";
                        // A null result from the full-size fetch keeps the preview bytes.
                        tagData.CoverArtData = await FullSizeCover.MusicBrainzAsync(
                            tagData.MusicBrainzReleaseId, _closeCts.Token) ?? tagData.CoverArtData;
                        if (IsDisposed) return;
                    }

                    ConfirmedTagData = tagData;
                }
                sbStatus.Text = "Confirmed: " + ConfirmedTagData.Title + " by " + ConfirmedTagData.Artist;
                
                // The dialog is disposed after use. OK plus a successful write closes this form
                // with OK; a failed write leaves it open, and Cancel clears ConfirmedTagData.
                using (var confirmDialog = new frmConfirmTagWrite(SourcePath, ConfirmedTagData))
                {
                    if (confirmDialog.ShowDialog(this) == DialogResult.OK)
                    {
                        if (WriteTagData(ConfirmedTagData))
                        {
                            DialogResult = DialogResult.OK;
                            Close();
                        }
                    }
                    else
                    {
                        sbStatus.Text = "Tag write cancelled by user.";
                        ConfirmedTagData = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Shut while the fetch was in flight: stay shut instead of firing the
                // fallback dialog (and its ShowDialog) on a closed, disposed form.
                if (IsDisposed || _closeCts.IsCancellationRequested) return;
                // HttpRequestException with no status code means no response arrived.
                // TaskCanceledException covers the client timeout; the earlier check already
                // returned for a close-driven cancel.
                bool connectionFailure = ex is HttpRequestException hre ? hre.StatusCode == null : ex is TaskCanceledException;
                // No connection at all: the mirror can't help either - stop and say so
                // instead of offering a pointless retry.
                if (Connectivity.IsConnectionFailure(ex) && (!SettingsManager.Current.UseMBMirror || Connectivity.Offline))
                {
                    // Reached when the connection failed and the mirror cannot help, because the
                    // mirror is off or the machine is offline.
                    sbStatus.Text = "No internet connection.";
                    Connectivity.ShowRequired(this);
                    return;
                }
                // Yes switches to the origin server, saves the setting and retries; No closes the
                // form with Cancel; Cancel just re-enables Confirm.
                if (SettingsManager.Current.UseMBMirror && connectionFailure)
                {
                    DialogResult res = frmFancyMessage.Show("Mirror server not responding. Do you want to change to the origin server?", "Fetch Error", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Error);
                    if (res == DialogResult.Yes)
                    {
                        SettingsManager.Current.UseMBMirror = false;
                        SettingsManager.Save();
                        retrying = true;         // the re-entry owns btnConfirmTrack now
                        // The retry is not awaited. Setting retrying first makes this call's
                        // finally leave btnConfirmTrack alone, because the re-entry now controls
                        // it.
                        btnConfirmTrack_Click(sender, e);
                    }
                    else if (res == DialogResult.No)
                    {
                        DialogResult = DialogResult.Cancel;
                        Close();
                    }
                    else
                    {
                        sbStatus.Text = "Tag write cancelled by user.";
                        btnConfirmTrack.Enabled = true;
                    }
                }
                else
                {
                    // Any other failure (HTTP error status, bad JSON, mirror off) is shown once
                    // and the user can try Confirm again.
                    frmFancyMessage.Show("Error fetching recording details: " + ex.Message, "Fetch Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    sbStatus.Text = "Error fetching track details.";
                }
            }
            finally
            {
                // A mirror fallback re-enters this method which now owns the UI state.
                if (!retrying && !IsDisposed) btnConfirmTrack.Enabled = true;
            }
        }

        /// <summary>
        /// Returns true only when AudioFingerprintWorkflow wrote the tag. False or a thrown
        /// exception leaves the form open, and the player is resumed either way.
        /// </summary>
        private bool WriteTagData(MBTagData data)
        {
            long resumePosition = -1;
            if (PausePlayer != null)
            {
                resumePosition = PausePlayer();
            }

            try
            {
                if (!AudioFingerprintWorkflow.WriteMBTagData(SourcePath, data))
                {
                    sbStatus.Text = "Tag data could not be written.";
                    return false;
                }

                TagUpdated = true;
                sbStatus.Text = "Tag data written successfully.";
                return true;
            }
            catch (Exception ex)
            {
                frmFancyMessage.Show("Error writing tag data: " + ex.Message, "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            finally
            {
                if (ResumePlayer != null && resumePosition >= 0)
                {
                    ResumePlayer(resumePosition);
                }
            }
        }

        /// <summary>
        /// Same pause, lock, analyse, prepare, save and resume sequence as the fingerprint save,
        /// under the "Acoustid Id" description. On failure the "Get ID" button is offered again so
        /// the user can retry.
        /// </summary>
        private void SaveAcoustidToTag(string acoustid)
        {
            long resumePosition = -1;
            if (PausePlayer != null)
            {
                resumePosition = PausePlayer();
            }

            try
            {
                string error = null;
                lock (AudioGenieGate.Sync)
                {
                    if (AudioGenie4.AUDIOAnalyzeFile(SourcePath) <= 0)
                    {
                        error = "the file could not be read: " + AudioGenieGate.LastError();
                    }
                    else
                    {
                        AudioGenieGate.PrepareNewId3v2();
                    }
                    if (error == null)
                    {
                        SaveTxxxFrame("Acoustid Id", acoustid);
                        if (!AudioGenieGate.Succeeded(AudioGenie4.ID3V2SaveChangesToFile(SourcePath)))
                            error = "saving failed: " + AudioGenieGate.LastError();
                    }
                }

                if (error != null)
                {
                    sbStatus.Text = "Acoustid ID could not be saved to the tag.";
                    StepFailed("AcoustID ID not saved to the tag: " + error);
                    frmFancyMessage.Show("Could not save Acoustid ID to " + Path.GetFileName(SourcePath) + ": " + error,
                        "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    cmdGetID.Enabled = true;
                    cmdGetID.Visible = true;
                }
                else
                {
                    TagUpdated = true;
                    sbStatus.Text = "Acoustid ID saved to tag.";
                    AmendStep(" — saved to the tag");
                }
            }
            catch (Exception ex)
            {
                frmFancyMessage.Show("Could not save Acoustid ID to tag: " + ex.Message, "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                cmdGetID.Enabled = true;
                cmdGetID.Visible = true;
            }
            finally
            {
                if (ResumePlayer != null && resumePosition >= 0)
                {
                    ResumePlayer(resumePosition);
                }
            }
        }

        /// <summary>
        /// Every TXXX write goes through AudioGenieGate.SetUserText. Callers hold
        /// AudioGenieGate.Sync and have prepared the ID3v2 tag first.
        /// </summary>
        private void SaveTxxxFrame(string description, string value)
        {
            AudioGenieGate.SetUserText(description, value);
        }

        // ===== Fluent layout =====
        private const int RowHeight = 48;
        /// <summary>
        /// Thumbnail side in logical pixels, scaled with UiZoom.Px when drawn inside the 48-pixel
        /// rows set by RowHeight.
        /// </summary>
        private const int Thumb = 40;
        private Label lblHint;
        private RoundedCard cardPreview;
        private Panel pnlDetails;
        private RoundedButton btnCancel;
        /// <summary>
        /// -1 means no row is under the mouse.
        /// </summary>
        private int _hotRow = -1;
        /// <summary>
        /// Read from the settings on each use, so every paint follows the current theme.
        /// </summary>
        private bool DarkTheme => SettingsManager.Current.Theme == "Dark";
        enum CoverState { Shown, Loading, NoArt }

        // Cover and details land with the selected recording.
        private void ApplyFluentLayout()
        {
            // The status strip exists only in mirror mode, so the client area grows by its height
            // only then. With a 22-pixel strip the form is 820 by 662, otherwise 820 by 640.
            bool mirror = SettingsManager.Current.UseMBMirror;
            statusStrip1.Visible = mirror;
            SuspendLayout();
            ClientSize = new Size(820, 640 + (mirror ? statusStrip1.Height : 0));
            MinimumSize = new Size(640, 560);

            // The three controls in the top-right are the lookup actions.
            btnAnalyze.SetBounds(696, 8, 112, 32);
            cmdGetID.SetBounds(696, 46, 112, 32);
            btnQueryMB.SetBounds(696, 84, 112, 32);
            // The Top|Right anchor keeps the three lookup buttons pinned to the right edge when
            // the form widens.
            foreach (RoundedButton b in new[] { btnAnalyze, cmdGetID, btnQueryMB }) b.Anchor = AnchorStyles.Top | AnchorStyles.Right;

            pnlFileTitle.SetBounds(12, 6, 672, 32);
            progressSteps.SetBounds(12, 46, 672, 66);

            // The hint line between the steps and the results mirrors the status text
            // (hidden on "Ready")
            lblHint = new Label { AutoSize = false, AutoEllipsis = true, UseMnemonic = false, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Bounds = new Rectangle(12, 120, 796, 20), TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
            // Every status change is echoed in the visible hint line, which stays blank while the
            // status reads "Ready".
            sbStatus.TextChanged += (s, e) => lblHint.Text = sbStatus.Text == "Ready" ? "" : sbStatus.Text;
            Controls.Add(lblHint);

            // Multi-line cells (title over artist · album · year)
            lstMBResults.DrawMode = DrawMode.OwnerDrawFixed;
            // Owner-drawn fixed mode gives every row the same height, so the two-line layout in
            // LstMBResults_DrawItem has a constant 48-pixel cell.
            lstMBResults.ItemHeight = RowHeight;
            lstMBResults.IntegralHeight = false;
            lstMBResults.BorderStyle = BorderStyle.FixedSingle;
            lstMBResults.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
            lstMBResults.SetBounds(12, 144, 796, 216);
            lstMBResults.DrawItem += LstMBResults_DrawItem;
            // Hover tracking only records the row index; SetHotRow repaints the affected rows.
            lstMBResults.MouseMove += (s, e) => SetHotRow(lstMBResults.IndexFromPoint(e.Location));
            lstMBResults.MouseLeave += (s, e) => SetHotRow(-1);
            // The "more..." link is right-aligned just under the list.
            lnkMoreTracks.Location = new Point(808 - lnkMoreTracks.Width, lstMBResults.Bottom + 4);
            lnkMoreTracks.Anchor = AnchorStyles.Top | AnchorStyles.Right;

            // Result card = cover (left edge) + selected recording's details
            cardPreview = new RoundedCard
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
                Bounds = Rectangle.FromLTRB(12, lstMBResults.Bottom + 24, 808, ClientSize.Height - (mirror ? statusStrip1.Height : 0) - 56),
                ContentPadding = new Padding(8, 8, 8, 4)
            };
            // The designer panel is hidden, and its cover box moves into the rounded card beside
            // the details panel.
            pnlPreview.Visible = false;
            pnlPreview.Controls.Remove(picCoverArt);
            picCoverArt.Dock = DockStyle.Left;
            picCoverArt.Width = cardPreview.Height - cardPreview.Padding.Vertical; // square cover = the card's interior height
            // The rounded clip region depends on size, so it is rebuilt on every resize.
            picCoverArt.SizeChanged += (s, e) => RoundCover();
            pnlDetails = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 6, 8, 6) };
            pnlDetails.Paint += PnlDetails_Paint;
            // Track/Artist/... rows come set as lblPreviewData.Text
            lblPreviewData.TextChanged += (s, e) => pnlDetails.Invalidate();
            // The Fill panel is added before the Left-docked cover, so the cover claims its strip
            // and the details panel fills the rest.
            cardPreview.Controls.Add(pnlDetails);
            cardPreview.Controls.Add(picCoverArt);
            cardPreview.Resize += (s, e) => picCoverArt.Width = cardPreview.Height - cardPreview.Padding.Vertical;
            Controls.Add(cardPreview);
            RoundCover();

            // The button row sits 12 pixels under the card.
            int rowY = cardPreview.Bottom + 12;
            btnConfirmTrack.Text = "Confirm";
            btnConfirmTrack.Accent = true;
            btnConfirmTrack.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnConfirmTrack.SetBounds(600, rowY, 100, 32);
            btnCancel = new RoundedButton { Text = "Cancel", Anchor = AnchorStyles.Bottom | AnchorStyles.Right, Bounds = new Rectangle(708, rowY, 100, 32) };
            btnCancel.Click += (s, e) => Close();
            Controls.Add(btnCancel);
            // Escape closes the form through btnCancel.
            CancelButton = btnCancel;
            // The cached thumbnails, null entries included, are disposed and the cache emptied on
            // close.
            FormClosed += (s, e) => { foreach (Image img in _thumbs.Values) img?.Dispose(); _thumbs.Clear(); };
            ResumeLayout(true);
        }

        /// <summary>
        /// Uses controls created in ApplyFluentLayout, so it must run after it.
        /// </summary>
        private void ApplyFluentTheme()
        {
            bool dark = DarkTheme;
            var theme = SettingsManager.Current.Theme;
            foreach (RoundedButton b in new[] { btnAnalyze, cmdGetID, btnQueryMB, btnConfirmTrack, btnCancel })
            {
                b.ApplyTheme(theme);
                b.ForeColor = dark ? Color.FromArgb(230, 230, 230) : Color.FromArgb(26, 26, 26);
            }
            // ownerDrawn list, selection/hover drawn in LstMBResults_DrawItem
            lstMBResults.BackColor = BackColor;
            lstMBResults.ForeColor = ForeColor;
            progressSteps.BackColor = BackColor;
            progressSteps.Dark = dark;
            lblHint.ForeColor = dark ? Color.FromArgb(170, 170, 170) : Color.FromArgb(96, 96, 96);
            cardPreview.BackColor = dark ? Color.FromArgb(43, 43, 43) : Color.White;
            cardPreview.BorderColor = dark ? Color.FromArgb(70, 70, 70) : Color.FromArgb(220, 220, 220);
            pnlDetails.BackColor = cardPreview.BackColor;
            picCoverArt.BackColor = cardPreview.BackColor;
            pnlFileTitle.BackColor = BackColor;
            pnlFileTitle.ForeColor = ForeColor;
        }

        // Clips the cover to a rounded shape.
        private void RoundCover()
        {
            // A zero-sized box gets no clip region.
            if (picCoverArt.Width <= 0 || picCoverArt.Height <= 0) return;
            using (GraphicsPath gp = RoundedCard.RoundRect(new RectangleF(0, 0, picCoverArt.Width, picCoverArt.Height), 8f, true, true))
                picCoverArt.Region = new Region(gp);
        }

        private void SetHotRow(int row)
        {
            // Only the row that was hot and the row that is now hot are repainted.
            if (row == _hotRow) return;
            int old = _hotRow;
            _hotRow = row;
            if (old >= 0 && old < lstMBResults.Items.Count) lstMBResults.Invalidate(lstMBResults.GetItemRectangle(old));
            if (row >= 0 && row < lstMBResults.Items.Count) lstMBResults.Invalidate(lstMBResults.GetItemRectangle(row));
        }

        // Two-line rows: title / artist · album · year, with a thumbnail fetched from
        // the Cover Art Archive in the background and cached per MBID for the form.
        private readonly Dictionary<string, Image> _thumbs = new Dictionary<string, Image>();
        private readonly HashSet<string> _thumbsLoading = new HashSet<string>();

        /// <summary>
        /// Draws one row: clear background, a rounded highlight for the selected or hovered row,
        /// the thumbnail or a note glyph, then title and metadata lines.
        /// </summary>
        private void LstMBResults_DrawItem(object sender, DrawItemEventArgs e)
        {
            Graphics g = e.Graphics;
            bool dark = DarkTheme;
            using (SolidBrush clear = new SolidBrush(lstMBResults.BackColor)) g.FillRectangle(clear, e.Bounds);
            // Clearing happens before this check, so an index of -1 (an empty list) or a
            // non-recording item leaves a blank cell.
            if (e.Index < 0 || e.Index >= lstMBResults.Items.Count || !(lstMBResults.Items[e.Index] is MBResultAudio res)) return;
            bool selected = (e.State & DrawItemState.Selected) != 0;
            bool hot = e.Index == _hotRow;

            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (selected || hot)
            {
                // The highlight is inset 2 pixels so neighbouring rows' fills do not touch.
                RectangleF hr = new RectangleF(e.Bounds.X + 2, e.Bounds.Y + 2, e.Bounds.Width - 5, e.Bounds.Height - 4);
                Color fill = selected ? (dark ? Color.FromArgb(62, 62, 62) : Color.FromArgb(229, 236, 245))
                                      : (dark ? Color.FromArgb(45, 45, 45) : Color.FromArgb(243, 243, 243));
                using (GraphicsPath rr = RoundedCard.RoundRect(hr, 4f, true, true))
                using (SolidBrush b = new SolidBrush(fill)) g.FillPath(b, rr);
                // The selected row also gets a 3 by 18 accent bar centred vertically at its left
                // edge.
                if (selected)
                    using (GraphicsPath pip = RoundedCard.RoundRect(new RectangleF(hr.X + 1f, hr.Y + hr.Height / 2f - 9f, 3f, 18f), 1.5f, true, true))
                    using (SolidBrush ab = new SolidBrush(Fluent.Accent)) g.FillPath(ab, pip);
            }

            int thumb = UiZoom.Px(Thumb);
            // The thumbnail is centred vertically: at 100 % zoom a 48-pixel row leaves 4 pixels
            // above a 40-pixel thumbnail.
            Rectangle thumbRect = new Rectangle(e.Bounds.X + 12, e.Bounds.Y + (e.Bounds.Height - thumb) / 2, thumb, thumb);
            // May start a background download; until it lands the placeholder is drawn.
            Image img = ThumbFor(res.ReleaseId);
            using (GraphicsPath cp = RoundedCard.RoundRect(thumbRect, 4f, true, true))
            {
                if (img != null)
                {
                    // The clip is saved and restored so the rounded clip does not affect the text
                    // drawn after it.
                    GraphicsState st = g.Save();
                    g.SetClip(cp);
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(img, thumbRect);
                    g.Restore(st);
                }
                else
                {
                    using (SolidBrush b = new SolidBrush(dark ? Color.FromArgb(55, 55, 55) : Color.FromArgb(236, 236, 236)))
                        g.FillPath(b, cp);
                    NoArtPicture.DrawNote(g, thumbRect);
                }
            }

            int textLeft = thumbRect.Right + 12;
            // The title sits in the upper part of the row and the metadata line below it, both
            // ending at 8 pixels from the right edge.
            Rectangle titleRect = new Rectangle(textLeft, e.Bounds.Y + UiZoom.Px(5), e.Bounds.Right - textLeft - 8, UiZoom.Px(20));
            Rectangle subRect = new Rectangle(textLeft, e.Bounds.Y + UiZoom.Px(24), e.Bounds.Right - textLeft - 8, UiZoom.Px(18));
            Color ink = dark ? Color.FromArgb(235, 235, 235) : Color.FromArgb(26, 26, 26);
            Color dim = dark ? Color.FromArgb(170, 170, 170) : Color.FromArgb(96, 96, 96);
            var fmt = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
            TextRenderer.DrawText(g, res.Title, UiZoom.Font("Segoe UI", 10f), titleRect, ink, fmt);
            var meta = new List<string>();
            if (!string.IsNullOrEmpty(res.ArtistName)) meta.Add(res.ArtistName);
            if (!string.IsNullOrEmpty(res.AlbumTitle)) meta.Add(res.AlbumTitle);
            if (!string.IsNullOrEmpty(res.Year)) meta.Add(res.Year);
            // Empty fields are skipped before joining, so a row may read "Artist  ·  Album  ·
            // 1999" or just "Artist".
            TextRenderer.DrawText(g, string.Join("  ·  ", meta), UiZoom.Font("Segoe UI", 9f), subRect, dim, fmt);
        }

        /// <summary>
        /// A cached entry, even a null one, is returned at once. HashSet.Add returns false while a
        /// download is already running, so each release is fetched at most once per form.
        /// </summary>
        private Image ThumbFor(string releaseId)
        {
            if (string.IsNullOrEmpty(releaseId)) return null;
            if (_thumbs.TryGetValue(releaseId, out Image img)) return img;
            if (_thumbsLoading.Add(releaseId)) _ = LoadThumbAsync(releaseId);
            return null; // drawn again once the thumbnail lands
        }

        /// <summary>
        /// Downloads the 250-pixel front cover, scales it to an 80 by 80 thumbnail and disposes the
        /// full image. Any failure caches a null.
        /// </summary>
        private async Task LoadThumbAsync(string releaseId)
        {
            Image thumb = null;
            try
            {
                byte[] bytes = await ApiCacheManager.GetBytesAsync(
                    SettingsManager.Current.CoverArtArchiveUrl + "/release/" + releaseId + "/front-250", ct: _closeCts.Token);
                if (bytes != null)
                    using (MemoryStream ms = new MemoryStream(bytes))
                    using (Image full = Image.FromStream(ms)) thumb = ImageHelper.Thumbnail(full, new Size(80, 80));
            }
            catch { } // no cover for this release: the note glyph stays

            // A thumbnail that arrives after the form closed is disposed instead of being cached.
            if (IsDisposed) { thumb?.Dispose(); return; }
            _thumbs[releaseId] = thumb; // null cached too, so a miss isn't retried
            _thumbsLoading.Remove(releaseId);
            // The whole list is repainted because the release may appear in several rows.
            lstMBResults.Invalidate();
        }

        // lblPreviewData already holds the row lines ("Track: ..." + "Artist: ..."):
        // drawn as aligned label/value rows instead of one text blob.
        private void PnlDetails_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            bool dark = DarkTheme;
            Color labelColor = dark ? Color.FromArgb(170, 170, 170) : Color.FromArgb(96, 96, 96);
            Color valueColor = dark ? Color.FromArgb(235, 235, 235) : Color.FromArgb(26, 26, 26);
            string text = lblPreviewData.Text;
            if (text == "Metadata Preview...") return;                 // default placeholder, not a real selection
            Font lf = UiZoom.Font("Segoe UI", 9f);
            Font vf = UiZoom.Font("Segoe UI", 10.5f);
            int x = pnlDetails.Padding.Left, y = pnlDetails.Padding.Top;
            // The label column is 64 pixels wide. Rows are 26 pixels tall but step by 28, leaving
            // a 2-pixel gap.
            int lw = UiZoom.Px(64), rowH = UiZoom.Px(26);
            var fmt = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
            foreach (string line in text.Split('\n'))
            {
                // Splits at the first colon only: "Track: Re: Intro" gives the label "Track" and
                // the value "Re: Intro". A line without a colon, or starting with one, is drawn
                // whole as a value with an empty label.
                int colon = line.IndexOf(':');
                string label = colon > 0 ? line.Substring(0, colon) : "";
                string value = colon > 0 ? line.Substring(colon + 1).Trim() : line;
                TextRenderer.DrawText(g, label, lf, new Rectangle(x, y, lw, rowH), labelColor, fmt);
                TextRenderer.DrawText(g, value, vf, new Rectangle(x + lw, y, pnlDetails.Width - x - lw - pnlDetails.Padding.Right, rowH), valueColor, fmt);
                y += UiZoom.Px(28);
            }
        }
    }
}
