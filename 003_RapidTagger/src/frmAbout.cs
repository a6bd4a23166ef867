/*
 * An About dialog that shows the program name and the running product version above a single OK
 * button, centred on its owner.
 */
namespace RapidTagger;

/// <summary>Help › About: the program's name and version.</summary>
public sealed class frmAbout : ZoomForm
{
    public frmAbout()
    {
        Text = "About Rapid Tagger";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowIcon = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(360, 150);
        BackColor = Fluent.PageBack;
        ForeColor = Fluent.TextPrimary;

        var lblName = new Label { Text = "Rapid Tagger", Font = new Font("Segoe UI Semibold", 14F), Bounds = new Rectangle(24, 20, 312, 32) };
        var lblVersion = new Label { Text = "Version " + Application.ProductVersion, ForeColor = Fluent.TextSecondary, Bounds = new Rectangle(24, 56, 312, 20) };
        var btnOK = new FluentButton { Text = "OK", DialogResult = DialogResult.OK, Variant = FluentButtonVariant.Accent, Bounds = new Rectangle(236, 104, 100, 30) };
        Controls.AddRange(new Control[] { lblName, lblVersion, btnOK });
        AcceptButton = btnOK;
        // Enter and Escape both go to the one OK button.
        CancelButton = btnOK;
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Centred after base.OnLoad, once the zoom pass has sized the window.
        FormPlacement.CenterOnOwner(this);
    }
}
