/*
 * Shows a report text in a modal, resizable window with a read-only monospace text box and buttons
 * to copy the text to the clipboard or close the window. The constructor creates and arranges all
 * controls and owns the monospace font. Dispose releases that font after the base class has
 * disposed the controls that use it. The outcome of each copy attempt appears in a status label
 * beside the buttons.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TorroLix.WinForms.Theming;

namespace TorroLix.WinForms.Views.Settings;

/// <summary>
/// Zeigt den anonymisierten Diagnosebericht in einem lesbaren, tastaturbedienbaren Fenster.
/// Der Inhalt wird nur in die Zwischenablage kopiert (bewusst, ohne datei-basierten Export).
/// </summary>
internal sealed class DiagnosticsDialog : Form
{
    private readonly Font _monospaceFont;
    private readonly TextBox _reportTextBox;
    private readonly Button _copyButton;
    private readonly Button _closeButton;
    private readonly Label _statusLabel;

    public DiagnosticsDialog(string report)
    {
        // The text box does not own this font, so Dispose releases it explicitly.
        _monospaceFont = new Font(FontFamily.GenericMonospace, 9f);
        _reportTextBox = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            Dock = DockStyle.Fill,
        };
        _copyButton = new Button
        {
            AutoSize = true,
            MinimumSize = new Size(180, 30),
            Text = "In Zwischenablage &kopieren",
        };
        // Because DialogResult is set, a click closes the modal dialog without any handler.
        _closeButton = new Button
        {
            AutoSize = true,
            MinimumSize = new Size(110, 30),
            Text = "Schließen",
            DialogResult = DialogResult.Cancel,
        };
        _statusLabel = new Label
        {
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(3, 9, 3, 3),
            UseMnemonic = false,
        };

        ArgumentNullException.ThrowIfNull(report);
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Text = "Diagnosebericht – TorroLix Forderungsmanager";
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        ShowIcon = false;
        ShowInTaskbar = false;
        ClientSize = new Size(760, 520);
        MinimumSize = new Size(520, 360);
        Padding = new Padding(12);

        _reportTextBox.Font = _monospaceFont;
        // Replaces lone \n or \r line breaks with \r\n, which the multiline text box needs to
        // break lines. For example, "a\nb" becomes "a\r\nb".
        _reportTextBox.Text = report.ReplaceLineEndings("\r\n");
        _reportTextBox.AccessibleName = "Diagnosebericht";

        var buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Padding = new Padding(0, 8, 0, 0),
        };
        // With right-to-left flow, the first control added sits at the far right, so the order is
        // Close, Copy, then the status label to their left.
        buttons.Controls.AddRange(new Control[] { _closeButton, _copyButton, _statusLabel });

        // WinForms docks later-added controls first, so the bottom-docked panel claims the bottom
        // edge and the fill-docked text box takes the rest.
        Controls.Add(_reportTextBox);
        Controls.Add(buttons);
        // Tab order runs from the text box to the panel. Inside the panel, Copy comes before Close
        // even though Close sits further right.
        _reportTextBox.TabIndex = 0;
        buttons.TabIndex = 1;
        _copyButton.TabIndex = 0;
        _closeButton.TabIndex = 1;
        _statusLabel.TabIndex = 2;

        UiStyler.StyleDialog(this, _copyButton, ButtonRole.Primary, _closeButton, false);
        _copyButton.Click += OnCopyClick;
    }

    protected override void Dispose(bool disposing)
    {
        // base.Dispose runs first, so the text box is disposed before the font it uses.
        base.Dispose(disposing);

        if (disposing)
        {
            _monospaceFont.Dispose();
        }
    }

    private void OnCopyClick(object? sender, EventArgs e)
    {
        try
        {
            // Clipboard.SetText throws ExternalException when the clipboard is held elsewhere.
            // That case becomes a retry hint instead of an error.
            Clipboard.SetText(_reportTextBox.Text);
            UiStyler.ShowStatus(_statusLabel, StatusRole.Success, "Kopiert.");
        }
        catch (ExternalException)
        {
            UiStyler.ShowStatus(_statusLabel, StatusRole.Warning,
                "Die Zwischenablage ist belegt. Bitte erneut versuchen.");
        }
    }
}
