/*
 * Shows a batch of media files in a checkable grid, runs batch tools on the checked files, and
 * draws a detail panel for the current row. LoadFiles fills the grid and the path-keyed _files
 * dictionary; each row's Tag holds the path, and that string is the key joining rows to _files. A
 * row change calls ShowCurrentFile, which reads tags and art on a background task under the
 * AudioGenieGate.Sync lock and applies the result on the UI thread only if no newer read has
 * started; PaintDetails then draws _rows. After a tool dialog closes, RereadFileMarks refreshes
 * the grid marks in the background, and after a move FollowMovedFiles re-points rows and records
 * the moved and replaced paths that MovedFiles, ReplacedFiles and OutputFolders expose.
 */
using AudioGenie;
using RapidTagger.Convert;
using TenTec.Windows.iGridLib;

namespace RapidTagger
{
    /// <summary>
    /// Grid rows, the _files map and the detail rows are all changed on the UI thread; background
    /// work returns its results through a UI continuation or BeginInvoke.
    /// </summary>
    public class frmFileTools : ZoomForm
    {
        /// <summary>
        /// Hosts the action bar and the details panel; it is built in InitializeCard rather than in
        /// InitializeComponent.
        /// </summary>
        private RoundedCard _card;
        /// <summary>
        /// Enabled only while the current row carries a path tag.
        /// </summary>
        private FluentButton btnRemove;
        private Panel _details;
        /// <summary>
        /// Detail lines drawn in order by PaintDetails. A Header row starts a section, a row with
        /// an empty Label is a grey note, and any other row is a label and value pair.
        /// </summary>
        private readonly List<DetailRow> _rows = new List<DetailRow>();
        /// <summary>
        /// Keys are the same strings stored in the row Tags and compare ignoring case, so a path
        /// matches whatever casing it was loaded with. FollowMovedFiles re-keys entries when files
        /// move.
        /// </summary>
        private readonly Dictionary<string, VirtualMediaFile> _files = new Dictionary<string, VirtualMediaFile>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Path whose details are shown now; a row change to the same path skips the reread unless
        /// it is forced.
        /// </summary>
        private string _detailPath;
        /// <summary>
        /// Generation counter. Each detail read takes the next number, and a finished read is
        /// applied only if its number is still current, so an older, slower read never overwrites a
        /// newer one.
        /// </summary>
        private int _detailRead;
        /// <summary>
        /// Written by ReadDetails as a header label and matched by PaintDetails to place the
        /// picture, so both sides must use this same string.
        /// </summary>
        private const string ArtHeader = "Album Art";
        /// <summary>
        /// Thumbnail owned by the form; it is swapped and disposed only through ReplaceArt.
        /// </summary>
        private Bitmap _art;
        /// <summary>
        /// Tells PaintDetails what to draw beside the art section: nothing, the thumbnail, or the
        /// no-art placeholder.
        /// </summary>
        private ArtStamp _artStamp = ArtStamp.None;
        private string themeName;
        /// <summary>
        /// Bounds captured by OpenOver and reapplied in OnZoomApplied; Empty means OpenOver was not
        /// called.
        /// </summary>
        private Rectangle _openOver = Rectangle.Empty;
        private bool _openMaximized;
        /// <summary>
        /// Source of the running mark reread; starting a new reread cancels the one held here.
        /// </summary>
        private CancellationTokenSource _marksReread;
        /// <summary>
        /// These indexes must follow the column order in SetupGrid: check first, then icon, then
        /// fingerprint.
        /// </summary>
        private const int CheckColIndex = 0;
        private const int IconColIndex = 1;
        private const int FingerprintColIndex = 2;
        private const string CheckCol = "check";
        private const string ArtCol = "art";
        /// <summary>
        /// Transcode output folders, each kept once ignoring case.
        /// </summary>
        private readonly List<string> _outputFolders = new List<string>();
        /// <summary>
        /// Pairs of original path and current path for every file moved in this session; a chain of
        /// moves is collapsed into one pair.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> _moved = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Original paths of files whose rows were dropped because a moved file took over their
        /// path.
        /// </summary>
        private readonly List<string> _replaced = new List<string>();

        /// <summary>
        /// Builds the details card inside pnlBody. The constructor calls it after SetupGrid, and it
        /// must run before any row change, because ShowCurrentFile uses btnRemove and _details.
        /// </summary>
        private void InitializeCard()
        {
            _card = new RoundedCard
            {
                Dock = DockStyle.Fill,
                Inset = 8,
                ContentPadding = new Padding(12, 10, 12, 8),
                BackColor = Fluent.CardBack,
                BorderColor = Fluent.CardBorder,
                TabStop = false
            };
            pnlBody.Controls.Add(_card);

            var actions = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = Fluent.CardBack };
            btnRemove = new FluentButton
            {
                Text = "Remove from batch",
                Glyph = "\uE74D",
                Location = new Point(0, 2),
                Size = new Size(170, 32),
                Enabled = false,
                TabIndex = 0
            };
            // The button and the Delete key both lead to RemoveSelectedRows.
            btnRemove.Click += (s, e) => RemoveSelectedRows();
            actions.Controls.Add(btnRemove);

            _details = new Panel { Dock = DockStyle.Fill, BackColor = Fluent.CardBack, AutoScroll = true };
            // The details are painted, not built from controls. Resize and Scroll invalidate
            // because the paint depends on the client width and on AutoScrollPosition.
            _details.Paint += (s, e) => PaintDetails(e.Graphics);
            _details.Resize += (s, e) => _details.Invalidate();
            _details.Scroll += (s, e) => _details.Invalidate();

            // Docking follows z-order. BringToFront moves the Fill panel to the front, so it is
            // docked after the Top action bar and takes only the space left below it.
            _card.Controls.Add(_details);
            _card.Controls.Add(actions);
            _details.BringToFront();

            // The first call shows the placeholder text or the first row's details.
            gridFiles.CurRowChanged += (s, e) => ShowCurrentFile();
            ShowCurrentFile();
        }

