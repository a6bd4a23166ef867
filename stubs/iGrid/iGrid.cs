// Stand-in for the iGrid grid control: a double-buffered WinForms Control drawing header, rows, cells and scroll bars, written from RapidTagger's callers.
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace TenTec.Windows.iGridLib;

/// <summary>
/// A row-oriented grid: columns and rows of cells holding values, a current row and a selection,
/// a header, frozen left columns, its own scroll bars, check cells and in-place text editing.
/// It never sorts; header clicks are reported through ColHdrClick.
/// </summary>
public class iGrid : Control, ISupportInitialize
{
    const int SB = 14;
    static readonly StringFormat Fmt = new(StringFormatFlags.NoWrap) { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
    static readonly iGIndent DefIndent = new(2, 0, 2, 0);

    public iGrid()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
                 | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        BackColor = SystemColors.Window;
        Rows = new iGRowCollection(this); Cols = new iGColCollection(this); Cells = new iGGridCells(this);
        Header = new() { G = this }; DefaultRow = new() { G = this }; GridLines = new() { G = this };
        FrozenArea = new() { G = this }; ScrollBarSettings = new() { G = this };
        VScrollBar = new(true) { G = this }; hBar = new(false) { G = this };
    }

    public iGRowCollection Rows { get; }
    public iGColCollection Cols { get; }
    public iGGridCells Cells { get; }
    public iGHeader Header { get; }
    public iGDefaultRow DefaultRow { get; }
    public iGGridLines GridLines { get; }
    public iGFrozenArea FrozenArea { get; }
    public iGScrollBarSettings ScrollBarSettings { get; }
    public iGScrollBar VScrollBar { get; }
    readonly iGScrollBar hBar;

    /// <summary>Selection and current position always cover whole rows.</summary>
    public bool RowMode { get; set; } = true;
    public iGSelectionMode SelectionMode { get; set; }
    /// <summary>No cell of the grid can be edited (check cells included).</summary>
    public bool ReadOnly { get; set; }
    ImageList? images;
    public ImageList? ImageList { get => images; set { images = value; Changed(); } }
    iGBorderStyle border;
    public iGBorderStyle BorderStyle { get => border; set { border = value; Changed(); } }
    /// <summary>The grid always draws flat.</summary>
    public iGRenderStyle RenderStyle { get; set; }
    /// <summary>Draws a focus outline around the current row while the grid has focus.</summary>
    public bool FocusRect { get; set; } = true;
    /// <summary>Tints the row under the pointer (cells whose background the caller draws excepted).</summary>
    public bool HotTracking { get; set; }
    public TextRenderingHint TextRenderingHint { get; set; }
    public Color SelCellsBackColor { get; set; } = SystemColors.Highlight;
    public Color SelCellsBackColorNoFocus { get; set; } = SystemColors.Control;
    public Color SelCellsForeColor { get; set; } = SystemColors.HighlightText;
    public Color SelCellsForeColorNoFocus { get; set; } = SystemColors.ControlText;
    public Color SelRowsBackColor { get; set; } = SystemColors.Highlight;
    public Color SelRowsBackColorNoFocus { get; set; } = SystemColors.Control;
    public Color SelRowsForeColor { get; set; } = SystemColors.HighlightText;
    public Color SelRowsForeColorNoFocus { get; set; } = SystemColors.ControlText;

    /// <summary>Raised whenever the current row changes: by the user, by code, or because the current row was removed.</summary>
    public event EventHandler? CurRowChanged;
    /// <summary>Raised before a cell is edited (or a check cell toggled); DoDefault = false cancels.</summary>
    public event EventHandler<iGRequestEditEventArgs>? RequestEdit;
    public event EventHandler<iGAfterCommitEditEventArgs>? AfterCommitEdit;
    public event EventHandler<iGCellDoubleClickEventArgs>? CellDoubleClick;
    /// <summary>Raised each time a cell is drawn; a handler may give the cell an ImageList image.</summary>
    public event EventHandler<iGCellDynamicContentsEventArgs>? CellDynamicContents;
    /// <summary>Raised for cells whose style has CustomDrawFlags.Background; the handler paints the background.</summary>
    public event EventHandler<iGCustomDrawCellEventArgs>? CustomDrawCellBackground;
    /// <summary>Raised when the pointer moves onto another cell (not onto the header or empty space).</summary>
    public event EventHandler<iGCellMouseEventArgs>? CellMouseEnter;
    /// <summary>Raised for any mouse button pressed on a cell, before the grid's own handling of a left click.</summary>
    public event EventHandler<iGCellMouseEventArgs>? CellMouseDown;
    public event EventHandler<iGColHdrClickEventArgs>? ColHdrClick;

