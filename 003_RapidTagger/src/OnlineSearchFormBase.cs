using System.ComponentModel;
using System.Text.Json;
using AudioGenie;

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

    // The quick searches' title and artist row above their lists, preloaded from the file's tags; Enter or
    // Search runs the search. The query is ready from the tags, so it runs as soon as the window is up.
    protected void AddQueryRow(TextBox txtTitle, TextBox txtArtist, Button btnSearch, Action search)
    {
        Controls.AddRange(new Control[]
        {
            new Label { Text = "Title:", Location = new Point(12, 18), AutoSize = true },
            txtTitle,
            new Label { Text = "Artist:", Location = new Point(340, 18), AutoSize = true },
            txtArtist, btnSearch
        });
        txtTitle.Bounds = new Rectangle(60, 14, 264, 23);
        txtArtist.Bounds = new Rectangle(392, 14, 240, 23);
        btnSearch.Bounds = new Rectangle(648, 11, 100, 30);
        btnSearch.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnSearch.Click += (_, _) => search();
        foreach (var box in new[] { txtTitle, txtArtist })
            box.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; search(); } };
        PreloadTags(txtTitle, txtArtist);
        Shown += (_, _) => { if (txtTitle.Text.Length + txtArtist.Text.Length > 0) search(); };
    }

    void PreloadTags(TextBox txtTitle, TextBox txtArtist)
    {
        try
        {
            if (!File.Exists(SourcePath)) return;
            // AudioGenie4 exposes the analysed file through static properties, so the analyse
            // call and the reads happen under the same lock. ID3v1 stands in for a blank v2 field.
            lock (AudioGenieGate.Sync)
                if (AudioGenie4.AUDIOAnalyzeFile(SourcePath) > 0)
                {
                    txtTitle.Text = (string.IsNullOrWhiteSpace(AudioGenie4.ID3V2Title) ? AudioGenie4.ID3V1Title : AudioGenie4.ID3V2Title).Trim();
                    txtArtist.Text = (string.IsNullOrWhiteSpace(AudioGenie4.ID3V2Artist) ? AudioGenie4.ID3V1Artist : AudioGenie4.ID3V2Artist).Trim();
                }
        }
        catch { }
        if (txtTitle.Text.Length == 0) txtTitle.Text = Path.GetFileNameWithoutExtension(SourcePath);
    }

    // False, with the reason on the status line, while there is no query or no connection.
    protected bool CanSearch(TextBox txtTitle, TextBox txtArtist)
    {
        if (string.IsNullOrWhiteSpace(txtTitle.Text) && string.IsNullOrWhiteSpace(txtArtist.Text))
        {
            sbStatus.Text = "Enter a title or an artist.";
            return false;
        }
        if (!Connectivity.Require(this)) { sbStatus.Text = "No internet connection."; return false; }
        return true;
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
