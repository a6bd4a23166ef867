using System.Drawing;
using System.Windows.Forms;

namespace RapidTagger
{
    // Centres a form over its owner (or the active form), kept inside the owner's screen.
    internal static class FormPlacement
    {
        /// <summary>Places form centred over its owner, clamped to the owner's screen working area.</summary>
        public static void CenterOnOwner(Form form)
        {
            // A form placed manually keeps its position; this also makes a second call a no-op,
            // since the method sets Manual itself.
            if (form.StartPosition == FormStartPosition.Manual)
                return;

            // A form opened without an owner centres over whatever form happens to be active.
            var owner = form.Owner;
            if (owner is null)
            {
                var active = Form.ActiveForm;
                if (active is not null && !ReferenceEquals(active, form)) owner = active;
            }
            // A hidden or minimised owner has no useful bounds, so the form keeps its default
            // placement.
            if (owner is null || !owner.Visible || owner.WindowState == FormWindowState.Minimized) return;

            var bounds = owner.Bounds;
            var area = Screen.FromControl(owner).WorkingArea;

            var x = bounds.Left + (bounds.Width - form.Width) / 2;
            var y = bounds.Top + (bounds.Height - form.Height) / 2;

            // Keep it on the owner's own screen; a form on a second monitor must not slide onto the
            // first.
            x = Math.Max(area.Left, Math.Min(x, area.Right - form.Width));
            y = Math.Max(area.Top, Math.Min(y, area.Bottom - form.Height));

            form.StartPosition = FormStartPosition.Manual;
            form.Location = new Point(x, y);
        }
    }
}