        /// <summary>
        /// force rebuilds the details even when the current path equals the one shown, which the
        /// callers use after files have changed on disk.
        /// </summary>
        private void ShowCurrentFile(bool force = false)
        {
            var path = gridFiles.CurRow?.Tag as string;
            btnRemove.Enabled = path != null;
            // The comparison ignores case and treats two nulls as equal, so reselecting the same
            // file or having no row twice does nothing more.
            if (!force && string.Equals(path, _detailPath, StringComparison.OrdinalIgnoreCase))
                return;

            _detailPath = path;
            // The number captured here is compared with _detailRead when the background read
            // finishes.
            var read = ++_detailRead;
            _rows.Clear();
            // Drops the old thumbnail at once, so the previous file's picture never shows beside
            // the new file's rows.
            ReplaceArt(null, ArtStamp.None);

            if (path == null)
            {
                _details.Invalidate();
                return;
            }
            // These rows come from the path alone and show at once. The last row, "Reading…", is a
            // placeholder that the continuation removes.
            _rows.Add(new DetailRow("File", Path.GetFileName(path), Header: true));
            _rows.Add(new DetailRow("Folder", Path.GetDirectoryName(path) ?? "", false));
            _rows.Add(new DetailRow("Type", Path.GetExtension(path).TrimStart('.').ToUpperInvariant(), false));
            _rows.Add(new DetailRow("", "Reading…", false));
            _details.Invalidate();

            // file stays null for a path missing from _files; ReadDetails then uses only the tags
            // it reads itself.
            _files.TryGetValue(path, out var file);
            // The thumbnail size is taken here on the UI thread at the current zoom and passed to
            // the worker.
            var stampPx = UiZoom.Px(96);

            // The continuation runs on the UI synchronization context, so _rows and _art are
            // touched only on the UI thread.
            Task.Run(() => ReadDetails(path, file, stampPx))
                .ContinueWith(t =>
                {
                    // A stale or late result still owns its bitmap, so it is disposed here. A
                    // faulted task has no Result to read.
                    if (read != _detailRead || IsDisposed)
                    {
                        if (!t.IsFaulted) t.Result.Art?.Dispose();
                        return;
                    }
                    // Removes the "Reading…" placeholder. Any newer ShowCurrentFile call would
                    // have bumped the counter and returned above, so the last row is still that
                    // placeholder.
                    _rows.RemoveAt(_rows.Count - 1);
                    if (t.IsFaulted)
                        _rows.Add(new DetailRow("", "The file could not be read.", false));
                    else
                    {
                        _rows.AddRange(t.Result.Rows);
                        ReplaceArt(t.Result.Art, t.Result.Stamp);
                    }
                    _details.Invalidate();
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Takes ownership of art and disposes the previous bitmap unless it is the same object.
        /// Passing null clears the picture.
        /// </summary>
        private void ReplaceArt(Bitmap art, ArtStamp stamp)
        {
            var old = _art;
            _art = art;
            _artStamp = stamp;
            if (old != null && old != art)
                old.Dispose();
        }

        /// <summary>
        /// Header rows draw as a section title; an empty Label draws Value as a grey note across
        /// the width; otherwise Label and Value sit side by side.
        /// </summary>
        private readonly record struct DetailRow(string Label, string Value, bool Header = false);

        /// <summary>
        /// Carries the worker's output to the UI thread; whoever receives Art must dispose it.
        /// </summary>
        private readonly record struct DetailResult(List<DetailRow> Rows, Bitmap Art, ArtStamp Stamp);

        /// <summary>
        /// None draws nothing beside the art section, Picture draws the thumbnail, and NoArt draws
        /// the NoArtPicture placeholder.
        /// </summary>
        private enum ArtStamp { None, Picture, NoArt }

        /// <summary>
        /// Runs on the thread pool and touches no control. The AudioGenie getters take no path and
        /// report on the file just analyzed, so the analyze call and every read stay inside the
        /// lock on AudioGenieGate.Sync.
        /// </summary>
        private static DetailResult ReadDetails(string path, VirtualMediaFile file, int stampPx)
        {
            var rows = new List<DetailRow>();

            FileInfo info = null;
            // The FileInfo constructor throws on a malformed path; that case is reported the same
            // way as a missing file.
            try { info = new FileInfo(path); } catch { }
            if (info == null || !info.Exists)
            {
                rows.Add(new DetailRow("", "The file is missing.", false));
                return new DetailResult(rows, null, ArtStamp.None);
            }
            rows.Add(new DetailRow("Size", SizeText(info.Length), false));
            rows.Add(new DetailRow("Modified", info.LastWriteTime.ToString("g"), false));

            string audio = null, duration = null;
            string title = null, artist = null, album = null;
            string fingerprint = null, acoustId = null, ixrario = null;
            // -1 means the count was not read, either because the file was unreadable or because
            // ReadArtCount gave a negative value for the format. It keeps "not read" apart from
            // zero pictures.
            int pictures = -1;
            byte[] art = null;
            string artKind = "", artFormat = "";
            var readable = false;

            try
            {
                if (VirtualMediaFile.CanRead(path))
                    lock (AudioGenieGate.Sync)
                    {
                        var format = AudioGenie.AudioGenie4.AUDIOAnalyzeFile(path);
                        // Only a positive format id marks the file as readable; otherwise every
                        // value below stays null.
                        if (format > 0)
                        {
                            readable = true;
                            var millis = AudioGenie.AudioGenie4.AUDIOGetDurationMillis();
                            if (millis > 0)
                                duration = AudioDuration.Display(millis);
                            var bitrate = AudioGenie.AudioGenie4.AUDIOGetBitrate();
                            var sampleRate = AudioGenie.AudioGenie4.AUDIOGetSampleRate();
                            // Only the parts that are known are joined. For example, 320 kbps,
                            // 44100 Hz and a mode text give "320 kbps, 44,100 Hz" followed by the
                            // mode, with digit grouping from the current culture.
                            List<string> bits = [];
                            if (bitrate > 0) bits.Add($"{bitrate} kbps");
                            if (sampleRate > 0) bits.Add($"{sampleRate:N0} Hz");
                            var mode = AudioGenie.AudioGenie4.AUDIOGetChannelMode() ?? "";
                            if (mode.Length > 0) bits.Add(mode);
                            if (bits.Count > 0) audio = string.Join(", ", bits);

                            title = AudioGenie.AudioGenie4.AUDIOTitle;
                            artist = AudioGenie.AudioGenie4.AUDIOArtist;
                            album = AudioGenie.AudioGenie4.AUDIOAlbum;

                            pictures = VirtualMediaFile.ReadArtCount(format);
                            if (pictures > 0)
                                (art, artKind, artFormat) = ReadFirstPicture(format);

                            // TXXX frames are indexed from 1. When several frames match the same
                            // test, the last one wins.
                            var frames = AudioGenie.AudioGenie4.ID3V2GetFrameCount(ID3V2FRAMES.ID3F_TXXX);
                            for (short i = 1; i <= frames; i++)
                            {
                                var description = AudioGenie.AudioGenie4.ID3V2GetUserTextDescription(i) ?? "";
                                // The AcoustID test runs first, so a description that passes both
                                // tests is stored as the AcoustID.
                                if (FingerprintServices.IsAcoustIdFrame(description))
                                    acoustId = AudioGenie.AudioGenie4.ID3V2GetUserText(i);
                                else if (description.Equals("Ixrario Track Id", StringComparison.OrdinalIgnoreCase))
                                    ixrario = AudioGenie.AudioGenie4.ID3V2GetUserText(i);
                                else if (FingerprintServices.IsFingerprintFrame(description))
                                    fingerprint = AudioGenie.AudioGenie4.ID3V2GetUserText(i);
                            }
                        }
                    }
            }
            catch { }

            if (duration != null) rows.Add(new DetailRow("Duration", duration, false));
            if (audio != null) rows.Add(new DetailRow("Audio", audio, false));
            // Values on the loaded file take precedence over the ones read here. Or turns blanks
            // into null, so empty rows are left out.
            title = Or(file?.Title, title);
            artist = Or(file?.Artist, artist);
            album = Or(file?.Album, album);
            if (title != null) rows.Add(new DetailRow("Title", title, false));
            if (artist != null) rows.Add(new DetailRow("Artist", artist, false));
            if (album != null) rows.Add(new DetailRow("Album", album, false));
            if (!readable)
            {
                rows.Add(new DetailRow("", "The file could not be read.", false));
            }

            Bitmap preview = null;
            var stamp = ArtStamp.None;
            string pixels = null;
            // Decodes the first picture only for its pixel size and a square thumbnail of stampPx.
            // If decoding fails, stamp stays None, which later adds the "could not be decoded"
            // note.
            if (art != null && art.Length > 0)
            {
                try
                {
                    using var ms = new MemoryStream(art);
                    using var image = Image.FromStream(ms);
                    pixels = $"{image.Width:N0} × {image.Height:N0}";
                    preview = ImageHelper.Thumbnail(image, new Size(stampPx, stampPx));
                    stamp = ArtStamp.Picture;
                }
                catch
                {
                    preview = null;
                    stamp = ArtStamp.None;
                }
            }

            // MP3 is decided by the extension, not by the analyzed format.
            var isMp3 = path.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase);
            rows.Add(new DetailRow(ArtHeader, "", true));
            // Exactly one branch fills the art section: not read, count unknown for the type, no
            // pictures, or the picture details.
            if (!readable)
                rows.Add(new DetailRow("", "Not read.", false));
            else if (pictures < 0)
                rows.Add(new DetailRow("", "Not read for this file type.", false));
            else if (pictures == 0)
            {
                rows.Add(new DetailRow("Pictures", "None", false));
                // NoArt makes PaintDetails draw the placeholder picture beside this section.
                stamp = ArtStamp.NoArt;
            }
            else
            {
                rows.Add(new DetailRow("Pictures", pictures.ToString("N0"), false));
                if (artKind.Length > 0) rows.Add(new DetailRow("Kind", artKind, false));
                if (artFormat.Length > 0) rows.Add(new DetailRow("Format", artFormat, false));
                if (art != null && art.Length > 0) rows.Add(new DetailRow("Size", SizeText(art.Length), false));
                if (pixels != null) rows.Add(new DetailRow("Pixels", pixels, false));
                // stamp is still None here when pictures exist but no bytes came back or the bytes
                // failed to decode.
                if (stamp == ArtStamp.None)
                    rows.Add(new DetailRow("", "The first picture could not be decoded.", false));
                if (!isMp3)
                    rows.Add(new DetailRow("", "Erase Art takes pictures out of MP3 files only; this file keeps its art.", false));
            }

            // A non-MP3 file gets only the note; an MP3 that could not be read gets an empty
            // section.
            rows.Add(new DetailRow("Fingerprint", "", true));
            if (!isMp3)
                rows.Add(new DetailRow("", "Fingerprints are stored in MP3 files only.", false));
            else if (readable)
            {
                // A 40-character print shows as "40 characters, " followed by its first 20
                // characters and an ellipsis.
                rows.Add(new DetailRow("Chromaprint", fingerprint == null ? "None" : fingerprint.Length.ToString("N0") + " characters, " + Head(fingerprint, 20), false));
                rows.Add(new DetailRow("AcoustID", acoustId ?? "None", false));
                rows.Add(new DetailRow("Ixrario", ixrario ?? "None", false));
            }

            return new DetailResult(rows, preview, stamp);
        }

        /// <summary>
        /// Returns picture 1 with its type text and MIME text for each container the switch
        /// handles. WMA and MP4 give no type text, and OGG gives neither. It must run inside the
        /// caller's lock after AUDIOAnalyzeFile.
        /// </summary>
        private static (byte[] Art, string Kind, string Format) ReadFirstPicture(AudioFormatID format)
        {
            try
            {
                switch (format)
                {
                    case AudioFormatID.MPEG:
                        return (AudioGenie.AudioGenie4.ID3V2GetPictureArray(1),
                            AudioGenie.AudioGenie4.ID3V2GetPictureTypeText(1) ?? "",
                            AudioGenie.AudioGenie4.ID3V2GetPictureMime(1) ?? "");
                    case AudioFormatID.FLAC:
                        return (AudioGenie.AudioGenie4.FLACGetPictureArray(1),
                            AudioGenie.AudioGenie4.FLACGetPictureTypeText(1) ?? "",
                            AudioGenie.AudioGenie4.FLACGetPictureMime(1) ?? "");
                    case AudioFormatID.WMA:
                        return (AudioGenie.AudioGenie4.WMAGetPictureArray(1), "",
                            AudioGenie.AudioGenie4.WMAGetPictureMime(1) ?? "");
                    case AudioFormatID.AAC:
                    case AudioFormatID.MP4M4A:
                        return (AudioGenie.AudioGenie4.MP4GetPictureArray(1), "",
                            AudioGenie.AudioGenie4.MP4GetPictureMime(1) ?? "");
                    case AudioFormatID.OGGVORBIS:
                        // The METADATA_BLOCK_PICTURE item is handed to
                        // frmExplore.PictureBlockImage. If that yields null, the COVERART item is
                        // read as trimmed base64, and bad base64 leaves art null.
                        var art = frmExplore.PictureBlockImage(AudioGenie.AudioGenie4.OGGGetUserItem("METADATA_BLOCK_PICTURE"));
                        if (art == null)
                        {
                            var legacy = AudioGenie.AudioGenie4.OGGGetUserItem("COVERART") ?? "";
                            if (legacy.Length > 0)
                                try { art = System.Convert.FromBase64String(legacy.Trim()); } catch (FormatException) { }
                        }
                        return (art, "", "");
                }
            }
            catch { }
            // Reached for formats outside the switch and after any exception.
            return (null, "", "");
        }

        /// <summary>
        /// Or(" ", "Song") gives "Song", and Or(null, "") gives null, so callers can test the
        /// result for null alone.
        /// </summary>
        private static string Or(string first, string second)
            => string.IsNullOrWhiteSpace(first) ? (string.IsNullOrWhiteSpace(second) ? null : second) : first;

        /// <summary>
        /// Counts UTF-16 chars. "abcdef" with chars 4 gives "abcd…", while text no longer than
        /// chars is returned unchanged.
        /// </summary>
        private static string Head(string text, int chars) =>
            text.Length <= chars ? text : text.Substring(0, chars) + "…";

        /// <summary>
        /// Below 1 MiB the size is shown in KB with one decimal: 1536 gives "1.5 KB (1,536 bytes)"
        /// and 500 gives "0.5 KB". 3,145,728 gives "3.0 MB (3,145,728 bytes)".
        /// </summary>
        private static string SizeText(long bytes)
        {
            if (bytes < 1024L * 1024)
                return $"{bytes / 1024.0:0.0} KB ({bytes:N0} bytes)";
            return $"{bytes / 1048576.0:0.0} MB ({bytes:N0} bytes)";
        }

        /// <summary>
        /// Lays the rows from top to bottom with zoom-scaled sizes, then sets the scroll height
        /// from where the last row ended.
        /// </summary>
        private void PaintDetails(Graphics g)
        {
            var normal = UiZoom.Font("Segoe UI", 9f);
            var value = UiZoom.Font("Segoe UI", 9.75f);
            var header = UiZoom.Font("Segoe UI Semibold", 10.5f);
            var x = 0;
            var top = UiZoom.Px(4);
            var width = _details.ClientSize.Width;
            var lineHeight = UiZoom.Px(24);
            var labelWidth = UiZoom.Px(84);
            var picInset = UiZoom.Px(10);
            var artBox = UiZoom.Px(96);
            var valueIndent = 0;
            var belowPic = 0;
            var singleLine = TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
            // AutoScrollPosition.Y is zero or negative, so the shift lets every row be placed in
            // unscrolled content coordinates.
            g.TranslateTransform(0, _details.AutoScrollPosition.Y);
            if (_rows.Count == 0)
            {
                TextRenderer.DrawText(g, "Select a file to see its details.", value, new Rectangle(x, top, width, lineHeight), FluentStyle.Grey, singleLine);
                SetContentHeight(0);
                return;
            }
            foreach (var row in _rows)
            {
                if (row.Header)
                {
                    // A header starts below the picture if the previous art section's rows were
                    // shorter than it, and valueIndent resets so later rows return to the left
                    // edge.
                    top = Math.Max(top, belowPic);
                    valueIndent = 0;
                    // Adds the extra gap only to headers after the first.
                    if (top > UiZoom.Px(4))
                        top += picInset;
                    // The File header shows its value, the file name, while the other headers show
                    // their label.
                    var text = row.Value.Length > 0 ? row.Value : row.Label;
                    TextRenderer.DrawText(g, text, header, new Rectangle(x, top, width, lineHeight), FluentStyle.Text, singleLine);
                    top += lineHeight;
                    using (var rule = new Pen(Fluent.Divider))
                        g.DrawLine(rule, x, top, x + width, top);
                    top += UiZoom.Px(4);
                    // The picture sits left of the rows that follow the art header. Those rows are
                    // indented by artBox plus picInset, and belowPic keeps the next header below
                    // the picture.
                    if (row.Label == ArtHeader && _artStamp != ArtStamp.None)
                    {
                        var box = new Rectangle(x, top, artBox, artBox);
                        if (_artStamp == ArtStamp.Picture && _art != null)
                            g.DrawImage(_art, x + (artBox - _art.Width) / 2, top + (artBox - _art.Height) / 2, _art.Width, _art.Height);
                        else
                            NoArtPicture.Draw(g, box);
                        valueIndent = artBox + picInset;
                        belowPic = top + artBox + UiZoom.Px(4);
                    }
                }
                else if (row.Label.Length == 0)
                {
                    TextRenderer.DrawText(g, row.Value, value, new Rectangle(x + valueIndent, top, width - valueIndent, lineHeight), FluentStyle.Grey, singleLine);
                    top += lineHeight;
                }
                else
                {
                    TextRenderer.DrawText(g, row.Label, normal, new Rectangle(x + valueIndent, top, labelWidth, lineHeight), FluentStyle.Grey, singleLine);
                    // Folder values use path ellipsis, so a long path loses its middle and keeps
                    // its last folder visible.
                    var flags = row.Label == "Folder" ? (singleLine & ~TextFormatFlags.EndEllipsis) | TextFormatFlags.PathEllipsis : singleLine;
                    TextRenderer.DrawText(g, row.Value, value, new Rectangle(x + valueIndent + labelWidth, top, width - valueIndent - labelWidth, lineHeight), FluentStyle.Text, flags);
                    top += lineHeight;
                }
            }
            // Covers the case where the art section ends before its picture does.
            top = Math.Max(top, belowPic);
            SetContentHeight(top + UiZoom.Px(4));
        }

        /// <summary>
        /// Width 0 gives no horizontal scrolling. The size is assigned only when it differs, so a
        /// repaint with the same height leaves the scroll area alone.
        /// </summary>
        private void SetContentHeight(int height)
        {
            var size = new Size(0, height);
            if (_details.AutoScrollMinSize != size)
                _details.AutoScrollMinSize = size;
        }
        /// <summary>
        /// Order matters: InitializeComponent creates the controls, SetupGrid adds the columns, and
        /// InitializeCard then hooks row changes. With no settings, the theme defaults to "Dark".
        /// </summary>
        public frmFileTools()
        {
            InitializeComponent();
            themeName = SettingsManager.Current?.Theme ?? "Dark";
            SetupGrid();
            ApplyTheme();
            InitializeCard();

        }
        /// <summary>
        /// Call before showing the form. A maximized window gives its RestoreBounds, so this form
        /// gets a normal size to restore to, and the maximized state is reapplied in OnZoomApplied.
        /// </summary>
        public void OpenOver(Form window)
        {
            _openMaximized = window.WindowState == FormWindowState.Maximized;
            _openOver = _openMaximized ? window.RestoreBounds : window.Bounds;
            Icon = window.Icon;
            StartPosition = FormStartPosition.Manual;
            Location = _openOver.Location;
        }

        /// <summary>
        /// Reapplies the bounds captured by OpenOver once zoom is applied; it does nothing if
        /// OpenOver was never called.
        /// </summary>
        protected override void OnZoomApplied()
        {
            if (_openOver.IsEmpty) return;
            Bounds = _openOver;
            if (_openMaximized) WindowState = FormWindowState.Maximized;
        }

        /// <summary>
        /// "Yes" for any art count above zero, otherwise an empty cell.
        /// </summary>
        private static string ArtMark(VirtualMediaFile file) =>
            file.ArtCount > 0 ? "Yes" : "";

        /// <summary>
        /// Refreshes the Art column from the current _files state. Rows whose tag is not found are
        /// left unchanged.
        /// </summary>
        private void SetArtCells()
        {
            foreach (var row in gridFiles.Rows)
            {
                if (row.Tag is string path && _files.TryGetValue(path, out var file))
                    row.Cells[ArtCol].Value = ArtMark(file);
            }
        }

        /// <summary>
        /// Replaces the grid and _files entirely. Files without a path are skipped, every row
        /// starts checked, and a path that appears twice gets two rows while _files keeps only the
        /// last entry.
        /// </summary>
        public void LoadFiles(List<VirtualMediaFile> files, ImageList pictures)
        {
            gridFiles.ImageList = pictures;
            gridFiles.Rows.Clear();
            _files.Clear();
            foreach (var file in files)
            {
                if (string.IsNullOrEmpty(file.Path)) continue;
                _files[file.Path] = file;
                var row = gridFiles.Rows.Add();
                row.Tag = file.Path;
                row.Cells[CheckCol].Value = true;
                row.Cells["Filename"].Value = Path.GetFileName(file.Path);
                row.Cells[ArtCol].Value = ArtMark(file);
            }
            UpdateFileCount();
            if (gridFiles.Rows.Count > 0)
            {
                gridFiles.SetCurRow(0);
                gridFiles.Rows[0].Selected = true;
            }
            // Runs after the first row is selected, so the details match it.
            ShowCurrentFile();
            sbStatus.Text = $"Loaded {gridFiles.Rows.Count} files.";
        }

        /// <summary>
        /// The icon and fingerprint columns store no value; their images are supplied at draw time
        /// from the file's current indexes, so a grid Invalidate shows refreshed marks. A negative
        /// index leaves the cell without an image.
        /// </summary>
        private void GridFiles_CellDynamicContents(object sender, iGCellDynamicContentsEventArgs e)
        {
            if (e.ColIndex != IconColIndex && e.ColIndex != FingerprintColIndex) return;
            var path = gridFiles.Rows[e.RowIndex].Tag as string;
            if (path == null || !_files.TryGetValue(path, out var file)) return;
            var imageIndex = e.ColIndex == IconColIndex ? file.IconIndex : file.FingerprintIconIndex;
            if (imageIndex >= 0) e.ImageIndex = imageIndex;
        }

        /// <summary>
        /// Returns paths in grid order, only for cells whose value is the bool true.
        /// </summary>
        private List<string> CheckedPaths()
        {
            var paths = new List<string>();
            foreach (var row in gridFiles.Rows)
            {
                var cell = row.Cells[CheckCol].Value;
                if (cell is bool b && b && row.Tag is string path && !string.IsNullOrEmpty(path))
                    paths.Add(path);
            }
            return paths;
        }
        /// <summary>
        /// Returns null rather than an empty list after telling the user why; callers stop on null.
        /// </summary>
        private List<string> FilesToProcess()
        {
            var paths = CheckedPaths();
            if (paths.Count > 0)
                return paths;
            if (gridFiles.Rows.Count == 0)
                frmFancyMessage.Show("There are no files loaded to process.", "Empty List", MessageBoxButtons.OK, MessageBoxIcon.Information);
            else
                frmFancyMessage.Show("No files are checked. Check the files to process.", "No Files Checked",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            return null;
        }

        /// <summary>
        /// The first selected row decides the result: if it is unchecked, all selected rows become
        /// checked, otherwise all become unchecked. Selected rows [checked, unchecked] both end
        /// unchecked.
        /// </summary>
        private void ToggleSelectedChecks()
        {
            bool? check = null;
            foreach (var row in gridFiles.Rows)
                if (row.Selected)
                {
                    check ??= !(row.Cells[CheckCol].Value is bool b && b);
                    row.Cells[CheckCol].Value = check;
                }
            UpdateFileCount();
        }

        /// <summary>
        /// BeginUpdate batches the redraw, and finally makes sure EndUpdate runs even if a set
        /// throws.
        /// </summary>
        private void SetAllChecks(bool check)
        {
            gridFiles.BeginUpdate();
            try
            {
                foreach (var row in gridFiles.Rows) row.Cells[CheckCol].Value = check;
            }
            finally { gridFiles.EndUpdate(); }
            UpdateFileCount();
        }
        /// <summary>
        /// Started after a tool dialog closes. It cancels any earlier reread and puts the current
        /// row's file first so its details refresh early. The grid is refreshed after file 0 and
        /// every 50th file, then once more at the end unless cancelled.
        /// </summary>
        private async void RereadFileMarks(List<string> paths)
        {
            _marksReread?.Cancel();
            var cts = _marksReread = new CancellationTokenSource();
            var token = cts.Token;
            var wanted = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
            var current = gridFiles.CurRow?.Tag as string;

            var files = new List<(string Path, VirtualMediaFile File)>();
            var currentFirst = false;
            foreach (var row in gridFiles.Rows)
                if (row.Tag is string path && wanted.Contains(path) && _files.TryGetValue(path, out var file))
                {
                    // currentFirst makes sure only one entry moves to the front.
                    if (!currentFirst && string.Equals(path, current, StringComparison.OrdinalIgnoreCase))
                    {
                        files.Insert(0, (path, file));
                        currentFirst = true;
                    }
                    else
                        files.Add((path, file));
                }

            await Task.Run(() =>
            {
                // Cancellation is checked between files; a RereadMarks call already running is not
                // interrupted.
                for (var i = 0; i < files.Count && !token.IsCancellationRequested; i++)
                {
                    files[i].File.RereadMarks(files[i].Path);

                    var first = i == 0;
                    // Posts after indexes 0, 50, 100 and so on. first only marks the post that
                    // also refreshes the details.
                    if (first || i % 50 == 0)
                        if (IsHandleCreated && !IsDisposed)
                            try
                            {
                                BeginInvoke(new Action(() =>
                                {
                                    if (IsDisposed || token.IsCancellationRequested)
                                        return;
                                    SetArtCells();
                                    gridFiles.Invalidate();
                                    // Forces a detail refresh only when index 0 is the current
                                    // row's file.
                                    if (first && currentFirst)
                                        ShowCurrentFile(true);
                                }));
                            }
                            catch (InvalidOperationException) { }
                }
            });

            // Clears the field only if no newer reread has replaced it.
            if (_marksReread == cts)
                _marksReread = null;
            cts.Dispose();
            // A cancelled reread skips the final refresh and leaves it to the reread that
            // cancelled it.
            if (!IsDisposed && !token.IsCancellationRequested)
            {
                SetArtCells();
                gridFiles.Invalidate();
                ShowCurrentFile(true);
            }
        }

        /// <summary>
        /// Cancelling stops further UI posts from a running reread, and the thumbnail is released
        /// here.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _marksReread?.Cancel();
            ReplaceArt(null, ArtStamp.None);
            base.OnFormClosed(e);
        }
        /// <summary>
        /// One row with nothing checked shows "1 file, 0 checked"; three rows show "3 files, …".
        /// </summary>
        private void UpdateFileCount()
        {
            sbFileCount.Text = $"{gridFiles.Rows.Count} file{(gridFiles.Rows.Count != 1 ? "s" : "")}, {CheckedPaths().Count} checked";
        }
        /// <summary>
        /// Adds the columns in the order check, icon, fingerprint, Filename, art, which the index
        /// constants rely on.
        /// </summary>
        private void SetupGrid()
        {
            gridFiles.RowMode = true;
            gridFiles.SelectionMode = iGSelectionMode.MultiExtended;
            gridFiles.DefaultRow.Height = 30;

            var check = gridFiles.Cols.Add(CheckCol, "");
            check.Width = 28;
            check.SortType = iGSortType.None;
            check.CellStyle ??= new iGCellStyle();
            check.CellStyle.Type = iGCellType.Check;
            check.CellStyle.ImageAlign = iGContentAlignment.MiddleCenter;
            // One click toggles the box without first entering edit mode.
            check.CellStyle.SingleClickEdit = iGBool.True;

            // Refreshes the count once a check edit is committed.
            gridFiles.AfterCommitEdit += (s, e) => { if (e.ColIndex == CheckColIndex) UpdateFileCount(); };

            btnCheckAll.Click += (s, e) => SetAllChecks(true);
            btnCheckNone.Click += (s, e) => SetAllChecks(false);

            foreach (var (name, width) in new[] { ("icon", 32), ("fingerprint", 24) })
            {
                var icon = gridFiles.Cols.Add(name, "");
                icon.Width = width;
                icon.SortType = iGSortType.None;
                icon.CellStyle ??= new iGCellStyle();
                icon.CellStyle.ImageAlign = iGContentAlignment.MiddleCenter;
            }
            gridFiles.Cols.Add("Filename", "Filename").Width = 214;
            gridFiles.Cols.Add(ArtCol, "Art").Width = 36;
            gridFiles.CellDynamicContents += GridFiles_CellDynamicContents;

            GridExtensions.ApplyGlobalSelectionStyle(gridFiles);
            // Delete removes the selected rows and Space toggles their checks; Handled keeps the
            // grid from acting on these keys itself.
            gridFiles.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Delete)
                {
                    e.Handled = true;
                    RemoveSelectedRows();
                }
                else if (e.KeyCode == Keys.Space)
                {
                    e.Handled = true;
                    ToggleSelectedChecks();
                }
            };
        }
        /// <summary>
        /// Removes grid rows only; their entries stay in _files. Rows go from the highest index
        /// down, so the lower indexes stay valid. With rows 2 and 5 of 8 selected, 6 remain and row
        /// min(2, 5) = 2 becomes current.
        /// </summary>
        private void RemoveSelectedRows()
        {
            var indexes = new List<int>();
            for (var i = 0; i < gridFiles.Rows.Count; i++)
                if (gridFiles.Rows[i].Selected) indexes.Add(i);
            if (indexes.Count == 0) return;

            gridFiles.BeginUpdate();
            try
            {
                for (var i = indexes.Count - 1; i >= 0; i--)
                    gridFiles.Rows.RemoveAt(indexes[i]);
            }
            finally { gridFiles.EndUpdate(); }

            if (gridFiles.Rows.Count > 0)
            {
                var next = Math.Min(indexes[0], gridFiles.Rows.Count - 1);
                gridFiles.SetCurRow(next);
                gridFiles.Rows[next].Selected = true;
            }
            // A new current row has a different path, so its details load.
            ShowCurrentFile();
            UpdateFileCount();
            sbStatus.Text = $"Removed {indexes.Count} file{(indexes.Count != 1 ? "s" : "")} from the list.";
        }

