/*
 * Draws the app's icons as theme-coloured 32-bit bitmaps and loads them into ImageLists for the
 * tool bar, player buttons, file lists and folder tree. Each Fill* method rebuilds its list from
 * scratch through Fill, and sizes come from UiZoom so the icons follow the display zoom. Glyph
 * bitmaps are font outlines centred on their measured ink, while pages, folders and player discs
 * are drawn as shapes. Some icons clear pixels back to transparency with SourceCopy compositing.
 * IconForExtension only works because it assumes the exact entry order that FillFileList produces.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace RapidTagger;

/// <summary>
/// Bitmaps for the WinForms surfaces painted in code - the tool bar, player buttons,
/// file lists and folder tree.
///
/// Segoe Fluent Icons supplies the glyphs, coloured from the theme.
/// </summary>
internal static class FluentIcons
{
    private const char FolderOpen = '\uED25';
    private const char NewFolder = '\uE8F4';
    private const char Page = '\uE7C3';
    private const char Globe = '\uE774';
    private const char Refresh = '\uE72C';
    private const char MusicNotes = '\uE8D6';
    private const char Video = '\uE714';
    private const char Fingerprint = '\uE928';
    private const char Monitor = '\uE7F4';
    private const char HardDrive = '\uEDA2';
    private const char NetworkDrive = '\uE8CE';
    private const char UsbDrive = '\uE88E';
    private const char Disc = '\uE958';
    /// <summary>
    /// Equals the number of fixed entries at the head of FillFileList (new file, three type icons,
    /// three fingerprints), so the per-extension icons start at image index 7.
    /// </summary>
    private const int FirstTypeIcon = 7;

    public const string TreeFolderKey = "FOLDER";
    public const string TreeComputerKey = "THIS_PC";

    /// <summary>
    /// True when the theme reports any icon font family name; IconForExtension relies on it to tell
    /// callers whether the font-drawn file list is in use.
    /// </summary>
    public static bool Available => Fluent.IconFontFamily.Length > 0;

    private static Color Ink => Fluent.TextPrimary;
    private static Color Quiet => Fluent.TextSecondary;

    public static void FillToolBar(ImageList list)
    {
        var size = UiZoom.Px(24);
        Fill(list, size,
            ("Add.png", AddFile(size, Ink)),
            ("Find in folder.png", Glyph(NewFolder, size, Ink)),
            ("Folders.png", Glyph(FolderOpen, size, Ink)),
            ("Logs.png", DocumentStack(size, Ink)),
            ("Internet explorer.png", Glyph(Globe, size, Ink)));
    }

    public static void FillPlayer(ImageList list)
    {
        var size = UiZoom.Px(28);
        Fill(list, size,
            ("Play-disabled.png", Play(size, false)),
            ("Stop-disabled.png", Stop(size, false)),
            ("Play.png", Play(size, true)),
            ("Stop.png", Stop(size, true)),
            ("Internet explorer.png", Glyph(Globe, size, Ink)));
    }

    public static void FillSmall(ImageList list)
    {
        var size = UiZoom.Px(16);
        Fill(list, size,
            ("Play-disabled.png", Play(size, false)),
            ("Stop-disabled.png", Stop(size, false)),
            ("Play.png", Play(size, true)),
            ("Stop.png", Stop(size, true)),
            ("Internet explorer.png", Glyph(Globe, size, Quiet)));
    }

    private static readonly string[] AudioExtensions =
        [".mp3", ".wav", ".flac", ".wma", ".aac", ".m4a", ".ogg", ".opus"];

    private static readonly string[] VideoExtensions =
        [".mp4", ".avi", ".mkv", ".wmv", ".mov", ".mpg", ".mpeg"];

    /// <summary>
    /// The file list image index for a supported extension, or 0 for any other; null when the
    /// icon font is not available.
    /// </summary>
    public static int? IconForExtension(string extension)
    {
        if (!Available)
            return null;
        // Array.IndexOf uses exact, case-sensitive string equality, so ".MP3" is not found and
        // falls through to 0, the plain page icon.
        var audio = Array.IndexOf(AudioExtensions, extension);
        if (audio >= 0)
            return FirstTypeIcon + audio;
        var video = Array.IndexOf(VideoExtensions, extension);
        // Video indices follow every audio entry: ".mkv" is video index 2, giving 7 + 8 + 2 = 17,
        // while ".wav" gives 7 + 1 = 8.
        return video >= 0 ? FirstTypeIcon + AudioExtensions.Length + video : 0;
    }

    /// <summary>
    /// At 100% and above the lists get page icons labelled with their extension. Below 100% that
    /// label is unreadable, so they get the bare note or video glyph at the tiny list size instead.
    ///
    /// <see cref="IconForExtension"/> looks these bitmaps up by image index, so render any new icon
    /// <em>after</em> all the existing ones - never inserted in the middle.
    /// </summary>
    public static void FillFileList(ImageList list)
    {
        var labelled = UiZoom.Factor >= 1f;
        // Below 100% zoom the list stays at a fixed 16 px rather than scaling down.
        var size = labelled ? UiZoom.Px(24) : 16;

        // Only ".mp3" gets the accent-coloured tag or glyph; every other extension is drawn in the
        // quieter colour. The label drops the dot and upper-cases the rest, so ".flac" becomes
        // "FLAC".
        Bitmap Type(string extension, bool video)
        {
            var sound = extension == ".mp3";
            return labelled
                ? FileDocument(extension[1..].ToUpperInvariant(), size,
                    sound ? Fluent.Accent : Quiet,
                    sound ? Fluent.OnAccent : Fluent.CardBack)
                : Glyph(video ? Video : MusicNotes, size, sound ? Fluent.Accent : Quiet);
        }

        // The fingerprints are drawn into a zoomed 16 px box centred on the larger list canvas, so
        // they keep a small-icon size beside the page icons.
        var indent = UiZoom.Px(16);
        var icons = new List<(string Key, Bitmap Icon)>
        {
            ("New file.png", labelled ? FileDocument("", size, Quiet, Fluent.CardBack) : Glyph(Page, size, Quiet)),
            ("Audio.png", Type(".mp3", false)),
            ("Sound file.png", Type(".wav", false)),
            ("Video file.png", Type(".mp4", true)),
            ("Fingerprint-gray.png", Centred(Fingerprint, size, indent, Fluent.TextTertiary)),
            ("Fingerprint-blue.png", Centred(Fingerprint, size, indent, Fluent.Accent)),
            ("Fingerprint-green.png", Centred(Fingerprint, size, indent, Fluent.SuccessText)),
        };
        // These two loops must stay in the same order as the arrays, because IconForExtension
        // turns an array position directly into an image index.
        foreach (var extension in AudioExtensions)
            icons.Add((extension, Type(extension, false)));
        foreach (var extension in VideoExtensions)
            icons.Add((extension, Type(extension, true)));

        // Spreads the list into an array so it can be passed as Fill's params argument.
        Fill(list, size, [.. icons]);
    }

    /// <summary>
    /// The folder tree's smaller icons.
    /// </summary>
    public static void FillTree(ImageList list)
    {
        var size = UiZoom.Px(16);
        Fill(list, size,
            (TreeFolderKey, Folder(size)),
            (TreeComputerKey, Glyph(Monitor, size, Fluent.Accent)),
            (DriveKey(DriveType.Fixed), Glyph(HardDrive, size, Quiet)),
            (DriveKey(DriveType.Network), Glyph(NetworkDrive, size, Quiet)),
            (DriveKey(DriveType.Removable), Glyph(UsbDrive, size, Quiet)),
            (DriveKey(DriveType.CDRom), Glyph(Disc, size, Quiet)));
    }

    /// <summary>
    /// Any drive type not listed, such as Unknown or Ram, shares the fixed-drive key and so shows
    /// the hard drive icon in the tree.
    /// </summary>
    public static string DriveKey(DriveType type) => type switch
    {
        DriveType.Network => "DRIVE_NETWORK",
        DriveType.Removable => "DRIVE_REMOVABLE",
        DriveType.CDRom => "DRIVE_DISC",
        _ => "DRIVE_FIXED",
    };

    /// <summary>
    /// Builds a new bitmap on every call, and the caller owns it.
    /// </summary>
    public static Bitmap RefreshIcon() => Glyph(Refresh, UiZoom.Px(24), Ink);

    private static void Fill(ImageList list, int size, params (string Key, Bitmap Icon)[] icons)
    {
        // Clearing first makes each Fill call a full rebuild, so calling a Fill method again never
        // leaves stale or duplicate keys behind.
        list.Images.Clear();
        list.ColorDepth = ColorDepth.Depth32Bit;
        // Depth and size are set before any image is added, so every bitmap is stored at 32-bit
        // depth with alpha and at this square size.
        list.ImageSize = new Size(size, size);
        foreach (var (key, icon) in icons)
            list.Images.Add(key, icon);
    }

    /// <summary>
    /// The caller must dispose the returned Graphics before using the bitmap, which is why every
    /// caller wraps it in a using block.
    /// </summary>
    private static Bitmap Canvas(int size, out Graphics g)
    {
        var bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb);
        g = Graphics.FromImage(bitmap);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        return bitmap;
    }

    /// <summary>
    /// Paints a glyph the size of <paramref name="box"/>, centred by its inked bounds.
    /// </summary>
    private static void PaintGlyph(Graphics g, char glyph, Rectangle box, Color color)
    {
        // The outline is built at an em size equal to the box height, and its ink then fills most
        // of that height.
        using var path = GlyphPath(glyph, box.Height);
        var ink = path.GetBounds();
        // A glyph with no ink, such as one missing from the font, leaves the canvas untouched.
        if (ink.Width <= 0)
            return;
        using var centre = new Matrix();
        // Moves the ink centre to the box centre, rounded to whole pixels to keep edges crisp: for
        // a 24 px box whose ink starts at X = 2 and is 18 wide, the shift is (24 − 18)/2 − 2 = 1.
        centre.Translate(
            box.X + (float)Math.Round((box.Width - ink.Width) / 2f - ink.X),
            box.Y + (float)Math.Round((box.Height - ink.Height) / 2f - ink.Y));
        path.Transform(centre);
        using var brush = new SolidBrush(color);
        g.FillPath(brush, path);
    }

    /// <summary>
    /// The glyph as an outline, whose bounds are the glyph's measured ink.
    /// </summary>
    private static GraphicsPath GlyphPath(char glyph, float emSize)
    {
        using var family = new FontFamily(Fluent.IconFontFamily);
        var path = new GraphicsPath();
        // GenericTypographic drops GDI+ padding, but the ink can still sit away from the origin,
        // so callers position the path from its bounds.
        path.AddString(glyph.ToString(), family, 0, emSize, Point.Empty, StringFormat.GenericTypographic);
        return path;
    }

    private static Bitmap Glyph(char glyph, int size, Color color)
    {
        var bitmap = Canvas(size, out var g);
        using (g)
            PaintGlyph(g, glyph, new Rectangle(0, 0, size, size), color);
        return bitmap;
    }

    private static Bitmap Centred(char glyph, int canvas, int size, Color color)
    {
        var bitmap = Canvas(canvas, out var g);
        // The inset centres the smaller box: a 36 px canvas with a 24 px box gives 6 px on each
        // side.
        var inset = (canvas - size) / 2;
        using (g)
            PaintGlyph(g, glyph, new Rectangle(inset, inset, size, size), color);
        return bitmap;
    }

    private static GraphicsPath PageOutline(RectangleF r, float fold, float radius)
    {
        var path = new GraphicsPath();
        // The path runs clockwise: a rounded top-left corner, the top edge up to the fold, a
        // diagonal down to the right edge, then the rounded bottom corners. GDI+ draws the joining
        // edges between arcs. The top-right corner has no arc because the fold cuts it off.
        path.AddArc(r.X, r.Y, radius * 2, radius * 2, 180, 90);
        path.AddLine(r.X + radius, r.Y, r.Right - fold, r.Y);
        path.AddLine(r.Right - fold, r.Y, r.Right, r.Y + fold);
        path.AddArc(r.Right - radius * 2, r.Bottom - radius * 2, radius * 2, radius * 2, 0, 90);
        path.AddArc(r.X, r.Bottom - radius * 2, radius * 2, radius * 2, 90, 90);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// The Fluent <i>Page</i> glyph stepped down-right: three copies, each one's front figure
    /// punched clear before it is painted, so the copy in front hides the ones behind it.
    /// </summary>
    private static Bitmap DocumentStack(int size, Color color)
    {
        var bitmap = Canvas(size, out var g);
        using (g)
        {
            // The offset between copies is 12.5% of the size but never less than 2 px; at 24 px it
            // is 3.
            var step = Math.Max(2, (int)Math.Round(size * 0.125f));
            float glyphSize;
            // Measures the ink height per unit of em size, then picks an em size whose ink is
            // exactly size − 2·step tall (18 px at size 24), leaving room for the two offsets.
            using (var full = GlyphPath(Page, size))
                glyphSize = full.GetBounds().Height / size;
            using var glyph = GlyphPath(Page, (size - 2 * step) / glyphSize);
            var gb = glyph.GetBounds();
            using var outer = OuterFigure(glyph);
            // Centres the whole stack, which is the glyph plus 2·step in each direction. The
            // 2·step added to y lets the back copy, drawn 2·step higher, start at the top.
            var x = (float)Math.Round((size - gb.Width - 2 * step) / 2 - gb.X);
            var y = (float)Math.Round((size - gb.Height - 2 * step) / 2 - gb.Y) + 2 * step;
            using var glyphBrush = new SolidBrush(color);
            using var haloBrush = new SolidBrush(Color.FromArgb(0, color));
            // Draws from back (i = 2, furthest up and right) to front (i = 0) so each later copy
            // covers the earlier ones.
            for (var i = 2; i >= 0; i--)
            {
                using var offset = new Matrix();
                offset.Translate(x + i * step, y - i * step);
                var state = g.Save();
                g.MultiplyTransform(offset);
                // SourceCopy with a fully transparent brush erases everything under this copy's
                // silhouette, including parts of the copies behind. Only the outlines of the copy
                // in front then remain visible where they overlap.
                g.CompositingMode = CompositingMode.SourceCopy;
                g.FillPath(haloBrush, outer);
                g.CompositingMode = CompositingMode.SourceOver;
                g.FillPath(glyphBrush, glyph);
                g.Restore(state);
            }
        }
        return bitmap;
    }

    /// <summary>
    /// The glyph's outermost figure - its page's silhouette. A GDI+ path cannot be
    /// clipped to itself, so the outline is recovered as the figure with the largest bounds.
    /// </summary>
    private static GraphicsPath OuterFigure(GraphicsPath glyph)
    {
        var front = new GraphicsPath();
        var largest = 0f;
        using var iterator = new GraphicsPathIterator(glyph);
        using var subpath = new GraphicsPath();
        // Keeps the subpath with the largest bounding-box area; on a tie the first one found
        // stays. A path with no figures yields an empty path, and the caller owns the result.
        while (iterator.NextSubpath(subpath, out _) > 0)
        {
            var b = subpath.GetBounds();
            if (b.Width * b.Height <= largest)
                continue;
            largest = b.Width * b.Height;
            front.Reset();
            front.AddPath(subpath, false);
        }
        return front;
    }

    /// <summary>
    /// A page carrying the extension in a tag pinned to its bottom right.
    /// </summary>
    private static Bitmap FileDocument(string type, int size, Color plate, Color plateText)
    {
        var icon = Canvas(size, out var g);
        using (g)
        {
            // The stroke scales with size but never drops below 1 px.
            var stroke = Math.Max(1f, size / 24f);
            // In from the edge so the anti-aliased stroke keeps the pixels it puts there.
            var left = (float)Math.Round(size * 0.1f) + 0.5f;
            var top = 0.5f;
            var page = new RectangleF(left, top, (float)Math.Round(size * 0.7f), size - 1f);
            var fold = size * 0.26f;
            var radius = size * 0.06f;

            using (var outline = PageOutline(page, fold, radius))
            using (var paper = new SolidBrush(Fluent.CardBack))
            using (var pen = new Pen(Quiet, stroke) { LineJoin = LineJoin.Round })
            {
                g.FillPath(paper, outline);
                g.DrawPath(pen, outline);
                // These two lines draw the crease of the folded corner, down from the fold start
                // and then across to the right edge.
                g.DrawLine(pen, page.Right - fold, page.Y, page.Right - fold, page.Y + fold);
                g.DrawLine(pen, page.Right - fold, page.Y + fold, page.Right, page.Y + fold);
            }

            // An empty type returns the bare page, which is what the "New file.png" entry uses.
            if (type.Length == 0)
                return icon;

            // Text height is a third of the icon, e.g. 8 px at size 24.
            var px = (int)Math.Round(size / 3f);
            using var font = new Font("Segoe UI", px, FontStyle.Bold, GraphicsUnit.Pixel);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            using var format = new StringFormat(StringFormat.GenericTypographic) { FormatFlags = StringFormatFlags.NoWrap };

            // Compressed to fit the icon rather than clipped, so long extensions stay whole.
            var naturalWidth = g.MeasureString(type, font, PointF.Empty, format).Width;
            // Only text wider than size − 2 is squeezed horizontally. At size 24, text measuring
            // 30 px gets fit = 22/30 and a tag width of min(24, 22 + 2) = 24.
            var fit = naturalWidth > size - 2f ? (size - 2f) / naturalWidth : 1f;
            var width = Math.Min(size, (int)Math.Ceiling(naturalWidth * fit) + 2);
            var height = px + 2;
            // The tag is anchored to the bottom-right corner and is 2 px taller than the text.
            var tag = new Rectangle(size - width, size - height, width, height);

            using (var background = RoundedCard.RoundRect(tag, Math.Max(1f, size * 0.06f), true, true))
            using (var badge = new SolidBrush(plate))
                g.FillPath(badge, background);

            using var ink = new SolidBrush(plateText);
            var state = g.Save();
            // The translate is applied before the scale, so only the text is compressed and the
            // tag position is not. The text is also centred vertically in the tag.
            g.TranslateTransform(tag.X + 1, tag.Y + (height - font.GetHeight(g)) / 2);
            g.ScaleTransform(fit, 1f);
            g.DrawString(type, font, ink, PointF.Empty, format);
            g.Restore(state);
        }
        return icon;
    }

    /// <summary>
    /// The page glyph with a plus badge at its bottom right; the ring round the badge and the
    /// plus are punched out to transparency.
    /// </summary>
    private static Bitmap AddFile(int size, Color color)
    {
        var bitmap = Canvas(size, out var g);
        using (g)
        {
            PaintGlyph(g, Page, new Rectangle(0, 0, size, size), color);
            // The badge is half the icon. For size 24 the cleared ring spans 10.5 to 25.5, running
            // off the canvas, which leaves a 1.5 px transparent gap around the disc.
            var badge = size * 0.5f;
            var x = size - badge;
            var y = size - badge;
            using var clearBrush = new SolidBrush(Color.FromArgb(0, color));
            g.CompositingMode = CompositingMode.SourceCopy;
            g.FillEllipse(clearBrush, x - 1.5f, y - 1.5f, badge + 3, badge + 3);
            g.CompositingMode = CompositingMode.SourceOver;
            using (var disc = new SolidBrush(color))
                g.FillEllipse(disc, x, y, badge, badge);
            g.CompositingMode = CompositingMode.SourceCopy;
            // The plus arms are 56% of the badge long and at least 1 px thick (size/16), and they
            // are cut out of the disc rather than painted over it.
            var arm = badge * 0.56f;
            var width = Math.Max(1f, size / 16f);
            g.FillRectangle(clearBrush, x + (badge - arm) / 2, y + (badge - width) / 2, arm, width);
            g.FillRectangle(clearBrush, x + (badge - width) / 2, y + (badge - arm) / 2, width, arm);
        }
        return bitmap;
    }

    internal static Bitmap Folder(int size)
    {
        var bitmap = Canvas(size, out var g);
        using (g)
        {
            // Shapes are laid out on a 16-unit grid scaled to the size. The colours are fixed and
            // do not follow the theme.
            var unit = size / 16f;
            using var tab = new GraphicsPath();
            tab.AddLines([
                new PointF(1 * unit, 3 * unit),
                new PointF(6 * unit, 3 * unit),
                new PointF(7.5f * unit, 4.5f * unit),
                new PointF(15 * unit, 4.5f * unit),
                new PointF(15 * unit, 9 * unit),
                new PointF(1 * unit, 9 * unit),
            ]);
            tab.CloseFigure();
            using (var back = new SolidBrush(Color.FromArgb(0xE0, 0xA6, 0x26)))
                g.FillPath(back, tab);

            // The front is drawn after the tab so it covers the lower part of the tab, leaving
            // only the strip from 3 to 6 units visible.
            using var page = RoundedCard.RoundRect(new RectangleF(1 * unit, 6 * unit, 14 * unit, 7.5f * unit),
                1.25f * unit, true, true);
            using var paper = new SolidBrush(Color.FromArgb(0xF8, 0xCB, 0x4D));
            g.FillPath(paper, page);
        }
        return bitmap;
    }

    /// <summary>
    /// Only the disc changes with the enabled state; the play and stop marks are always drawn in
    /// the on-accent colour.
    /// </summary>
    private static Color DiscColor(bool enabled) => enabled ? Fluent.Accent : Fluent.TextDisabled;

    private static Bitmap Play(int size, bool enabled)
    {
        var bitmap = Canvas(size, out var g);
        using (g)
        {
            using (var disc = new SolidBrush(DiscColor(enabled)))
                g.FillEllipse(disc, 0.5f, 0.5f, size - 1f, size - 1f);

            using var glyph = new SolidBrush(Fluent.OnAccent);
            using var stroke = new Pen(Fluent.OnAccent, Math.Max(1f, size * 0.05f)) { LineJoin = LineJoin.Round };
            PointF[] triangle =
            [
                new PointF(size * 0.41f, size * 0.32f),
                new PointF(size * 0.41f, size * 0.68f),
                new PointF(size * 0.70f, size * 0.50f),
            ];
            g.FillPolygon(glyph, triangle);
            // Stroking over the filled triangle with round joins softens its corners.
            g.DrawPolygon(stroke, triangle);
        }
        return bitmap;
    }

    private static Bitmap Stop(int size, bool enabled)
    {
        var bitmap = Canvas(size, out var g);
        using (g)
        {
            using (var disc = new SolidBrush(DiscColor(enabled)))
                g.FillEllipse(disc, 0.5f, 0.5f, size - 1f, size - 1f);

            // The square is 34% of the size, starting at 33%, so its centre sits at the middle of
            // the disc.
            using var square = RoundedCard.RoundRect(
                new RectangleF(size * 0.33f, size * 0.33f, size * 0.34f, size * 0.34f),
                size * 0.05f, true, true);
            using var glyph = new SolidBrush(Fluent.OnAccent);
            g.FillPath(glyph, square);
        }
        return bitmap;
    }
}
