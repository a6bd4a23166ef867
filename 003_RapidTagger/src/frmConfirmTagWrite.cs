/*
 * Reads the file's current tag values and lists, for each field the write would touch, the present
 * value beside the new one, greying the rows that would not change, and previews the new front
 * cover. All reading happens in the constructor under AudioGenieGate.Sync: the file is analysed
 * once, then every field's reader runs against that analysed file. OnLoad only positions the
 * window, either centred on the owner or with the Write button under the pointer when
 * SaveUnderCursor was set before showing.
 */
using AudioGenie;

namespace RapidTagger;

/// <summary>
/// Shows what a tag write is about to change: each field the write touches, with the file's current value beside
/// the new one, and the new cover. It writes nothing; OK lets the caller write the data.
/// </summary>
public sealed class frmConfirmTagWrite : ZoomForm
{
    /// <summary>
    /// Kept as a field because OnLoad needs the button's bounds to place the window under the
    /// pointer.
    /// </summary>
    private readonly FluentButton _btnOK;

    /// <summary>Places the window so its Write button is under the mouse pointer (the double-click pickers).</summary>
    public bool SaveUnderCursor { get; set; }

    public frmConfirmTagWrite(string path, MBTagData data)
    {
        Text = "Confirm Tag Write";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowIcon = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(660, 390);
        BackColor = Fluent.PageBack;
        ForeColor = Fluent.TextPrimary;
        ImageHelper.DisposeImagesOnClose(this);

        // UseMnemonic is off so an ampersand in a file or folder name is shown as typed rather
        // than as an access-key underline.
        var lblFile = new Label { AutoEllipsis = true, UseMnemonic = false, Bounds = new Rectangle(12, 10, 636, 20), Font = new Font("Segoe UI Semibold", 10F), Text = Path.GetFileName(path) };
        var lblFolder = new Label { AutoEllipsis = true, UseMnemonic = false, Bounds = new Rectangle(12, 30, 636, 18), ForeColor = Fluent.TextSecondary, Text = Path.GetDirectoryName(path) };
        var list = new ListView
        {
            View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable, MultiSelect = false,
            Bounds = new Rectangle(12, 56, 440, 280), BackColor = Fluent.CardBack, ForeColor = Fluent.TextPrimary,
        };
        list.Columns.Add("Field", 130);
        list.Columns.Add("Now", 150);
        list.Columns.Add("New", 150);
        var pbCover = new PictureBox { Bounds = new Rectangle(468, 56, 180, 180), SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle, BackColor = Fluent.CardBack };
        var lblCover = new Label { Bounds = new Rectangle(468, 242, 180, 50), ForeColor = Fluent.TextSecondary, TextAlign = ContentAlignment.TopCenter };
        _btnOK = new FluentButton { Text = "Write Tags", DialogResult = DialogResult.OK, Bounds = new Rectangle(440, 348, 100, 30), Variant = FluentButtonVariant.Accent };
        var btnCancel = new FluentButton { Text = "Cancel", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(548, 348, 100, 30) };
        Controls.AddRange(new Control[] { lblFile, lblFolder, list, pbCover, lblCover, _btnOK, btnCancel });
        // Enter triggers Write Tags and Esc triggers Cancel; each button's DialogResult closes the
        // dialog with that result.
        AcceptButton = _btnOK;
        CancelButton = btnCancel;

        // The fields WriteMBTagData writes, by the names ClearFields uses, each with how to read the file's value.
        var fields = new (string Field, string Label, string? New, Func<string> Now)[]
        {
            ("Title", "Title", data.Title, () => AudioGenie4.ID3V2Title),
            ("Artist", "Artist", data.Artist, () => AudioGenie4.ID3V2Artist),
            ("Album", "Album", data.Album, () => AudioGenie4.ID3V2Album),
            ("Year", "Year", data.Year, () => AudioGenie4.ID3V2Year),
            ("Date", "Date", data.Date, CurrentDate),
            ("TrackNumber", "Track", data.TrackNumber, () => AudioGenie4.ID3V2Track),
            ("Genre", "Genre", data.Genre, () => AudioGenie4.ID3V2Genre),
            ("Comment", "Comment", data.Comment, () => AudioGenieGate.MainCommentIndex() is var i and > 0 ? AudioGenie4.ID3V2GetComment(i) : ""),
            ("MusicBrainzRecordingId", "MusicBrainz Recording Id", data.MusicBrainzRecordingId, () => UserText("MusicBrainz Recording Id")),
            ("MusicBrainzReleaseId", "MusicBrainz Release Id", data.MusicBrainzReleaseId, () => UserText("MusicBrainz Release Id") is { Length: > 0 } id ? id : UserText("MusicBrainz Album Id")),
            ("MusicBrainzReleaseGroupId", "MusicBrainz Release Group Id", data.MusicBrainzReleaseGroupId, () => UserText("MusicBrainz Release Group Id")),
            ("IdSongId", "ID songID", data.IdSongId, () => UserText("ID songID")),
            ("IxrarioTrackId", "Ixrario Track Id", data.IxrarioTrackId, () => UserText("Ixrario Track Id")),
            ("IdDk", "ID_DK", data.IdDk, () => UserText("ID_DK")),
            ("IdVk", "ID_VK", data.IdVk, () => UserText("ID_VK")),
            ("DiscogsReleaseId", "Discogs Release Id", data.DiscogsReleaseId, () => UserText("Discogs Release Id")),
        };

        // now is parallel to fields: now[i] holds the file's current value for fields[i], or stays
        // null if the file could not be analysed.
        string? readError = null;
        bool savesAsV24 = false;
        var now = new string[fields.Length];
        // The AudioGenie4 getters take no path and read whatever file was analysed last, so the
        // analyse call and every Now reader must run inside one lock.
        lock (AudioGenieGate.Sync)
        {
            try
            {
                // On failure savesAsV24 stays false and now stays empty, so every row shows a
                // blank current value.
                if (AudioGenie4.AUDIOAnalyzeFile(path) <= 0) readError = AudioGenieGate.LastError();
                else
                {
                    savesAsV24 = AudioGenieGate.SavesAsV24();
                    // A getter returning null is stored as "", so the later comparison treats it
                    // as an empty field.
                    for (int i = 0; i < fields.Length; i++) now[i] = fields[i].Now() ?? "";
                }
            }
            catch (Exception ex) { readError = ex.Message; }
        }
        // The error replaces the folder line, but the dialog still lists the new values.
        if (readError != null) lblFolder.Text = "The file's current tags could not be read: " + readError;

        for (int i = 0; i < fields.Length; i++)
        {
            var (field, label, value, _) = fields[i];
            // As the write: a field is written only when it has a value or is listed for clearing, and a 2.4 tag's
            // year is left to the Date row (TDRC).
            if (string.IsNullOrEmpty(value) && !data.ClearFields.Contains(field) || field == "Year" && savesAsV24) continue;
            string current = now[i] ?? "";
            // The Track row passes both the new value and the current one to TrackWithTotal; every
            // other row shows the new value, with null turned into "".
            string written = field == "TrackNumber" ? AudioFingerprintWorkflow.TrackWithTotal(value, current) : value ?? "";
            // An empty value here can only come from a field listed in ClearFields, so it is shown
            // as "(cleared)".
            var item = new ListViewItem(new[] { label, current, written.Length > 0 ? written : "(cleared)" });
            // The comparison is ordinal, so "Rock" becoming "rock" still counts as a change and
            // keeps the normal colour.
            if (string.Equals(current, written, StringComparison.Ordinal)) item.ForeColor = Fluent.TextSecondary;
            list.Items.Add(item);
        }

        if (data.CoverArtData is { Length: > 0 } art)
        {
            try
            {
                // The Bitmap copy lets the stream and the decoded image be disposed here, because
                // an image from Image.FromStream needs its stream kept open.
                using var ms = new MemoryStream(art);
                using var image = Image.FromStream(ms);
                ImageHelper.Replace(pbCover, new Bitmap(image));
                // The size is art.Length / 1024 with one decimal; for example, 153600 bytes gives
                // "150.0 KB".
                lblCover.Text = $"New front cover\n{AudioGenieGate.PictureFormatName(art)} • {image.Width}x{image.Height} • {art.Length / 1024.0:F1} KB";
            }
            catch (Exception ex) when (ex is ArgumentException or OutOfMemoryException)
            {
                // Bytes that GDI+ cannot decode throw one of these, and the dialog still opens
                // without a preview.
                lblCover.Text = "The new cover could not be shown.";
            }
        }
        else lblCover.Text = "No new cover: the file keeps its pictures.";

        // Scans the TXXX frames from 1 to count and returns the text of the first frame whose
        // description matches in any letter case; it returns "" when none matches. The caller must
        // hold the lock after analysing the file.
        static string UserText(string description)
        {
            short count = AudioGenie4.ID3V2GetFrameCount(ID3V2FRAMES.ID3F_TXXX);
            for (short f = 1; f <= count; f++)
                if (description.Equals(AudioGenie4.ID3V2GetUserTextDescription(f) ?? "", StringComparison.OrdinalIgnoreCase))
                    return AudioGenie4.ID3V2GetUserText(f) ?? "";
            return "";
        }

        // A 2.4 tag keeps the date in TDRC; a 2.3 tag in TYER with TDAT as DDMM.
        static string CurrentDate()
        {
            // Example: TDRC empty, TYER "2001" and TDAT "0503" give "2001-03-05". If TDAT is not
            // four characters long, only the year is returned.
            string tdrc = AudioGenie4.ID3V2RecordingTime, year = AudioGenie4.ID3V2Year, tdat = AudioGenie4.ID3V2Date;
            if (tdrc.Length > 0) return tdrc;
            return year.Length == 4 && tdat.Length == 4 ? $"{year}-{tdat.Substring(2)}-{tdat.Substring(0, 2)}" : year;
        }
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        if (!SaveUnderCursor)
        {
            FormPlacement.CenterOnOwner(this);
            return;
        }

        // The Write button's centre goes under the pointer, with the window kept on the pointer's screen.
        Point offset = PointToScreen(new Point(_btnOK.Left + _btnOK.Width / 2, _btnOK.Top + _btnOK.Height / 2));
        // PointToScreen gives the button centre in screen coordinates, and subtracting the
        // window's Left and Top turns it into an offset from the window's top-left corner, title
        // bar included.
        offset.Offset(-Left, -Top);
        Point cursor = Cursor.Position;
        Rectangle area = Screen.FromPoint(cursor).WorkingArea;
        // Manual keeps the CenterParent start position from overriding the Location set next.
        StartPosition = FormStartPosition.Manual;
        // Math.Min keeps the right and bottom edges inside the working area and Math.Max then
        // keeps the left and top edges inside it. Example: cursor X 1900, offset X 498, area 0 to
        // 1920, width 676 gives Min(1402, 1244) = 1244.
        Location = new Point(Math.Max(area.Left, Math.Min(cursor.X - offset.X, area.Right - Width)),
                             Math.Max(area.Top, Math.Min(cursor.Y - offset.Y, area.Bottom - Height)));
    }
}
