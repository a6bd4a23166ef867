// Stand-in for the iGrid control's small types (enums, styles, event args, settings objects), written from RapidTagger's callers.
using System.Drawing.Drawing2D;

namespace TenTec.Windows.iGridLib;

public enum iGBool { NotSet, True, False }
public enum iGSortType { None }
public enum iGSelectionMode { One, MultiSimple, MultiExtended }
public enum iGContentAlignment { MiddleLeft, MiddleCenter, MiddleRight }
public enum iGGridLinesMode { Both, None }
public enum iGBorderStyle { None, Flat }
public enum iGRenderStyle { Flat }
[Flags] public enum iGCustomDrawFlags { None = 0, Background = 1 }
public enum iGCellType { Text, Check }

/// <summary>Padding inside a cell or header cell.</summary>
public struct iGIndent
{
    public int Left, Top, Right, Bottom;
    public iGIndent(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
    internal Rectangle Apply(Rectangle r) =>
        new(r.X + Left, r.Y + Top, Math.Max(0, r.Width - Left - Right), Math.Max(0, r.Height - Top - Bottom));
}

/// <summary>Colour, width and dash of a line the grid draws.</summary>
public class iGPenStyle
{
    public Color Color; public int Width; public DashStyle DashStyle;
    public iGPenStyle(Color color, int width, DashStyle dashStyle) { Color = color; Width = width; DashStyle = dashStyle; }
    internal Pen Pen() => new(Color, Width) { DashStyle = DashStyle };
}

public class iGCellStyle
{
    public iGCustomDrawFlags CustomDrawFlags { get; set; }
    public iGContentAlignment ImageAlign { get; set; }
    public iGIndent ContentIndent { get; set; } = new(2, 0, 2, 0);
    public iGBool Selectable { get; set; }
    public iGCellType Type { get; set; }
    public iGBool SingleClickEdit { get; set; }
}

public class iGColHdrStyle
{
    public iGIndent ContentIndent { get; set; } = new(2, 0, 2, 0);
}

/// <summary>Base of the settings objects: every change repaints the grid.</summary>
public abstract class iGPart
{
    internal iGrid? G;
    protected void Set<T>(ref T field, T value) { field = value; G?.Changed(); }
}

public class iGHeader : iGPart
{
    Color fore, back = SystemColors.Control; int height = 24; bool visible = true;
    iGPenStyle? v, h, sep;
    public Color ForeColor { get => fore; set => Set(ref fore, value); }
    public Color BackColor { get => back; set => Set(ref back, value); }
    public int Height { get => height; set => Set(ref height, value); }
    public bool Visible { get => visible; set => Set(ref visible, value); }
    public iGPenStyle? VGridLinesStyle { get => v; set => Set(ref v, value); }
    public iGPenStyle? HGridLinesStyle { get => h; set => Set(ref h, value); }
    public iGPenStyle? SeparatingLine { get => sep; set => Set(ref sep, value); }
}

public class iGDefaultRow : iGPart
{
    int height = 20;
    public int Height { get => height; set => Set(ref height, Math.Max(1, value)); }
}

public class iGGridLines : iGPart
{
    iGGridLinesMode mode;
    public iGGridLinesMode Mode { get => mode; set => Set(ref mode, value); }
}

public class iGFrozenArea : iGPart
{
    int count; iGPenStyle? edge;
    public int ColCount { get => count; set => Set(ref count, value); }
    public iGPenStyle? ColsEdge { get => edge; set => Set(ref edge, value); }
}

public class iGScrollBarSettings : iGPart
{
    Color fore, back;
    public Color ForeColor { get => fore; set => Set(ref fore, value); }
    public Color BackColor { get => back; set => Set(ref back, value); }
}

/// <summary>A scroll bar the grid draws itself. Value and Maximum are in pixels; Maximum is the largest Value.</summary>
public class iGScrollBar : iGPart
{
    internal readonly bool Vertical;
    internal int Max, Page;
    internal Rectangle Bounds;
    int value;
    internal iGScrollBar(bool vertical) => Vertical = vertical;
    public int Maximum { get { G?.Calc(); return Max; } }
    public int Value
    {
        get => value;
        set { G?.Calc(); int v = Math.Max(0, Math.Min(value, Max)); if (v != this.value) { G?.EndEdit(true); Set(ref this.value, v); } }
    }
    internal void Clamp() => value = Math.Max(0, Math.Min(value, Max));
    internal bool Visible => !Bounds.IsEmpty;
    int Track => Vertical ? Bounds.Height : Bounds.Width;
    internal int ThumbSize => Max <= 0 ? Track : Math.Min(Track, Math.Max(16, (int)((long)Track * Page / (Page + Max))));
    internal Rectangle Thumb
    {
        get
        {
            int free = Track - ThumbSize, pos = Max <= 0 ? 0 : (int)((long)free * value / Max);
            return Vertical ? new(Bounds.X + 2, Bounds.Y + pos, Bounds.Width - 4, ThumbSize)
                            : new(Bounds.X + pos, Bounds.Y + 2, ThumbSize, Bounds.Height - 4);
        }
    }
    /// <summary>The Value that puts the thumb's start at track offset <paramref name="pos"/>.</summary>
    internal int ValueAt(int pos) { int free = Track - ThumbSize; return free <= 0 ? 0 : (int)((long)pos * Max / free); }
}

public class iGCellEventArgs : EventArgs
{
    public int RowIndex { get; }
    public int ColIndex { get; }
    public iGCellEventArgs(int rowIndex, int colIndex) { RowIndex = rowIndex; ColIndex = colIndex; }
}
public class iGRequestEditEventArgs(int row, int col) : iGCellEventArgs(row, col) { public bool DoDefault { get; set; } = true; }
public class iGAfterCommitEditEventArgs(int row, int col) : iGCellEventArgs(row, col);
public class iGCellDoubleClickEventArgs(int row, int col) : iGCellEventArgs(row, col);
public class iGCellDynamicContentsEventArgs(int row, int col) : iGCellEventArgs(row, col)
{
    public int ImageIndex { get; set; } = -1;
    /// <summary>What the cell shows: its stored value, unless the handler gives another (a virtual list).</summary>
    public object? Value { get; set; }
}
public class iGCellMouseEventArgs(int row, int col, MouseButtons button) : iGCellEventArgs(row, col) { public MouseButtons Button { get; } = button; }
public class iGCustomDrawCellEventArgs(Graphics g, Rectangle bounds, int row, int col, bool rowSelected) : iGCellEventArgs(row, col)
{
    public Graphics Graphics { get; } = g;
    public Rectangle Bounds { get; } = bounds;
    public bool RowSelected { get; } = rowSelected;
    /// <summary>
    /// Always false in this stub, so custom drawing never sees a print pass; iGrid's own event args
    /// report true while a cell is being drawn for printing.
    /// </summary>
    public bool IsPrinting => false;
}
/// <summary>A click on a column header, for the caller's own sorting (the grid does not sort).</summary>
public class iGColHdrClickEventArgs(int col, Keys modifierKeys) : EventArgs
{
    public int ColIndex { get; } = col;
    public Keys ModifierKeys { get; } = modifierKeys;
}
