/*
 * Builds a fixed-size dialog from a heading, a wrapped note and OK/Cancel, then lets subclasses
 * stack checkboxes and other controls under the note. The running y position _top is shared by the
 * constructor, AddOption and AddBelow. Each addition moves it down and resets the client height to
 * _top + 60, which leaves room for the buttons. The buttons are anchored to the bottom edge, so
 * they move with it.
 */
namespace RapidTagger;

/// <summary>
/// Shared layout of the File Batch Tools' option and confirm windows: a heading, a note, the options, and OK/Cancel.
/// With options, OK is enabled only while at least one is checked.
/// </summary>
public class ToolOptionsFormBase : ZoomForm
{
    private readonly List<CheckBox> _options = new();
    /// <summary>
    /// Y of the next control added under the note; it only grows.
    /// </summary>
    private int _top;

    protected FluentButton OkButton { get; }

    protected ToolOptionsFormBase(string title, string heading, string note, string okText)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowIcon = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(440, 160);
        BackColor = Fluent.PageBack;
        ForeColor = Fluent.TextPrimary;

        var lblHeading = new Label { Text = heading, UseMnemonic = false, AutoSize = false, Bounds = new Rectangle(20, 16, 400, 24), Font = new Font("Segoe UI Semibold", 11F) };
        var lblNote = new Label { Text = note, UseMnemonic = false, AutoSize = false, ForeColor = Fluent.TextSecondary };
        // The note's height is measured with word wrap at the label's 400 px width, so a long note
        // gets more lines instead of being clipped.
        lblNote.Bounds = new Rectangle(20, 46, 400, TextRenderer.MeasureText(note, lblNote.Font, new Size(400, 0), TextFormatFlags.WordBreak).Height + 4);
        OkButton = new FluentButton { Text = okText, DialogResult = DialogResult.OK, Variant = FluentButtonVariant.Accent, Anchor = AnchorStyles.Bottom | AnchorStyles.Right, Bounds = new Rectangle(212, 116, 100, 30) };
        var btnCancel = new FluentButton { Text = "Cancel", DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Bottom | AnchorStyles.Right, Bounds = new Rectangle(320, 116, 100, 30) };
        Controls.AddRange(new Control[] { lblHeading, lblNote, OkButton, btnCancel });
        AcceptButton = OkButton;
        CancelButton = btnCancel;
        _top = lblNote.Bottom + 10;
        // Example: a note measuring 32 px gives a bottom of 46 + 36 = 82 and _top = 92, so the
        // client height becomes 152; the bottom-anchored buttons keep their 14 px margin.
        ClientSize = new Size(440, _top + 60);
    }

    protected CheckBox AddOption(string text, bool isChecked)
    {
        var option = new CheckBox { Text = text, Checked = isChecked, AutoSize = true, Location = new Point(24, _top) };
        // Every change re-checks all options, so unchecking the last checked one disables OK.
        option.CheckedChanged += (_, _) => OkButton.Enabled = _options.Exists(o => o.Checked);
        _options.Add(option);
        AddBelow(option, 26);
        // Also checked on each add, so options that all start unchecked open the form with OK
        // disabled; a form with no options never touches OK.
        OkButton.Enabled = _options.Exists(o => o.Checked);
        return option;
    }

    protected void AddBelow(Control control, int height)
    {
        // Only Top is set: the caller places the control horizontally, and height is the step to
        // the next row, not the control's own height.
        control.Top = _top;
        Controls.Add(control);
        _top += height;
        ClientSize = new Size(440, _top + 60);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        FormPlacement.CenterOnOwner(this);
    }
}
