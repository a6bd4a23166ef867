/*
 * Takes a batch of audio files through fingerprint identification. On load it reads each file's
 * ID3v2 user-text (TXXX) frames, and where no fingerprint frame has a value and fpcalc.exe sits in
 * the application folder, it makes a fingerprint and saves it. Navigation then jumps to the next
 * file with no AcoustID value. LoadFile shows that file's stored fingerprint, Process posts it to
 * the AcoustID lookup and lists the returned recordings, and Confirm fetches the chosen recording
 * from MusicBrainz and writes its tags after a dialog. AudioGenie frame queries take no path and
 * act on the file last passed to AUDIOAnalyzeFile, so every analyze-and-read sequence runs under
 * AudioGenieGate.Sync. Request counters and cancellation sources linked to a form-close token drop
 * results that arrive after the user has moved on or closed the form.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text.Json;
using AudioGenie;
using BpmGenie.Core;

namespace RapidTagger
{
    /// <summary>Fingerprints audio locally with fpcalc, then identifies it with AcoustID and MusicBrainz.</summary>
    public partial class frmSearchMBAudioBatch : ZoomForm
    {
        /// <summary>
        /// One static client is shared by every instance of the form, with a 30-second timeout for
        /// each lookup; it is never disposed per form.
        /// </summary>
        private static readonly HttpClient _acoustIdClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// Assigned in the constructor; the Load handler treats an empty list as "nothing to
        /// process".
        /// </summary>
        private List<string> _filePaths = null!;
        /// <summary>
        /// Index of the file LoadFile last showed, or -1 before any file is loaded. Async handlers
        /// copy it before awaiting and compare afterwards to detect that the user moved on.
        /// </summary>
        private int _currentIndex = -1;
        /// <summary>
        /// Fingerprint and duration of the shown file. Both stay empty or zero when the file has no
        /// stored fingerprint, and btnProcess_Click refuses to run in that case.
        /// </summary>
        private string CurrentFingerprint = "";
        private long CurrentDurationMs;
        /// <summary>
        /// Optional callbacks from the owner. PausePlayer receives a path and returns a position,
        /// and ResumePlayer receives the same path and position after a tag write. A negative
        /// returned position means nothing is resumed.
        /// </summary>
        private Func<string, long>? PausePlayer;
        private Action<string, long>? ResumePlayer;
        /// <summary>
        /// Cancelled in OnFormClosed. Background scans and HTTP calls observe it, and each cover
        /// source is linked to it, so closing the form stops them all.
        /// </summary>
        private readonly CancellationTokenSource _closeCts = new CancellationTokenSource();
        /// <summary>
        /// Incremented by each NavigateToNextUntagged call; a scan whose number is no longer
        /// current discards its result when it finishes.
        /// </summary>
        private int _navRequest;
        /// <summary>
        /// Number of entries from _allFetchedTracks already added to the list box; LoadMoreTracks
        /// advances it by up to one page.
        /// </summary>
        private int _currentTracksOffset;
        /// <summary>
        /// Read by the caller after the form closes. It is set when any fingerprint, AcoustID or
        /// full tag set is written, and every written path is added once to UpdatedFiles.
        /// </summary>
        public bool TagUpdated { get; private set; }
        public List<string> UpdatedFiles { get; } = new List<string>();
        /// <summary>
        /// All recordings from the last AcoustID reply, in reply order. The list box only shows the
        /// pages loaded so far.
        /// </summary>
        private List<MBResultAudio> _allFetchedTracks = new List<MBResultAudio>();
        /// <summary>
        /// Cover preview bytes for the selected result, kept so Confirm can write them without
        /// downloading them again.
        /// </summary>
        private byte[]? _currentCoverArtBytes;
        /// <summary>
        /// Incremented on each selection change and file load. A cover download that finishes under
        /// an older number is ignored.
        /// </summary>
        private int _coverRequest;
        private CancellationTokenSource _coverCts = new CancellationTokenSource();

        /// <summary>
        /// base.OnLoad raises Load, so the async Load handler runs up to its first await before the
        /// form is centered on its owner.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            FormPlacement.CenterOnOwner(this);
        }

        private static string AcoustIdKey => FingerprintServices.AcoustIdClientKey;

        /// <summary>
        /// InitializeComponent must run first because ApplyTheme walks the controls it creates.
        /// </summary>
        public frmSearchMBAudioBatch(List<string> filePaths, Func<string, long>? pausePlayer = null, Action<string, long>? resumePlayer = null)
        {
            InitializeComponent();
            ImageHelper.DisposeImagesOnClose(this);
            _filePaths = filePaths;
            PausePlayer = pausePlayer;
            ResumePlayer = resumePlayer;
            ApplyTheme();
        }

        /// <summary>
        /// Runs once when the form opens. It disables navigation, checks every file for a stored
        /// fingerprint, makes missing ones with fpcalc when it can, reports the totals in the
        /// status bar, and then starts the search for the first file without an AcoustID.
        /// </summary>
        private async void frmSearchMBAudioBatch_Load(object? sender, EventArgs e)
        {
            if (_filePaths.Count == 0)
            {
                lblCurrentFile.Text = "No files to process.";
                btnProcess.Enabled = false;
                btnNext.Enabled = false;
                return;
            }
            // The orange mirror marker in the status bar is shown only when the MusicBrainz mirror
            // setting is on.
            sbMirrorStatus.Visible = SettingsManager.Current.UseMBMirror;
            lblProgress.Text = $"0 / {_filePaths.Count}";
            sbStatus.Text = "Analyzing files for missing fingerprints...";
            progressBar.Visible = true;
            progressBar.Maximum = _filePaths.Count;
            progressBar.Value = 0;
            btnProcess.Enabled = false;
            btnNext.Enabled = false;

            int generated = 0;
            int saveFailed = 0;
            string lastSaveError = "";
            // fpcalc is looked up only beside the executable. If it is absent, no fingerprints are
            // generated and the missing ones are counted in noFpcalc instead.
            string fpcalcPath = Path.Combine(AppContext.BaseDirectory, "fpcalc.exe");
            bool hasFpcalc = File.Exists(fpcalcPath);
            int noFpcalc = 0;

            for (int fileIndex = 0; fileIndex < _filePaths.Count; fileIndex++)
            {
                // The form can be closed during any await in this loop, so disposal is checked
                // before and after each yield.
                if (IsDisposed) { return; }
                progressBar.Value = fileIndex + 1;
                sbStatus.Text = $"Checking file {fileIndex + 1} of {_filePaths.Count}...";
                // The one-millisecond delay yields to the message loop so the progress bar and
                // status text repaint between files.
                await Task.Delay(1);
                if (IsDisposed) { return; }

                string path = _filePaths[fileIndex];
                bool hasFp = false;
                try
                {
                    // Analyzing the file and walking its TXXX frames happen under one lock, so the
                    // background AcoustID scan cannot switch the analyzed file in between.
                    lock (AudioGenieGate.Sync)
                    {
                        short result = AudioGenie.AudioGenie4.AUDIOAnalyzeFile(path);
                        // When AUDIOAnalyzeFile reports a result of 0 or less, the frame count is
                        // taken as zero and the loop is skipped. Frame indexes run from 1 to the
                        // count inclusive.
                        short txxxCount = result > 0 ? AudioGenie.AudioGenie4.ID3V2GetFrameCount(ID3V2FRAMES.ID3F_TXXX) : (short)0;
                        for (short i = 1; i <= txxxCount; i++)
                        {
                            string desc = AudioGenie.AudioGenie4.ID3V2GetUserTextDescription(i) ?? "";
                            if (FingerprintServices.IsFingerprintFrame(desc))
                            {
                                string existing = AudioGenie.AudioGenie4.ID3V2GetUserText(i) ?? "";
                                // A fingerprint frame with an empty value does not count, so a
                                // file whose only fingerprint frame is empty gets a new
                                // fingerprint.
                                if (!string.IsNullOrEmpty(existing))
                                {
                                    hasFp = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                catch { }

                if (!hasFp && hasFpcalc)
                {
                    sbStatus.Text = $"Generating fingerprint {fileIndex + 1} of {_filePaths.Count}: {Path.GetFileName(path)}";
                    await Task.Delay(1);
                    if (IsDisposed) { return; }

                    try
                    {
                        // A non-null return is an error text; the last one is kept in full for the
                        // summary, and earlier ones are only counted.
                        var saveError = await GenerateAndSaveFingerprint(path);
                        if (saveError != null)
                        {
                            saveFailed++;
                            lastSaveError = Path.GetFileName(path) + ": " + saveError;
                        }
                        else
                        {
                            generated++;
                            TagUpdated = true;
                            if (!UpdatedFiles.Contains(path)) { UpdatedFiles.Add(path); }
                        }
                    }
                    catch { }
                }
                else if (!hasFp)
                {
                    noFpcalc++;
                }
            }
            progressBar.Visible = false;

            // A non-zero generated count takes precedence over the missing-fpcalc message. For
            // example, 2 generated and 3 without fpcalc reports only the 2.
            sbStatus.Text = generated > 0
                ? $"Analysis complete. Generated {generated} new fingerprint(s)."
                : noFpcalc > 0
                    ? $"Analysis complete. fpcalc.exe is missing, so {noFpcalc} file(s) have no fingerprint."
                    : $"Analysis complete. All files already have fingerprints.";

            // Any failed save replaces the summary with one that gives both counts and the last
            // error.
            if (saveFailed > 0)
            {
                sbStatus.Text = $"Analysis complete. Generated {generated} new fingerprint(s); {saveFailed} failed (last: {lastSaveError}).";
            }

            // Passing -1 makes the scan start at index 0 and skip the wrap-around pass.
            NavigateToNextUntagged(-1);
        }

        /// <summary>
        /// Returns null on success and an error text otherwise. It runs fpcalc, then writes the
        /// fingerprint into a TXXX frame, pausing the player for the write and resuming it whether
        /// the write succeeded or not.
        /// </summary>
        private async Task<string?> GenerateAndSaveFingerprint(string filePath)
        {
            var (result, fpError) = await FingerprintServices.RunFpcalcAsync(filePath, _closeCts.Token);
            // Null is returned here as well when the form was disposed during fpcalc, so nothing
            // more is written.
            if (IsDisposed) { return null; }
            if (result == null) { return "no fingerprint could be made: " + fpError; }

            string fingerprint = result.Fingerprint;

            long savedPos = -1;
            if (PausePlayer != null) { savedPos = PausePlayer(filePath); }
            try
            {
                lock (AudioGenieGate.Sync)
                {
                    // The file must be analyzed again inside the lock before writing, because
                    // other calls may have analyzed a different file since fpcalc started.
                    if (AudioGenie.AudioGenie4.AUDIOAnalyzeFile(filePath) <= 0)
                    {
                        return "the file could not be read: " + AudioGenieGate.LastError();
                    }
                    // Order matters: the ID3v2 preparation, then the frame value, then the save,
                    // all inside one lock so no other caller changes the analyzed file in between.
                    AudioGenieGate.PrepareNewId3v2();
                    SaveTxxxFrame(filePath, "CHROMAPRINT_FINGERPRINT", fingerprint);
                    if (!AudioGenieGate.Succeeded(AudioGenie.AudioGenie4.ID3V2SaveChangesToFile(filePath)))
                    {
                        return "saving failed: " + AudioGenieGate.LastError();
                    }
                    return null;
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            finally
            {
                // The player is resumed only when PausePlayer returned a non-negative position, on
                // success, on error and on exception alike.
                if (ResumePlayer != null && savedPos >= 0)
                {
                    ResumePlayer(filePath, savedPos);
                }
            }
        }

        /// <summary>
        /// Searches, on a worker thread, for the next file whose tag has no AcoustID value,
        /// wrapping around to the start, and then loads it or shows the finished state. Buttons
        /// stay disabled while the scan runs.
        /// </summary>
        private async void NavigateToNextUntagged(int fromIndex)
        {
            // Taking a new request number makes any scan still running from an earlier click
            // stale.
            int request = ++_navRequest;
            sbStatus.Text = "Finding the next file without an AcoustID...";
            btnProcess.Enabled = false;
            btnNext.Enabled = false;
            btnConfirmTrack.Enabled = false;

            // The worker thread reads a copy of the list rather than the field itself.
            var paths = _filePaths.ToList();
            int found;

            CancellationToken scanCt = _closeCts.Token;
            found = await Task.Run(() =>
            {
                // Scans after fromIndex first, then wraps to 0 up to fromIndex inclusive. With 6
                // files and fromIndex 3 the order is 4, 5, 0, 1, 2, 3, so the current file is
                // checked last and is found again if it still lacks an AcoustID.
                for (int i = fromIndex + 1; i < paths.Count; i++)
                {
                    if (scanCt.IsCancellationRequested) { return -1; }
                    if (!HasAcoustId(paths[i])) { return i; }
                }
                for (int i = 0; i <= fromIndex && i < paths.Count; i++)
                {
                    if (scanCt.IsCancellationRequested) { return -1; }
                    if (!HasAcoustId(paths[i])) { return i; }
                }
                return -1;
            });
            // A result is used only if the form is open, not closing, and no newer navigation has
            // started since this one.
            if (IsDisposed || scanCt.IsCancellationRequested || request != _navRequest) { return; }

            if (found >= 0)
            {
                LoadFile(found);
            }
            else
            {
                // -1 means every file has an AcoustID value or the scan was cancelled; the
                // cancelled case returned above, so here the batch is finished.
                lblCurrentFile.Text = "All files have been processed!";
                txtFingerprint.Text = "";
                txtFingerprintID.Text = "";
                btnProcess.Enabled = false;
                btnNext.Enabled = false;
                btnConfirmTrack.Enabled = false;
                lstMBResults.Items.Clear();
                _allFetchedTracks.Clear();
                lnkMoreTracks.Visible = false;
                lblPreviewData.Text = "All files in the batch have AcoustID tags.";
                sbStatus.Text = "Batch complete.";
                // The progress label shows the full count because no single file is current any
                // more.
                lblProgress.Text = $"{_filePaths.Count} / {_filePaths.Count}";
            }
        }

        /// <summary>
        /// Called from the worker thread in NavigateToNextUntagged. It returns true only when some
        /// frame accepted by IsAcoustIdFrame has a non-empty value. A read error counts as no
        /// AcoustID, so that file is offered again.
        /// </summary>
        private bool HasAcoustId(string filePath)
        {
            try
            {
                lock (AudioGenieGate.Sync)
                {
                    short result = AudioGenie.AudioGenie4.AUDIOAnalyzeFile(filePath);
                    short txxxCount = result > 0 ? AudioGenie.AudioGenie4.ID3V2GetFrameCount(ID3V2FRAMES.ID3F_TXXX) : (short)0;
                    for (short i = 1; i <= txxxCount; i++)
                    {
                        string desc = AudioGenie.AudioGenie4.ID3V2GetUserTextDescription(i) ?? "";
                        if (FingerprintServices.IsAcoustIdFrame(desc))
                        {
                            string val = AudioGenie.AudioGenie4.ID3V2GetUserText(i) ?? "";
                            if (!string.IsNullOrEmpty(val))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Makes index the current file, clears all results and the preview from the previous file,
        /// and reads the stored fingerprint, AcoustID and duration to decide which buttons are
        /// usable.
        /// </summary>
        private void LoadFile(int index)
        {
            _currentIndex = index;
            string filePath = _filePaths[index];
            lblCurrentFile.Text = Path.GetFileName(filePath);
            lblProgress.Text = $"{index + 1} / {_filePaths.Count}";

            CurrentFingerprint = "";
            CurrentDurationMs = 0;
            txtFingerprint.Text = "";
            txtFingerprintID.Text = "";
            lstMBResults.Items.Clear();
            _allFetchedTracks.Clear();
            lnkMoreTracks.Visible = false;
            btnConfirmTrack.Enabled = false;
            lblPreviewData.Text = "Metadata Preview...";
            ImageHelper.Replace(picCoverArt, null);
            _currentCoverArtBytes = null;
            // Bumping the counter and renewing the cover source cancels any cover download for the
            // previous file, so a late image cannot appear on this one.
            ++_coverRequest;
            Renew(ref _coverCts);

            string existingFp = "";
            string existingId = "";
            long duration = 0;
            try
            {
                lock (AudioGenieGate.Sync)
                {
                    bool opened = AudioGenie.AudioGenie4.AUDIOAnalyzeFile(filePath) > 0;
                    duration = opened ? AudioGenie.AudioGenie4.AUDIOGetDurationMillis() : 0;
                    short txxxCount = opened ? AudioGenie.AudioGenie4.ID3V2GetFrameCount(ID3V2FRAMES.ID3F_TXXX) : (short)0;
                    for (short i = 1; i <= txxxCount; i++)
                    {
                        string desc = AudioGenie.AudioGenie4.ID3V2GetUserTextDescription(i) ?? "";
                        // Both values are read for every frame. If several frames match the same
                        // test, the last one in frame order wins.
                        string val = AudioGenie.AudioGenie4.ID3V2GetUserText(i) ?? "";
                        if (FingerprintServices.IsAcoustIdFrame(desc))
                        {
                            existingId = val;
                        }
                        else if (FingerprintServices.IsFingerprintFrame(desc))
                        {
                            existingFp = val;
                        }
                    }
                }
            }
            catch { }

            if (!string.IsNullOrEmpty(existingFp))
            {
                CurrentFingerprint = existingFp;
                // The duration is taken only together with a fingerprint, because the AcoustID
                // lookup sends both.
                CurrentDurationMs = duration;
                txtFingerprint.Text = $"Duration: {AudioDuration.Seconds(CurrentDurationMs)}s\r\nFingerprint: {CurrentFingerprint}";
            }
            else
            {
                txtFingerprint.Text = "No fingerprint found for this file.";
            }

            txtFingerprintID.Text = existingId;

            // Process is enabled only when a fingerprint exists and no AcoustID is stored yet. A
            // file with no fingerprint can only be skipped with Next.
            bool needsProcessing = !string.IsNullOrEmpty(existingFp) && string.IsNullOrEmpty(existingId);
            btnProcess.Enabled = needsProcessing;
            btnNext.Enabled = true;
            sbStatus.Text = needsProcessing
                ? "Ready. Click Process to look up AcoustID."
                : (string.IsNullOrEmpty(existingFp) ? "No fingerprint available for this file." : "This file already has an AcoustID.");
        }

        /// <summary>
        /// Enter while the results list has focus acts as Confirm Track, but only when that button
        /// is enabled; otherwise the key goes through normal handling.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Enter && lstMBResults.Focused && btnConfirmTrack.Enabled)
            {
                btnConfirmTrack.PerformClick();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Sends the current fingerprint to AcoustID and saves the first match's ID to the tag. It
        /// then gathers every recording listed under every match into _allFetchedTracks and shows
        /// the first page.
        /// </summary>
        private async void btnProcess_Click(object? sender, EventArgs e)
        {
            if (_currentIndex < 0 || _currentIndex >= _filePaths.Count) { return; }
            if (string.IsNullOrEmpty(CurrentFingerprint)) { return; }

            if (!Connectivity.Require(this))
            {
                sbStatus.Text = "No internet connection.";
                return;
            }

            // The index is captured before the await; a reply for a file that is no longer current
            // is dropped without touching the UI.
            int fileIndex = _currentIndex;
            string filePath = _filePaths[fileIndex];

            btnProcess.Enabled = false;
            btnNext.Enabled = false;
            lstMBResults.Items.Clear();
            _allFetchedTracks.Clear();
            lnkMoreTracks.Visible = false;

            try
            {
                sbStatus.Text = "Querying AcoustID...";
                string acoustResponse = await PostAcoustIdAsync(
                    AudioDuration.Seconds(CurrentDurationMs).ToString(),
                    CurrentFingerprint,
                    _closeCts.Token);
                if (IsDisposed) { return; }
                if (fileIndex != _currentIndex) { return; }

                string acoustId = "";
                using (var doc = JsonDocument.Parse(acoustResponse))
                {
                    if (doc.RootElement.TryGetProperty("results", out JsonElement results) && results.ValueKind == JsonValueKind.Array)
                    {
                        // Only the first result supplies the AcoustID that is written to the tag,
                        // and it is written before the recordings are even listed.
                        if (results.GetArrayLength() > 0)
                        {
                            var firstMatch = results[0];
                            if (firstMatch.TryGetProperty("id", out JsonElement idEl))
                            {
                                acoustId = idEl.GetString() ?? "";
                                if (!string.IsNullOrEmpty(acoustId))
                                {
                                    txtFingerprintID.Text = acoustId;
                                    SaveAcoustidToTag(filePath, acoustId);
                                }
                            }
                        }

                        // Recordings from all results are collected, not only the first. For each
                        // recording, only the first listed artist and first listed release are
                        // used.
                        foreach (var result in results.EnumerateArray())
                        {
                            if (result.TryGetProperty("recordings", out JsonElement recordings) && recordings.ValueKind == JsonValueKind.Array)
                            {
                                foreach (var recording in recordings.EnumerateArray())
                                {
                                    // A missing or null title shows as "Unknown Title"; a missing
                                    // ID leaves Id empty, and Confirm then refuses that entry.
                                    var track = new MBResultAudio
                                    {
                                        Title = recording.TryGetProperty("title", out var titleEl) ? (titleEl.GetString() ?? "Unknown Title") : "Unknown Title",
                                        Id = recording.TryGetProperty("id", out var recordingIdEl) ? (recordingIdEl.GetString() ?? "") : ""
                                    };

                                    if (recording.TryGetProperty("artists", out JsonElement artists) && artists.ValueKind == JsonValueKind.Array && artists.GetArrayLength() > 0)
                                    {
                                        var artist = artists[0];
                                        if (artist.TryGetProperty("name", out var nameEl))
                                        {
                                            track.ArtistName = nameEl.GetString() ?? "";
                                        }
                                    }

                                    if (recording.TryGetProperty("releases", out JsonElement releases) && releases.ValueKind == JsonValueKind.Array && releases.GetArrayLength() > 0)
                                    {
                                        var release = releases[0];
                                        if (release.TryGetProperty("title", out var albumEl))
                                        {
                                            track.AlbumTitle = albumEl.GetString() ?? "";
                                        }

                                        if (release.TryGetProperty("id", out var releaseIdEl))
                                        {
                                            track.ReleaseId = releaseIdEl.GetString() ?? "";
                                        }

                                        // The year is taken only when the release date is an
                                        // object holding a numeric year field; other shapes leave
                                        // Year empty.
                                        if (release.TryGetProperty("date", out var dateEl) && dateEl.ValueKind == JsonValueKind.Object)
                                        {
                                            if (dateEl.TryGetProperty("year", out var yearEl) && yearEl.ValueKind == JsonValueKind.Number)
                                            {
                                                track.Year = yearEl.GetInt32().ToString();
                                            }
                                        }
                                    }

                                    _allFetchedTracks.Add(track);
                                }
                            }
                        }
                    }
                }

                // The offset is reset before paging so the new reply starts from its first
                // recording.
                _currentTracksOffset = 0;
                LoadMoreTracks();
                sbStatus.Text = $"Found {_allFetchedTracks.Count} recordings.";

                // With no recordings, the saved AcoustID message is shown if an ID was found, and
                // a dialog otherwise; either way only Next is offered.
                if (_allFetchedTracks.Count == 0)
                {
                    if (!string.IsNullOrEmpty(acoustId))
                    {
                        sbStatus.Text = "AcoustID saved. No MB recordings found. Click Next to continue.";
                    }
                    else
                    {
                        frmFancyMessage.Show("No matching recordings found for this audio fingerprint.", "No Results", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    btnNext.Enabled = true;
                }
                else
                {
                    btnConfirmTrack.Enabled = true;
                    btnNext.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                // A failure caused by closing the form is silent. Connection failures get the
                // connectivity prompt, and other errors get a dialog. Process and Next are enabled
                // again so the lookup can be retried.
                if (IsDisposed || _closeCts.IsCancellationRequested) { return; }
                if (Connectivity.IsConnectionFailure(ex))
                {
                    sbStatus.Text = "No internet connection.";
                    Connectivity.ShowRequired(this);
                }
                else
                {
                    frmFancyMessage.Show($"Error calling AcoustID: {ex.Message}", "Query Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                btnProcess.Enabled = true;
                btnNext.Enabled = true;
            }
        }

        /// <summary>
        /// Passing the current index makes the scan start after it and wrap around.
        /// </summary>
        private void btnNext_Click(object? sender, EventArgs e)
        {
            NavigateToNextUntagged(_currentIndex);
        }

        /// <summary>
        /// Adds up to 25 more tracks from the offset. With 60 tracks, the first call shows 25,
        /// clicks on "more..." show 50 and then 60, and the link hides once the offset reaches the
        /// count.
        /// </summary>
        private void LoadMoreTracks()
        {
            int pageSize = 25;
            int itemsAdded = 0;
            for (int i = _currentTracksOffset; i < _allFetchedTracks.Count && itemsAdded < pageSize; i++)
            {
                lstMBResults.Items.Add(_allFetchedTracks[i]);
                itemsAdded++;
                _currentTracksOffset++;
            }
            lnkMoreTracks.Visible = _currentTracksOffset < _allFetchedTracks.Count;
        }

        private void lnkMoreTracks_LinkClicked(object? sender, LinkLabelLinkClickedEventArgs e)
        {
            LoadMoreTracks();
        }

        /// <summary>
        /// Shows the selected recording's details, then downloads its release cover from the Cover
        /// Art Archive's 250-pixel front image. Each change cancels the previous download and takes
        /// a new request number, so a slow reply for an earlier selection is discarded.
        /// </summary>
        private async void lstMBResults_SelectedIndexChanged(object? sender, EventArgs e)
        {
            int request = ++_coverRequest;
            var cancellation = Renew(ref _coverCts);
            _currentCoverArtBytes = null;
            // With no MBResultAudio selected, the preview text and image are left as they were,
            // but the stored cover bytes are still cleared.
            if (lstMBResults.SelectedItem is MBResultAudio track)
            {
                lblPreviewData.Text = $"Track: {track.Title}\nArtist: {track.ArtistName}\nAlbum: {track.AlbumTitle}";
                if (!string.IsNullOrEmpty(track.Year))
                {
                    lblPreviewData.Text += $"\nYear: {track.Year}";
                }
                ImageHelper.Replace(picCoverArt, null);
                _currentCoverArtBytes = null;

                if (!string.IsNullOrEmpty(track.ReleaseId))
                {
                    try
                    {
                        byte[] data = await ApiCacheManager.GetBytesAsync(
                            SettingsManager.Current.CoverArtArchiveUrl + "/release/" + track.ReleaseId + "/front-250",
                            null, null, cancellation);
                        if (IsDisposed || request != _coverRequest) { return; }
                        // The bytes returned by ShowPreview are kept for Confirm to write. Any
                        // download or decode error leaves them null and the preview empty.
                        _currentCoverArtBytes = FullSizeCover.ShowPreview(picCoverArt, data);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Fetches the full MusicBrainz recording for the selected entry, fills MBTagData from it,
        /// upgrades the cover to full size when the chosen release matches, and writes the tags
        /// only after frmConfirmTagWrite returns OK.
        /// </summary>
        private async void btnConfirmTrack_Click(object? sender, EventArgs e)
        {
            if (_currentIndex < 0 || _currentIndex >= _filePaths.Count) { return; }
            if (lstMBResults.SelectedItem is not MBResultAudio selectedTrack || string.IsNullOrEmpty(selectedTrack.Id))
            {
                frmFancyMessage.Show("Please select a track from the results list first.", "No Selection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string filePath = _filePaths[_currentIndex];
            int fileIndex = _currentIndex;
            // The cover bytes and request number are captured now, because the selection, and with
            // it the cover fields, can change during the awaits below.
            byte[]? cover = _currentCoverArtBytes;
            bool coverMatches = false;
            int coverRequest = _coverRequest;

            try
            {
                btnConfirmTrack.Enabled = false;
                sbStatus.Text = "Fetching full recording details from MusicBrainz...";
                // The request includes artists, releases, release groups, media and genres, so one
                // reply supplies every field read below.
                string mbResponse = await ApiCacheManager.GetJsonAsync(
                    SettingsManager.Current.MusicBrainzBaseUrl + "/recording/" + selectedTrack.Id + "?inc=artists+releases+release-groups+media+genres&fmt=json",
                    CacheType.MusicBrainz, null, _closeCts.Token);
                if (IsDisposed) { return; }
                if (fileIndex != _currentIndex)
                {
                    sbStatus.Text = "Moved to another file; confirm a track for it.";
                    return;
                }

                MBTagData tagData;
                using (var mbDoc = JsonDocument.Parse(mbResponse))
                {
                    var root = mbDoc.RootElement;
                    tagData = new MBTagData();

                    if (root.TryGetProperty("title", out JsonElement title))
                    {
                        tagData.Title = title.GetString() ?? "";
                    }

                    // Each credit is its name followed by its join phrase, and the pieces are
                    // concatenated. For example, "A" with " feat. " and then "B" with an empty
                    // phrase gives "A feat. B".
                    if (root.TryGetProperty("artist-credit", out JsonElement artistCredits) && artistCredits.ValueKind == JsonValueKind.Array && artistCredits.GetArrayLength() > 0)
                    {
                        var credits = new List<string>();
                        foreach (var ac in artistCredits.EnumerateArray())
                        {
                            string name = ac.TryGetProperty("name", out var nEl) ? (nEl.GetString() ?? "") : "";
                            string joinphrase = ac.TryGetProperty("joinphrase", out var jEl) ? (jEl.GetString() ?? "") : "";
                            credits.Add(name + joinphrase);
                        }
                        tagData.Artist = string.Join("", credits).Trim();
                    }

                    if (root.TryGetProperty("first-release-date", out JsonElement firstDate))
                    {
                        string dateStr = firstDate.GetString() ?? "";
                        // Only the first four characters are kept, and Date is set to the same
                        // year. For example, "1999-04-12" gives "1999", while a shorter string
                        // leaves both empty.
                        if (dateStr.Length >= 4)
                        {
                            tagData.Year = dateStr.Substring(0, 4);
                            tagData.Date = tagData.Year;
                        }
                    }

                    if (root.TryGetProperty("id", out JsonElement mbId))
                    {
                        tagData.MusicBrainzRecordingId = mbId.GetString() ?? "";
                    }

                    if (root.TryGetProperty("releases", out JsonElement releases) && releases.ValueKind == JsonValueKind.Array && releases.GetArrayLength() > 0)
                    {
                        // ChooseRelease picks one release from the list using the release ID of
                        // the selected result, and reports through coverMatches whether the
                        // preview cover may be used for it.
                        var release = MusicBrainzJson.ChooseRelease(releases, selectedTrack.ReleaseId, out coverMatches);
                        if (release.TryGetProperty("title", out var albumEl))
                        {
                            tagData.Album = albumEl.GetString() ?? "";
                        }
                        if (release.TryGetProperty("id", out var relIdEl))
                        {
                            tagData.MusicBrainzReleaseId = relIdEl.GetString() ?? "";
                        }
                        // The release date is used only when the recording had no usable
                        // first-release date.
                        if (string.IsNullOrEmpty(tagData.Year) && release.TryGetProperty("date", out var dateEl))
                        {
                            string relDate = dateEl.GetString() ?? "";
                            if (relDate.Length >= 4)
                            {
                                tagData.Year = relDate.Substring(0, 4);
                                tagData.Date = tagData.Year;
                            }
                        }
                        tagData.TrackNumber = MusicBrainzJson.TrackNumberOnRelease(release);
                        if (release.TryGetProperty("release-group", out var rgEl))
                        {
                            if (rgEl.TryGetProperty("id", out var rgIdEl))
                            {
                                tagData.MusicBrainzReleaseGroupId = rgIdEl.GetString() ?? "";
                            }
                            if (rgEl.TryGetProperty("genres", out var rgGenres))
                            {
                                tagData.Genre = MusicBrainzJson.TopGenre(rgGenres);
                            }
                        }
                    }

                    // Recording-level genres are used only when the release group gave no genre.
                    if (string.IsNullOrEmpty(tagData.Genre) && root.TryGetProperty("genres", out var genresEl))
                    {
                        tagData.Genre = MusicBrainzJson.TopGenre(genresEl);
                    }

                    // A cover is used only when coverMatches is true. The snapshot taken at the
                    // click comes first; if it was null, the current bytes are used only when no
                    // new selection has started since, so a preview that finished during the fetch
                    // can still be used.
                    tagData.CoverArtData = coverMatches ? cover ?? (coverRequest == _coverRequest ? _currentCoverArtBytes : null) : null;
                }

                if (tagData.CoverArtData != null)
                {
                    sbStatus.Text = "Fetching the full-size cover...";
                    // A null result from the full-size fetch keeps the preview bytes, so a failed
                    // upgrade still writes the smaller cover.
                    tagData.CoverArtData = await FullSizeCover.MusicBrainzAsync(
                        tagData.MusicBrainzReleaseId, _closeCts.Token, false)
                        ?? tagData.CoverArtData;
                    if (IsDisposed) { return; }
                    if (fileIndex != _currentIndex)
                    {
                        sbStatus.Text = "Moved to another file; confirm a track for it.";
                        return;
                    }
                }

                sbStatus.Text = $"Confirmed: {tagData.Title} by {tagData.Artist}";
                using (var confirmForm = new frmConfirmTagWrite(filePath, tagData))
                {
                    if (confirmForm.ShowDialog(this) == DialogResult.OK)
                    {
                        // On a failed write the status shows the reason and Confirm stays enabled,
                        // so the user can retry or pick another track.
                        if (!WriteTagData(filePath, tagData))
                        {
                            btnConfirmTrack.Enabled = true;
                            return;
                        }
                        TagUpdated = true;
                        if (!UpdatedFiles.Contains(filePath)) { UpdatedFiles.Add(filePath); }
                        // Moves on only if the user has not navigated away while the dialog was
                        // open.
                        if (_currentIndex == fileIndex) { NavigateToNextUntagged(fileIndex); }
                    }
                    else
                    {
                        sbStatus.Text = "Tag write cancelled by user.";
                        btnConfirmTrack.Enabled = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // The same error handling as Process, except that only Confirm is enabled again,
                // since Next was never disabled here.
                if (IsDisposed || _closeCts.IsCancellationRequested) { return; }
                if (Connectivity.IsConnectionFailure(ex))
                {
                    sbStatus.Text = "No internet connection.";
                    Connectivity.ShowRequired(this);
                }
                else
                {
                    frmFancyMessage.Show($"Error fetching recording details: {ex.Message}", "Fetch Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    sbStatus.Text = "Error fetching track details.";
                }
                btnConfirmTrack.Enabled = true;
            }
        }

        /// <summary>
        /// Writes the full tag set through AudioFingerprintWorkflow with the player paused,
        /// reporting the outcome in the status bar. It returns false on a failed write or an
        /// exception, and the player is resumed either way.
        /// </summary>
        private bool WriteTagData(string filePath, MBTagData data)
        {
            long savedPos = -1;
            if (PausePlayer != null) { savedPos = PausePlayer(filePath); }
            try
            {
                if (!AudioFingerprintWorkflow.WriteMBTagData(filePath, data))
                {
                    sbStatus.Text = "Tag data could not be written.";
                    return false;
                }
                sbStatus.Text = "Tag data written successfully.";
                return true;
            }
            catch (Exception ex)
            {
                frmFancyMessage.Show($"Error writing tag data: {ex.Message}", "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            finally
            {
                if (ResumePlayer != null && savedPos >= 0)
                {
                    ResumePlayer(filePath, savedPos);
                }
            }
        }

        /// <summary>
        /// Writes the AcoustID into a TXXX frame with the player paused. On success it marks the
        /// file as updated; failures are shown in a dialog, and the ID still stays in the text box.
        /// </summary>
        private void SaveAcoustidToTag(string filePath, string acoustid)
        {
            long savedPos = -1;
            if (PausePlayer != null) { savedPos = PausePlayer(filePath); }
            try
            {
                // The error is only recorded inside the lock, and the dialog is shown after the
                // lock is released, so the lock is not held while a modal dialog is open.
                string? error = null;
                lock (AudioGenieGate.Sync)
                {
                    if (AudioGenie.AudioGenie4.AUDIOAnalyzeFile(filePath) <= 0)
                    {
                        error = "the file could not be read: " + AudioGenieGate.LastError();
                    }
                    else
                    {
                        AudioGenieGate.PrepareNewId3v2();
                    }
                    if (error == null)
                    {
                        SaveTxxxFrame(filePath, "Acoustid Id", acoustid);
                        if (!AudioGenieGate.Succeeded(AudioGenie.AudioGenie4.ID3V2SaveChangesToFile(filePath)))
                        {
                            error = "saving failed: " + AudioGenieGate.LastError();
                        }
                    }
                }
                if (error != null)
                {
                    sbStatus.Text = "Acoustid ID could not be saved to the tag.";
                    frmFancyMessage.Show($"Could not save Acoustid ID to {Path.GetFileName(filePath)}: {error}", "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                TagUpdated = true;
                if (!UpdatedFiles.Contains(filePath)) { UpdatedFiles.Add(filePath); }
            }
            catch (Exception ex)
            {
                frmFancyMessage.Show($"Could not save Acoustid ID to tag: {ex.Message}", "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (ResumePlayer != null && savedPos >= 0)
                {
                    ResumePlayer(filePath, savedPos);
                }
            }
        }

        /// <summary>
        /// Writes one user-text frame into the analyzed file's pending ID3v2 changes. The caller
        /// must hold AudioGenieGate.Sync, must have analyzed filePath, and must save afterwards.
        /// filePath itself is not used.
        /// </summary>
        private void SaveTxxxFrame(string filePath, string description, string value)
        {
            AudioGenieGate.SetUserText(description, value);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Cancelling here stops running scans and requests, and also every cover source
            // created by Renew, since those are linked to this token.
            _closeCts.Cancel();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Cancels and disposes the given source and replaces it with a new one linked to the close
        /// token. The returned token is cancelled by the next Renew call or by closing the form,
        /// whichever comes first.
        /// </summary>
        private CancellationToken Renew(ref CancellationTokenSource cts)
        {
            cts.Cancel();
            cts.Dispose();
            cts = CancellationTokenSource.CreateLinkedTokenSource(_closeCts.Token);
            return cts.Token;
        }

        /// <summary>
        /// Posts a gzip-compressed, form-encoded lookup to the AcoustID v2 endpoint and returns the
        /// raw JSON text. A non-success HTTP status throws, and btnProcess_Click catches it.
        /// </summary>
        private async Task<string> PostAcoustIdAsync(string duration, string fingerprint, CancellationToken ct = default)
        {
            // The client key, duration and fingerprint are URL-escaped. The meta value keeps its
            // plus signs, which form encoding reads as spaces between the three options.
            var fields = new List<string>
            {
                "client=" + Uri.EscapeDataString(AcoustIdKey),
                "meta=recordings+releases+compress",
                "duration=" + Uri.EscapeDataString(duration),
                "fingerprint=" + Uri.EscapeDataString(fingerprint)
            };
            string body = string.Join("&", fields);
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(body);
            using (var ms = new MemoryStream())
            {
                // The gzip stream must be disposed before ms.ToArray, because disposing it writes
                // the final compressed block; reading earlier would send a truncated body.
                using (var gzip = new GZipStream(ms, CompressionMode.Compress))
                {
                    await gzip.WriteAsync(bytes, 0, bytes.Length);
                }
                var content = new ByteArrayContent(ms.ToArray());
                content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
                // The Content-Encoding header tells the server that the body, not the reply, is
                // gzip-compressed.
                content.Headers.ContentEncoding.Add("gzip");
                using (var request = new HttpRequestMessage(HttpMethod.Post, SettingsManager.Current.AcoustIdApiUrl + "/v2/lookup") { Content = content })
                {
                    request.Headers.Add("User-Agent", AppInfo.UserAgentWithContact);
                    using (var response = await _acoustIdClient.SendAsync(request, ct))
                    {
                        response.EnsureSuccessStatusCode();
                        return await response.Content.ReadAsStringAsync(ct);
                    }
                }
            }
        }

        /// <summary>
        /// The "Dark" and "Light" themes recolor the form and all its controls. Any other theme
        /// value only sets the mirror marker to orange on black and returns before the colors are
        /// used, because the colors are assigned only in the two named branches.
        /// </summary>
        private void ApplyTheme()
        {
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
                return;
            }

            BackColor = bg;
            ForeColor = fg;

            ApplyThemeToControls(this, bg, fg, txtBg, txtFg, btnBg);
        }

        /// <summary>
        /// Recolors each child control by type and recurses into controls that have children, such
        /// as pnlPreview with its label and picture. Status-bar labels are ToolStrip items, not
        /// controls, so this loop does not reach them.
        /// </summary>
        private void ApplyThemeToControls(Control parent, Color bg, Color fg, Color txtBg, Color txtFg, Color btnBg)
        {
            foreach (Control ctl in parent.Controls)
            {
                if (ctl is TextBox txt)
                {
                    txt.BackColor = txtBg;
                    txt.ForeColor = txtFg;
                }
                else if (ctl is Button btn)
                {
                    btn.BackColor = btnBg;
                    btn.ForeColor = txtFg;
                    btn.FlatStyle = FlatStyle.Flat;
                }
                else if (ctl is ListBox lst)
                {
                    lst.BackColor = txtBg;
                    lst.ForeColor = txtFg;
                }
                else if (ctl is LinkLabel lnk)
                {
                    lnk.LinkColor = txtFg;
                    lnk.ActiveLinkColor = txtFg;
                }
                else if (ctl is Label lbl)
                {
                    lbl.ForeColor = fg;
                }
                else if (ctl is StatusStrip sb)
                {
                    sb.BackColor = bg;
                    sb.ForeColor = fg;
                }
                else if (ctl is Panel pnl)
                {
                    pnl.BackColor = bg;
                    pnl.ForeColor = fg;
                }
                else if (ctl is ModernProgressBar progress)
                {
                    progress.TrackColor = txtBg;
                    progress.ProgressColor = Fluent.Accent;
                }

                if (ctl.HasChildren)
                {
                    ApplyThemeToControls(ctl, bg, fg, txtBg, txtFg, btnBg);
                }
            }
        }
    }
}
