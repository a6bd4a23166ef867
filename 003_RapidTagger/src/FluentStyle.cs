/*
 * Restyles existing WinForms controls in place from the Fluent palette. Tree-wide helpers walk
 * every control under a root through Descendants. SearchBox, LogCard and PreviewCard wrap a
 * control in a RoundedCard that takes its slot and z-order in the parent, so the control must
 * already have a parent. FluentList turns a ListBox into owner-drawn rows with hover and selection
 * fills, and can add cover thumbnails that load asynchronously and are cached by key.
 * FluentStatusStrip is a StatusStrip that uses manager render mode and has no sizing grip.
 */
using TenTec.Windows.iGridLib;

namespace RapidTagger;

public static class FluentStyle
{
    /// <summary>
    /// These properties read Fluent again on every access, so styling applied after a theme change
    /// picks up the new colours.
    /// </summary>
    public static bool Dark => Fluent.Dark;
    public static Color Text => Fluent.TextPrimary;
    public static Color Grey => Fluent.TextSecondary;
    public static Color Accent => Fluent.Accent;
    public static Color CardBack => Fluent.CardBack;
    public static Color CardBorder => Fluent.CardBorder;

    /// <summary>
    /// Every RoundedButton anywhere under root gets the current theme and text colour. Only the
    /// button reference-equal to accent gets Accent set to true, and all others are reset to false,
    /// so calling again with a different accent moves the highlight.
    /// </summary>
    public static void Buttons(Control root, RoundedButton accent)
    {
        foreach (var c in Descendants(root))
            if (c is RoundedButton button)
            {
                button.ApplyTheme(SettingsManager.Current.Theme);
                button.ForeColor = Text;
                button.Accent = button == accent;
            }
    }

    /// <summary>Frames an existing TextBox in a search-field card, with an accent
    /// underline while the box is focused. Returns the new card.</summary>
    public static RoundedCard SearchBox(TextBox box)
    {
        var parent = box.Parent!;
        // The card takes the box's anchor and dock and starts 4 px above it with a fixed height of
        // 32, so the padded box sits inside it.
        var host = new RoundedCard
        {
            CornerRadius = 4,
            ContentPadding = new Padding(7, 5, 7, 1),
            BackColor = Fluent.InputBack,
            BorderColor = Fluent.InputBorder,
            Anchor = box.Anchor,
            Dock = box.Dock,
            Bounds = new Rectangle(box.Left, box.Top - 4, box.Width, 32),
            TabStop = false
        };

        // The index is read before Add, and the card is moved to that index, which pushes the box
        // one place down before it is removed. The card therefore inherits the box's z-order and
        // docking position.
        int index = parent.Controls.GetChildIndex(box);
        parent.Controls.Add(host);
        parent.Controls.SetChildIndex(host, index);
        parent.Controls.Remove(box);

        box.BorderStyle = BorderStyle.None;
        box.Dock = DockStyle.Fill;
        // The borderless box takes the card's background so it blends into the card.
        box.BackColor = host.BackColor;
        box.ForeColor = FluentStyle.Text;
        box.Font = new Font("Segoe UI", 10F);
        host.Controls.Add(box);

        // Focus changes repaint the card so the Paint handler can add or drop the underline.
        box.GotFocus += (_, _) => host.Invalidate();
        box.LostFocus += (_, _) => host.Invalidate();
        host.Paint += (_, e) =>
        {
            if (!box.Focused) return;
            using var pen = new Pen(Accent, 2F);
            // The 2 px underline is inset 4 px on the left and 5 px on the right, 2 px above the
            // bottom edge. For a 200×32 card it runs from (4,30) to (195,30).
            e.Graphics.DrawLine(pen, 4, host.Height - 2, host.Width - 5, host.Height - 2);
        };
        // A click on the card's padding moves focus into the text box.
        host.Click += (_, _) => box.Focus();
        return host;
    }

