using System.Windows.Forms;

namespace RapidTagger
{
    /// <summary>Sizing and behaviour rules shared by every editor's footer buttons.</summary>
    internal static class EditorChrome
    {
        /// <summary>Sizes a button bar for 25 px buttons, 6 px spacers and 10 px side margins.</summary>
        public static void UseDialogButtons(Panel bar, Panel[] gaps, params Button[] buttons)
        {
            bar.Padding = new Padding(10, 8, 10, 8);
            // The bar is 25 px of button plus 8 px of padding above and below, 41 px in all.
            bar.Height = 25 + bar.Padding.Vertical;
            foreach (var gap in gaps) gap.Width = 6;
            foreach (var button in buttons)
            {
                button.Cursor = Cursors.Default;
                button.Width = 75;
            }
        }
    }
}
