/*
 * Paints a single-line caption inside the control's padding: the title is measured and drawn first
 * at its own width, and the detail fills what is left to its right. Setting either text repaints.
 */
namespace RapidTagger.Explore.Panes;

/// <summary>
/// One-line pane caption: the Title in ForeColor, then the Detail in grey, cut with an end
/// ellipsis when the line is too long.
/// </summary>
public class PaneHeader : Control
{
    private string _title = "", _detail = "";

    public PaneHeader()
    {
        // Full custom double-buffered painting; ResizeRedraw repaints on width changes so the
        // ellipsis is recomputed.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
    }

    public string Title { get => _title; set { _title = value ?? ""; Invalidate(); } }
    public string Detail { get => _detail; set { _detail = value ?? ""; Invalidate(); } }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.SingleLine |
                    TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;
        var line = new Rectangle(Padding.Left, Padding.Top, Width - Padding.Horizontal, Height - Padding.Vertical);
        // Example: on a 200-pixel line, a title measuring 250 is capped at 200 and cut with an
        // ellipsis.
        int title = Math.Min(line.Width, TextRenderer.MeasureText(e.Graphics, _title, Font, line.Size, flags).Width);
        TextRenderer.DrawText(e.Graphics, _title, Font, new Rectangle(line.X, line.Y, title, line.Height), ForeColor, flags);
        // The detail is drawn only when the title leaves room.
        if (_detail.Length > 0 && title < line.Width)
            TextRenderer.DrawText(e.Graphics, _detail, Font, new Rectangle(line.X + title, line.Y, line.Width - title, line.Height),
                Fluent.TextSecondary, flags);
    }
}