    /// <summary>Tidy the win-forms chrome on a control tree: in dark mode 3D text-box
    /// frames become flat, and grids get ClearType text when the system uses it.</summary>
    public static void TidyControls(Control root)
    {
        // Grid text switches only when smoothing is on and the smoothing type reports ClearType
        // (value 2).
        bool clearType = SystemInformation.IsFontSmoothingEnabled
                      && SystemInformation.FontSmoothingType == 0x2;
        foreach (Control control in Descendants(root))
        {
            // Only Fixed3D boxes change, and only in dark mode. Boxes with a FixedSingle border or
            // no border, and every box in light mode, are left alone.
            if (Dark && control is TextBoxBase { BorderStyle: BorderStyle.Fixed3D } box)
                box.BorderStyle = BorderStyle.FixedSingle;
            if (clearType && control is iGrid grid)
                grid.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        }
    }

    /// <summary>Restyle a background-operation window: page background, accent close
    /// button, slim bars on the theme's track colour.</summary>
    public static void ProgressWindow(Form form, FluentButton cancel, FluentButton close,
                                      params ModernProgressBar[] bars)
    {
        form.BackColor = Fluent.PageBack;
        form.ForeColor = FluentStyle.Text;
        // The close button always gets the accent variant and cancel the standard one. With no
        // bars passed, the loop does nothing.
        close.Variant = FluentButtonVariant.Accent;
        cancel.Variant = FluentButtonVariant.Standard;
        foreach (var bar in bars)
        {
            bar.Slim = true;
            bar.TrackColor = Fluent.Track;
        }
    }

    /// <summary>Frame an existing output RichTextBox as a flat card — a padded body
    /// panel holding the borderless text box in the card color. The card spans from
    /// the optional title label down to the box's bottom; the title moves into the
    /// card's header strip. Returns the card.</summary>
    public static RoundedCard LogCard(RichTextBox box, Color text,
                                      Label? title = null, Color? titleColor = null)
    {
        var parent = box.Parent!;
        // The card runs from the title's top, or from the box's top if there is no title, down to
        // the box's bottom. The gap above the box becomes the header. For example, title top 10,
        // box top 34 and box bottom 234 give a card at y 10, 224 high, with a 24 px header.
        // Without a title the header is 0 and is not applied.
        int top = title?.Top ?? box.Top;
        var card = new RoundedCard
        {
            Anchor = box.Anchor,
            Bounds = new Rectangle(box.Left, top, box.Width, box.Bottom - top),
            BackColor = Fluent.CardBack,
            BorderColor = Fluent.CardBorder,
            HeaderColor = Fluent.CardHeader,
            TabStop = false
        };
        int header = box.Top - top;

        // This uses the same index swap as SearchBox, so the card takes the box's z-order slot.
        int index = parent.Controls.GetChildIndex(box);
        parent.Controls.Add(card);
        parent.Controls.SetChildIndex(card, index);
        parent.Controls.Remove(box);

        // The padding panel insets the text 8 px on the left and 6 px at the top inside the card.
        var host = new Panel { Dock = DockStyle.Fill, BackColor = Fluent.CardBack,
                               Padding = new Padding(8, 6, 2, 2) };
        box.BorderStyle = BorderStyle.None;
        box.Dock = DockStyle.Fill;
        box.BackColor = Fluent.CardBack;
        box.ForeColor = text;
        host.Controls.Add(box);
        card.Controls.Add(host);

        // The title leaves the parent and is docked at the top of the card at exactly the header
        // height, vertically centred and indented 8 px. titleColor falls back to the normal text
        // colour.
        if (title is not null)
        {
            card.HeaderHeight = header;
            parent.Controls.Remove(title);
            title.AutoSize = false;
            title.Dock = DockStyle.Top;
            title.Height = header;
            title.Padding = new Padding(8, 0, 0, 0);
            title.TextAlign = ContentAlignment.MiddleLeft;
            title.Font = new Font("Segoe UI Semibold", 9.75F);
            title.BackColor = Color.Transparent;
            title.ForeColor = titleColor ?? Text;
            card.Controls.Add(title);
        }
        return card;
    }

