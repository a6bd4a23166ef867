/*
 * Shows a themed modal dialog that stands in for MessageBox.Show. It takes the same text, caption,
 * button, icon and default-button arguments and returns the DialogResult of the button that closed
 * it. Both Show overloads route to ShowInternal, which builds the form and runs it modally. The
 * constructor creates the glyph, heading, body and button controls, and OnLoad sizes and places
 * them once the DPI and zoom factor are known. OnLoad also stores footerTop, which OnPaint uses to
 * fill the card band and draw the divider above the buttons, and OnShown plays the system sound
 * that matches the icon.
 */
namespace RapidTagger
{
    /// <summary>
    /// Fluent themed MessageBox replacement.
    /// </summary>
    public sealed class frmFancyMessage : ZoomForm
    {
        private static readonly Font MessageFont = new("Segoe UI", 9.75f);
        private static readonly Font HeadingFont = new("Segoe UI Semibold", 14f);
        /// <summary>
        /// Text with more lines than this, or a label measured taller than this many line heights,
        /// is shown in a scrolling TextBox instead of a Label.
        /// </summary>
        private const int MaxBodyLines = 12;

        private readonly Label lblGlyph;
        private readonly Label lblHeading;
        /// <summary>
        /// Not readonly because OnLoad may swap the measured label for a scroll box.
        /// </summary>
        private Control body;
        private readonly List<FluentButton> _buttons = new();
        private readonly FluentButton _default;
        private readonly MessageBoxIcon _icon;
        /// <summary>
        /// Y position of the divider between the card area and the button footer; OnLoad sets it
        /// and OnPaint reads it.
        /// </summary>
        private int footerTop;

