using BpmGenie.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using OBBETIX.VideoPlayer;
using AudioGenie;
using TenTec.Windows.iGridLib;

namespace RapidTagger
{
    /// <summary>
    /// Container management: format tags panel, fluent grid, icon utilities.
    /// </summary>
    public partial class frmExplore : ZoomForm
    {
        /// <summary>
        /// Every present tag of the current file rendered for the compact
        /// detail card: Vorbis comments, WMA attributes, or MP4's tags under
        /// the editor's field labels. Empty list = nothing readable.
        /// </summary>
        /// <param name="format">The managed file format.</param>
        /// <param name="kind">Out: the card's kind line ("Vorbis comment",
        /// "WMA attributes", "MP4 tags") — empty when nothing was read.</param>
        private static List<string> ReadFormatTags(AudioFormatID format, out string kind)
        {
            var lines = new List<string>();
            kind = "";
            switch (format)
            {
                case AudioFormatID.FLAC:
                    kind = "Vorbis comment";
                    AddItems(lines, AudioGenie4.FLACGetItemKeys(), AudioGenie4.FLACGetUserItem);
                    break;
                case AudioFormatID.OGGVORBIS:
                    kind = "Vorbis comment";
                    AddItems(lines, AudioGenie4.OGGGetItemKeys(), AudioGenie4.OGGGetUserItem);
                    break;
                case AudioFormatID.WMA:
                    kind = "WMA attributes";
                    AddItems(lines, AudioGenie4.WMAGetItemKeys(), AudioGenie4.WMAGetUserItem);
                    break;
                case AudioFormatID.AAC:
                case AudioFormatID.MP4M4A:
                    kind = "MP4 tags";
                    Add(lines, "Title", AudioGenie4.MP4Title);
                    Add(lines, "Artist", AudioGenie4.MP4Artist);
                    Add(lines, "Album Artist", AudioGenie4.MP4GetTextFrame(MP4FRAMES.MP4_ALBUMARTIST));
                    Add(lines, "Album", AudioGenie4.MP4Album);
                    Add(lines, "Date", AudioGenie4.MP4Date);
                    Add(lines, "Track", AudioGenie4.MP4Track);
                    Add(lines, "Disc", AudioGenie4.MP4GetTextFrame(MP4FRAMES.MP4_DISCNUMBER));
                    Add(lines, "Genre", AudioGenie4.MP4Genre);
                    Add(lines, "Composer", AudioGenie4.MP4Composer);
                    Add(lines, "BPM", AudioGenie4.MP4BeatsPerMinute);
                    Add(lines, "Comment", AudioGenie4.MP4Comment);
                    Add(lines, "Encoder", AudioGenie4.MP4Encoder);
                    break;
            }
            return lines;
        }

        /// <summary>One "Field: value" display line, skipping empty values
        /// and flattening embedded line breaks.</summary>
        private static void Add(List<string> lines, string field, string value)
        {
            // Null, empty and whitespace-only values add no line.
            if (string.IsNullOrWhiteSpace(value)) return;
            var v = value.Trim().Replace("\r", " ").Replace("\n", " ");
            // Values over 200 characters are cut to 200 and end with an ellipsis.
            lines.Add(field + ": " + (v.Length > 200 ? v[..200] + "…" : v));
        }

