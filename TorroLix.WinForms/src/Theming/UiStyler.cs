/*
 * Applies the UiColors palette to forms, grids, buttons, tool strips and status labels, and most
 * methods leave the system colours alone under high contrast. Tool strip items carry no role
 * colours of their own, so each item's ButtonRole is kept in a weak side table that GetRole reads
 * back. StyleDialog combines the pieces for a dialog: it wires Enter and Escape to the OK and
 * Cancel buttons, colours the form and both buttons, and can switch its labels to the secondary
 * text colour.
 */
using System.Runtime.CompilerServices;

namespace TorroLix.WinForms.Theming;

/// <summary>Die Rolle einer Statusanzeige, nach Schwere geordnet (höherer Wert = ernster).</summary>
internal enum StatusRole
{
	Neutral,
	Secondary,
	Information,
	Success,
	Warning,
	Error,
	Blocking
}

/// <summary>Die Rolle einer Schaltfläche: Hauptaktion, Nebenaktion, bestätigend oder gefährlich.</summary>
internal enum ButtonRole
{
	Primary,
	Secondary,
	Success,
	Danger
}

/// <summary>Wendet die Farben aus <see cref="UiColors"/> einheitlich auf Steuerelemente an.</summary>
internal static class UiStyler
{
	/// <summary>
	/// Keys are held weakly, so an item that is no longer referenced drops its entry; values are
	/// boxed ButtonRole values.
	/// </summary>
	private static readonly ConditionalWeakTable<ToolStripItem, object> ItemRoles = new();

	/// <summary>Bei hohem Kontrast bleiben die Systemfarben; dekorative Elemente entfallen.</summary>
	public static bool IsHighContrast => SystemInformation.HighContrast;

	public static void StyleSurface(Control control)
	{
		if (IsHighContrast) return;
		control.BackColor = UiColors.Background;
		control.ForeColor = UiColors.TextDark;
	}

	public static void StyleNavigation(ToolStrip toolStrip)
	{
		if (!IsHighContrast) toolStrip.Renderer = new NavigationRenderer();
	}

	public static void StyleStatusBar(StatusStrip statusStrip)
	{
		if (!IsHighContrast) statusStrip.Renderer = new ThemedToolStripRenderer(ThemedToolStripRenderer.BorderEdge.Top);
	}

	public static void StyleActionBar(ToolStrip toolStrip)
	{
		toolStrip.GripStyle = ToolStripGripStyle.Hidden;
		if (!IsHighContrast) toolStrip.Renderer = new ThemedToolStripRenderer(ThemedToolStripRenderer.BorderEdge.Bottom);
	}

	public static void StyleGrid(DataGridView grid)
	{
		if (IsHighContrast) return;
		grid.BackgroundColor = UiColors.Background;
		grid.GridColor = UiColors.Border;
		grid.BorderStyle = BorderStyle.None;
		grid.EnableHeadersVisualStyles = false;
		grid.ColumnHeadersDefaultCellStyle.BackColor = UiColors.Surface;
		grid.ColumnHeadersDefaultCellStyle.ForeColor = UiColors.TextDark;
		grid.DefaultCellStyle.SelectionBackColor = UiColors.Selection;
		grid.DefaultCellStyle.SelectionForeColor = UiColors.TextDark;
	}

	public static void StyleDialog(Form form, Button ok, ButtonRole okRole, Button cancel, bool styleLabels = false)
	{
		form.AcceptButton = ok;
		form.CancelButton = cancel;
		StyleSurface(form);
		ApplyButton(ok, okRole);
		ApplyButton(cancel, ButtonRole.Secondary);
		if (styleLabels)
		{
			foreach (var label in form.Controls.OfType<Label>())
				ApplySecondaryText(label);
		}
	}

	public static void ApplyButton(ToolStripItem item, ButtonRole role)
	{
		// ConditionalWeakTable.Add throws for a key that is already present, so any earlier role
		// is removed first; Invalidate then repaints the item with its new role.
		ItemRoles.Remove(item);
		ItemRoles.Add(item, role);
		item.Invalidate();
	}

	/// <summary>
	/// An item that was never given a role counts as Secondary.
	/// </summary>
	public static ButtonRole GetRole(ToolStripItem item)
		=> ItemRoles.TryGetValue(item, out var role) ? (ButtonRole)role : ButtonRole.Secondary;

	public static void ApplyButton(Button button, ButtonRole role)
	{
		if (IsHighContrast) return;
		var colors = UiColors.For(role);
		button.FlatStyle = FlatStyle.Flat;
		button.BackColor = colors.Back;
		button.ForeColor = colors.Text;
		button.FlatAppearance.BorderColor = colors.Border;
		button.FlatAppearance.MouseOverBackColor = colors.Hover;
		button.FlatAppearance.MouseDownBackColor = colors.Pressed;
	}

	public static void ApplyCellStatus(DataGridViewCellStyle style, StatusRole role)
	{
		// Neutral keeps the grid's default cell colours.
		if (IsHighContrast || role is StatusRole.Neutral) return;
		var colors = UiColors.For(role);
		style.BackColor = colors.Back;
		style.ForeColor = colors.Text;
	}

	public static void ApplyHeading(Control control)
	{
		// The font grows by 3 points and turns bold even in high contrast; only the colour is
		// skipped there.
		control.Font = new Font(control.Font.FontFamily, control.Font.Size + 3, FontStyle.Bold);
		if (!IsHighContrast) control.ForeColor = UiColors.TextDark;
	}

	public static void ApplySecondaryText(this Control control)
	{
		if (!IsHighContrast) control.ForeColor = UiColors.SecondaryText;
	}

	public static void ApplyStatusText(this Label label, StatusRole role)
	{
		if (IsHighContrast) return;
		label.ForeColor = role switch
		{
			StatusRole.Neutral => UiColors.TextDark,
			StatusRole.Secondary => UiColors.SecondaryText,
			_ => UiColors.For(role).Text
		};
	}

	public static void ApplyStatus(Control control, StatusRole role)
	{
		if (IsHighContrast) return;
		var colors = UiColors.For(role);
		control.BackColor = colors.Back;
		// Secondary uses UiColors.SecondaryText on the role's background; every other role uses
		// the role's own text colour.
		control.ForeColor = role is StatusRole.Secondary ? UiColors.SecondaryText : colors.Text;
	}

	/// <summary>Zeigt einen Statustext in seiner Rolle; ohne Text ist die Anzeige leer und unsichtbar.</summary>
	public static void ShowStatus(Control label, StatusRole role, string? text)
	{
		// Null or empty text hides the label, and the role colours are still applied, so a later
		// text shows in the right colours.
		label.Text = text ?? string.Empty;
		label.Visible = !string.IsNullOrEmpty(text);
		ApplyStatus(label, role);
	}
}
