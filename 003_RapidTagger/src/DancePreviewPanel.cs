/*
 * Shows one dance as four rows, English values on the left and Hebrew ones right-to-left on the
 * right, above a footer line. ShowDance fills the rows and brings the table back; ShowText hides
 * the table so only the footer shows; Clear blanks the rows. ApplyFluent recolours the card and
 * its labels.
 */
namespace RapidTagger;

// A two-column table of each field's English value with its Hebrew counterpart,
// followed by a footer line.
public class DancePreviewPanel : RoundedCard
{
    /// <summary>
    /// Row index i is shared by both arrays, ShowDance's value arrays and ApplyFluent: 0 name, 1
    /// choreographer, 2 type, 3 year.
    /// </summary>
    private readonly Label[] eng = new Label[4], heb = new Label[4];
    private readonly Label footer = new();
    private readonly TableLayoutPanel table = new()
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        ColumnCount = 2,
        RowCount = 4
    };

    public DancePreviewPanel()
    {
        ContentPadding = new Padding(10, 8, 10, 6);
        Font = new Font("Segoe UI", 10F);
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        for (int i = 0; i < 4; i++)
        {
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // A maximum width of 165 with height 0 (no height limit) makes long text wrap onto
            // more lines instead of widening its column.
            eng[i] = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(165, 0),
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                Margin = new Padding(0, 2, 6, 2)
            };
            heb[i] = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(165, 0),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                RightToLeft = RightToLeft.Yes,
                Margin = new Padding(6, 2, 0, 2)
            };
            table.Controls.Add(eng[i], 0, i);
            table.Controls.Add(heb[i], 1, i);
        }

        footer.Dock = DockStyle.Fill;
        footer.Padding = new Padding(0, 10, 0, 0);
        // The table is added after the footer so it is docked first, taking the top; the footer's
        // Fill then gets only the space left below it.
        Controls.Add(footer);
        Controls.Add(table);
    }

    public void ShowDance(DanceInfo? dance, string footerText = "")
    {
        string[] engValues =
        [
            dance?.EngName ?? "",
            dance?.Choreographer ?? "",
            dance?.Type ?? "",
            dance?.Year ?? ""
        ];
        // Year has no Hebrew form, so the same value appears in both columns.
        string[] hebValues =
        [
            dance?.HebName ?? "",
            dance?.HebChoreographer ?? "",
            dance?.HebType ?? "",
            dance?.Year ?? ""
        ];
        for (int i = 0; i < 4; i++)
        {
            eng[i].Text = engValues[i];
            heb[i].Text = hebValues[i];
        }

        table.Visible = true;
        // Restores the top gap that ShowText removes.
        footer.Padding = new Padding(0, 10, 0, 0);
        footer.Text = footerText;
    }

    // Shows a status line without the field table. No top gap, since there is no
    // table above.
    public void ShowText(string text)
    {
        table.Visible = false;
        footer.Padding = new Padding(0);
        footer.Text = text;
    }

    /// <summary>
    /// The table stays visible with blank rows, and the footer is emptied.
    /// </summary>
    public void Clear() => ShowDance(null);

    // Applies the fluent colours: the card surface, body text for the name and
    // choreographer rows, grey for the remaining rows and the footer.
    public void ApplyFluent()
    {
        BackColor = FluentStyle.CardBack;
        BorderColor = FluentStyle.CardBorder;
        // Every descendant takes the card's surface colour so no label shows a different
        // background.
        foreach (var c in FluentStyle.Descendants(this))
            c.BackColor = BackColor;
        for (int i = 0; i < 4; i++)
            eng[i].ForeColor = heb[i].ForeColor = i < 2 ? FluentStyle.Text : FluentStyle.Grey;
        // Only row 0, the name, gets the larger semibold font, in both columns.
        eng[0].Font = heb[0].Font = new Font("Segoe UI Semibold", 11F);
        footer.ForeColor = FluentStyle.Grey;
    }
}
