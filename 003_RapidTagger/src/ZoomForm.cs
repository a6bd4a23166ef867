namespace RapidTagger;

/// <summary>
/// Base of the app's windows. When it first loads, it scales itself, its controls and their
/// fonts by the user's zoom (UiZoom.Factor), tells IZoomAware controls the factor, and then
/// calls OnZoomApplied. Dialogs that lay themselves out after base.OnLoad see the zoomed fonts.
/// </summary>
public class ZoomForm : Form
{
    // Design pixels to real pixels: the zoom this form was scaled by times the screen's DPI
    // factor. 1 until the zoom pass has run.
    private float _scale = 1f;

    /// <summary>False while the zoom pass sizes the form, true after it.</summary>
    protected bool ZoomApplied { get; private set; }

    /// <summary>A design pixel size at this form's scale, e.g. for splitter distances.</summary>
    protected int ZoomPx(int designPx) => (int)Math.Round(designPx * _scale);

    /// <summary>Runs once, after zooming has sized the form.</summary>
    protected virtual void OnZoomApplied() { }

    protected override void OnLoad(EventArgs e)
    {
        if (!ZoomApplied)
        {
            float factor = UiZoom.Factor;
            using (var g = CreateGraphics())
                _scale = factor * g.DpiX / 96f;
            if (factor != 1f)
            {
                // A form that scales by font rescales its layout when its font changes, so only
                // the others are scaled here as well.
                Zoom(this, factor);
                if (AutoScaleMode != AutoScaleMode.Font)
                    Scale(new SizeF(factor, factor));
            }
            ZoomApplied = true;
            OnZoomApplied();
        }
        base.OnLoad(e);
    }

    // Only a font a control sets itself is scaled; controls that inherit theirs follow.
    private static void Zoom(Control control, float factor)
    {
        var font = control.Font;
        if (control.Parent == null || !ReferenceEquals(font, control.Parent.Font))
            control.Font = new Font(font.FontFamily, font.Size * factor, font.Style, font.Unit);
        if (control is IZoomAware aware)
            aware.ApplyZoom(factor);
        foreach (Control child in control.Controls)
            Zoom(child, factor);
    }
}
