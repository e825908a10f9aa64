/*
 * Holds the fixed palette as static colors and turns a button role or a status role into a
 * matching set of colors. Views and renderers read the ButtonColors and StatusColors records
 * rather than single colors, so a role brings its background, border, text and state shades
 * together. For builds a new record on each call, while Disabled is built once.
 */
using System.Drawing;

namespace TorroLix.WinForms.Theming;

/// <summary>
/// The complete color palette for the desktop UI. WinForms has no CSS and no design tokens, so the colors come from
/// here, and every use stays a named token.
/// </summary>
internal static class UiColors
{
	public static readonly Color Primary = FromRgb(0x46729F);
	public static readonly Color PrimaryHover = FromRgb(0x3C6189);
	public static readonly Color PrimaryPressed = FromRgb(0x33547A);
	public static readonly Color PrimaryLight = FromRgb(0xEAF2F9);
	public static readonly Color PrimaryDarkText = FromRgb(0x2B4F75);
	public static readonly Color Success = FromRgb(0x4E7C61);
	public static readonly Color SuccessHover = FromRgb(0x436D54);
	public static readonly Color SuccessPressed = FromRgb(0x3A5F49);
	public static readonly Color SuccessLight = FromRgb(0xEDF5F0);
	public static readonly Color SuccessDarkText = FromRgb(0x2F5A40);
	public static readonly Color Danger = FromRgb(0xA85A5A);
	public static readonly Color DangerHover = FromRgb(0x964F4F);
	public static readonly Color DangerPressed = FromRgb(0x864646);
	public static readonly Color DangerLight = FromRgb(0xFAEEEE);
	public static readonly Color DangerDarkText = FromRgb(0x8E3F3F);
	public static readonly Color Warning = FromRgb(0xB88A48);
	public static readonly Color WarningLight = FromRgb(0xFBF4E8);
	public static readonly Color WarningDarkText = FromRgb(0x7A5A1E);
	public static readonly Color TextDark = FromRgb(0x2F343A);
	public static readonly Color SecondaryText = FromRgb(0x656D76);
	public static readonly Color Border = FromRgb(0xD5DADF);
	public static readonly Color ButtonBorder = FromRgb(0xBFC6CD);
	public static readonly Color Surface = FromRgb(0xF7F8F9);
	public static readonly Color Background = FromRgb(0xFFFFFF);
	public static readonly Color SecondaryHover = FromRgb(0xE8EDF2);
	public static readonly Color SecondaryPressed = FromRgb(0xDCE3EA);
	public static readonly Color Selection = FromRgb(0xD6E5F3);
	public static readonly Color DisabledBackground = FromRgb(0xF1F3F5);
	public static readonly Color DisabledBorder = FromRgb(0xDDE1E5);
	public static readonly Color DisabledText = FromRgb(0x7F868E);

	/// <summary>
	/// Declared after the disabled fields because static initializers run in text order; if it were
	/// moved above them, it would capture Color.Empty instead of the palette values.
	/// </summary>
	public static ButtonColors Disabled { get; } = new(
		Back: DisabledBackground,
		Hover: DisabledBackground,
		Pressed: DisabledBackground,
		Border: DisabledBorder,
		Text: DisabledText);

	/// <summary>
	/// Primary, Success and Danger get a filled button with Background as the text color. Every
	/// other role falls to the default arm, an outlined button on Background with light hover and
	/// pressed shades.
	/// </summary>
	public static ButtonColors For(ButtonRole role) => role switch
	{
		ButtonRole.Primary => new ButtonColors(
			Back: Primary,
			Hover: PrimaryHover,
			Pressed: PrimaryPressed,
			Border: Primary,
			Text: Background),
		ButtonRole.Success => new ButtonColors(
			Back: Success,
			Hover: SuccessHover,
			Pressed: SuccessPressed,
			Border: Success,
			Text: Background),
		ButtonRole.Danger => new ButtonColors(
			Back: Danger,
			Hover: DangerHover,
			Pressed: DangerPressed,
			Border: Danger,
			Text: Background),
		_ => new ButtonColors(
			Back: Background,
			Hover: SecondaryHover,
			Pressed: SecondaryPressed,
			Border: ButtonBorder,
			Text: TextDark),
	};

	/// <summary>
	/// Each role pairs a light background with dark text and a stronger accent. Anything else, such
	/// as Neutral, falls to plain Background and TextDark with Border as the accent.
	/// </summary>
	public static StatusColors For(StatusRole role) => role switch
	{
		StatusRole.Information => new StatusColors(Back: PrimaryLight, Text: PrimaryDarkText, Accent: Primary),
		StatusRole.Success => new StatusColors(Back: SuccessLight, Text: SuccessDarkText, Accent: Success),
		StatusRole.Warning => new StatusColors(Back: WarningLight, Text: WarningDarkText, Accent: Warning),
		StatusRole.Error => new StatusColors(Back: DangerLight, Text: DangerDarkText, Accent: Danger),
		_ => new StatusColors(Back: Background, Text: TextDark, Accent: Border),
	};

	/// <summary>
	/// Unpacks a 0xRRGGBB integer by shifting and masking each byte, always fully opaque: 0x123456
	/// gives red 0x12, green 0x34 and blue 0x56. The masks drop any bits above the lowest 24.
	/// </summary>
	private static Color FromRgb(int rgb) => Color.FromArgb(
		alpha: 0xFF,
		red: (rgb >> 16) & 0xFF,
		green: (rgb >> 8) & 0xFF,
		blue: rgb & 0xFF);
}

/// <summary>
/// The colors a renderer needs for one button: its fill in the normal, hover and pressed states,
/// plus its border and text.
/// </summary>
internal readonly record struct ButtonColors(Color Back, Color Hover, Color Pressed, Color Border, Color Text);

internal readonly record struct StatusColors(Color Back, Color Text, Color Accent);
