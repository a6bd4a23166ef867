/*
 * Shows the tail of a list of status lines, each a one-character glyph, a separator character and
 * the text, with a drawn icon in place of the glyph. SetLines replaces the whole list and starts
 * the spin timer only if some line carries the in-progress prefix. Each timer tick advances a
 * shared angle and repaints, which rotates every spinner icon together. OnPaint picks the icon
 * from the first character and tints failed rows.
 */
using System.Drawing.Drawing2D;

namespace RapidTagger;

/// <summary>
/// Scrolling activity log for a long-running task. The visible entries carry
/// status glyphs — a spinning arc while in progress, a green check mark once
/// done, a red cross on failure.
/// </summary>
public class StepList : Control, IZoomAware
{
    /// <summary>
    /// Rescales the row height in place, so repeated calls compound; 22 at factor 1.5 gives 33.
    /// </summary>
    void IZoomAware.ApplyZoom(float factor) => LineHeight = (int)Math.Round(LineHeight * factor);

    private const string glyphSpinning = "\u2026 ";
    private const char glyphDone = '\u2713';
    private const char glyphFailed = '\u2717';

    private readonly List<string> _lines = new();
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public int LineHeight { get; set; } = 22;
    /// <summary>
    /// At 60ms per tick and 30 degrees per step, the arc completes a turn every 12 ticks, about
    /// 720ms.
    /// </summary>
    private readonly System.Windows.Forms.Timer _spin = new() { Interval = 60 };
    private int _angle;

    public StepList()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Font = new Font("Segoe UI", 9.75f);
        _spin.Tick += (_, _) => { _angle = (_angle + 30) % 360; Invalidate(); };
    }

    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public bool Dark { get; set; }

    public void SetLines(IEnumerable<string> lines)
    {
        _lines.Clear();
        _lines.AddRange(lines);
        // The timer runs only while some line starts with the in-progress prefix, so a list of
        // finished rows stops repainting.
        bool spinning = _lines.Exists(l => l.StartsWith(glyphSpinning));
        _spin.Enabled = spinning;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Only whole rows count: Height 110 with LineHeight 22 gives 5 rows, and at least one row
        // is always drawn.
        int visible = Math.Max(1, Height / LineHeight);
        // Starting at the end minus the visible count shows the newest lines; with 10 lines and 5
        // visible, rows 5 to 9 are drawn.
        int top = Math.Max(0, _lines.Count - visible);
        int y = 0;
        for (int i = top; i < _lines.Count; i++)
        {
            string raw = _lines[i];
            // Any first character other than the done or failed glyph, including an empty line,
            // falls through to the spinner icon.
            char glyph = raw.Length > 0 ? raw[0] : ' ';
            // Strips the glyph and its separator; lines of two characters or fewer are shown
            // whole.
            string text = raw.Length > 2 ? raw[2..] : raw;
            var line = new Rectangle(0, y, Width - 1, LineHeight - 2);
            var textColor = Dark ? Color.FromArgb(200, 200, 200) : Color.FromArgb(64, 64, 64);
            // Failed rows get a red-tinted rounded background and red text on top of the cross
            // icon.
            if (glyph == glyphFailed)
                using (var bg = RoundedCard.RoundRect(line, 4f, true, true))
                using (var fill = new SolidBrush(Dark ? Color.FromArgb(68, 39, 38) : Color.FromArgb(253, 231, 233)))
                {
                    g.FillPath(fill, bg);
                    textColor = Dark ? Color.FromArgb(255, 180, 180) : Color.FromArgb(160, 30, 30);
                }
            float s = UiZoom.Px(16f);
            // A 16px zoom-scaled icon, 6px from the left and centred vertically; the text starts
            // at 30px to clear it.
            var icon = new RectangleF(line.X + UiZoom.Px(6), line.Y + (line.Height - s) / 2f, s, s);
            if (glyph == glyphDone) DrawCheck(g, icon);
            else if (glyph == glyphFailed) DrawCross(g, icon);
            else DrawSpinner(g, icon);
            TextRenderer.DrawText(g, text, Font,
                new Rectangle(line.X + UiZoom.Px(30), line.Y, line.Width - UiZoom.Px(34), line.Height),
                textColor, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine |
                TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            y += LineHeight;
        }
    }

    private void DrawCheck(Graphics g, RectangleF r)
    {
        using (var fill = new SolidBrush(Dark ? Color.FromArgb(108, 203, 95) : Color.FromArgb(15, 123, 15)))
            g.FillEllipse(fill, r);
        using var pen = new Pen(Color.White, 1.8f)
        { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        // The check points sit on a 16-unit grid scaled to the icon size, so the mark keeps its
        // shape at any zoom.
        float u = r.Width / 16f;
        g.DrawLines(pen, new[]
        {
            new PointF(r.X + 4.5f * u, r.Y + 8.3f * u),
            new PointF(r.X + 7.0f * u, r.Y + 10.8f * u),
            new PointF(r.X + 11.8f * u, r.Y + 5.5f * u),
        });
    }

    private void DrawCross(Graphics g, RectangleF r)
    {
        using (var fill = new SolidBrush(Dark ? Color.FromArgb(255, 153, 164) : Color.FromArgb(196, 43, 28)))
            g.FillEllipse(fill, r);
        using var pen = new Pen(Color.White, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        // Inset of 5.2 of 16 units from each edge, so both strokes stay inside the filled circle.
        float m = 5.2f * r.Width / 16f;
        g.DrawLine(pen, r.X + m, r.Y + m, r.Right - m, r.Bottom - m);
        g.DrawLine(pen, r.Right - m, r.Y + m, r.X + m, r.Bottom - m);
    }

    private void DrawSpinner(Graphics g, RectangleF r)
    {
        var arc = RectangleF.Inflate(r, -1.5f, -1.5f);
        using (var ring = new Pen(Color.FromArgb(60, 128, 128, 128), 2.5f))
            g.DrawEllipse(ring, arc);
        using var pen = new Pen(Fluent.Accent, 2.5f)
        { StartCap = LineCap.Round, EndCap = LineCap.Round };
        // A faint translucent ring is drawn under a 100-degree accent arc that starts at the
        // timer-driven angle.
        g.DrawArc(pen, arc, _angle, 100);
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is owned here and released only on an explicit dispose.
        if (disposing) _spin.Dispose();
        base.Dispose(disposing);
    }
}