    /// <summary>Style a section-header label: semibold 10pt, with links taking the
    /// text colour.</summary>
    public static void SectionHeader(Label label)
    {
        // Only top-docked labels lose AutoSize and get a fixed 30 px, middle-left header. Labels
        // docked any other way keep their size and alignment.
        label.Font = new Font("Segoe UI Semibold", 10F);
        label.ForeColor = Text;
        if (label.Dock == DockStyle.Top)
        {
            label.AutoSize = false;
            label.Height = 30;
            label.TextAlign = ContentAlignment.MiddleLeft;
        }
        label.BackColor = Color.Transparent;
        if (label is LinkLabel link)
        {
            // Links look like plain text, take the accent colour while pressed, and show an
            // underline only on hover.
            link.LinkColor = Text;
            link.ActiveLinkColor = Accent;
            link.LinkBehavior = LinkBehavior.HoverUnderline;
        }
    }

    /// <summary>
    /// Depth-first pre-order walk: each control is yielded before its children, and the walk
    /// recurses once per nesting level. It is lazy, so a control is reached only when the caller's
    /// loop gets to it.
    /// </summary>
    public static IEnumerable<Control> Descendants(Control root)
    {
        foreach (Control control in root.Controls)
        {
            yield return control;
            foreach (var nested in Descendants(control)) yield return nested;
        }
    }

    /// <summary>Frame a cover-art/details panel as a card: cover flush left, details
    /// beside it in a painted view (left-aligned, key/value two-column). The panel is
    /// hidden — its cover and the details label are repurposed inside the card.
    /// Returns the card for Visible toggling.</summary>
    public static RoundedCard PreviewCard(Panel panel, PictureBox cover, Label details)
    {
        // Unlike the other wrappers, the panel stays in its parent and is only hidden. The cover
        // moves into the card, while the details label stays behind, hidden, and serves only as
        // the text source.
        var parent = panel.Parent!;
        var card = new RoundedCard
        {
            Anchor = panel.Anchor,
            Dock = panel.Dock,
            Bounds = panel.Bounds,
            Margin = panel.Margin,
            ContentPadding = new Padding(8, 8, 8, 4),
            BackColor = Fluent.CardBack,
            BorderColor = Fluent.CardBorder
        };
        int index = parent.Controls.GetChildIndex(panel);
        parent.Controls.Add(card);
        parent.Controls.SetChildIndex(card, index);

        panel.Visible = false;
        panel.Controls.Remove(cover);
        var view = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 6, 8, 6),
                               BackColor = card.BackColor };
        // The details view has no child controls. It paints details.Text on every repaint, and
        // each TextChanged on the label invalidates it.
        view.Paint += (_, e) => PaintDetails(e.Graphics, view, details.Text);
        details.TextChanged += (_, _) => view.Invalidate();

        cover.Dock = DockStyle.Left;
        cover.BackColor = card.BackColor;
        cover.Paint += (_, e) =>
        {
            // Placeholder art is drawn only when there is no image and the details text holds a
            // colon, so it appears once "Key: value" text is shown. An empty or colon-free text
            // leaves the tile blank.
            if (cover.Image is null && details.Text.Contains(':'))
                NoArtPicture.Draw(e.Graphics, cover.ClientRectangle);
        };
        details.TextChanged += (_, _) => cover.Invalidate();

        card.Controls.Add(view);
        card.Controls.Add(cover);
        // Square keeps the cover square to the card's height minus its vertical Padding (a 120 px
        // card with no padding gives a 120 px wide cover), then clips it to 8 px rounded corners.
        // It skips the clip when either side is zero. Setting Width raises SizeChanged and
        // re-enters Square, but the second pass assigns the same width, so the chain stops.
        void Square()
        {
            cover.Width = Math.Max(0, card.Height - card.Padding.Vertical);
            if (cover.Width <= 0 || cover.Height <= 0) return;
            using var path = RoundedCard.RoundRect(
                new RectangleF(0, 0, cover.Width, cover.Height), radius: 8f, top: true, bottom: true);
            cover.Region = new Region(path);
        }
        card.Resize += (_, _) => Square();
        cover.SizeChanged += (_, _) => Square();
        // The initial call sizes the cover before the first resize happens.
        Square();
        return card;
    }

    /// <summary>Paint "Key: value" lines two-column in the card colours.</summary>
    private static void PaintDetails(Graphics g, Panel view, string text)
    {
        // Empty text and the exact placeholder string draw nothing.
        if (string.IsNullOrEmpty(text) || text == "Metadata Preview...") return;
        Font key = UiZoom.Font("Segoe UI", 9F), value = UiZoom.Font("Segoe UI", 10.5F);
        const float keyW = 64F, lineH = 26F;
        int x = view.Padding.Left, y = view.Padding.Top;
        int width = view.Width - x - view.Padding.Right;
        TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter
                              | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis;
        foreach (var line in text.Split('\n'))
        {
            // A line is split into key and value only when its colon is at index 1 to 15. For
            // "Artist: Foo" the split is at 6, so "Artist" is drawn grey in the 64 px key column
            // and "Foo" in text colour after it. Lines with the colon first or far in are drawn
            // whole in grey.
            int split = line.IndexOf(':');
            if (split > 0 && split < 16)
            {
                TextRenderer.DrawText(g, line[..split], key, new Rectangle(x, y, UiZoom.Px((int)keyW), UiZoom.Px((int)lineH)),
                    Grey, flags);
                TextRenderer.DrawText(g, line[(split + 1)..].Trim(), value,
                    new Rectangle(x + UiZoom.Px((int)keyW), y, width - UiZoom.Px((int)keyW), UiZoom.Px((int)lineH)), Text, flags);
            }
            else
                TextRenderer.DrawText(g, line, value, new Rectangle(x, y, width, UiZoom.Px((int)lineH)), Grey, flags);
            // Lines advance 28 px, 2 px more than each 26 px text rectangle, which leaves a small
            // gap between lines (all values scaled by UiZoom).
            y += UiZoom.Px(28);
        }
    }
}

