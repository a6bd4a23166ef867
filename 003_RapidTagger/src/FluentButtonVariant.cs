/*
 * Names the button style choices; Standard, being 0, is the default.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RapidTagger
{
    public enum FluentButtonVariant
    {
        Standard,
        Accent,
        Subtle
    }

}
