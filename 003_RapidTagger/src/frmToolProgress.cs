using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RapidTagger
{
    public class frmToolProgress : ZoomForm
    {
        private readonly List<string> _files;
        private readonly bool _saveFingerprint;
        private readonly bool _saveAcoustID;
        private readonly bool _useIxrario;
        private CancellationTokenSource _cts = new CancellationTokenSource();
        private int _successes, _errors, _warnings, _processed;
        private bool _isRunning;

        // A present but unusable delivery service (a rejected key, a sign-in that ended) is noted once
        // and left out for the rest of the run, rather than reported again for every file.
        private bool _acoustIdOff, _ixrarioOff;
        /// <summary>
        /// The unreachable counters hold problems on consecutive lookups and are set back to 0
        /// after a lookup that reports none. The Failed flags belong to the current file only and
        /// are cleared before its lookups.
        /// </summary>
        private int _acoustIdUnreachable, _ixrarioUnreachable;
        private bool _acoustIdFailed, _ixrarioFailed;

        // Coming only from true reachability failures. A clean miss is not one of these.
        private void OnAcoustIdProblem(FingerprintServices.ServiceProblem problem)
        {
            // Set even once the service is off, so this file is still reported as a partial
            // failure.
            _acoustIdFailed = true;
            if (_acoustIdOff) return;

            if (problem == FingerprintServices.ServiceProblem.BadKey)
            {
                TurnOff("AcoustID", "its key was refused");
                return;
            }

            // Three in a row, so one dropped connection does not switch the delivery off.
            if (++_acoustIdUnreachable >= 3) TurnOff("AcoustID", "it could not be reached 3 times in a row");
        }

        private void OnIxrarioProblem(FingerprintServices.ServiceProblem problem)
        {
            _ixrarioFailed = true;
            if (_ixrarioOff) return;

            // The same holds for Ixrario, which is also left out once its sign-in has ended.
            if (problem == FingerprintServices.ServiceProblem.BadKey)
            { TurnOff("Ixrario", "its key was refused (Tools > Ixrario Account)"); return; }

            if (problem == FingerprintServices.ServiceProblem.SignedOut)
            { TurnOff("Ixrario", "the Ixrario sign-in ended or can't submit (Tools > Ixrario Account)"); return; }

            if (++_ixrarioUnreachable >= 3) TurnOff("Ixrario", "it could not be reached 3 times in a row");
        }

        private void TurnOff(string service, string reason)
        {
            // Any name other than exactly "AcoustID" turns Ixrario off.
            if (service == "AcoustID") _acoustIdOff = true; else _ixrarioOff = true;
            LogError($"{service} is left out for the rest of this run: {reason}.");
        }

        public frmToolProgress(List<string> files, bool saveFingerprint, bool saveAcoustID, bool useIxrario = false)
        {
            InitializeComponent();
            _files = files;
            _saveFingerprint = saveFingerprint;
            _saveAcoustID = saveAcoustID;
            // Whether Ixrario can submit is read once, here; a sign-in that changes during the run
            // is not picked up.
            _useIxrario = useIxrario && FingerprintServices.IxrarioCanSubmit;
            ApplyTheme();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            FormPlacement.CenterOnOwner(this);          // center on the parent after any resize
        }

        private void ApplyTheme()
        {
            FluentStyle.ProgressWindow(this, btnCancel, btnClose, progressBar);
            lblProgress.ForeColor = FluentStyle.Grey;

            FluentStyle.LogCard(rtbLog, FluentStyle.Grey, null, null);
            FluentStyle.LogCard(rtbSuccess, FluentStyle.Text, lblSuccessTitle, Fluent.SuccessText);
            FluentStyle.LogCard(rtbErrors, FluentStyle.Text, lblErrorTitle, Fluent.WarningText);
        }

        private async void frmToolProgress_Shown(object sender, EventArgs e)
        {
            btnClose.Enabled = false;
            // UpdateProgress is given i + 1, so the last file fills the bar exactly. Value must
            // never pass this maximum.
            progressBar.Maximum = _files.Count;
            progressBar.Value = 0;

            // Checked before any file is touched, so the whole batch stops even when every file
            // may already hold its tags.
            if (!File.Exists(Path.Combine(AppContext.BaseDirectory, "fpcalc.exe")))
            {
                LogError("fpcalc.exe not found! Processing aborted.");
                btnCancel.Visible = false;
                btnClose.Visible = true;
                btnClose.Enabled = true;
                return;
            }

            Log($"Started processing {_files.Count} files...");
            if (_saveFingerprint) Log("  • Chromaprint fingerprint: enabled");
            if (_saveAcoustID) Log("  • AcoustID lookup: enabled");
            if (_useIxrario) Log("  • Ixrario registration: enabled");

            _isRunning = true;
            // The loop runs on a pool thread; every control is reached through SafeInvoke, which
            // waits for the UI thread before the loop goes on.
            await RunGuardedAsync(Task.Run(async () =>
            {
                for (int i = 0; i < _files.Count; i++)
                {
                    if (_cts.Token.IsCancellationRequested) break;
                    string file = _files[i];
                    UpdateProgress(i + 1, file);
                    // Counts files started, skipped and failed ones included. A file whose fpcalc
                    // run was cancelled also counts here, so it is not among the skipped ones in
                    // the summary.
                    _processed++;
                    // A file that is not MP3 is a warning only; it counts as neither a success nor
                    // an error.
                    if (!string.Equals(Path.GetExtension(file), ".mp3", StringComparison.OrdinalIgnoreCase))
                    { _warnings++; LogWarning($"{Path.GetFileName(file)}: skipped (fingerprint tags are saved to MP3 files only)"); continue; }

                    try
                    {
                        // Read what the file already holds. A technically damaged file should be reported
                        // where the operator can fix it, not passed off as already done.
                        string? existingFp = null;
                        string? existingAcoustId = null;
                        string? existingIxrarioId = null;
                        string title = "", artist = "", album = "";
                        string? readError = null;
                        // The analyse call and the reads that follow stay in one lock, since the
                        // properties read are those of the file last analysed.
                        lock (AudioGenieGate.Sync)
                        {
                            try
                            {
                                if (AudioGenie.AudioGenie4.AUDIOAnalyzeFile(file) <= 0) readError = AudioGenieGate.LastError();
                                else
                                {
                                    title = AudioGenie.AudioGenie4.AUDIOTitle;
                                    artist = AudioGenie.AudioGenie4.AUDIOArtist;
                                    album = AudioGenie.AudioGenie4.AUDIOAlbum;

                                    short count = AudioGenie.AudioGenie4.ID3V2GetFrameCount(AudioGenie.ID3V2FRAMES.ID3F_TXXX);
                                    // Frames are numbered from 1 to count. When several frames
                                    // match, the last non-empty one wins.
                                    for (short j = 1; j <= count; j++)
                                    {
                                        string desc = AudioGenie.AudioGenie4.ID3V2GetUserTextDescription(j) ?? "";
                                        string val = AudioGenie.AudioGenie4.ID3V2GetUserText(j) ?? "";
                                        // An empty value counts as absent, so that frame is filled
                                        // again.
                                        if (string.IsNullOrEmpty(val)) continue;
                                        if (FingerprintServices.IsFingerprintFrame(desc)) existingFp = val;
                                        else if (FingerprintServices.IsAcoustIdFrame(desc)) existingAcoustId = val;
                                        else if (desc.Equals("Ixrario Track Id", StringComparison.OrdinalIgnoreCase))
                                            existingIxrarioId = val;
                                    }
                                }
                            }
                            catch (Exception ex) { readError = ex.Message; }
                        }

                        if (readError != null)
                        { _errors++; LogError($"Failed: {Path.GetFileName(file)} (could not be read: {readError})"); continue; }

                        bool needFp = _saveFingerprint && string.IsNullOrEmpty(existingFp);
                        // A delivery is skipped once it has been left out for this run, rather than
                        // re-sent to a service that already refused it or could not be reached.
                        bool needAcoustId = _saveAcoustID && string.IsNullOrEmpty(existingAcoustId) && !_acoustIdOff;
                        bool needIxrario = _useIxrario && string.IsNullOrEmpty(existingIxrarioId) && !_ixrarioOff;
                        // Cleared before the "nothing to do" exit, so no flag from the previous
                        // file survives into this one.
                        _acoustIdFailed = _ixrarioFailed = false;

                        if (!needFp && !needAcoustId && !needIxrario)
                        { _successes++; LogSuccess($"{Path.GetFileName(file)}  [nothing to do]"); continue; }

                        // The fingerprint and duration are what AcoustID and Ixrario both look the file up by.
                        string? fingerprint = existingFp;
                        long durationMs = 0;
                        string? acoustId = existingAcoustId;
                        string? fpcalcError = null;

                        // fpcalc also runs when a lookup needs a fingerprint that the file lacks.
                        // When the stored fingerprint is reused, durationMs stays 0 and is read at
                        // the next step instead.
                        if (needFp || ((needAcoustId || needIxrario) && string.IsNullOrEmpty(fingerprint)))
                        {
                            var (fp, err) = await FingerprintServices.RunFpcalcAsync(file, _cts.Token).ConfigureAwait(false);
                            if (fp != null) { fingerprint = fp.Fingerprint; durationMs = fp.DurationMs; }
                            else fpcalcError = err;
                        }

                        // Checked after fpcalc, so a cancel during it ends the loop without an
                        // error count.
                        if (_cts.Token.IsCancellationRequested) break; // a cancellation is not a per-file failure
                        if (string.IsNullOrEmpty(fingerprint))
                        { _errors++; LogError($"Failed: {Path.GetFileName(file)}" + (fpcalcError != null ? $" ({fpcalcError})" : "")); continue; }

                        if ((needAcoustId || needIxrario) && durationMs == 0)
                        {
                            // A failed or throwing analysis leaves 0, and the lookups still go
                            // ahead with that duration.
                            try { lock (AudioGenieGate.Sync) durationMs = AudioGenie.AudioGenie4.AUDIOAnalyzeFile(file) > 0 ? AudioGenie.AudioGenie4.AUDIOGetDurationMillis() : 0; }
                            catch { durationMs = 0; }
                        }

                        if (needAcoustId)
                        {
                            acoustId = await FingerprintServices.LookupAcoustIdAsync(
                                durationMs, fingerprint!, LogError, _cts.Token, OnAcoustIdProblem);
                            // A lookup without a problem breaks the streak: fail, fail, succeed,
                            // fail leaves the count at 1, not 3.
                            if (!_acoustIdFailed) _acoustIdUnreachable = 0;
                        }

                        // Status notes shown next to each file
                        var notes = new List<string>();
                        bool aidNotFound = false;
                        // The branch order matters. Only the last case, a clean miss, sets
                        // aidNotFound; failed and skipped lookups are not treated as misses.
                        if (_saveFingerprint && !needFp) notes.Add("FP: exists");
                        if (_saveAcoustID && !string.IsNullOrEmpty(existingAcoustId)) notes.Add("AID: exists");
                        else if (_saveAcoustID && acoustId != null) notes.Add("AID: " + acoustId);
                        else if (_saveAcoustID && acoustId == null && _acoustIdFailed) notes.Add("AID: failed");
                        else if (_saveAcoustID && acoustId == null && _acoustIdOff) notes.Add("AID: skipped");
                        else if (_saveAcoustID && acoustId == null) { notes.Add("AID: not found"); aidNotFound = true; }

                        string? ixrarioToSave = null;
                        bool ixrarioResolved = false;
                        if (_useIxrario && !string.IsNullOrEmpty(existingIxrarioId))
                        { notes.Add("DB: exists"); ixrarioResolved = true; }
                        else if (needIxrario)
                        {
                            if (string.IsNullOrWhiteSpace(title)) title = Path.GetFileNameWithoutExtension(file);
                            // A null or non-GUID AcoustID parses to false, so Ixrario is then sent
                            // no id.
                            Guid? aidGuid = Guid.TryParse(acoustId, out Guid g) ? g : null;
                            var result = await FingerprintServices.RegisterWithIxrarioAsync(
                                fingerprint!, durationMs, title, artist, album, aidGuid, file,
                                LogError, _cts.Token, OnIxrarioProblem);
                            // A null result marks this file as failed even when no problem
                            // callback came.
                            if (result.HasValue)
                            { _ixrarioUnreachable = 0; notes.Add(result.Value.Status); ixrarioToSave = result.Value.TrackId; ixrarioResolved = true; }
                            else { notes.Add("DB: failed"); _ixrarioFailed = true; }
                        }
                        else if (_useIxrario && _ixrarioOff) notes.Add("DB: skipped");

                        // Only save what was actually obtained this run
                        string? saveFp = needFp ? fingerprint : null;
                        string? saveAid = needAcoustId ? acoustId : null;
                        // A non-null result is an error text. The file then counts as an error,
                        // even if its lookups succeeded.
                        string? saveError = FingerprintServices.SaveTags(file, saveFp, saveAid, ixrarioToSave);
                        if (saveError != null)
                        { _errors++; LogError($"{Path.GetFileName(file)}: tags not saved, {saveError}"); continue; }

                        // A partial file raises both _successes and _warnings, so warnings overlap
                        // successes rather than adding to the total. When both services failed,
                        // only AcoustID is named.
                        string note = notes.Count > 0 ? "  [" + string.Join(", ", notes) + "]" : "";
                        // Whether this file's AcoustID / Ixrario work is only partial
                        if (_acoustIdFailed || _ixrarioFailed)
                        { _warnings++; _successes++; LogSuccess($"{Path.GetFileName(file)}{note}"); LogWarning($"{Path.GetFileName(file)}: {(_acoustIdFailed ? "the AcoustID lookup" : "the Ixrario registration")} failed"); }
                        else if (aidNotFound && !ixrarioResolved)
                        { _warnings++; _successes++; LogSuccess($"{Path.GetFileName(file)}{note}"); LogWarning($"{Path.GetFileName(file)}: AcoustID not found in database"); }
                        else
                        { _successes++; LogSuccess($"{Path.GetFileName(file)}{note}"); }
                    }
                    catch (OperationCanceledException) when (_cts.Token.IsCancellationRequested) { break; }
                    catch (Exception ex) { _errors++; LogError($"{Path.GetFileName(file)}: {ex.Message}"); }
                }
            }));

            // After a cancel the bar shows the files started. When none were started, it is shown
            // full.
            UpdateProgress(_processed > 0 ? _processed : _files.Count, "Finished");
            bool cancelled = _cts.Token.IsCancellationRequested;
            string status = cancelled ? "Cancelled" : "Finished";
            string finalText = $"\n{status} — {_successes} succeeded";
            if (_warnings > 0) finalText += $", {_warnings} warnings";
            if (_errors > 0) finalText += $", {_errors} errors";
            finalText += $" out of {_files.Count} files.";
            // Files never started: 10 files cancelled during the 4th give 6 skipped.
            if (cancelled) finalText += $" ({_files.Count - _processed} skipped)";
            Log(finalText);
            _isRunning = false;
            btnCancel.Visible = false;
            btnClose.Visible = true;
            btnClose.Enabled = true;
        }

        /// <summary>
        /// Once the form is disposed or has no handle, UI updates are dropped silently, and the
        /// batch carries on.
        /// </summary>
        private void SafeInvoke(Action action)
        {
            try
            {
                if (IsDisposed || !IsHandleCreated) return;
                if (InvokeRequired) Invoke(action);
                else action();
            }
            catch (ObjectDisposedException) { /* form closed between checks */ }
            catch (InvalidOperationException) { /* handle died mid-call */ }
        }

        private void UpdateProgress(int count, string text) => SafeInvoke(() =>
        {
            progressBar.Value = count;
            lblCurrentFile.Text = Path.GetFileName(text);
            lblProgress.Text = $"{count} / {_files.Count}";
        });

        // A batch that crashed midway would otherwise surface in the async event handler
        // and take the whole process with it.
        private async Task RunGuardedAsync(Task batch)
        {
            try
            {
                // Resuming on the UI thread lets the summary that follows in the Shown handler
                // touch controls directly.
                await batch.ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                CrashLog.Write("Batch tool stopped", ex);
                Log("Stopped: " + ex.Message);
            }
            finally
            {
                // Cleared even on a crash, so the close wait in OnFormClosing always ends.
                _isRunning = false;
            }
        }

        private void Log(string text) => SafeInvoke(() =>
        {
            rtbLog.AppendText(text + Environment.NewLine);
            rtbLog.SelectionStart = rtbLog.Text.Length;
            rtbLog.ScrollToCaret();
        });

        private void LogSuccess(string text) => SafeInvoke(() =>
        {
            rtbSuccess.AppendText(text + Environment.NewLine);
            rtbSuccess.SelectionStart = rtbSuccess.Text.Length;
            rtbSuccess.ScrollToCaret();
            // Invoke is synchronous and the count was raised before the call, so the title
            // includes this file.
            lblSuccessTitle.Text = $"✓ Successes ({_successes})";
        });

        private void LogError(string text) => SafeInvoke(() =>
        {
            rtbErrors.AppendText("✗ " + text + Environment.NewLine);
            rtbErrors.SelectionStart = rtbErrors.Text.Length;
            rtbErrors.ScrollToCaret();
            // Service messages also arrive through LogError without raising _errors, so the list
            // can hold more lines than the title counts.
            UpdateWarningTitle();
        });

        private void LogWarning(string text) => SafeInvoke(() =>
        {
            rtbErrors.AppendText("⚠ " + text + Environment.NewLine);
            rtbErrors.SelectionStart = rtbErrors.Text.Length;
            rtbErrors.ScrollToCaret();
            UpdateWarningTitle();
        });

        private void UpdateWarningTitle()
        {
            var titleParts = new List<string>();
            if (_warnings > 0) titleParts.Add($"Warnings ({_warnings})");
            if (_errors > 0) titleParts.Add($"Errors ({_errors})");
            lblErrorTitle.Text = titleParts.Count > 0 ? "⚠ " + string.Join(", ", titleParts) : "⚠ Warnings / Errors";
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // The running file goes on until the loop next checks the token; fpcalc and the
            // service calls are handed the same token.
            _cts.Cancel();
            btnCancel.Enabled = false;
            btnCancel.Text = "Cancelling...";
            Log("Cancellation requested — finishing current file...");
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // While the batch runs, the close is refused and cancellation requested. A background
            // wait polls every 100 ms until _isRunning clears, then closes again, and that close
            // reaches the base handler.
            if (_isRunning)
            {
                _cts.Cancel();
                btnCancel.Enabled = false;
                btnCancel.Text = "Closing...";
                e.Cancel = true;

                Task.Run(async () =>
                {
                    while (_isRunning)
                        await Task.Delay(100).ConfigureAwait(false);

                    SafeInvoke(() => Close());
                });
            }
            else
            {
                base.OnFormClosing(e);
            }
        }

        private void btnClose_Click(object sender, EventArgs e) => Close();

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();

            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.lblCurrentFile = new System.Windows.Forms.Label();
            this.progressBar = new ModernProgressBar();
            this.lblProgress = new System.Windows.Forms.Label();
            this.btnClose = new FluentButton();
            this.rtbLog = new System.Windows.Forms.RichTextBox();
            this.lblSuccessTitle = new System.Windows.Forms.Label();
            this.lblErrorTitle = new System.Windows.Forms.Label();
            this.rtbSuccess = new System.Windows.Forms.RichTextBox();
            this.rtbErrors = new System.Windows.Forms.RichTextBox();

            this.SuspendLayout();
            // 
            // lblCurrentFile
            // 
            this.lblCurrentFile.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.lblCurrentFile.Location = new System.Drawing.Point(20, 15);
            this.lblCurrentFile.Name = "lblCurrentFile";
            this.lblCurrentFile.Size = new System.Drawing.Size(660, 22);
            this.lblCurrentFile.TabIndex = 0;
            this.lblCurrentFile.Text = "Preparing...";
            this.lblCurrentFile.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblProgress
            // 
            this.lblProgress.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.lblProgress.Location = new System.Drawing.Point(680, 15);
            this.lblProgress.Name = "lblProgress";
            this.lblProgress.Size = new System.Drawing.Size(100, 22);
            this.lblProgress.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.lblProgress.Text = "";
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(20, 40);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(760, 6);
            this.progressBar.TabIndex = 1;
            // 
            // rtbLog
            // 
            this.rtbLog.Location = new System.Drawing.Point(20, 54);
            this.rtbLog.Name = "rtbLog";
            this.rtbLog.ReadOnly = true;
            this.rtbLog.Size = new System.Drawing.Size(760, 92);
            this.rtbLog.TabIndex = 5;
            this.rtbLog.Text = "";
            this.rtbLog.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            // 
            // lblSuccessTitle
            // 
            this.lblSuccessTitle.AutoSize = true;
            this.lblSuccessTitle.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            this.lblSuccessTitle.Location = new System.Drawing.Point(20, 158);
            this.lblSuccessTitle.Name = "lblSuccessTitle";
            this.lblSuccessTitle.Size = new System.Drawing.Size(80, 15);
            this.lblSuccessTitle.Text = "✓ Successes";
            // 
            // rtbSuccess
            // 
            this.rtbSuccess.Location = new System.Drawing.Point(20, 186);
            this.rtbSuccess.Name = "rtbSuccess";
            this.rtbSuccess.ReadOnly = true;
            this.rtbSuccess.Size = new System.Drawing.Size(370, 242);
            this.rtbSuccess.TabIndex = 7;
            this.rtbSuccess.Text = "";
            this.rtbSuccess.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            // 
            // lblErrorTitle
            // 
            this.lblErrorTitle.AutoSize = true;
            this.lblErrorTitle.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            this.lblErrorTitle.Location = new System.Drawing.Point(410, 158);
            this.lblErrorTitle.Name = "lblErrorTitle";
            this.lblErrorTitle.Size = new System.Drawing.Size(80, 15);
            this.lblErrorTitle.Text = "⚠ Warnings / Errors";
            // 
            // rtbErrors
            // 
            this.rtbErrors.Location = new System.Drawing.Point(410, 186);
            this.rtbErrors.Name = "rtbErrors";
            this.rtbErrors.ReadOnly = true;
            this.rtbErrors.Size = new System.Drawing.Size(370, 242);
            this.rtbErrors.TabIndex = 9;
            this.rtbErrors.Text = "";
            this.rtbErrors.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;

            // 
            // Buttons (bottom right)
            // 
            btnCancel = new FluentButton();
            btnCancel.Location = new System.Drawing.Point(680, 442);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new System.Drawing.Size(100, 32);
            btnCancel.TabIndex = 10;
            btnCancel.Text = "Cancel";
            btnCancel.UseVisualStyleBackColor = true;
            btnCancel.Click += new System.EventHandler(btnCancel_Click);

            this.btnClose.Location = new System.Drawing.Point(680, 442);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(100, 32);
            this.btnClose.TabIndex = 11;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Visible = false;
            this.btnClose.Click += new System.EventHandler(btnClose_Click);

            // 
            // frmToolProgress
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 485);
            this.Controls.Add(this.lblCurrentFile);
            this.Controls.Add(this.lblProgress);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.rtbLog);
            this.Controls.Add(this.lblSuccessTitle);
            this.Controls.Add(this.rtbSuccess);
            this.Controls.Add(this.lblErrorTitle);
            this.Controls.Add(this.rtbErrors);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnClose);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmToolProgress";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Generating Fingerprints";
            this.Shown += new System.EventHandler(this.frmToolProgress_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label lblCurrentFile;
        private System.Windows.Forms.Label lblProgress;
        private ModernProgressBar progressBar;
        private FluentButton btnClose;
        private System.Windows.Forms.RichTextBox rtbLog;
        private System.Windows.Forms.Label lblSuccessTitle;
        private System.Windows.Forms.Label lblErrorTitle;
        private System.Windows.Forms.RichTextBox rtbSuccess;
        private System.Windows.Forms.RichTextBox rtbErrors;
        private FluentButton btnCancel;
    }
}