        /// <summary>
        /// "Dark" and "Light" get fixed palettes, and any other name gets system colors. The
        /// form-wide colors at the end are shared by all three branches.
        /// </summary>
        private void ApplyTheme()
        {
            Color bgColor, fgColor, txtBgColor, txtFgColor, btnBgColor;

            if (themeName == "Dark")
            {
                bgColor = Color.FromArgb(30, 30, 30);
                fgColor = Color.FromArgb(220, 220, 220);
                txtBgColor = Color.FromArgb(48, 48, 48);
                txtFgColor = fgColor;
                btnBgColor = Color.FromArgb(60, 60, 60);
                pnlRibbon.BackColor = Color.FromArgb(40, 40, 40);
                pnlRibbon.ForeColor = fgColor;
                // Removing before adding keeps exactly one Paint handler, however often the theme
                // is applied.
                pnlRibbon.Paint -= PnlRibbon_Paint;
                pnlRibbon.Paint += PnlRibbon_Paint;

                statusStrip1.BackColor = Color.FromArgb(40, 40, 40);
                statusStrip1.ForeColor = fgColor;
                sbStatus.ForeColor = fgColor;
                sbFileCount.ForeColor = fgColor;

                gridFiles.BackColor = Color.FromArgb(48, 48, 48);
                gridFiles.ForeColor = fgColor;
                gridFiles.Header.BackColor = Color.FromArgb(50, 50, 50);
                gridFiles.Header.ForeColor = fgColor;
                splitter1.BackColor = Color.FromArgb(60, 60, 60);

                pnlBody.BackColor = bgColor;
                pnlBody.ForeColor = fgColor;

                ApplyThemeToControls(pnlRibbonContent, bgColor, fgColor, txtBgColor, txtFgColor, btnBgColor);
                ApplyThemeToControls(pnlBody, bgColor, fgColor, txtBgColor, txtFgColor, btnBgColor);
            }
            else if (themeName == "Light")
            {
                bgColor = Color.FromArgb(245, 245, 245);
                fgColor = Color.FromArgb(30, 30, 30);
                txtBgColor = Color.White;
                txtFgColor = fgColor;
                btnBgColor = Color.FromArgb(230, 230, 230);
                pnlRibbon.BackColor = Color.FromArgb(252, 252, 252);
                pnlRibbon.ForeColor = fgColor;
                pnlRibbon.Paint -= PnlRibbon_Paint;
                pnlRibbon.Paint += PnlRibbon_Paint;

                statusStrip1.BackColor = Color.FromArgb(252, 252, 252);
                statusStrip1.ForeColor = fgColor;
                sbStatus.ForeColor = fgColor;
                sbFileCount.ForeColor = fgColor;

                gridFiles.BackColor = Color.White;
                gridFiles.ForeColor = fgColor;
                gridFiles.Header.BackColor = SystemColors.Control;
                gridFiles.Header.ForeColor = fgColor;
                splitter1.BackColor = Color.FromArgb(218, 218, 218);

                pnlBody.BackColor = bgColor;
                pnlBody.ForeColor = fgColor;

                ApplyThemeToControls(pnlRibbonContent, bgColor, fgColor, txtBgColor, txtFgColor, btnBgColor);
                ApplyThemeToControls(pnlBody, bgColor, fgColor, txtBgColor, txtFgColor, btnBgColor);
            }
            else
            {
                bgColor = SystemColors.Control;
                fgColor = SystemColors.ControlText;
                txtBgColor = SystemColors.Window;
                txtFgColor = SystemColors.WindowText;
                btnBgColor = SystemColors.Control;
                pnlRibbon.BackColor = SystemColors.Control;
                pnlRibbon.ForeColor = SystemColors.ControlText;
                pnlRibbon.Paint -= PnlRibbon_Paint;
                pnlRibbon.Paint += PnlRibbon_Paint;
                statusStrip1.BackColor = SystemColors.Control;
                statusStrip1.ForeColor = SystemColors.ControlText;
                sbStatus.ForeColor = SystemColors.ControlText;
                sbFileCount.ForeColor = SystemColors.ControlText;
                gridFiles.BackColor = SystemColors.Window;
                gridFiles.ForeColor = SystemColors.WindowText;
                gridFiles.Header.BackColor = SystemColors.Control;
                gridFiles.Header.ForeColor = SystemColors.WindowText;
                splitter1.BackColor = SystemColors.ControlDark;
                pnlBody.BackColor = SystemColors.Control;
                pnlBody.ForeColor = SystemColors.ControlText;
                ApplyThemeToControls(pnlRibbonContent, bgColor, fgColor, txtBgColor, txtFgColor, btnBgColor);
                ApplyThemeToControls(pnlBody, bgColor, fgColor, txtBgColor, txtFgColor, btnBgColor);
            }

            BackColor = bgColor;
            ForeColor = fgColor;
            pnlChecks.BackColor = bgColor;
        }

