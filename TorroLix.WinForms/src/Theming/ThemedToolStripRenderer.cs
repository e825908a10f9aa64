/*
 * Paints toolbars and shell bars with the UiColors palette: a flat surface fill, one border line
 * on the edge chosen at construction, role-colored buttons and centered vertical separators.
 * Drop-down strips, and item backgrounds that aren't buttons, are handed back to the base
 * renderer. A button's fill and text both come from Colors, so a disabled button uses the disabled
 * palette whatever its role.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TorroLix.WinForms.Theming;

/// <summary>
/// Paints <c>ToolStrip</c> chrome (toolbars, the top/bottom shell bars) with the design-system palette instead of the
/// default Microsoft blue gradient, so those bars match the rest of the themed UI. Drop-down menus keep the base
/// rendering.
/// </summary>
internal sealed class ThemedToolStripRenderer : ToolStripProfessionalRenderer
{
	internal enum BorderEdge { Bottom, Top }

	private readonly BorderEdge _edge;

	public ThemedToolStripRenderer(BorderEdge edge)
	{
		_edge = edge;
		RoundedEdges = false;
	}

	protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
	{
		if (e.ToolStrip is ToolStripDropDown)
		{
			base.OnRenderToolStripBackground(e);
			return;
		}

		using var brush = new SolidBrush(UiColors.Surface);
		e.Graphics.FillRectangle(brush, e.AffectedBounds);
	}

	protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
	{
		if (e.ToolStrip is ToolStripDropDown)
		{
			base.OnRenderToolStripBorder(e);
			return;
		}

		Rectangle bounds = e.ToolStrip.ClientRectangle;
		// Bottom - 1 because Bottom is one past the last pixel row, while Top is already on the
		// strip.
		int y = _edge == BorderEdge.Top ? bounds.Top : bounds.Bottom - 1;
		using var pen = new Pen(UiColors.Border);
		e.Graphics.DrawLine(pen, bounds.Left, y, bounds.Right, y);
	}

	protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
	{
		if (e.Item is not ToolStripButton button)
		{
			base.OnRenderButtonBackground(e);
			return;
		}

		ButtonColors colors = Colors(button);
		Color fill = !button.Enabled
			? colors.Back
			: button.Pressed
				? colors.Pressed
				: button.Selected ? colors.Hover : colors.Back;

		// One pixel smaller than the button because DrawRectangle covers width + 1 pixels: for an
		// 80×24 button the outline spans 0..79 by 0..23 and stays inside.
		var bounds = new Rectangle(0, 0, button.Width - 1, button.Height - 1);
		using (var brush = new SolidBrush(fill))
		{
			e.Graphics.FillRectangle(brush, bounds);
		}

		using var pen = new Pen(colors.Border);
		e.Graphics.DrawRectangle(pen, bounds);
	}

	protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
	{
		e.TextColor = e.Item is ToolStripButton button
			? Colors(button).Text
			: e.Item is { Enabled: false } ? UiColors.DisabledText : UiColors.TextDark;
		base.OnRenderItemText(e);
	}

	protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
	{
		if (e.ToolStrip is ToolStripDropDown || !e.Vertical)
		{
			base.OnRenderSeparator(e);
			return;
		}

		int x = e.Item.Width / 2;
		using var pen = new Pen(UiColors.Border);
		// Inset 4 pixels from the top and bottom so the line doesn't touch the bar's edges.
		e.Graphics.DrawLine(pen, x, 4, x, e.Item.Height - 4);
	}

	private static ButtonColors Colors(ToolStripButton button) =>
		!button.Enabled ? UiColors.Disabled : UiColors.For(UiStyler.GetRole(button));
}