    // ---- state and updates -------------------------------------------------

    int update, curCol, anchor = -1, hotRow = -1, hotCol = -1, dragOff;
    iGRow? cur;
    iGScrollBar? drag;

    public void BeginUpdate() => update++;
    public void EndUpdate() { if (update > 0 && --update == 0) Invalidate(); }
    void ISupportInitialize.BeginInit() => BeginUpdate();
    void ISupportInitialize.EndInit() => EndUpdate();
    internal void Changed() { if (update == 0) Invalidate(); }

    internal void RowsRemoved()
    {
        if (hotRow >= Rows.Count) hotRow = hotCol = -1;
        if (anchor >= Rows.Count) anchor = -1;
        if (cur != null && cur.G != this) { cur = null; CurRowChanged?.Invoke(this, EventArgs.Empty); }
        Changed();
    }

    // ---- current row and selection -----------------------------------------

    /// <summary>The current row, or null. Setting it works like SetCurRow.</summary>
    public iGRow? CurRow
    {
        get => cur;
        set { if (value != null) SetCurRow(value.Index); else if (cur != null) { cur = null; Changed(); CurRowChanged?.Invoke(this, EventArgs.Empty); } }
    }

    /// <summary>Makes the row current and the only selected row, and scrolls it into view.</summary>
    public void SetCurRow(int rowIndex)
    {
        var row = Rows[rowIndex];
        foreach (var r in Rows.L) r.Sel = r == row;
        Changed();
        anchor = rowIndex;
        MoveCur(row);
    }

    /// <summary>As SetCurRow; the column becomes the one F2 edits.</summary>
    public void SetCurCell(int rowIndex, int colIndex) { curCol = colIndex; SetCurRow(rowIndex); }

    void MoveCur(iGRow row)
    {
        EnsureVisible(row.Index);
        if (cur == row) return;
        cur = row; Changed();
        CurRowChanged?.Invoke(this, EventArgs.Empty);
    }

    void SelectRange(int to)
    {
        int a = anchor >= 0 ? anchor : to, lo = Math.Min(a, to), hi = Math.Max(a, to);
        foreach (var r in Rows.L) r.Sel = r.Index >= lo && r.Index <= hi;
        Changed();
        MoveCur(Rows.L[to]);
    }

    // ---- layout --------------------------------------------------------------

    Rectangle cells;
    int[] xs = [];
    int frozenN, frozenW, right;

    /// <summary>The area where rows are drawn, in client coordinates, without header and scroll bars.</summary>
    public Rectangle CellsAreaBounds { get { Calc(); return cells; } }

    internal void Calc()
    {
        var r = ClientRectangle;
        if (border == iGBorderStyle.Flat) r.Inflate(-1, -1);
        int hh = Header.Visible ? Header.Height : 0, n = Cols.Count;
        xs = new int[n]; frozenN = Math.Min(Math.Max(0, FrozenArea.ColCount), n);
        int fw = 0, sw = 0;
        for (int i = 0; i < n; i++)
            if (Cols.L[i].Visible) { if (i < frozenN) fw += Cols.L[i].Width; else sw += Cols.L[i].Width; }
        // Every row takes DefaultRow.Height in this stub, while iGrid lets each row have its own
        // height.
        int contentH = Rows.Count * DefaultRow.Height;
        bool v = contentH > r.Height - hh, h = fw + sw > r.Width - (v ? SB : 0);
        if (h && !v) v = contentH > r.Height - hh - SB;
        cells = new Rectangle(r.X, r.Y + hh, Math.Max(0, r.Width - (v ? SB : 0)), Math.Max(0, r.Height - hh - (h ? SB : 0)));
        frozenW = Math.Min(fw, cells.Width);
        VScrollBar.Bounds = v ? new Rectangle(cells.Right, cells.Top, SB, cells.Height) : Rectangle.Empty;
        VScrollBar.Page = cells.Height; VScrollBar.Max = Math.Max(0, contentH - cells.Height); VScrollBar.Clamp();
        hBar.Bounds = h ? new Rectangle(cells.X, cells.Bottom, cells.Width, SB) : Rectangle.Empty;
        hBar.Page = Math.Max(1, cells.Width - frozenW); hBar.Max = Math.Max(0, sw - hBar.Page); hBar.Clamp();
        int x = cells.X;
        for (int i = 0; i < n; i++)
        {
            if (i == frozenN) x = cells.X + fw - hBar.Value;
            xs[i] = x;
            if (Cols.L[i].Visible) x += Cols.L[i].Width;
        }
        right = x;
    }