        /// <summary>
        /// Draws a one-pixel divider along the ribbon's bottom edge in the theme's line color.
        /// </summary>
        private void PnlRibbon_Paint(object sender, PaintEventArgs e)
        {
            Color lineColor;
            if (themeName == "Dark")
                lineColor = Color.FromArgb(60, 60, 60);
            else if (themeName == "Light")
                lineColor = Color.FromArgb(218, 218, 218);
            else
                lineColor = SystemColors.ControlDark;

            using var pen = new Pen(lineColor);
            e.Graphics.DrawLine(pen, 0, pnlRibbon.Height - 1, pnlRibbon.Width, pnlRibbon.Height - 1);
        }

        /// <summary>
        /// Walks the control tree and colors each control by its type. Buttons use system style
        /// under "Classic", and flat style otherwise, with dark hover colors for "Dark" and light
        /// ones for any other theme.
        /// </summary>
        private void ApplyThemeToControls(Control parent, Color bg, Color fg, Color txtBg, Color txtFg, Color btnBg)
        {
            foreach (Control ctl in parent.Controls)
            {
                if (ctl is Button btn)
                {
                    btn.BackColor = btnBg;
                    btn.ForeColor = txtFg;
                    if (themeName == "Classic")
                    {
                        btn.FlatStyle = FlatStyle.System;
                        btn.UseVisualStyleBackColor = true;
                    }
                    else
                    {
                        btn.FlatStyle = FlatStyle.Flat;
                        btn.UseVisualStyleBackColor = false;
                        btn.FlatAppearance.BorderColor = themeName == "Dark" ? Color.FromArgb(80, 80, 80) : Color.DarkGray;
                        btn.FlatAppearance.MouseOverBackColor = themeName == "Dark" ? Color.FromArgb(80, 80, 80) : Color.FromArgb(210, 210, 210);
                        btn.FlatAppearance.MouseDownBackColor = themeName == "Dark" ? Color.FromArgb(100, 100, 100) : Color.FromArgb(190, 190, 190);
                    }
                }
                else if (ctl is TextBox || ctl is RichTextBox || ctl is ListBox || ctl is ComboBox)
                {
                    ctl.BackColor = txtBg;
                    ctl.ForeColor = txtFg;
                }
                else if (ctl is Label lbl)
                {
                    lbl.ForeColor = fg;
                }
                else if (ctl is Panel || ctl is GroupBox || ctl is SplitContainer)
                {
                    ctl.BackColor = bg;
                    ctl.ForeColor = fg;
                }

                // A SplitContainer is entered through its two panels; any other control with
                // children is entered directly.
                if (ctl is SplitContainer sc)
                {
                    ApplyThemeToControls(sc.Panel1, bg, fg, txtBg, txtFg, btnBg);
                    ApplyThemeToControls(sc.Panel2, bg, fg, txtBg, txtFg, btnBg);
                }
                else if (ctl.HasChildren)
                {
                    ApplyThemeToControls(ctl, bg, fg, txtBg, txtFg, btnBg);
                }
            }
        }

