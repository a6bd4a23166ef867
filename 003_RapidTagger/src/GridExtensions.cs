/*
 * Gives an iGrid the shared Fluent selection colours, so selected cells and rows keep one
 * background and the primary text colour whether or not the grid has focus. A null grid is
 * ignored.
 */
using System.Windows.Forms;
using TenTec.Windows.iGridLib;

namespace RapidTagger
{
    public static class GridExtensions
    {
        public static void ApplyGlobalSelectionStyle(this iGrid grid)
        {
            if (grid != null)
            {
                grid.SelCellsBackColor = Fluent.SelectedRowBack;
                grid.SelCellsBackColorNoFocus = Fluent.SelectedRowBackNoFocus;
                grid.SelRowsBackColor = Fluent.SelectedRowBack;
                grid.SelRowsBackColorNoFocus = Fluent.SelectedRowBackNoFocus;
                grid.SelCellsForeColor = Fluent.TextPrimary;
                grid.SelCellsForeColorNoFocus = Fluent.TextPrimary;
                grid.SelRowsForeColor = Fluent.TextPrimary;
                grid.SelRowsForeColorNoFocus = Fluent.TextPrimary;
            }
        }
    }
}
