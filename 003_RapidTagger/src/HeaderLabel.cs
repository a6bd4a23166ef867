/*
 * Label that draws its own text on one line, vertically centred and left aligned, cut off with an
 * ellipsis rather than wrapping or growing. The text box is the padded area inset a further 2 px
 * on each side, and NoPrefix makes ampersands draw literally.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RapidTagger
{
    /// <summary>Fixed-size label painted on a single line, left/middle aligned with an end ellipsis.</summary>
    public class HeaderLabel : Label
    {
        public HeaderLabel()
        {
            AutoSize = false;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var r = new Rectangle(Padding.Left + 2, Padding.Top, Width - Padding.Horizontal - 4, Height - Padding.Vertical);
            TextRenderer.DrawText(e.Graphics, Text, Font, r, ForeColor,
                TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        }
    }
}