/// <summary>Panel-style rows for the app's ListBoxes: selected/hover fills and an
/// accent bar on the selection. Optional cover art to the left of the text, fetched
/// in the background and cached per key. describe/cover run per repaint — keep them
/// cheap.</summary>
public sealed class FluentList
{
    /// <summary>
    /// Thumb is the unscaled thumbnail side, and also the row height when there is no cover
    /// delegate.
    /// </summary>
    private const int Thumb = 40;
    private readonly ListBox _list;
    private readonly Func<object?, Row> _describe;
    private readonly Func<object?, Cover?>? _cover;
    /// <summary>
    /// _thumbs keeps null results as well, so a key whose fetch failed is never fetched again.
    /// _loading holds the keys with a fetch in flight, so each key is fetched once at a time.
    /// </summary>
    private readonly Dictionary<string, Image?> _thumbs = new();
    private readonly HashSet<string> _loading = new();
    private readonly System.Threading.CancellationTokenSource _closeCts = new();
    /// <summary>
    /// _hot is the index of the row under the mouse, or -1 when there is none.
    /// </summary>
    private int _hot = -1;

    public FluentList(ListBox list, Func<object?, Row> describe, Func<object?, Cover?>? cover = null)
    {
        _list = list;
        _describe = describe;
        _cover = cover;
        list.DrawMode = DrawMode.OwnerDrawFixed;
        list.ItemHeight = cover is not null ? 48 : Thumb;
        list.IntegralHeight = false;
        list.BorderStyle = BorderStyle.None;
        // The background is copied from the parent once, at construction. With no parent it falls
        // back to SystemColors.Control.
        list.BackColor = list.Parent?.BackColor ?? SystemColors.Control;
        list.DrawItem += DrawItem;
        list.MouseMove += (_, e) => SetHot(list.IndexFromPoint(e.Location));
        list.MouseLeave += (_, _) => SetHot(-1);
        // Dispose the thumbnails and cancel any in-flight fetches so nothing
        // touches a disposed listbox.
        list.Disposed += (_, _) =>
        {
            _closeCts.Cancel();
            _closeCts.Dispose();
            foreach (var img in _thumbs.Values) img?.Dispose();
            _thumbs.Clear();
        };
    }

