// Stand-in for the iGrid control's rows, columns and cells (values the grid stores and paints), written from RapidTagger's callers.
using System.Collections;

namespace TenTec.Windows.iGridLib;

public class iGCol : iGPart
{
    string text = ""; int width = 100; bool visible = true; iGCellStyle? style; iGColHdrStyle? hdr;
    internal iGCol(iGrid g, string? key, string text) { G = g; Key = key; this.text = text; }
    public string? Key { get; }
    public string Text { get => text; set => Set(ref text, value ?? ""); }
    public int Width { get => width; set => Set(ref width, Math.Max(0, value)); }
    public bool Visible { get => visible; set => Set(ref visible, value); }
    public iGSortType SortType { get; set; }
    public iGCellStyle? CellStyle { get => style; set => Set(ref style, value); }
    public iGColHdrStyle? ColHdrStyle { get => hdr; set => Set(ref hdr, value); }
}

/// <summary>Columns in the order they were added; a column's index is its position here.</summary>
public class iGColCollection : IEnumerable<iGCol>
{
    readonly iGrid g; internal readonly List<iGCol> L = new();
    internal iGColCollection(iGrid grid) => g = grid;
    public iGCol Add(string key, string text) { var c = new iGCol(g, key, text); L.Add(c); g.Changed(); return c; }
    /// <summary>Setting the count adds unnamed columns or drops columns from the end.</summary>
    public int Count
    {
        get => L.Count;
        set { while (L.Count < value) L.Add(new iGCol(g, null, "")); if (L.Count > value) L.RemoveRange(value, L.Count - value); g.Changed(); }
    }
    public iGCol this[int index] => L[index];
    public iGCol this[string key] => L[IndexOf(key)];
    internal int IndexOf(string key) => L.FindIndex(c => c.Key == key);
    public IEnumerator<iGCol> GetEnumerator() => L.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class iGCell
{
    readonly iGRow row; object? value; iGBool readOnly; Color back, fore;
    internal iGCell(iGRow r) => row = r;
    void Set<T>(ref T f, T v) { f = v; row.G?.Changed(); }
    public object? Value { get => value; set => Set(ref this.value, value); }
    public iGBool ReadOnly { get => readOnly; set => Set(ref readOnly, value); }
    /// <summary>Color.Empty means the grid's own colour.</summary>
    public Color BackColor { get => back; set => Set(ref back, value); }
    public Color ForeColor { get => fore; set => Set(ref fore, value); }
}

/// <summary>A row's cells, by column index or column key; cells are made when first reached.</summary>
public class iGRowCells
{
    readonly iGRow row; readonly iGColCollection cols; readonly List<iGCell> l = new();
    internal iGRowCells(iGRow r, iGColCollection c) { row = r; cols = c; }
    public iGCell this[int col]
    {
        get { if (col < 0) throw new ArgumentOutOfRangeException(nameof(col)); while (l.Count <= col) l.Add(new iGCell(row)); return l[col]; }
    }
    public iGCell this[string colKey] => this[cols.IndexOf(colKey)];
    internal iGCell? Peek(int col) => col < l.Count ? l[col] : null;
}

public class iGRow
{
    internal iGrid? G; internal int I; internal bool Sel;
    internal iGRow(iGrid g, int index) { G = g; I = index; Cells = new iGRowCells(this, g.Cols); }
    public iGRowCells Cells { get; }
    public object? Tag { get; set; }
    public string? Key { get; set; }
    /// <summary>The row's current position in the grid.</summary>
    public int Index => I;
    public bool Selected { get => Sel; set { Sel = value; G?.Changed(); } }
    public void EnsureVisible() => G?.EnsureVisible(I);
}

/// <summary>The grid's rows; a row's index is its position, its key stays with it.</summary>
public class iGRowCollection : IEnumerable<iGRow>
{
    readonly iGrid g; internal readonly List<iGRow> L = new();
    internal iGRowCollection(iGrid grid) => g = grid;
    /// <summary>Setting the count appends empty rows or removes rows from the end.</summary>
    public int Count
    {
        get => L.Count;
        set
        {
            if (value < L.Count) { Drop(value, L.Count - value); return; }
            while (L.Count < value) L.Add(new iGRow(g, L.Count));
            g.Changed();
        }
    }
    public iGRow Add() { var r = new iGRow(g, L.Count); L.Add(r); g.Changed(); return r; }
    public void Clear() => Drop(0, L.Count);
    public void RemoveAt(int index)
    {
        if (index < 0 || index >= L.Count) throw new ArgumentOutOfRangeException(nameof(index));
        Drop(index, 1);
    }
    void Drop(int index, int count)
    {
        g.EndEdit(false);
        for (int i = index; i < index + count; i++) L[i].G = null;
        L.RemoveRange(index, count);
        for (int i = index; i < L.Count; i++) L[i].I = i;
        g.RowsRemoved();
    }
    public iGRow this[int index] => L[index];
    /// <summary>The row with this key, or null when there is none.</summary>
    public iGRow? this[string key] => L.Find(r => r.Key == key);
    public IEnumerator<iGRow> GetEnumerator() => L.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Cells of the whole grid by row index and column key.</summary>
public class iGGridCells
{
    readonly iGrid g;
    internal iGGridCells(iGrid grid) => g = grid;
    public iGCell this[int rowIndex, string colKey] => g.Rows[rowIndex].Cells[colKey];
}
