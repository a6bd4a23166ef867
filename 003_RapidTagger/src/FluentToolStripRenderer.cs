/*
 * Repaints tool strips, menu bars and popup menus with colors taken from Fluent, on top of
 * ToolStripProfessionalRenderer. Popups get the MenuBack fill and a 1 px border, while other
 * strips keep their own BackColor and get no border. Hover and pressed states of menu items and
 * buttons go through FillRounded as rounded rectangles. Text, arrows, separators and check marks
 * are recolored or drawn directly, and both grips are suppressed.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RapidTagger;

/// <summary>Rendert ToolStrip, MenuStrip und ContextMenuStrip in Fluent-Optik.
/// Hover/gedrückt sind abgerundet.</summary>
public class FluentToolStripRenderer : ToolStripProfessionalRenderer {

	private const int ItemRadius = 8;

	/// <summary>
	/// Turns off the base renderer's rounded strip corners so the square fill and border here line
	/// up.
	/// </summary>
	public FluentToolStripRenderer() => RoundedEdges = false;

	protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e) {
		// Popup-Menüs in MenuBack, alle anderen Strips in ihrer eigenen BackColor.
		Color back = e.ToolStrip is ToolStripDropDown ? Fluent.MenuBack : e.ToolStrip.BackColor;
		using SolidBrush brush = new(back);
		e.Graphics.FillRectangle(brush, e.AffectedBounds);
	}

	protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) {
		if (e.ToolStrip is not ToolStripDropDown) return;
		using Pen border = new(Fluent.CardBorder);
		Rectangle r = e.AffectedBounds;
		// A 1 px pen draws one pixel past width and height, so subtracting 1 keeps the right and
		// bottom edges inside the bounds.
		e.Graphics.DrawRectangle(border, r.X, r.Y, r.Width - 1, r.Height - 1);
	}

	// Kein weisser Bildleisten-Streifen links neben Menüeinträgen.
	protected override void OnRenderImageMargin(ToolStripRenderEventArgs e) {
		using SolidBrush brush = new(Fluent.MenuBack);
		e.Graphics.FillRectangle(brush, e.AffectedBounds);
	}

	// Eintrags-Hover: abgerundet und eingerückt.
	protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e) {
		// Only enabled items that are selected or pressed get a fill.
		if (!e.Item.Enabled || (!e.Item.Selected && !e.Item.Pressed)) return;
		// Toolbar/MenuStrip → HoverBack; Popup-Menü → MenuHover.
		bool toolbar = e.ToolStrip is not ToolStripDropDown;
		// A 120x22 popup item yields a hover rectangle at (3,1) sized 114x20; toolbar items are
		// inset 2 px per side instead.
		Rectangle hover = toolbar ? new(2, 1, e.Item.Width - 4, e.Item.Height - 2) : new(3, 1, e.Item.Width - 6, e.Item.Height - 2);
		FillRounded(e.Graphics, hover, toolbar ? Fluent.HoverBack : Fluent.MenuHover);
	}

	// Toolbar-Button: abgerundeter Hover/gedrückt mit 1 px Rand.
	protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e) => ButtonBackground(e);
	protected override void OnRenderDropDownButtonBackground(ToolStripItemRenderEventArgs e) => ButtonBackground(e);

	private static void ButtonBackground(ToolStripItemRenderEventArgs e) {
		if (!e.Item.Enabled) return;
		// Pressed is checked first, so a pressed button under the mouse shows PressedBack, not
		// HoverBack.
		if (e.Item.Pressed) FillRounded(e.Graphics, new(1, 1, e.Item.Width - 2, e.Item.Height - 2), Fluent.PressedBack);
		else if (e.Item.Selected) FillRounded(e.Graphics, new(1, 1, e.Item.Width - 2, e.Item.Height - 2), Fluent.HoverBack);
	}

	protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {
		if (!e.Item.Enabled) e.TextColor = Fluent.TextDisabled;
		else if (e.ToolStrip is not StatusStrip) e.TextColor = Fluent.TextPrimary; // Toolbar/MenuStrip/Popup
		else if (e.Item.ForeColor == e.ToolStrip.ForeColor) e.TextColor = Fluent.TextSecondary;
		base.OnRenderItemText(e);
	}

	protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e) {
		// The property pattern is false for a null Item, which then gets TextPrimary.
		e.ArrowColor = e.Item is { Enabled: false } ? Fluent.TextDisabled : Fluent.TextPrimary;
		base.OnRenderArrow(e);
	}

	protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e) {
		using Pen pen = new(Fluent.Divider);
		if (e.Vertical) {
			int x = e.Item.Width / 2;
			e.Graphics.DrawLine(pen, x, 4, x, e.Item.Height - 4);
		} else {
			int y = e.Item.Height / 2;
			e.Graphics.DrawLine(pen, 8, y, e.Item.Width - 8, y);
		}
	}

	// Häkchen als Fluent-Glyphe statt des Standard-Hakens.
	protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e) {
		Rectangle bounds = e.ImageRectangle;
		// Grows the check area 2 px per side, so 16x16 becomes 20x20 around the same center.
		bounds.Inflate(2, 2);
		TextRenderer.DrawText(e.Graphics, Fluent.GlyphCheck, Fluent.GlyphFont(9f), bounds,
			Fluent.TextPrimary, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
	}

	/// <summary>
	/// Empty bodies draw nothing and hide the grip.
	/// </summary>
	protected override void OnRenderGrip(ToolStripGripRenderEventArgs e) { }

	protected override void OnRenderStatusStripSizingGrip(ToolStripRenderEventArgs e) { }

	private static void FillRounded(Graphics g, Rectangle r, Color color) {
		// A toolbar item 4 px wide produces a zero-width rectangle here and is skipped.
		if (r.Width <= 0 || r.Height <= 0) return;
		SmoothingMode prev = g.SmoothingMode;
		g.SmoothingMode = SmoothingMode.AntiAlias;
		using GraphicsPath path = new();
		// Each corner arc uses an ItemRadius box, so the visible corner radius is 4 px;
		// CloseFigure joins the arcs with straight edges.
		path.AddArc(r.X, r.Y, ItemRadius, ItemRadius, 180, 90);
		path.AddArc(r.Right - ItemRadius, r.Y, ItemRadius, ItemRadius, 270, 90);
		path.AddArc(r.Right - ItemRadius, r.Bottom - ItemRadius, ItemRadius, ItemRadius, 0, 90);
		path.AddArc(r.X, r.Bottom - ItemRadius, ItemRadius, ItemRadius, 90, 90);
		path.CloseFigure();
		using SolidBrush brush = new(color);
		g.FillPath(brush, path);
		// Restores the caller's mode so antialiasing does not carry over to later drawing on the
		// same Graphics.
		g.SmoothingMode = prev;
	}
}