        /// <summary>
        /// Stops if no files are checked or the dialog is not confirmed; the progress dialog runs
        /// the work modally before the marks are reread.
        /// </summary>
        private void btnFingerprints_Click(object sender, EventArgs e)
        {
            var paths = FilesToProcess();
            if (paths == null) return;

            using (var analyzeDlg = new frmToolAnalyze(paths.Count))
            {
                if (analyzeDlg.ShowDialog(this) != DialogResult.OK) return;
                using var progress = new frmToolProgress(paths, analyzeDlg.SaveFingerprint, analyzeDlg.SaveAcoustId, analyzeDlg.UseIxrario);
                progress.ShowDialog(this);
                // RereadFileMarks returns at its first await, so disposing the dialogs does not
                // affect it.
                RereadFileMarks(paths);
            }
        }

        private void btnEraseFingerprints_Click(object sender, EventArgs e)
        {
            var paths = FilesToProcess();
            if (paths == null) return;

            using (var confirmDlg = new frmToolEraseConfirm(paths.Count))
            {
                if (confirmDlg.ShowDialog(this) != DialogResult.OK) return;
                using var progress = new frmToolEraseProgress(paths, confirmDlg.EraseChromaprint, confirmDlg.EraseAcoustId, confirmDlg.EraseIxrarioId);
                progress.ShowDialog(this);
                RereadFileMarks(paths);
            }
        }