    /// <summary>
    /// Only the old and new hot rows are repainted. Both indexes are range-checked because the item
    /// count may have shrunk since the last hover, and IndexFromPoint gives -1 outside the items.
    /// </summary>
    private void SetHot(int row)
    {
        if (row == _hot) return;
        int old = _hot;
        _hot = row;
        if (old >= 0 && old < _list.Items.Count) _list.Invalidate(_list.GetItemRectangle(old));
        if (row >= 0 && row < _list.Items.Count) _list.Invalidate(_list.GetItemRectangle(row));
    }

    private void DrawItem(object? sender, DrawItemEventArgs e)
    {
        var g = e.Graphics;
        bool dark = FluentStyle.Dark;
        // The background is filled before the index check, so a paint for index -1 on an empty
        // list still clears the area.
        using (var bg = new SolidBrush(_list.BackColor))
            g.FillRectangle(bg, e.Bounds);
        if (e.Index < 0 || e.Index >= _list.Items.Count) return;
        var item = _list.Items[e.Index];
        bool selected = (e.State & DrawItemState.Selected) != 0;
        bool hot = e.Index == _hot;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        if (selected || hot)
        {
            // The fill is inset 2 px. The selection bar is 3×18 at the left edge, centred on the
            // row: in a 48 px row rr is 44 px high, so the bar starts 13 px below rr's top.
            var rr = new RectangleF(e.Bounds.X + 2, e.Bounds.Y + 2, e.Bounds.Width - 5, e.Bounds.Height - 4);
            var c = selected ? Fluent.ListSelected : Fluent.ListHover;
            using (var path = RoundedCard.RoundRect(rr, 4, true, true))
            using (var b = new SolidBrush(c))
                g.FillPath(b, path);
            if (selected)
                using (var path = RoundedCard.RoundRect(new RectangleF(rr.X + 1, rr.Y + rr.Height / 2 - 9, 3, 18), 1.5f, true, true))
                using (var b = new SolidBrush(FluentStyle.Accent))
                    g.FillPath(b, path);
        }
        int x = e.Bounds.X + 14;
        if (_cover is not null)
        {
            int size = UiZoom.Px(Thumb);
            var r = new Rectangle(e.Bounds.X + 12, e.Bounds.Y + (e.Bounds.Height - size) / 2, size, size);
            // A null from the cover delegate, or a thumbnail still loading, draws the placeholder
            // tile instead.
            var thumb = _cover(item) is { } cov ? ThumbFor(cov) : null;
            using (var rounded = RoundedCard.RoundRect(r, 4, true, true))
            {
                if (thumb is not null)
                {
                    // Save and Restore keep the clip and interpolation mode from leaking into the
                    // text drawn afterwards.
                    var state = g.Save();
                    g.SetClip(rounded);
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(thumb, r);
                    g.Restore(state);
                }
                else
                {
                    // Recessed tile + the app's grey music note: no cover to show.
                    using var bg = new SolidBrush(dark ? Color.FromArgb(55, 55, 55) : Color.FromArgb(236, 236, 236));
                    g.FillPath(bg, rounded);
                    NoArtPicture.DrawNote(g, r);
                }
            }
            x = r.Right + 12;
        }
        var row = _describe(item);
        var flags = TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                  | TextFormatFlags.EndEllipsis;
        int width = e.Bounds.Right - x - 8;
        bool hasDetail = !string.IsNullOrEmpty(row.Detail);
        int lineH = UiZoom.Px(20), detailH = UiZoom.Px(18), gap = UiZoom.Px(19);
        // With detail text, the 38 px two-line block is centred. At zoom 1 in a 48 px row the
        // title starts 5 px down and the detail 19 px below the title.
        int top = e.Bounds.Y + (hasDetail ? (e.Bounds.Height - UiZoom.Px(38)) / 2
                                           : (e.Bounds.Height - lineH) / 2);
        TextRenderer.DrawText(g, row.Title, UiZoom.Font("Segoe UI", 10F), new Rectangle(x, top, width, lineH),
            FluentStyle.Text, flags);
        if (hasDetail)
            TextRenderer.DrawText(g, row.Detail!, UiZoom.Font("Segoe UI", 9F), new Rectangle(x, top + gap, width, detailH),
                FluentStyle.Grey, flags);
    }

