/*
 * Draws a row of equal-width text cells inside a rounded track and lets the user pick one with a
 * left click or the Left/Right arrow keys. Segment computes each cell's rectangle from the current
 * size and item count, and hit testing, painting and the focus rectangle all use it, so what is
 * drawn and what is clickable line up. Every selection change goes through SelectedIndex, which
 * clamps the value, repaints and raises SelectedIndexChanged only when the index actually changes.
 * Hover is tracked separately and only affects painting.
 */
using System.Drawing.Drawing2D;

namespace RapidTagger;

/// <summary>
/// Connected segmented track. The selected cell renders as a white pill with a
/// grey border and a short accent underline; hovered cells get a light fill.
/// </summary>
public class SegmentedSelector : Control
{
    /// <summary>
    /// Hidden from designer serialization, so these colours keep their code defaults instead of
    /// being written into form designer files.
    /// </summary>
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public Color TrackColor { get; set; } = Color.FromArgb(243, 243, 243);
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public Color TrackBorderColor { get; set; } = Color.FromArgb(222, 222, 222);
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public Color PillColor { get; set; } = Color.White;
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public Color PillBorderColor { get; set; } = Color.FromArgb(214, 214, 214);
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public Color HoverColor { get; set; } = Color.FromArgb(234, 234, 234);
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public Color AccentColor { get; set; } = Fluent.Accent;
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public Color MutedTextColor { get; set; } = Color.FromArgb(96, 96, 96);

    private string[] _items = Array.Empty<string>();
    /// <summary>
    /// -1 means nothing is selected; it is also the clamped value whenever there are no items.
    /// </summary>
    private int _selected = -1;
    /// <summary>
    /// Index of the cell under the mouse, or -1; it only adds a light fill and never changes the
    /// selection.
    /// </summary>
    private int _hover = -1;

    public SegmentedSelector()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw |
                 ControlStyles.Selectable, true);
        TabStop = true;
        Cursor = Cursors.Hand;
        Font = new Font("Segoe UI", 9f);
    }

    public event EventHandler? SelectedIndexChanged;

    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public string[] Items
    {
        get => _items;
        // When the old selection falls past the new end, reassigning it through SelectedIndex
        // clamps it and raises the event; for example, index 4 with three new items becomes 2, and
        // an empty array gives -1.
        set { _items = value ?? Array.Empty<string>(); if (_selected >= _items.Length) SelectedIndex = _selected; Invalidate(); }
    }

    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public int SelectedIndex
    {
        get => _selected;
        set
        {
            // Once items exist, -1 or any negative value clamps to 0, so the setter cannot clear
            // the selection while the list is non-empty.
            int clamped = _items.Length == 0 ? -1 : Math.Clamp(value, 0, _items.Length - 1);
            // Returning early here prevents a redundant repaint and a duplicate
            // SelectedIndexChanged when the clamped value is unchanged.
            if (clamped == _selected) return;
            _selected = clamped;
            Invalidate();
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private RectangleF Segment(int i)
    {
        // The track keeps a 3px inset on each side, and the remaining width is split evenly; Width
        // 306 with three items gives w = 100, so cell 1 starts at x = 103. Max(1, …) prevents
        // division by zero when there are no items.
        float w = (Width - 6f) / Math.Max(1, _items.Length);
        return new RectangleF(3f + i * w, 3f, w, Height - 6f);
    }

    private int HitTest(Point p)
    {
        // Returns the first cell that contains the point, or -1 for points in the 3px margin.
        for (int i = 0; i < _items.Length; i++)
            if (Segment(i).Contains(p)) return i;
        return -1;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Clearing with the parent's colour makes the area outside the rounded corners blend into
        // the container.
        g.Clear(Parent?.BackColor ?? SystemColors.Control);
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // The half-pixel offset keeps the 1px border crisp on pixel boundaries.
        using (var outer = RoundedCard.RoundRect(new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f), 6f, true, true))
        {
            using (var b = new SolidBrush(TrackColor)) g.FillPath(b, outer);
            using (var pen = new Pen(TrackBorderColor)) g.DrawPath(pen, outer);
        }

        using var bold = new Font(Font, FontStyle.Bold);
        for (int i = 0; i < _items.Length; i++)
        {
            var seg = Segment(i);
            bool selected = i == _selected;

            if (selected || i == _hover)
            {
                // The pill is inset 1px inside the cell. A hovered cell gets only the fill, while
                // the selected cell also gets the border and the underline.
                using var pill = RoundedCard.RoundRect(RectangleF.Inflate(seg, -1f, -1f), 4f, true, true);
                using (var b = new SolidBrush(selected ? PillColor : HoverColor)) g.FillPath(b, pill);
                if (selected) using (var pen = new Pen(PillBorderColor)) g.DrawPath(pen, pill);
            }

            if (selected)
            {
                // A 3px-high bar, 16 zoom-scaled pixels wide, centred horizontally and placed 5px
                // above the cell bottom.
                using var ul = RoundedCard.RoundRect(
                    new RectangleF(seg.X + seg.Width / 2 - UiZoom.Px(8), seg.Bottom - 5,
                                   UiZoom.Px(16), 3), 1.5f, true, true);
                using (var b = new SolidBrush(AccentColor)) g.FillPath(b, ul);
            }
            // The text box is 2px shorter than the cell so that centred text sits slightly above
            // the underline.
            var rect = Rectangle.Round(new RectangleF(seg.X, seg.Y, seg.Width, seg.Height - 2));
            TextRenderer.DrawText(g, _items[i], selected ? bold : Font, rect,
                selected ? ForeColor : MutedTextColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
                TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix |
                TextFormatFlags.EndEllipsis);
        }

        // The focus rectangle is drawn only when there is a selection to mark, inset 4px inside
        // the selected cell.
        if (Focused && ShowFocusCues && _selected >= 0)
            ControlPaint.DrawFocusRectangle(g,
                Rectangle.Round(RectangleF.Inflate(Segment(_selected), -4, -4)));
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int h = HitTest(e.Location);
        // Repaints only when the hovered cell changes, not on every mouse move.
        if (h != _hover) { _hover = h; Invalidate(); }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hover != -1) { _hover = -1; Invalidate(); }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        // Taking focus before selecting means the focus cue and arrow-key handling work
        // immediately after a click; clicks in the margin focus the control without changing the
        // selection.
        Focus();
        int h = HitTest(e.Location);
        if (h >= 0) SelectedIndex = h;
    }

    /// <summary>
    /// Declaring the arrows as input keys keeps them from being consumed for focus navigation, so
    /// they reach OnKeyDown.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) =>
        keyData is Keys.Left or Keys.Right || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Movement stops at both ends. With nothing selected, Left does nothing and Right selects
        // cell 0.
        if (e.KeyCode == Keys.Left && _selected > 0) SelectedIndex = _selected - 1;
        else if (e.KeyCode == Keys.Right && _selected < _items.Length - 1) SelectedIndex = _selected + 1;
    }

    /// <summary>
    /// Focus changes repaint so the focus rectangle appears or disappears.
    /// </summary>
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
    /// <summary>
    /// OnPaint clears with the parent's colour, so a change there needs a repaint.
    /// </summary>
    protected override void OnParentBackColorChanged(EventArgs e)
    {
        base.OnParentBackColorChanged(e);
        Invalidate();
    }
}