        public static DialogResult Show(string text, string caption = "",
            MessageBoxButtons buttons = MessageBoxButtons.OK,
            MessageBoxIcon icon = MessageBoxIcon.None,
            MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
            => ShowInternal(null, text, caption, buttons, icon, defaultButton);

        public static DialogResult Show(IWin32Window owner, string text, string caption = "",
            MessageBoxButtons buttons = MessageBoxButtons.OK,
            MessageBoxIcon icon = MessageBoxIcon.None,
            MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
            => ShowInternal(owner, text, caption, buttons, icon, defaultButton);

        private static DialogResult ShowInternal(IWin32Window owner, string text, string caption,
            MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            // The using declaration disposes the dialog once ShowDialog returns. With no owner,
            // the parameterless ShowDialog is used.
            using var dlg = new frmFancyMessage(owner, text, caption, buttons, icon, defaultButton);
            return owner != null ? dlg.ShowDialog(owner) : dlg.ShowDialog();
        }

        private frmFancyMessage(IWin32Window owner, string text, string caption,
            MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            _icon = icon;

            // Borrows the owner form's title when the owner is a Form with a non-empty Text;
            // otherwise it falls back to the fixed application title.
            Text = (owner as Form)?.Text is { Length: > 0 } ownerTitle ? ownerTitle : "Rapid Tagger";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Font = MessageFont;
            BackColor = Fluent.PageBack;
            DoubleBuffered = true;

            // Glyph + heading.
            lblGlyph = new Label
            {
                AutoSize = false,
                BackColor = Fluent.CardBack,
                Font = Fluent.GlyphFont(16f),
                TextAlign = ContentAlignment.MiddleCenter,
                UseMnemonic = false,
                Visible = icon != MessageBoxIcon.None && Fluent.IconFontFamily.Length > 0
            };
            // Any icon value not matched below, None included, gets the default glyph and accent
            // color; with None the label is hidden by its Visible setting anyway.
            switch (icon)
            {
                case MessageBoxIcon.Error:
                    lblGlyph.Text = "\uEA39";
                    lblGlyph.ForeColor = Fluent.ErrorText;
                    break;
                case MessageBoxIcon.Warning:
                    lblGlyph.Text = "\uE7BA";
                    lblGlyph.ForeColor = Fluent.WarningText;
                    break;
                case MessageBoxIcon.Question:
                    lblGlyph.Text = "\uE9CE";
                    lblGlyph.ForeColor = Fluent.Accent;
                    break;
                default: // Information
                    lblGlyph.Text = "\uE946";
                    lblGlyph.ForeColor = Fluent.Accent;
                    break;
            }

            lblHeading = new Label
            {
                Text = caption ?? "",
                AutoSize = false,
                BackColor = Fluent.CardBack,
                ForeColor = Fluent.TextPrimary,
                Font = HeadingFont,
                UseMnemonic = false
            };

            // Body — plain Label for short text, plain-colored ScrollBox when it is long.
            text ??= "";
            // Counts lines by splitting on '\n', so 13 or more lines go straight to a scroll box.
            // A shorter text can still wrap taller than the limit, and OnLoad catches that case
            // after measuring.
            bool overflows = text.Split('\n').Length > MaxBodyLines;
            body = overflows ? ScrollBox(text) : new Label
            {
                Text = text,
                AutoSize = false,
                BackColor = Fluent.CardBack,
                ForeColor = Fluent.TextPrimary,
                UseMnemonic = false
            };

            // Buttons, and what the classic MessageBox does when one of them is clicked.
            switch (buttons)
            {
                // Each case adds buttons in display order and makes the last one the CancelButton,
                // so Escape or the close box returns that button's result. With OK alone, Escape
                // returns OK. Any value not listed, such as AbortRetryIgnore, falls to the single
                // OK button.
                case MessageBoxButtons.OKCancel:
                    AddButton("OK", DialogResult.OK);
                    CancelButton = AddButton("Cancel", DialogResult.Cancel);
                    break;
                case MessageBoxButtons.YesNo:
                    AddButton("Yes", DialogResult.Yes);
                    CancelButton = AddButton("No", DialogResult.No);
                    break;
                case MessageBoxButtons.YesNoCancel:
                    AddButton("Yes", DialogResult.Yes);
                    AddButton("No", DialogResult.No);
                    CancelButton = AddButton("Cancel", DialogResult.Cancel);
                    break;
                case MessageBoxButtons.RetryCancel:
                    AddButton("Retry", DialogResult.Retry);
                    CancelButton = AddButton("Cancel", DialogResult.Cancel);
                    break;
                default:
                    CancelButton = AddButton("OK", DialogResult.OK);
                    break;
            }

            // Maps Button1–3 to indexes 0–2 and clamps to the last button: Button3 with Yes/No
            // picks index 1 (No), and with OK alone it picks 0.
            int defaultIndex = defaultButton == MessageBoxDefaultButton.Button3 ? 2
                             : defaultButton == MessageBoxDefaultButton.Button2 ? 1 : 0;
            _default = _buttons[Math.Min(defaultIndex, _buttons.Count - 1)];
            _default.Variant = FluentButtonVariant.Accent;
            // The default button gets the accent look and becomes the AcceptButton, so Enter
            // returns its result.
            AcceptButton = _default;

            Controls.Add(lblGlyph);
            Controls.Add(lblHeading);
            Controls.Add(body);
            foreach (var button in _buttons)
                Controls.Add(button);
        }

        private FluentButton AddButton(string text, DialogResult result)
        {
            // Setting DialogResult on the button makes a click close the modal dialog with that
            // result, with no click handler needed.
            var button = new FluentButton { Text = text, DialogResult = result };
            _buttons.Add(button);
            return button;
        }

        /// <summary>
        /// First turns CRLF into LF and then every LF into CRLF, so mixed line endings all become
        /// CRLF pairs, which a multiline TextBox shows as line breaks.
        /// </summary>
        private static TextBox ScrollBox(string message) => new()
        {
            Text = message.Replace("\r\n", "\n").Replace("\n", "\r\n"),
            Multiline = true,
            ReadOnly = true,
            WordWrap = true,
            ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.None,
            BackColor = Fluent.CardBack,
            ForeColor = Fluent.TextPrimary,
            TabStop = false
        };

        /// <summary>
        /// All layout happens here rather than in the constructor, because it depends on the DPI of
        /// the window's Graphics and on the zoom factor.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Scale factor s: at 144 DPI with a zoom factor of 1, s is 1.5, so the margin M
            // becomes 36 and the width 690.
            float s; using (var g = CreateGraphics()) s = g.DpiX / 96f * UiZoom.Factor;
            int M = (int)Math.Round(24 * s);
            int gap = (int)Math.Round(8 * s);
            int btnH = (int)Math.Round(32 * s);
            int width = (int)Math.Round(460 * s);
            // Content column width between the two margins, e.g. 460 − 2×24 = 412 at s = 1.
            int col = width - 2 * M;
            int pad = (int)Math.Round(2 * s);

            // WordBreak wraps text at the given width. NoPrefix draws '&' literally, matching
            // UseMnemonic = false on the labels, so measured and drawn text agree.
            TextFormatFlags tf = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix;

            int y = M;
            bool hasHeading = lblHeading.Text.Length > 0;
            int textLeft = M;
            int textWidth = col;
            int bodyLeft = M;
            int bodyColWidth = col;

            if (lblGlyph.Visible)
            {
                // A visible glyph is a square of 28×s at the top left, and the heading column
                // starts 10×s to its right.
                int g = (int)Math.Round(28 * s);
                lblGlyph.SetBounds(M, y, g, g);
                textLeft = M + g + (int)Math.Round(10 * s);
                textWidth = col - g - (int)Math.Round(10 * s);
                // When there is both a heading and a glyph, the body keeps the full column under
                // them.
                if (!hasHeading)
                {
                    // Glyph-only layout: the message sits to the right of the glyph.
                    bodyLeft = textLeft;
                    bodyColWidth = textWidth;
                }
            }

            lblHeading.Visible = hasHeading;
            if (hasHeading)
            {
                // Takes the larger of the Label's preferred height and the TextRenderer
                // measurement at the column width, plus a small pad, so the wrapped heading is not
                // clipped.
                int headingH = Math.Max(lblHeading.GetPreferredSize(new Size(textWidth, 0)).Height,
                    TextRenderer.MeasureText(lblHeading.Text, lblHeading.Font,
                        new Size(textWidth, int.MaxValue), tf).Height) + pad;
                if (lblGlyph.Visible)
                {
                    headingH = Math.Max(headingH, lblGlyph.Height);
                    // Centers the glyph against one line of heading text. With a line height of 25
                    // and a glyph of 28: y + (25 − 28)/2 + 2 = y + 1, since integer division
                    // truncates −3/2 to −1.
                    lblGlyph.Top = y + (TextRenderer.MeasureText("X", lblHeading.Font).Height - lblGlyph.Height) / 2 + pad;
                }
                lblHeading.SetBounds(textLeft, y, textWidth, headingH);
                y += headingH + (int)Math.Round(10 * s);
            }

            // The body height limit is MaxBodyLines times the height of one line in the form font,
            // e.g. 12 × 17 = 204.
            int maxH = MaxBodyLines * TextRenderer.MeasureText("X", Font).Height;
            int bodyH;
            if (body is TextBox)
            {
                bodyH = maxH;
            }
            else
            {
                bodyH = Math.Max(body.GetPreferredSize(new Size(bodyColWidth, 0)).Height,
                    TextRenderer.MeasureText(body.Text, body.Font, new Size(bodyColWidth, int.MaxValue), tf).Height) + pad;
                // The pre-line count missed wrapped lines, so the label is replaced in place.
                // Restoring its child index keeps the same z-order and control order.
                if (bodyH > maxH)
                {
                    // Came out longer than the pre-line estimate — fall back to a scroll box.
                    var label = body;
                    body = ScrollBox(label.Text);
                    int index = Controls.GetChildIndex(label);
                    Controls.Remove(label);
                    label.Dispose();
                    Controls.Add(body);
                    Controls.SetChildIndex(body, index);
                    bodyH = maxH;
                }
            }
            if (!hasHeading && lblGlyph.Visible)
                bodyH = Math.Max(bodyH, lblGlyph.Height);

            body.SetBounds(bodyLeft, y, bodyColWidth, bodyH);
            y += bodyH + M;

            // Everything above this Y is painted as the card and the buttons sit one margin below
            // it.
            footerTop = y;
            int btnY = footerTop + M;
            // Divides the column among at least two slots. At s = 1 with three buttons, btnW is
            // (412 − 16)/3 = 132; with one button, it is (412 − 8)/2 = 202.
            int btnW = (col - gap * (Math.Max(2, _buttons.Count) - 1)) / Math.Max(2, _buttons.Count);
            // Shifts the start right by any unused slots, so a single OK button sits in the right
            // half at x = 24 + 210 = 234.
            int x = M + (Math.Max(2, _buttons.Count) - _buttons.Count) * (btnW + gap);
            foreach (var button in _buttons)
            {
                button.SetBounds(x, btnY, btnW, btnH);
                x += btnW + gap;
            }

            // Client height is the button row plus one bottom margin; the width is the scaled 460.
            ClientSize = new Size(width, btnY + btnH + M);

            // DPI/zoom scaling, then center.
            UiZoom.Fit(this);
            // Centers over the owner. If StartPosition is not Manual after that call, the dialog
            // centers on the screen instead.
            FormPlacement.CenterOnOwner(this);
            if (StartPosition != FormStartPosition.Manual)
                CenterToScreen();

            // Gives the default button focus, so Enter and Space act on it straight away.
            _default.Select();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Same sounds the classic MessageBox plays by icon type.
            switch (_icon)
            {
                case MessageBoxIcon.Warning:
                    System.Media.SystemSounds.Exclamation.Play();
                    break;
                case MessageBoxIcon.Error:
                    System.Media.SystemSounds.Hand.Play();
                    break;
                case MessageBoxIcon.Information:
                    System.Media.SystemSounds.Asterisk.Play();
                    break;
                case MessageBoxIcon.Question:
                    System.Media.SystemSounds.Question.Play();
                    break;
            }
        }

        /// <summary>
        /// Fills the card color from the top down to footerTop, then draws the divider line across
        /// the full client width at that height.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var cardBrush = new SolidBrush(Fluent.CardBack))
                e.Graphics.FillRectangle(cardBrush, 0, 0, ClientSize.Width, footerTop);
            using var pen = new Pen(Fluent.Divider);
            e.Graphics.DrawLine(pen, 0, footerTop, ClientSize.Width, footerTop);
        }
    }
}