    /// <summary>The cached thumbnail for a cover, or null while it loads or when its
    /// key or URL is missing; starts the fetch once per key.</summary>
    private Image? ThumbFor(Cover cover)
    {
        // A missing key or URL returns null and is not cached, so the placeholder shows on every
        // paint.
        if (string.IsNullOrEmpty(cover.Key) || string.IsNullOrEmpty(cover.Url)) return null;
        if (_thumbs.TryGetValue(cover.Key, out var img)) return img;
        if (!_loading.Add(cover.Key)) return null;
        // The task is discarded because LoadAsync catches its own failures. It is started from
        // DrawItem on the UI thread, so its continuation resumes there too.
        _ = LoadAsync(cover);
        return null;
    }

    private async System.Threading.Tasks.Task LoadAsync(Cover cover)
    {
        // Thumbnail fetch/decode failure is "no thumbnail" — the row placeholder
        // stands in for it.
        Image? thumb = null;
        try
        {
            // Disposing the list cancels this token, and the resulting exception falls into the
            // catch below.
            var bytes = await ApiCacheManager.GetBytesAsync(cover.Url, cover.Auth, null, _closeCts.Token);
            if (bytes is not null)
            {
                using var ms = new MemoryStream(bytes);
                using var source = Image.FromStream(ms);
                thumb = ImageHelper.Thumbnail(source, new Size(80, 80));
            }
        }
        catch { }   // intentional: the row keeps its placeholder

        // A result that arrives after the list is disposed is thrown away, since the Disposed
        // handler has already emptied the cache.
        if (_list.IsDisposed) { thumb?.Dispose(); return; }   // closed mid-flight
        _thumbs[cover.Key] = thumb;
        _loading.Remove(cover.Key);
        // The whole list is invalidated because several rows may share one key.
        _list.Invalidate();
    }

    /// <summary>Join non-empty detail parts with the app's divider dot.</summary>
    public static string Join(params string?[] parts)
    {
        // Blank parts are dropped and the rest trimmed. Join("Rock", null, " 1999 ") gives "Rock
        // ·  1999", and all-blank input gives an empty string.
        var kept = new List<string>();
        foreach (var p in parts)
            if (!string.IsNullOrWhiteSpace(p)) kept.Add(p.Trim());
        return string.Join("  ·  ", kept);
    }

    /// <summary>
    /// Title is the main line. A non-empty Detail adds a smaller grey second line.
    /// </summary>
    public readonly record struct Row(string Title, string? Detail);
    /// <summary>
    /// Key indexes the thumbnail cache, Url is fetched, and Auth is passed along with the fetch.
    /// </summary>
    public readonly record struct Cover(string Key, string? Url, string? Auth);
}

/// <summary>StatusStrip drawn by the shared ToolStripManager renderer, without a
/// sizing grip.</summary>
public class FluentStatusStrip : StatusStrip
{
    public FluentStatusStrip()
    {
        RenderMode = ToolStripRenderMode.ManagerRenderMode;
        SizingGrip = false;
    }
}
