/*
 * Builds a fixed-size modal form with the prompt, a text box and OK/Abbrechen buttons, and styles
 * it through UiStyler. Ask returns the typed text on OK and null otherwise; the form and its child
 * controls are disposed when Ask returns.
 */
using TorroLix.WinForms.Theming;

namespace TorroLix.WinForms.Common;

/// <summary>Fragt einen einzeiligen Text ab; <see langword="null"/>, wenn abgebrochen.</summary>
internal static class TextInputDialog
{
    public static string? Ask(IWin32Window owner, string title, string prompt, string? initial, int maxLength)
    {
        using var form = new Form
        {
            Text = title,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            ClientSize = new Size(440, 130)
        };
        var label = new Label { Text = prompt, Location = new Point(12, 12), Size = new Size(416, 36) };
        // A null initial text starts the box empty, and MaxLength stops typing at maxLength
        // characters.
        var textBox = new TextBox { Text = initial ?? string.Empty, MaxLength = maxLength, Location = new Point(12, 52), Width = 416 };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(252, 90), Width = 85 };
        var cancel = new Button { Text = "Abbrechen", DialogResult = DialogResult.Cancel, Location = new Point(343, 90), Width = 85 };
        form.Controls.AddRange([label, textBox, ok, cancel]);
        UiStyler.StyleDialog(form, ok, ButtonRole.Primary, cancel);

        // StyleDialog made OK the AcceptButton and Abbrechen the CancelButton. Enter therefore
        // returns the text, even when it is empty, while Escape or closing the window gives null.
        return form.ShowDialog(owner) == DialogResult.OK ? textBox.Text : null;
    }
}