        /// <summary>
        /// Marks are not reread here because the outputs go to a folder; that folder is recorded
        /// once, ignoring case.
        /// </summary>
        private void btnTranscode_Click(object sender, EventArgs e)
        {
            var paths = FilesToProcess();
            if (paths == null) return;

            using var transcode = new frmTranscode(paths);
            transcode.ShowDialog(this);
            var folder = transcode.OutputFolder;
            if (folder != null && !_outputFolders.Contains(folder, StringComparer.OrdinalIgnoreCase))
                _outputFolders.Add(folder);
        }

        public IReadOnlyList<string> OutputFolders => _outputFolders;
        private void btnEraseArt_Click(object sender, EventArgs e)
        {
            var paths = FilesToProcess();
            if (paths == null) return;

            using (var confirmDlg = new frmEraseArt(paths))
            {
                if (confirmDlg.ShowDialog(this) != DialogResult.OK) return;

                using var progress = new frmEraseArtProgress(paths);
                progress.ShowDialog(this);
                RereadFileMarks(paths);
            }
        }

        private void btnCopyFiles_Click(object sender, EventArgs e) => CopyOrMoveFiles(move: false);

        private void btnMoveFiles_Click(object sender, EventArgs e) => CopyOrMoveFiles(move: true);

        /// <summary>
        /// Pairs each checked path with its loaded file, or null when the path is not in _files.
        /// </summary>
        private List<FileRelocation.Item> ItemsToProcess()
        {
            var paths = FilesToProcess();
            if (paths == null) return null;

            var items = new List<FileRelocation.Item>(paths.Count);
            foreach (var path in paths)
                items.Add(new FileRelocation.Item(path, _files.TryGetValue(path, out var file) ? file : null));
            return items;
        }