    int RowAt(Point p)
    {
        if (!cells.Contains(p)) return -1;
        int r = (p.Y - cells.Top + VScrollBar.Value) / DefaultRow.Height;
        return r < Rows.Count ? r : -1;
    }

    int ColAt(int x)
    {
        for (int i = 0; i < xs.Length; i++)
        {
            var c = Cols.L[i];
            if (c.Visible && x >= xs[i] && x < xs[i] + c.Width && (i < frozenN || x >= cells.X + frozenW)) return i;
        }
        return -1;
    }

    Rectangle CellRect(int row, int col) =>
        new(xs[col], cells.Top + row * DefaultRow.Height - VScrollBar.Value, Cols.L[col].Width, DefaultRow.Height);

    internal void EnsureVisible(int row)
    {
        Calc();
        int top = row * DefaultRow.Height, h = DefaultRow.Height;
        if (top < VScrollBar.Value) VScrollBar.Value = top;
        else if (top + h > VScrollBar.Value + cells.Height) VScrollBar.Value = top + h - cells.Height;
    }

    // ---- painting --------------------------------------------------------------

    protected override void OnPaint(PaintEventArgs pe)
    {
        Calc();
        var g = pe.Graphics;
        g.TextRenderingHint = TextRenderingHint;
        g.Clear(BackColor);
        bool focus = ContainsFocus;
        int rh = DefaultRow.Height, first = VScrollBar.Value / rh, last = Math.Min(Rows.Count - 1, (VScrollBar.Value + cells.Height) / rh);
        var frozen = new Rectangle(cells.X, cells.Y, frozenW, cells.Height);
        var scrolled = Rectangle.FromLTRB(cells.X + frozenW, cells.Y, Math.Max(cells.X + frozenW, cells.Right), cells.Bottom);
        for (int pass = 0; pass < 2; pass++)
        {
            g.SetClip(pass == 0 ? frozen : scrolled);
            for (int r = first; r <= last; r++)
                for (int c = pass == 0 ? 0 : frozenN; c < (pass == 0 ? frozenN : xs.Length); c++)
                    if (Cols.L[c].Visible) PaintCell(g, Rows.L[r], c, CellRect(r, c), focus);
        }
        g.ResetClip();
        if (frozenN > 0 && frozenW > 0)
            using (var p = FrozenArea.ColsEdge?.Pen() ?? new Pen(SystemColors.ControlDark))
                g.DrawLine(p, cells.X + frozenW - 1, cells.Top, cells.X + frozenW - 1, cells.Bottom - 1);
        if (FocusRect && focus && cur != null && edit == null)
        {
            int y = cells.Top + cur.Index * rh - VScrollBar.Value;
            g.SetClip(cells);
            ControlPaint.DrawFocusRectangle(g, Rectangle.FromLTRB(cells.X, y, Math.Min(right, cells.Right), y + rh));
            g.ResetClip();
        }
        if (Header.Visible) PaintHeader(g);
        Color sbBack = ScrollBarSettings.BackColor.IsEmpty ? SystemColors.Control : ScrollBarSettings.BackColor;
        Color sbFore = ScrollBarSettings.ForeColor.IsEmpty ? SystemColors.ControlDark : ScrollBarSettings.ForeColor;
        using (var bb = new SolidBrush(sbBack))
        using (var fb = new SolidBrush(sbFore))
        {
            foreach (var s in new[] { VScrollBar, hBar })
                if (s.Visible) { g.FillRectangle(bb, s.Bounds); g.FillRectangle(fb, s.Thumb); }
            if (VScrollBar.Visible && hBar.Visible) g.FillRectangle(bb, cells.Right, cells.Bottom, SB, SB);
        }
        if (border == iGBorderStyle.Flat)
            using (var p = new Pen(SystemColors.ControlDark)) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        base.OnPaint(pe);
    }

