using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using OBBETIX.VideoPlayer;
using System.Text.Json;
using System.Windows.Forms;
using TenTec.Windows.iGridLib;
using RapidTagger.Metadata;

namespace RapidTagger
{
    public partial class frmExplore : ZoomForm
    {
        private void mnuToolsGain_Click(object sender, EventArgs e)
        {
            var paths = new List<string>();
            foreach (VirtualMediaFile row in _virtualRows)
            {
                if (!string.IsNullOrEmpty(row.Path) &&
                    string.Equals(Path.GetExtension(row.Path), ".mp3", StringComparison.OrdinalIgnoreCase))
                {
                    paths.Add(row.Path);
                }
            }
            if (paths.Count == 0)
            {
                frmFancyMessage.Show(
                    this,
                    "No MP3 files are loaded. MP3 Gain operates on MP3 files.",
                    "MP3 Gain",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information,
                    MessageBoxDefaultButton.Button1);
                return;
            }
            using (var dlg = new MP3Gain.frmMp3Gain(paths))
            {
                // Wire up the playback hooks so the form can release a file the
                // currently-running preview is playing before writing tags onto it.
                dlg.PausePlayer = PauseForTagWrite;
                dlg.ResumePlayer = ResumeAfterTagWrite;
                dlg.ShowDialog(this);
                // Refresh the row for the file we last had selected, in case the
                // analysis modified its tags.
                if (!string.IsNullOrEmpty(txtSelected.Text))
                {
                    UpdateGridRow(txtSelected.Text);
                    UpdateMetadataCards(txtSelected.Text);
                }
            }
        }

        /// <summary>A file File Batch Tools moved keeps, under its new path, what MP3 Gain holds for it (status and pending gain).</summary>
        private void MovePendingGain(string oldPath, string newPath) => MP3Gain.frmMp3Gain.MovePending(oldPath, newPath);



        private async void RefreshFingerprintIconsAsync()
        {
            // Cancelling the previous run leaves only the latest refresh working.
            _fingerprintRefreshCts?.Cancel();
            var cts = _fingerprintRefreshCts = new CancellationTokenSource();
            var token = cts.Token;
            // Snapshot the rows so changes to _virtualRows on the UI thread don't affect the
            // background loop.
            var rows = _virtualRows.ToList();
            await Task.Run(() =>
            {
                for (int i = 0; i < rows.Count && !token.IsCancellationRequested; i++)
                {
                    rows[i].RereadMarks();
                    // Repaint every 50 rows (0, 50, 100…) rather than per row, and only while a
                    // window handle exists for BeginInvoke.
                    if (i % 50 == 0 && IsHandleCreated && !IsDisposed)
                    {
                        // The handle can be destroyed after the check; the resulting
                        // InvalidOperationException is ignored.
                        try { BeginInvoke(() => fGrid.Invalidate()); }
                        catch (InvalidOperationException) { }
                    }
                }
            });
            // Only clear the shared field if no newer refresh has replaced it; otherwise the newer
            // run's source would be lost and could not be cancelled.
            if (_fingerprintRefreshCts == cts) _fingerprintRefreshCts = null;
            cts.Dispose();
            // A cancelled run skips the final repaint; the run that replaced it does its own.
            if (!IsDisposed && !token.IsCancellationRequested) fGrid.Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }
    }
}
