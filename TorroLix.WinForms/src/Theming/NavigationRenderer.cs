/*
 * Paints the shell navigation strip with a flat surface fill, one divider on its right edge, and
 * buttons whose fill follows their checked, pressed or hovered state. The checked button also gets
 * a left accent bar and bold dark text. The bold fonts are built once and kept in a static cache
 * that every instance shares.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TorroLix.WinForms.Theming;

/// <summary>Pill-style filled selection for the shell navigation bar, per the UI Component Library.</summary>
internal sealed class NavigationRenderer : ToolStripProfessionalRenderer
{
	private const int AccentWidth = 4;
	/// <summary>
	/// Keyed only by family name and size, so every checked item with the same family and size
	/// reuses one bold font object.
	/// </summary>
	private static readonly Dictionary<(string family, float size), Font> ActiveFonts = [];

	public NavigationRenderer() => RoundedEdges = false;

	protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
	{
		using var brush = new SolidBrush(UiColors.Surface);
		e.Graphics.FillRectangle(brush, e.AffectedBounds);
	}

	protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
	{
		Rectangle bounds = e.ToolStrip.ClientRectangle;
		using var pen = new Pen(UiColors.Border);
		// Right - 1 because ClientRectangle.Right is one past the last pixel column.
		e.Graphics.DrawLine(pen, bounds.Right - 1, bounds.Top, bounds.Right - 1, bounds.Bottom);
	}

	protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
	{
		if (e.Item is not ToolStripButton button)
		{
			base.OnRenderButtonBackground(e);
			return;
		}

		var bounds = new Rectangle(0, 0, button.Width, button.Height);
		// Switch arms are tested in order, so a checked button keeps its light fill while it is
		// pressed or hovered; null leaves the strip background showing.
		Color? fill = button switch
		{
			{ Checked: true } => UiColors.PrimaryLight,
			{ Pressed: true } => UiColors.SecondaryPressed,
			{ Selected: true } => UiColors.SecondaryHover,
			_ => null,
		};
		if (fill is Color color)
		{
			using var brush = new SolidBrush(color);
			e.Graphics.FillRectangle(brush, bounds);
		}

		if (button.Checked)
		{
			using var accent = new SolidBrush(UiColors.Primary);
			e.Graphics.FillRectangle(accent, 0, 0, AccentWidth, bounds.Height);
		}
	}

	protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
	{
		if (e.Item as ToolStripButton is { Checked: true })
		{
			Font source = e.TextFont ?? e.Item.Font;
			var key = (source.FontFamily.Name, source.Size);
			if (!ActiveFonts.TryGetValue(key, out Font? font))
			{
				font = new Font(source, FontStyle.Bold);
				ActiveFonts[key] = font;
			}

			e.TextFont = font;
			e.TextColor = UiColors.PrimaryDarkText;
		}
		else
		{
			e.TextColor = UiColors.TextDark;
		}

		base.OnRenderItemText(e);
	}
}
