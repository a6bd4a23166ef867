using System.Drawing.Drawing2D;

namespace RapidTagger;

/// <summary>The "no cover" placeholder: a recessed tile with the app's grey music note.</summary>
public static class NoArtPicture
{
    /// <summary>Paints the whole placeholder over bounds.</summary>
    public static void Draw(Graphics g, Rectangle bounds)
    {
        var state = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var tile = RoundedCard.RoundRect(bounds, 4, true, true))
        using (var brush = new SolidBrush(Fluent.Dark ? Color.FromArgb(55, 55, 55) : Color.FromArgb(236, 236, 236)))
            g.FillPath(brush, tile);
        g.Restore(state);
        DrawNote(g, bounds);
    }

    /// <summary>Paints only the note, centred on a tile the caller has filled.</summary>
    public static void DrawNote(Graphics g, Rectangle bounds)
    {
        // Two beamed eighth notes drawn in a unit square scaled to 45 % of the tile's short side.
        float size = Math.Min(bounds.Width, bounds.Height) * 0.45f;
        if (size <= 0) return;
        var state = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TranslateTransform(bounds.X + (bounds.Width - size) / 2f, bounds.Y + (bounds.Height - size) / 2f);
        g.ScaleTransform(size, size);
        using (var brush = new SolidBrush(Fluent.TextTertiary))
        {
            g.FillEllipse(brush, 0f, 0.72f, 0.36f, 0.26f);
            g.FillEllipse(brush, 0.6f, 0.62f, 0.36f, 0.26f);
            g.FillRectangle(brush, 0.28f, 0.12f, 0.08f, 0.74f);
            g.FillRectangle(brush, 0.88f, 0.02f, 0.08f, 0.74f);
            g.FillPolygon(brush, new[] { new PointF(0.28f, 0.12f), new PointF(0.96f, 0.02f), new PointF(0.96f, 0.2f), new PointF(0.28f, 0.3f) });
        }
        g.Restore(state);
    }

    /// <summary>A new placeholder image of the given size; the caller owns it.</summary>
    public static Image Create(Size size)
    {
        var image = new Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height));
        using (var g = Graphics.FromImage(image))
            Draw(g, new Rectangle(Point.Empty, image.Size));
        return image;
    }
}
