using System.Drawing.Drawing2D;

namespace RapidTagger;

/// <summary>
/// Flat rounded button painted from the Fluent palette: Standard on the input fill with an
/// outline, Accent on the accent colour, Subtle without a fill until it is hovered. A Glyph from
/// the icon font, or the button's Image, is drawn before the text.
/// </summary>
public class FluentButton : Button
{
    private FluentButtonVariant _variant;
    private string _glyph = "";
    private protected bool Hot, Pressed;

    public FluentButton()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
    }

    public FluentButtonVariant Variant
    {
        get => _variant;
        set { _variant = value; Invalidate(); }
    }

    /// <summary>Icon-font code point (e.g. "\uE74D"); not drawn when no icon font exists.</summary>
    public string Glyph
    {
        get => _glyph;
        set { _glyph = value ?? ""; Invalidate(); }
    }

    protected override void OnMouseEnter(EventArgs e) { Hot = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { Hot = Pressed = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { Pressed = e.Button == MouseButtons.Left; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { Pressed = false; Invalidate(); base.OnMouseUp(e); }

    /// <summary>Fill, outline and text colour for the current state; an empty colour is not drawn.</summary>
    private protected virtual (Color Fill, Color Border, Color Ink) Look()
    {
        if (Variant == FluentButtonVariant.Accent && Enabled)
            return (Color.FromArgb(Pressed ? 204 : Hot ? 230 : 255, Fluent.Accent), Color.Empty, Fluent.OnAccent);
        var fill = Pressed ? Fluent.PressedBack : Hot ? Fluent.HoverBack
                 : Variant == FluentButtonVariant.Subtle ? Color.Empty : Fluent.InputBack;
        return (fill, Variant == FluentButtonVariant.Standard ? Fluent.InputBorder : Color.Empty,
                Enabled ? Fluent.TextPrimary : Fluent.TextDisabled);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var (fill, border, ink) = Look();
        // The corners outside the rounded shape show the parent's colour.
        using (var back = new SolidBrush(Parent?.BackColor ?? BackColor))
            g.FillRectangle(back, ClientRectangle);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var path = RoundedCard.RoundRect(new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f), 4f, true, true))
        {
            if (!fill.IsEmpty)
                using (var brush = new SolidBrush(fill)) g.FillPath(brush, path);
            if (!border.IsEmpty)
                using (var pen = new Pen(border)) g.DrawPath(pen, path);
        }
        g.SmoothingMode = SmoothingMode.None;

        // The image or glyph and the text are centred together, with a 6 px gap between them.
        var image = Image;
        bool glyph = image == null && _glyph.Length > 0 && Fluent.IconFontFamily.Length > 0;
        var glyphFont = Fluent.GlyphFont(Font.SizeInPoints);
        var lead = image?.Size ?? (glyph ? TextRenderer.MeasureText(g, _glyph, glyphFont, Size.Empty, TextFormatFlags.NoPadding) : Size.Empty);
        var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis;
        int textWidth = Text.Length == 0 ? 0 : TextRenderer.MeasureText(g, Text, Font, Size.Empty, flags).Width;
        int gap = lead.Width > 0 && textWidth > 0 ? UiZoom.Px(6) : 0;
        int x = Math.Max(0, (Width - lead.Width - gap - textWidth) / 2);
        if (image != null)
        {
            if (Enabled) g.DrawImage(image, x, (Height - image.Height) / 2, image.Width, image.Height);
            else ControlPaint.DrawImageDisabled(g, image, x, (Height - image.Height) / 2, fill.IsEmpty ? BackColor : fill);
        }
        else if (glyph)
            TextRenderer.DrawText(g, _glyph, glyphFont, new Rectangle(x, 0, lead.Width, Height), ink, flags | TextFormatFlags.NoPadding);
        x += lead.Width + gap;
        if (textWidth > 0)
            TextRenderer.DrawText(g, Text, Font, new Rectangle(x, 0, Width - x, Height), ink, flags);
        if (Focused && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(ClientRectangle, -3, -3));
    }
}