    void PaintHeader(Graphics g)
    {
        var hr = new Rectangle(cells.X, cells.Top - Header.Height, cells.Width + (VScrollBar.Visible ? SB : 0), Header.Height);
        using (var b = new SolidBrush(Header.BackColor)) g.FillRectangle(b, hr);
        using var fb = new SolidBrush(Header.ForeColor.IsEmpty ? ForeColor : Header.ForeColor);
        using var vp = Header.VGridLinesStyle?.Pen() ?? new Pen(SystemColors.ControlDark);
        using var hp = Header.HGridLinesStyle?.Pen() ?? new Pen(SystemColors.ControlDark);
        for (int pass = 0; pass < 2; pass++)
        {
            g.SetClip(pass == 0 ? new Rectangle(hr.X, hr.Y, frozenW, hr.Height) : Rectangle.FromLTRB(hr.X + frozenW, hr.Y, Math.Max(hr.X + frozenW, cells.Right), hr.Bottom));
            for (int c = pass == 0 ? 0 : frozenN; c < (pass == 0 ? frozenN : xs.Length); c++)
            {
                var col = Cols.L[c];
                if (!col.Visible) continue;
                var r = new Rectangle(xs[c], hr.Y, col.Width, hr.Height);
                g.DrawString(col.Text, Font, fb, (col.ColHdrStyle?.ContentIndent ?? DefIndent).Apply(r), Fmt);
                g.DrawLine(vp, r.Right - 1, r.Y, r.Right - 1, r.Bottom - 1);
                g.DrawLine(hp, r.X, r.Bottom - 1, r.Right - 1, r.Bottom - 1);
            }
        }
        g.ResetClip();
        if (Header.SeparatingLine != null)
            using (var sp = Header.SeparatingLine.Pen()) g.DrawLine(sp, hr.X, hr.Bottom - 1, hr.Right - 1, hr.Bottom - 1);
    }

    void PaintCell(Graphics g, iGRow row, int ci, Rectangle b, bool focus)
    {
        var st = Cols.L[ci].CellStyle;
        var cell = row.Cells.Peek(ci);
        bool sel = row.Selected, selCell = sel && st?.Selectable != iGBool.False;
        if (st != null && (st.CustomDrawFlags & iGCustomDrawFlags.Background) != 0)
            CustomDrawCellBackground?.Invoke(this, new iGCustomDrawCellEventArgs(g, b, row.Index, ci, sel));
        else
        {
            Color back = cell == null || cell.BackColor.IsEmpty ? BackColor : cell.BackColor;
            if (HotTracking && row.Index == hotRow && !sel) back = Blend(back, SystemColors.Highlight, 0.12);
            using var bb = new SolidBrush(back);
            g.FillRectangle(bb, b);
        }
        if (selCell)
            using (var sb = new SolidBrush(RowMode ? (focus ? SelRowsBackColor : SelRowsBackColorNoFocus) : (focus ? SelCellsBackColor : SelCellsBackColorNoFocus)))
                g.FillRectangle(sb, b);
        Color fore = selCell ? (RowMode ? (focus ? SelRowsForeColor : SelRowsForeColorNoFocus) : (focus ? SelCellsForeColor : SelCellsForeColorNoFocus))
                   : cell == null || cell.ForeColor.IsEmpty ? ForeColor : cell.ForeColor;
        var inner = (st?.ContentIndent ?? DefIndent).Apply(b);
        var align = st?.ImageAlign ?? iGContentAlignment.MiddleLeft;
        int img = -1;
        object? value = cell?.Value;
        if (CellDynamicContents != null)
        {
            var e = new iGCellDynamicContentsEventArgs(row.Index, ci) { Value = value };
            CellDynamicContents(this, e);
            (img, value) = (e.ImageIndex, e.Value);
        }
        if (st?.Type == iGCellType.Check)
        {
            var box = Align(inner, new Size(13, 13), align);
            using var p = new Pen(fore);
            g.DrawRectangle(p, box.X, box.Y, 12, 12);
            if (cell?.Value is true)
                using (var cp = new Pen(fore, 2))
                    g.DrawLines(cp, [new Point(box.X + 3, box.Y + 6), new Point(box.X + 5, box.Y + 9), new Point(box.X + 10, box.Y + 3)]);
            return;
        }
        if (img >= 0 && images != null && img < images.Images.Count)
        {
            var ir = Align(inner, images.ImageSize, align);
            images.Draw(g, ir.Location, img);
            if (align == iGContentAlignment.MiddleLeft) inner = Rectangle.FromLTRB(Math.Min(inner.Right, ir.Right + 2), inner.Y, inner.Right, inner.Bottom);
        }
        var text = value?.ToString();
        if (!string.IsNullOrEmpty(text))
            using (var fb = new SolidBrush(fore)) g.DrawString(text, Font, fb, inner, Fmt);
        if (GridLines.Mode != iGGridLinesMode.None)
            using (var lp = new Pen(SystemColors.ControlLight))
            {
                g.DrawLine(lp, b.Right - 1, b.Y, b.Right - 1, b.Bottom - 1);
                g.DrawLine(lp, b.X, b.Bottom - 1, b.Right - 1, b.Bottom - 1);
            }
    }

