/*
 * Paints a row of flat tab headers for a separate TabControl whose own header row has been
 * collapsed by HideHeaders. Tab rectangles are not cached: every paint and every hit test
 * recomputes them from the measured text width of each page, so the layout follows page text, font
 * and zoom. Mouse movement tracks a hover index that brightens tab text. A click sets the
 * TabControl's SelectedIndex, and the TabControl's change event repaints the strip so the accent
 * underline moves to the selected tab.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RapidTagger
{
    /// <summary>
    /// Flat tab headers for the app TabControls: the built-in header row is collapsed and this strip
    /// paints tab text itself, with the selected tab underlined in the accent color.
    /// </summary>
    internal sealed class FlatTabStrip : Control
    {
        /// <summary>
        /// Padding on each side of a tab's text, scaled with UiZoom.Px for layout but used unscaled
        /// to shorten the underline.
        /// </summary>
        const int TabPadding = 12;

        readonly TabControl _tabs;
        readonly Color _accent;
        readonly Color _line;
        readonly Color _inactive;
        /// <summary>
        /// -1 means no tab is hovered, the same value TabAt returns on a miss.
        /// </summary>
        int _hover = -1;

        public FlatTabStrip(TabControl tabs, Color accent, Color line, Color inactive)
        {
            _tabs = tabs;
            _accent = accent;
            _line = line;
            _inactive = inactive;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            Cursor = Cursors.Hand;
            // Selection changes from any source, such as code or the keyboard, repaint the
            // underline.
            _tabs.SelectedIndexChanged += (_, _) => Invalidate();
        }

        /// <summary>Collapses a TabControl's native header row so only its pages show.</summary>
        public static void HideHeaders(TabControl tabs)
        {
            tabs.Appearance = TabAppearance.FlatButtons;
            tabs.SizeMode = TabSizeMode.Fixed;
            // Fixed sizing with a 1 px item height leaves almost no room for the native tabs, so
            // this strip supplies the navigation.
            tabs.ItemSize = new Size(0, 1);
        }

        Rectangle TabBounds(int index)
        {
            int x = 4;                                        // small leading offset
            for (int i = 0; i < _tabs.TabPages.Count; i++)
            {
                // Example: with scaled padding 12 and a 40 px text width, tab 0 spans x 4 to 68
                // (width 64) and tab 1 starts at 68; Height - 1 keeps the bottom line outside the
                // tab.
                int w = TextRenderer.MeasureText(_tabs.TabPages[i].Text, Font).Width + UiZoom.Px(TabPadding) * 2;
                if (i == index) return new Rectangle(x, 0, w, Height - 1);
                x += w;
            }
            // An out-of-range index yields an empty rectangle, which contains no point.
            return Rectangle.Empty;
        }

        int TabAt(Point p)
        {
            for (int i = 0; i < _tabs.TabPages.Count; i++)
                if (TabBounds(i).Contains(p)) return i;
            return -1;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            using (var line = new Pen(_line))
                g.DrawLine(line, 0, Height - 1, Width, Height - 1);

            for (int i = 0; i < _tabs.TabPages.Count; i++)
            {
                var rect = TabBounds(i);
                bool sel = i == _tabs.SelectedIndex;
                // Selected and hovered tabs use ForeColor and the others use the inactive color.
                var color = sel || i == _hover ? ForeColor : _inactive;
                TextRenderer.DrawText(g, _tabs.TabPages[i].Text, Font, rect, color,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
                if (sel)
                {
                    using var brush = new SolidBrush(_accent);
                    // A 3 px bar over the bottom baseline, 6 px in from the left; a 64 px tab gets
                    // a 52 px bar ending 6 px before its right edge.
                    g.FillRectangle(brush, rect.Left + 6, Height - 3, rect.Width - TabPadding, 3);
                }
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int hit = TabAt(e.Location);
            // Repaint only when the hovered tab actually changes.
            if (hit != _hover) { _hover = hit; Invalidate(); }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(System.EventArgs e)
        {
            if (_hover != -1) { _hover = -1; Invalidate(); }
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            int hit = TabAt(e.Location);
            // Clicks between or after tabs return -1 and leave the selection unchanged.
            if (hit >= 0) _tabs.SelectedIndex = hit;
            base.OnMouseDown(e);
        }
    }
}
