using System.ComponentModel;
using System.Text.Json;

namespace RapidTagger;

// Shared base for the one-file MusicBrainz and Discogs searches of the Search Online panel: the
// caller's player pause and resume, request cancellation, the cover preview card, the status line
// and the confirm-and-write step.
public class OnlineSearchFormBase : ZoomForm
{
    // The audio file the tags are written to.
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string SourcePath { get; protected set; } = "";

    // Set by the caller to pause and resume its player around the write.
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<long>? PausePlayer { get; set; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Action<long>? ResumePlayer { get; set; }

    // Cancelled when the form closes; every renewed token is linked to it.
    protected readonly CancellationTokenSource CloseCts = new();
    protected readonly ToolStripStatusLabel sbStatus = new("Ready");
    protected readonly Panel pnlPreview = new();
    protected readonly PictureBox picCoverArt = new() { SizeMode = PictureBoxSizeMode.Zoom, Width = 110 };
    protected readonly Label lblPreviewData = new() { Dock = DockStyle.Fill, UseMnemonic = false };
    protected readonly RoundedButton btnConfirm = new() { Text = "Write Tags", Enabled = false };

    /// <summary>Bytes of the cover preview now on screen; null while none is shown or none exists.</summary>
    protected byte[]? CoverBytes;
    private CancellationTokenSource _coverCts = new();
    private int _coverRequest;

    // Lays out the parts every search shares: the preview card and Write button at the bottom
    // and the status line; the subclass places its search controls above them.
    protected OnlineSearchFormBase(string sourcePath, string title)
    {
        SourcePath = sourcePath;
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Font = new Font("Segoe UI", 9F);
        ClientSize = new Size(760, 540);
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Text = title + " - " + Path.GetFileName(sourcePath);

        pnlPreview.Bounds = new Rectangle(12, 380, 560, 126);
        pnlPreview.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
        pnlPreview.Controls.Add(lblPreviewData);
        pnlPreview.Controls.Add(picCoverArt);
        picCoverArt.Dock = DockStyle.Left;
        btnConfirm.Bounds = new Rectangle(588, 474, 160, 32);
        btnConfirm.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
        btnConfirm.Click += (_, _) => Confirm();
        var status = new FluentStatusStrip();
        status.Items.Add(sbStatus);
        Controls.AddRange(new Control[] { pnlPreview, btnConfirm, status });
        ImageHelper.DisposeImagesOnClose(this);
    }

    protected override void OnLoad(EventArgs e)
    {
        BackColor = Fluent.PageBack;
        ForeColor = FluentStyle.Text;
        FluentStyle.Buttons(this, btnConfirm);
        foreach (var c in FluentStyle.Descendants(this).ToList())
        {
            if (c is TextBox box) FluentStyle.SearchBox(box);
            // Bold labels are the section titles.
            else if (c is Label l && l.Font.Bold) FluentStyle.SectionHeader(l);
        }
        FluentStyle.PreviewCard(pnlPreview, picCoverArt, lblPreviewData);
        base.OnLoad(e);
        MinimumSize = Size;
        FormPlacement.CenterOnOwner(this);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        CloseCts.Cancel();
        base.OnFormClosed(e);
    }

    // Cancels the previous request's token and hands back a fresh one linked to the form's
    // close token.
    protected CancellationToken Renew(ref CancellationTokenSource cts)
    {
        cts.Cancel();
        cts.Dispose();
        cts = CancellationTokenSource.CreateLinkedTokenSource(CloseCts.Token);
        return cts.Token;
    }

    // The subclass's Write step for the selected hit.
    protected virtual void Confirm() { }

    // Shows the cover at the URL in the preview (none for an empty URL). A newer call drops the
    // answer of an older one, so a quick run of selections shows the last one's cover.
    protected async void ShowCover(string? url, string? authHeader = null)
    {
        int request = ++_coverRequest;
        var ct = Renew(ref _coverCts);
        CoverBytes = null;
        ImageHelper.Replace(picCoverArt, null);
        if (string.IsNullOrEmpty(url)) return;
        try
        {
            var bytes = await ApiCacheManager.GetBytesAsync(url, authHeader, null, ct);
            if (IsDisposed || request != _coverRequest) return;
            CoverBytes = FullSizeCover.ShowPreview(picCoverArt, bytes);
        }
        catch
        {
            // No cover for this hit: the preview stays empty.
        }
    }

    // Confirms the tag data with the user, then writes it with the player paused; a successful
    // write closes the form with OK so the caller refreshes the file.
    protected void ConfirmAndWrite(MBTagData data)
    {
        using (var confirm = new frmConfirmTagWrite(SourcePath, data))
        {
            if (confirm.ShowDialog(this) != DialogResult.OK)
            {
                sbStatus.Text = "Tag write cancelled by user.";
                return;
            }
        }
        long pausedAt = PausePlayer?.Invoke() ?? -1L;
        bool ok;
        try { ok = AudioFingerprintWorkflow.WriteMBTagData(SourcePath, data); }
        finally { if (ResumePlayer != null && pausedAt >= 0) ResumePlayer(pausedAt); }
        if (ok)
        {
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    // A failed request: a broken connection says so, anything else is reported as what failed.
    protected void ShowFailure(Exception ex, string what)
    {
        if (Connectivity.IsConnectionFailure(ex))
        {
            sbStatus.Text = "No internet connection.";
            Connectivity.ShowRequired(this);
        }
        else
            sbStatus.Text = what + " failed: " + ex.Message;
    }

    // A string property, or "" when it is missing or not a string.
    protected static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    // The year of a date such as "2004-03-15"; "" for a date shorter than a year.
    protected static string YearOf(string date) => date.Length >= 4 ? date.Substring(0, 4) : "";
}
