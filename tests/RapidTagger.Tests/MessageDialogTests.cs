/*
 * Shows frmFancyMessage with Yes, No and Cancel on its own STA thread. A timer records the control
 * bounds once the dialog is visible and then clicks No. The test then checks the returned result
 * and the layout: a heading above a taller, wrapped body, and the buttons in one row below it with
 * equal side margins.
 */
using System.Threading;
using Xunit;

namespace RapidTagger.Tests;

[Collection(nameof(ProcessWide))]
public class MessageDialogTests
{
    private const string Message = "The file is in use by another program, so its tags could not be saved. Try again later.";

    [Fact]
    public void FancyMessage_OpensLaidOut_AndReturnsTheClickedButton()
    {
        // Settings are loaded from a fresh folder, then XDG_DATA_HOME is restored so that later
        // tests see the real value.
        string? dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", TestMedia.NewFolder());
        SettingsManager.Load();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);

        Exception? error = null;
        DialogResult result = DialogResult.None;
        Rectangle[] bounds = [];
        Size client = Size.Empty;
        var ui = new Thread(() =>
        {
            // Exceptions raised in the dialog's message loop go to Application.ThreadException, so
            // they are captured into error; the handler is removed in finally.
            ThreadExceptionEventHandler failed = (_, e) => error ??= e.Exception;
            Application.ThreadException += failed;
            // Once the dialog is up: note where its controls went, then click "No".
            using var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (_, _) =>
            {
                var dialog = Application.OpenForms.OfType<frmFancyMessage>().FirstOrDefault();
                if (dialog is null || !dialog.Visible) return;
                // Stopped before clicking so that the handler acts only once, while the dialog and
                // its bounds are still there to read.
                timer.Stop();
                client = dialog.ClientSize;
                // Heading, body, then the buttons, by their texts.
                bounds = new[] { "Save failed", Message, "Yes", "No", "Cancel" }
                    .Select(t => dialog.Controls.Cast<Control>().Single(c => c.Text == t).Bounds).ToArray();
                dialog.Controls.OfType<FluentButton>().Single(b => b.Text == "No").PerformClick();
            };
            timer.Start();
            try
            {
                result = frmFancyMessage.Show(Message, "Save failed", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
            }
            catch (Exception ex) { error = ex; }
            finally { Application.ThreadException -= failed; }
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(ui.Join(TimeSpan.FromSeconds(30)), "the dialog did not close");

        Assert.Null(error);
        Assert.Equal(DialogResult.No, result);
        // Heading, wrapped body, then the three buttons in one row, all inside the dialog with
        // equal side margins.
        Rectangle heading = bounds[0], body = bounds[1], yes = bounds[2], cancel = bounds[4];
        Assert.True(heading.Bottom <= body.Top && body.Bottom < yes.Top);
        Assert.True(body.Height > heading.Height);
        Assert.All(bounds.Skip(2), b => Assert.Equal(yes.Top, b.Top));
        // The left margin of Yes equals the gap from Cancel's right edge to the client edge, so
        // the button row is centred.
        Assert.Equal(yes.Left, client.Width - cancel.Right);
        Assert.True(cancel.Bottom < client.Height);
    }
}