        /// <summary>
        /// Options are copied out before the dialog is disposed, and a cancelled dialog stops the
        /// run.
        /// </summary>
        private void CopyOrMoveFiles(bool move)
        {
            var items = ItemsToProcess();
            if (items == null) return;

            FileRelocation.Options options;
            using (var dialog = new frmCopyMoveFiles(items, move))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                options = dialog.Options;
            }
            RunCopyMove(items, options);
        }

        /// <summary>
        /// The Moved list is copied before the progress dialog is disposed. Only moves are
        /// followed; copies leave the grid unchanged.
        /// </summary>
        private void RunCopyMove(List<FileRelocation.Item> items, FileRelocation.Options options)
        {
            List<KeyValuePair<string, string>> moved;
            using (var progress = new frmCopyMoveProgress(items, options))
            {
                progress.ShowDialog(this);
                moved = new List<KeyValuePair<string, string>>(progress.Moved);
            }
            if (moved.Count > 0)
                FollowMovedFiles(moved);
        }

        public IReadOnlyList<KeyValuePair<string, string>> MovedFiles => _moved;

        public IReadOnlyList<string> ReplacedFiles => _replaced;

        /// <summary>
        /// For each source and destination pair, it drops any other row already at the destination,
        /// renames rows at the source, re-keys _files, and updates the move history in _moved and
        /// _replaced.
        /// </summary>
        private void FollowMovedFiles(List<KeyValuePair<string, string>> moved)
        {
            gridFiles.BeginUpdate();
            try
            {
                foreach (var move in moved)
                {
                    var source = move.Key;
                    var path = move.Value;

                    // Walks backwards so RemoveAt does not shift rows still to be checked.
                    for (var i = gridFiles.Rows.Count - 1; i >= 0; i--)
                    {
                        // A row equal to the source is kept, so a file moved onto its own path is
                        // not treated as replaced.
                        if (gridFiles.Rows[i].Tag is string replaced
                            && replaced.Equals(path, StringComparison.OrdinalIgnoreCase)
                            && !replaced.Equals(source, StringComparison.OrdinalIgnoreCase))
                        {
                            gridFiles.Rows.RemoveAt(i);
                            var replacedOrigin = replaced;
                            // If the replaced file had itself been moved here earlier, its
                            // original path is recorded and its move pair is dropped, since that
                            // file no longer exists.
                            var earlier = _moved.FindLastIndex(m => m.Value.Equals(replaced, StringComparison.OrdinalIgnoreCase));
                            if (earlier >= 0)
                            {
                                replacedOrigin = _moved[earlier].Key;
                                _moved.RemoveAt(earlier);
                            }
                            if (!_replaced.Contains(replacedOrigin, StringComparer.OrdinalIgnoreCase))
                                _replaced.Add(replacedOrigin);
                        }
                    }
                    // Clears the replaced file's entry before the moved file takes over this key.
                    _files.Remove(path);
                    foreach (var row in gridFiles.Rows)
                        if (row.Tag is string current && current.Equals(source, StringComparison.OrdinalIgnoreCase))
                        {
                            row.Tag = path;
                            row.Cells["Filename"].Value = Path.GetFileName(path);
                        }
                    // The same file object moves to the new key.
                    if (_files.Remove(source, out var file))
                        _files[path] = file;

                    // Collapses chains: with (A, B) already recorded, a move B to C replaces it
                    // with (A, C).
                    var origin = source;
                    var recorded = _moved.FindLastIndex(m => m.Value.Equals(source, StringComparison.OrdinalIgnoreCase));
                    if (recorded >= 0)
                    {
                        origin = _moved[recorded].Key;
                        _moved.RemoveAt(recorded);
                    }
                    _moved.Add(new KeyValuePair<string, string>(origin, path));
                }
            }
            finally { gridFiles.EndUpdate(); }

            // If the current row was removed, the first row becomes current.
            if (gridFiles.CurRow == null && gridFiles.Rows.Count > 0)
            {
                gridFiles.SetCurRow(0);
                gridFiles.Rows[0].Selected = true;
            }
            UpdateFileCount();
            // Forced so the details are reread for the files at their new locations.
            ShowCurrentFile(true);
            sbStatus.Text = $"Moved {moved.Count} file{(moved.Count != 1 ? "s" : "")}.";
        }

        private System.ComponentModel.IContainer components;
        private Panel pnlRibbon;
        private TableLayoutPanel pnlRibbonContent;
        private FluentButton btnFingerprints;
        private FluentButton btnEraseFingerprints;
        private Panel pnlChecks;
        private FluentButton btnCheckAll;
        private FluentButton btnCheckNone;
        private FluentStatusStrip statusStrip1;
        private ToolStripStatusLabel sbStatus;
        private ToolStripStatusLabel sbFileCount;
        private iGrid gridFiles;
        private Splitter splitter1;
        private Panel pnlBody;
        private Panel pnlSepTranscode;
        private FluentButton btnTranscode;
        private Panel pnlSepEraseArt;
        private FluentButton btnEraseArt;
        private Panel pnlSepCopyMove;
        private FluentButton btnCopyFiles;
        private FluentButton btnMoveFiles;

        /// <summary>
        /// Disposes the designer components; the thumbnail is released in OnFormClosed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Ribbon and checks bar dock to the top, the status strip to the bottom, the grid to the
        /// left with a splitter, and pnlBody fills the rest. Controls are added in reverse, so the
        /// Fill body is docked last. The ribbon's last percent column takes any spare width.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            pnlRibbon = new Panel();
            pnlRibbonContent = new TableLayoutPanel();
            btnFingerprints = new FluentButton();
            btnEraseFingerprints = new FluentButton();
            pnlSepTranscode = new Panel();
            btnTranscode = new FluentButton();
            pnlSepEraseArt = new Panel();
            btnEraseArt = new FluentButton();
            pnlSepCopyMove = new Panel();
            btnCopyFiles = new FluentButton();
            btnMoveFiles = new FluentButton();
            pnlChecks = new Panel();
            btnCheckAll = new FluentButton();
            btnCheckNone = new FluentButton();
            statusStrip1 = new FluentStatusStrip();
            sbStatus = new ToolStripStatusLabel();
            sbFileCount = new ToolStripStatusLabel();
            gridFiles = new iGrid();
            splitter1 = new Splitter();
            pnlBody = new Panel();
            statusStrip1.SuspendLayout();
            SuspendLayout();

            pnlRibbon.Controls.Add(pnlRibbonContent);
            pnlRibbon.Dock = DockStyle.Top;
            pnlRibbon.Location = new Point(0, 0);
            pnlRibbon.Name = "pnlRibbon";
            pnlRibbon.Padding = new Padding(8, 6, 8, 6);
            pnlRibbon.Size = new Size(950, 80);
            pnlRibbon.TabIndex = 0;

            pnlRibbonContent.ColumnCount = 10;
            pnlRibbonContent.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170f));
            pnlRibbonContent.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 10f));
            pnlRibbonContent.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190f));
            pnlRibbonContent.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150f));
            pnlRibbonContent.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 10f));
            pnlRibbonContent.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120f));
            pnlRibbonContent.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 10f));
            pnlRibbonContent.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130f));
            pnlRibbonContent.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130f));
            pnlRibbonContent.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            pnlRibbonContent.Controls.Add(btnTranscode, 0, 0);
            pnlRibbonContent.Controls.Add(pnlSepTranscode, 1, 0);
            pnlRibbonContent.Controls.Add(btnFingerprints, 2, 0);
            pnlRibbonContent.Controls.Add(btnEraseFingerprints, 3, 0);
            pnlRibbonContent.Controls.Add(pnlSepEraseArt, 4, 0);
            pnlRibbonContent.Controls.Add(btnEraseArt, 5, 0);
            pnlRibbonContent.Controls.Add(pnlSepCopyMove, 6, 0);
            pnlRibbonContent.Controls.Add(btnCopyFiles, 7, 0);
            pnlRibbonContent.Controls.Add(btnMoveFiles, 8, 0);
            pnlRibbonContent.Dock = DockStyle.Fill;
            pnlRibbonContent.Location = new Point(8, 6);
            pnlRibbonContent.Name = "pnlRibbonContent";
            pnlRibbonContent.RowCount = 1;
            pnlRibbonContent.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            pnlRibbonContent.Size = new Size(934, 68);
            pnlRibbonContent.TabIndex = 0;

            btnFingerprints.Dock = DockStyle.Fill;
            btnFingerprints.Location = new Point(3, 3);
            btnFingerprints.Name = "btnFingerprints";
            btnFingerprints.Size = new Size(194, 62);
            btnFingerprints.TabIndex = 1;
            btnFingerprints.Text = "Generate Audio Fingerprints";
            btnFingerprints.UseVisualStyleBackColor = true;
            btnFingerprints.Click += btnFingerprints_Click;

            btnEraseFingerprints.Dock = DockStyle.Fill;
            btnEraseFingerprints.Location = new Point(203, 3);
            btnEraseFingerprints.Name = "btnEraseFingerprints";
            btnEraseFingerprints.Size = new Size(194, 62);
            btnEraseFingerprints.TabIndex = 2;
            btnEraseFingerprints.Text = "Erase Fingerprints";
            btnEraseFingerprints.UseVisualStyleBackColor = true;
            btnEraseFingerprints.Click += btnEraseFingerprints_Click;

            pnlSepTranscode.Dock = DockStyle.Fill;
            pnlSepTranscode.Location = new Point(403, 3);
            pnlSepTranscode.Name = "pnlSepTranscode";
            pnlSepTranscode.Size = new Size(4, 62);
            pnlSepTranscode.TabIndex = 3;

            btnTranscode.Dock = DockStyle.Fill;
            btnTranscode.Location = new Point(413, 3);
            btnTranscode.Name = "btnTranscode";
            btnTranscode.Size = new Size(194, 62);
            btnTranscode.TabIndex = 4;
            btnTranscode.Text = "Transcode Audio Files";
            btnTranscode.UseVisualStyleBackColor = true;
            btnTranscode.Click += btnTranscode_Click;

            pnlSepEraseArt.Dock = DockStyle.Fill;
            pnlSepEraseArt.Location = new Point(613, 3);
            pnlSepEraseArt.Name = "pnlSepEraseArt";
            pnlSepEraseArt.Size = new Size(4, 62);
            pnlSepEraseArt.TabIndex = 5;

            btnEraseArt.Dock = DockStyle.Fill;
            btnEraseArt.Location = new Point(623, 3);
            btnEraseArt.Name = "btnEraseArt";
            btnEraseArt.Size = new Size(194, 62);
            btnEraseArt.TabIndex = 6;
            btnEraseArt.Text = "Erase Art";
            btnEraseArt.UseVisualStyleBackColor = true;
            btnEraseArt.Click += btnEraseArt_Click;

            pnlSepCopyMove.Dock = DockStyle.Fill;
            pnlSepCopyMove.Location = new Point(673, 3);
            pnlSepCopyMove.Name = "pnlSepCopyMove";
            pnlSepCopyMove.Size = new Size(4, 62);
            pnlSepCopyMove.TabIndex = 7;

            btnCopyFiles.Dock = DockStyle.Fill;
            btnCopyFiles.Location = new Point(683, 3);
            btnCopyFiles.Name = "btnCopyFiles";
            btnCopyFiles.Size = new Size(124, 62);
            btnCopyFiles.TabIndex = 8;
            btnCopyFiles.Text = "Copy Files";
            btnCopyFiles.UseVisualStyleBackColor = true;
            btnCopyFiles.Click += btnCopyFiles_Click;

            btnMoveFiles.Dock = DockStyle.Fill;
            btnMoveFiles.Location = new Point(813, 3);
            btnMoveFiles.Name = "btnMoveFiles";
            btnMoveFiles.Size = new Size(124, 62);
            btnMoveFiles.TabIndex = 9;
            btnMoveFiles.Text = "Move Files";
            btnMoveFiles.UseVisualStyleBackColor = true;
            btnMoveFiles.Click += btnMoveFiles_Click;

            statusStrip1.Items.AddRange(new ToolStripItem[] { sbStatus, sbFileCount });
            statusStrip1.Location = new Point(0, 528);
            statusStrip1.Name = "statusStrip1";
            statusStrip1.Size = new Size(950, 22);
            statusStrip1.TabIndex = 1;
            statusStrip1.Text = "statusStrip1";

            sbStatus.Name = "sbStatus";
            sbStatus.Size = new Size(39, 17);
            sbStatus.Text = "Ready";
            sbStatus.Spring = true;
            sbStatus.TextAlign = ContentAlignment.MiddleLeft;

            sbFileCount.Name = "sbFileCount";
            sbFileCount.Size = new Size(44, 17);
            sbFileCount.Text = "0 files";
            sbFileCount.TextAlign = ContentAlignment.MiddleRight;

            pnlChecks.Controls.Add(btnCheckAll);
            pnlChecks.Controls.Add(btnCheckNone);
            pnlChecks.Dock = DockStyle.Top;
            pnlChecks.Location = new Point(0, 80);
            pnlChecks.Name = "pnlChecks";
            pnlChecks.Size = new Size(950, 37);
            pnlChecks.TabIndex = 5;

            btnCheckAll.Location = new Point(8, 6);
            btnCheckAll.Name = "btnCheckAll";
            btnCheckAll.Size = new Size(90, 25);
            btnCheckAll.TabIndex = 0;
            btnCheckAll.Text = "Check All";

            btnCheckNone.Location = new Point(104, 6);
            btnCheckNone.Name = "btnCheckNone";
            btnCheckNone.Size = new Size(90, 25);
            btnCheckNone.TabIndex = 1;
            btnCheckNone.Text = "Check None";

            gridFiles.Dock = DockStyle.Left;
            gridFiles.Location = new Point(0, 117);
            gridFiles.Name = "gridFiles";
            gridFiles.Size = new Size(364, 411);
            gridFiles.TabIndex = 2;

            splitter1.Location = new Point(364, 117);
            splitter1.Name = "splitter1";
            splitter1.Size = new Size(4, 411);
            splitter1.TabIndex = 3;
            splitter1.TabStop = false;

            pnlBody.Dock = DockStyle.Fill;
            pnlBody.Location = new Point(368, 117);
            pnlBody.Name = "pnlBody";
            pnlBody.Size = new Size(582, 411);
            pnlBody.TabIndex = 4;

            AutoScaleDimensions = new SizeF(7f, 15f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(950, 550);
            Controls.Add(pnlBody);
            Controls.Add(splitter1);
            Controls.Add(gridFiles);
            Controls.Add(statusStrip1);
            Controls.Add(pnlChecks);
            Controls.Add(pnlRibbon);
            Name = "frmFileTools";
            Text = "File Batch Tools";
            StartPosition = FormStartPosition.CenterParent;
            statusStrip1.ResumeLayout(false);
            statusStrip1.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