    static Rectangle Align(Rectangle r, Size s, iGContentAlignment a) =>
        new(a == iGContentAlignment.MiddleLeft ? r.X : a == iGContentAlignment.MiddleCenter ? r.X + (r.Width - s.Width) / 2 : r.Right - s.Width,
            r.Y + (r.Height - s.Height) / 2, s.Width, s.Height);

    static Color Blend(Color a, Color b, double t) =>
        Color.FromArgb((int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));

    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

    // ---- mouse -------------------------------------------------------------------

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        EndEdit(true);
        if (CanFocus && !Focused) Focus();
        Calc();
        foreach (var s in new[] { VScrollBar, hBar })
        {
            if (!s.Visible || !s.Bounds.Contains(e.Location)) continue;
            var t = s.Thumb;
            int p = s.Vertical ? e.Y : e.X, start = s.Vertical ? t.Y : t.X;
            if (t.Contains(e.Location)) { drag = s; dragOff = p - start; }
            else s.Value += p < start ? -s.Page : s.Page;
            return;
        }
        if (Header.Visible && e.Y < cells.Top && e.Y >= cells.Top - Header.Height)
        {
            int hc = ColAt(e.X);
            if (hc >= 0 && e.Button == MouseButtons.Left) ColHdrClick?.Invoke(this, new iGColHdrClickEventArgs(hc, ModifierKeys));
            return;
        }
        int r = RowAt(e.Location), c = ColAt(e.X);
        if (r < 0 || c < 0) return;
        CellMouseDown?.Invoke(this, new iGCellMouseEventArgs(r, c, e.Button));
        if (e.Button != MouseButtons.Left || r >= Rows.Count || c >= Cols.Count) return;
        curCol = c;
        var row = Rows.L[r];
        bool ext = SelectionMode == iGSelectionMode.MultiExtended;
        if (SelectionMode == iGSelectionMode.MultiSimple || ext && (ModifierKeys & Keys.Control) != 0)
        {
            // A double-click's second press must not toggle the row back.
            if (e.Clicks == 1) row.Selected = !row.Selected;
            anchor = r;
            MoveCur(row);
        }
        else if (ext && (ModifierKeys & Keys.Shift) != 0) SelectRange(r);
        else SetCurRow(r);
        if (Cols.L[c].CellStyle?.SingleClickEdit == iGBool.True) BeginEdit(r, c);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (e.Button != MouseButtons.Left) return;
        Calc();
        int r = RowAt(e.Location), c = ColAt(e.X);
        if (r < 0 || c < 0) return;
        CellDoubleClick?.Invoke(this, new iGCellDoubleClickEventArgs(r, c));
        if (c < Cols.Count && Cols.L[c].CellStyle?.SingleClickEdit != iGBool.True) BeginEdit(r, c);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        Calc();
        if (drag != null)
        {
            drag.Value = drag.ValueAt((drag.Vertical ? e.Y - drag.Bounds.Y : e.X - drag.Bounds.X) - dragOff);
            return;
        }
        int r = RowAt(e.Location), c = r < 0 ? -1 : ColAt(e.X);
        if (c < 0) r = -1;
        if (r == hotRow && c == hotCol) return;
        hotRow = r; hotCol = c;
        if (r >= 0) CellMouseEnter?.Invoke(this, new iGCellMouseEventArgs(r, c, MouseButtons.None));
        if (HotTracking) Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e) { drag = null; base.OnMouseUp(e); }

    protected override void OnMouseLeave(EventArgs e)
    {
        hotRow = hotCol = -1;
        if (HotTracking) Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        VScrollBar.Value -= e.Delta * 3 * DefaultRow.Height / 120;
    }

    // ---- keyboard -------------------------------------------------------------------

    protected override bool IsInputKey(Keys keyData) =>
        (keyData & Keys.KeyCode) is Keys.Up or Keys.Down or Keys.PageUp or Keys.PageDown or Keys.Home or Keys.End || base.IsInputKey(keyData);

    /// <summary>KeyDown handlers run first; a handled key gets no default action.</summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled || Rows.Count == 0) return;
        Calc();
        int now = cur?.Index ?? -1, page = Math.Max(1, cells.Height / DefaultRow.Height);
        if (e.KeyCode == Keys.F2 && now >= 0) { e.Handled = true; BeginEdit(now, curCol); return; }
        int? to = e.KeyCode switch
        {
            Keys.Up => now - 1, Keys.Down => now + 1, Keys.PageUp => now - page, Keys.PageDown => now + page,
            Keys.Home => 0, Keys.End => Rows.Count - 1, _ => null
        };
        if (to == null) return;
        e.Handled = true;
        int t = Math.Max(0, Math.Min(Rows.Count - 1, to.Value));
        if (e.Shift && SelectionMode == iGSelectionMode.MultiExtended) SelectRange(t);
        else SetCurRow(t);
    }

    // ---- editing ----------------------------------------------------------------------

    /// <summary>The in-place text box; it keeps Enter and Escape from the form's accept and cancel buttons.</summary>
    sealed class Editor : TextBox
    {
        protected override bool IsInputKey(Keys keyData) => (keyData & Keys.KeyCode) is Keys.Enter or Keys.Escape || base.IsInputKey(keyData);
    }

    TextBox? edit;
    iGRow? editRow;
    int editCol;

    /// <summary>
    /// Starts editing a cell unless the grid or the cell is read-only or a RequestEdit handler
    /// refuses. A check cell flips its bool at once; other cells get a text box.
    /// </summary>
    void BeginEdit(int r, int c)
    {
        if (ReadOnly || r < 0 || r >= Rows.Count || c < 0 || c >= Cols.Count) return;
        var cell = Rows.L[r].Cells[c];
        if (cell.ReadOnly == iGBool.True) return;
        var req = new iGRequestEditEventArgs(r, c);
        RequestEdit?.Invoke(this, req);
        if (!req.DoDefault) return;
        if (Cols.L[c].CellStyle?.Type == iGCellType.Check)
        {
            cell.Value = !(cell.Value is true);
            AfterCommitEdit?.Invoke(this, new iGAfterCommitEditEventArgs(r, c));
            return;
        }
        EnsureVisible(r);
        var b = CellRect(r, c);
        var t = new Editor { Font = Font, BackColor = BackColor, ForeColor = ForeColor, Text = cell.Value?.ToString() ?? "" };
        t.Bounds = new Rectangle(b.X, b.Y + Math.Max(0, (b.Height - t.Height) / 2), b.Width, t.Height);
        t.KeyDown += (s, e) =>
        {
            if (e.KeyCode is not (Keys.Enter or Keys.Escape)) return;
            e.Handled = e.SuppressKeyPress = true;
            EndEdit(e.KeyCode == Keys.Enter);
        };
        t.LostFocus += (s, e) => EndEdit(true);
        edit = t; editRow = Rows.L[r]; editCol = c;
        Controls.Add(t);
        t.Focus();
        t.SelectAll();
    }

    /// <summary>Closes the editor; a commit stores a changed text and raises AfterCommitEdit.</summary>
    internal void EndEdit(bool commit)
    {
        var t = edit;
        if (t == null) return;
        edit = null;
        bool refocus = t.Focused;
        var cell = editRow!.Cells[editCol];
        if (commit && editRow.G == this && t.Text != (cell.Value?.ToString() ?? ""))
        {
            cell.Value = t.Text;
            AfterCommitEdit?.Invoke(this, new iGAfterCommitEditEventArgs(editRow.Index, editCol));
        }
        Controls.Remove(t);
        t.Dispose();
        if (refocus) Focus();
        Invalidate();
    }
}