        /// <summary>Known fields first (presentation names, in KnownFields'
        /// order), then the file's other tags.</summary>
        private static void AddItems(List<string> lines, string keys, Func<string, string> value)
        {
            // An empty or null key list adds nothing.
            if (string.IsNullOrEmpty(keys)) return;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var known = new List<(int Order, string Line)>();
            var other = new List<string>();
            // Keys are split on any of these separators and empty pieces are dropped.
            foreach (var raw in keys.Split(new[] { ',', ';', '|', '\r', '\n', '\0' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var key = raw.Trim();
                // Keys compare case-insensitively, so a key repeated in another case is listed
                // once.
                if (key.Length == 0 || !seen.Add(key)) continue;
                // Embedded cover art already has its own preview — skip it.
                if (key.Equals("METADATA_BLOCK_PICTURE", StringComparison.OrdinalIgnoreCase) ||
                    key.Equals("COVERART", StringComparison.OrdinalIgnoreCase) ||
                    key.StartsWith("WM/Picture", StringComparison.OrdinalIgnoreCase))
                    continue;
                var v = value(key) ?? "";
                // A long value with no space shows as its length, e.g. "[1,024 chars]", so one
                // unbroken string cannot fill the card.
                if (v.Length > 60 && !v.Contains(' ')) v = $"[{v.Length:N0} chars]"; // hash / blob
                // A match with KnownFields gives its index, which sets the sort order and swaps in
                // the label.
                var idx = Array.FindIndex(KnownFields, f => f.Field.Equals(key, StringComparison.OrdinalIgnoreCase));
                // Add drops a blank value, so line stays empty and the key is skipped by the next
                // check.
                var line = new List<string>(); Add(line, idx >= 0 ? KnownFields[idx].Label : key, v);
                if (line.Count == 0) continue;
                if (idx >= 0) known.Add((idx, line[0])); else other.Add(line[0]);
            }
            // Known fields follow KnownFields' order. Other keys keep the order the file listed
            // them in.
            lines.AddRange(known.OrderBy(l => l.Order).Select(l => l.Line));
            lines.AddRange(other);
        }

        /// <summary>The file's first embedded cover art, if any — raw image
        /// bytes for the card's picture panel.</summary>
        private static byte[]? ReadFormatCover(AudioFormatID format)
        {
            try
            {
                switch (format)
                {
                    case AudioFormatID.FLAC:
                        // Picture indexes here start at 1. A count of zero gives null without
                        // asking for a picture.
                        return AudioGenie4.FLACGetPictureCount() > 0 ? AudioGenie4.FLACGetPictureArray(1) : null;
                    case AudioFormatID.WMA:
                        return AudioGenie4.WMAGetPictureCount() > 0 ? AudioGenie4.WMAGetPictureArray(1) : null;
                    case AudioFormatID.AAC:
                    case AudioFormatID.MP4M4A:
                        return AudioGenie4.MP4GetPictureCount() > 0 ? AudioGenie4.MP4GetPictureArray(1) : null;
                    case AudioFormatID.OGGVORBIS:
                        // Ogg covers come as a base64 METADATA_BLOCK_PICTURE comment, not a
                        // picture list, so they are decoded here.
                        return PictureBlockImage(AudioGenie4.OGGGetUserItem("METADATA_BLOCK_PICTURE"));
                }
            }
            catch { }
            return null;
        }

        /// <summary>METADATA_BLOCK_PICTURE per the FLAC spec — base64 of the
        /// picture block with its type / mime / description fields packed in
        /// front of the image data. Returns the raw image bytes for
        /// Image.FromStream, or null.</summary>
        internal static byte[]? PictureBlockImage(string? base64)
        {
            if (string.IsNullOrWhiteSpace(base64)) return null;
            byte[] data;
            try { data = System.Convert.FromBase64String(base64.Trim()); }
            catch (FormatException) { return null; }
            // Skip the 4-byte big-endian picture type; it is not needed to find the image data.
            int pos = 4; // picture type
            try
            {
                // Reads a 4-byte big-endian length and advances past it. A truncated block throws
                // InvalidDataException, which the catch below turns into null.
                int Read32()
                {
                    if (pos + 4 > data.Length) throw new InvalidDataException();
                    int v = (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
                    pos += 4;
                    return v;
                }
                // The mime and description lengths are skipped without checking their range. A bad
                // length only pushes pos past the end, and the next Read32 or the len check then
                // fails. Example: a mime of 9 and a description of 0 leave pos at 4+4+9+4+0 = 21.
                int mime = Read32(); pos += mime;     // mime type
                int desc = Read32(); pos += desc;     // description
                // Four 32-bit values (width, height, colour depth, palette count) are not read, so
                // they add 16 bytes.
                pos += 16;                            // width, height, depth, palette
                int len = Read32();
                // A zero or negative length, or one that runs past the buffer, gives null rather
                // than a partial image.
                if (len <= 0 || pos + len > data.Length) return null;
                return data.AsSpan(pos, len).ToArray();
            }
            catch (InvalidDataException) { return null; }
        }

        /// <summary>
        /// Builds the "Metadata" detail card through <paramref name="makeCard"/>
        /// and hangs a small bordered cover picture in its top-right corner.
        /// The card starts hidden.
        /// </summary>
        private void CreateFormatTagsCard(Func<string, (RoundedCard, Label, Label)> makeCard)
        {
            var card = makeCard("Metadata");
            pnlFormatTags = card.Item1;
            lblFormatTagsData = card.Item2;
            lblFormatTagsFooter = card.Item3;
            var client = pnlFormatTags.ClientSize;
            picFormatTags = new PictureBox
            {
                Size = new Size(56, 56),
                Location = new Point(client.Width - pnlFormatTags.Padding.Right - 56 - 6, pnlFormatTags.Padding.Top + 25 + 6),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent
            };
            picFormatTags.Paint += (s, e) =>
                ControlPaint.DrawBorder(e.Graphics, picFormatTags.ClientRectangle, Color.FromArgb(190, 190, 190), ButtonBorderStyle.Solid);
            pnlFormatTags.Controls.Add(picFormatTags);
            // Keeps the picture above the card's labels that share its area.
            picFormatTags.BringToFront();
            // Keep the text clear of the picture on the right.
            lblFormatTagsData.Padding = new Padding(5, 5, 68, 5);
            pnlFormatTags.Visible = false;
        }

        /// <summary>
        /// Fills the compact detail card with the current file's tag lines,
        /// the kind of tag in the footer, and the cover art (or a no-art
        /// placeholder).
        /// </summary>
        /// <param name="editable">When true, show the card with just the kind
        /// line even when no fields or cover were read.</param>
        /// <returns>False when no format tags should be shown.</returns>
        private bool ShowFormatTags(AudioFormatID format, bool editable = false)
        {
            var fields = ReadFormatTags(format, out var kind);
            // Only decode the cover when there is a kind line to show.
            var cover = kind.Length > 0 ? ReadFormatCover(format) : null;
            // With no fields and no cover, the card is shown only when editable and a kind line
            // exists.
            if (fields.Count == 0 && cover == null && (!editable || kind.Length == 0)) return false;
            lblFormatTagsData.Text = fields.Count > 0 ? string.Join("\n", fields) : "No fields";
            lblFormatTagsFooter.Text = kind;
            Image? art = null;
            if (cover != null)
            {
                try
                {
                    using var ms = new MemoryStream(cover);
                    using var img = Image.FromStream(ms);
                    // The thumbnail is taken inside the using block because the source image and
                    // stream are disposed right after it.
                    art = ImageHelper.Thumbnail(img, new Size(112, 112));
                }
                catch { }
            }
            // A null art uses a placeholder sized to the picture box.
            ImageHelper.Replace(picFormatTags, art ?? NoArtPicture.Create(picFormatTags.ClientSize));
            return true;
        }
        // --- Fluent grid styling ------------------------------------------

        /// <summary>
        /// Apply the Fluent grid chrome: explicit row and header height,
        /// no grid lines, flat rendering, padded columns and a custom
        /// background paint for selected and hovered rows.
        /// </summary>
        private void InitializeFluentGrid()
        {
            fGrid.BorderStyle = iGBorderStyle.Flat;
            // No keyboard focus outline.
            fGrid.FocusRect = false;
            fGrid.HotTracking = true;
            fGrid.GridLines.Mode = iGGridLinesMode.None;
            fGrid.DefaultRow.Height = ListRowHeight;
            fGrid.Header.Height = 32;
            fGrid.RenderStyle = iGRenderStyle.Flat;
            foreach (iGCol col in fGrid.Cols)
            {
                // Custom-drawn backgrounds need a cell style on every column;
                // text columns get an 8/4 px left/right inset, on the cells
                // and on the header.
                if (col.CellStyle == null) col.CellStyle = new iGCellStyle();
                col.CellStyle.CustomDrawFlags = iGCustomDrawFlags.Background;
                bool iconLike = col.Key == "icon" || col.Key == "fingerprint";
                if (iconLike)
                    col.CellStyle.ImageAlign = col.Key == "icon" ? iGContentAlignment.MiddleRight : iGContentAlignment.MiddleCenter;
                else
                    col.CellStyle.ContentIndent = new iGIndent(8, 0, 4, 0);
                col.ColHdrStyle ??= new iGColHdrStyle();
                // ... but the icon/fingerprint header cells stay flush.
                if (!iconLike) col.ColHdrStyle.ContentIndent = new iGIndent(8, 0, 4, 0);
            }
            fGrid.CustomDrawCellBackground += FGrid_CustomDrawCellBackground;
            // Hover tracking for the rounded row highlight.
            fGrid.CellMouseEnter += (s, e) => SetGridHotRow(e.RowIndex);
            fGrid.MouseLeave += (s, e) => SetGridHotRow(-1);
            // Clear the hover row whenever the pointer leaves the cells area.
            fGrid.MouseMove += (s, e) =>
            {
                // CellMouseEnter alone does not fire when the pointer moves onto the header or
                // empty space, so this clears the hover there.
                if (!fGrid.CellsAreaBounds.Contains(e.Location))
                    SetGridHotRow(-1);
            };
            // A right-click makes the clicked row current, so a context menu
            // acts on that row.
            fGrid.CellMouseDown += (s, e) =>
            {
                // The row is made current only if it is in range and not already current, so a
                // right-click on the current row keeps the multi-selection as it is.
                if (e.Button == MouseButtons.Right && e.RowIndex >= 0 && e.RowIndex < fGrid.Rows.Count
                    && (fGrid.CurRow == null || fGrid.CurRow.Index != e.RowIndex))
                    fGrid.SetCurRow(e.RowIndex);
            };
            ApplyFluentGridTheme();
        }

        /// <summary>Moves grid hover highlight to <paramref name="row"/> and
        /// repaints the grid; no-op when the row is unchanged.</summary>
        private void SetGridHotRow(int row)
        {
            // Skipping an unchanged row avoids a full grid repaint on every mouse move within one
            // row.
            if (row == _gridHotRow) return;
            _gridHotRow = row;
            fGrid.Invalidate();
        }

        /// <summary>Clears the grid hover row without repainting.</summary>
        private void ResetGridHotRow()
        {
            // Does not repaint; the caller is expected to repaint.
            _gridHotRow = -1;
        }

        /// <summary>Apply the palette-resolved colors to the grid chrome:
        /// header, hairlines, frozen-area edge and selection colors.</summary>
        private void ApplyFluentGridTheme()
        {
            // May be called before the grid exists, e.g. on a theme change.
            if (fGrid == null) return;
            fGrid.Header.ForeColor = Fluent.TextSecondary;
            // Flat header: the band takes the grid's background.
            fGrid.Header.BackColor = fGrid.BackColor;
            var divider = Fluent.Divider;
            fGrid.Header.VGridLinesStyle =
                new iGPenStyle(fGrid.BackColor, 1, System.Drawing.Drawing2D.DashStyle.Solid);
            fGrid.Header.HGridLinesStyle =
                new iGPenStyle(divider, 1, System.Drawing.Drawing2D.DashStyle.Solid); // bottom hairline
            fGrid.Header.SeparatingLine =
                new iGPenStyle(divider, 1, System.Drawing.Drawing2D.DashStyle.Solid);
            // Frozen icon strip: no visible divider.
            fGrid.FrozenArea.ColsEdge =
                new iGPenStyle(fGrid.BackColor, 1, System.Drawing.Drawing2D.DashStyle.Solid);
            // Transparent selection fill: the rounded row highlight is drawn
            // under the cells by FGrid_CustomDrawCellBackground. The text
            // keeps the grid's own fore color.
            fGrid.SelRowsBackColor = fGrid.SelRowsBackColorNoFocus = Color.Transparent;
            fGrid.SelCellsBackColor = fGrid.SelCellsBackColorNoFocus = Color.Transparent;
            fGrid.SelRowsForeColor = fGrid.SelRowsForeColorNoFocus = fGrid.ForeColor;
            fGrid.SelCellsForeColor = fGrid.SelCellsForeColorNoFocus = fGrid.ForeColor;
            fGrid.Invalidate();
        }

        /// <summary>
        /// Fluent list selection: paint each cell's background, then a
        /// rounded-rect fill across the cells area for selected or hovered
        /// rows, clipped to the cell, plus an accent bar on selected rows.
        /// </summary>
        private void FGrid_CustomDrawCellBackground(object? sender, iGCustomDrawCellEventArgs e)
        {
            var g = e.Graphics;
            // Every cell first gets the plain background, because custom background drawing
            // replaces the grid's own.
            using (var brush = new SolidBrush(fGrid.BackColor))
                g.FillRectangle(brush, e.Bounds);
            bool selected = e.RowSelected;
            // Hover is left out of printed output.
            bool hover = e.RowIndex == _gridHotRow && !e.IsPrinting;
            if (!selected && !hover) return;
            // Rectangle at whole-row width, inset from the cells area.
            var cells = fGrid.CellsAreaBounds;
            // The rectangle spans the whole cells area, not the cell, so each cell paints its
            // slice of one shared rounded shape. Example: with cells 600 wide, x = left + 4 and
            // width = 591.
            var r = new RectangleF(
                cells.Left + 4,
                e.Bounds.Top + 2,
                Math.Max(0, cells.Width - 8) - 1,
                e.Bounds.Height - 5);
            Color fillColor = selected
                ? (hover ? Fluent.ListSelectedHover : Fluent.ListSelected)
                : Fluent.ListHover;
            const float cornerRadius = 4f;
            // Saves clip and smoothing so the grid's later drawing is unaffected.
            var state = g.Save();
            // Clipping to this cell stops the full-row shape from painting over neighbouring
            // cells.
            g.SetClip(e.Bounds);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var path = RoundedCard.RoundRect(r, cornerRadius, true, true))
            using (var brush = new SolidBrush(fillColor))
                g.FillPath(brush, path);
            if (selected)
            {
                // A 3 px wide accent bar, UiZoom.Px(16) tall, centred on the row's height.
                var bar = new RectangleF(
                    r.X + 1,
                    r.Y + r.Height / 2 - UiZoom.Px(8),
                    3,
                    UiZoom.Px(16));
                using (var path = RoundedCard.RoundRect(bar, 1.5f, true, true))
                using (var brush = new SolidBrush(Fluent.Accent))
                    g.FillPath(brush, path);
            }
            g.Restore(state);
        }
        private void PrepareGrid()
        {
            fGrid.Dock = DockStyle.Fill;
            fGrid.AllowDrop = true;
            fGrid.RowMode = true;
            fGrid.SelectionMode = iGSelectionMode.MultiSimple;
            fGrid.GridLines.Mode = iGGridLinesMode.None;
            fGrid.Header.Visible = true;
            fGrid.Font = new Font("Segoe UI", 10f);

            // Add columns
            var colIcon = fGrid.Cols.Add("icon", "");
            // Icon columns are fixed narrow strips and cannot be selected or sorted.
            colIcon.Width = 32;
            if (colIcon.CellStyle == null) colIcon.CellStyle = new iGCellStyle();
            colIcon.CellStyle.Selectable = iGBool.False;
            colIcon.SortType = iGSortType.None;

            var colFingerprint = fGrid.Cols.Add("fingerprint", "");
            colFingerprint.Width = 24;
            if (colFingerprint.CellStyle == null) colFingerprint.CellStyle = new iGCellStyle();
            colFingerprint.CellStyle.Selectable = iGBool.False;
            colFingerprint.SortType = iGSortType.None;

            // Freeze both columns
            fGrid.FrozenArea.ColCount = 2;

            // Add data columns
            fGrid.Cols.Add("Name", "Name").Width = 250;
            fGrid.Cols.Add("Title", "Title").Width = 150;
            fGrid.Cols.Add("Artist", "Artist").Width = 120;
            fGrid.Cols.Add("Year", "Year").Width = 60;
            fGrid.Cols.Add("Album", "Album").Width = 150;
            fGrid.Cols.Add("Track", "Track").Width = 50;
            fGrid.Cols.Add("Comments", "Comments").Width = 200;

            // Hidden BPM column.
            var colBpm = fGrid.Cols.Add("BPM", "BPM");
            colBpm.Width = 50;
            colBpm.Visible = false;

            // Sorting is off for every column.
            foreach (iGCol col in fGrid.Cols)
                col.SortType = iGSortType.None;

            GridExtensions.ApplyGlobalSelectionStyle(fGrid);
            // Fluent styling runs after every column is added, since it loops over the existing
            // columns.
            InitializeFluentGrid();
        }

        /// <summary>
        /// Returns a new bitmap with the green and blue channels swapped in each pixel. The source
        /// image is not changed.
        /// </summary>
        private static Bitmap SwapBlueGreen(Image source)
        {
            var result = new Bitmap(source);
            for (int y = 0; y < result.Height; y++)
                for (int x = 0; x < result.Width; x++)
                {
                    var c = result.GetPixel(x, y);
                    result.SetPixel(x, y, Color.FromArgb(c.A, c.R, c.B, c.G));
                }
            return result;
        }

    }
}
