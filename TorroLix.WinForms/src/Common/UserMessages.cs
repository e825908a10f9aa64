/*
 * Wraps MessageBox so that every message carries the same caption and an icon for its kind.
 * Confirm shows Yes/No with No as the default button, so pressing Enter declines.
 */
namespace TorroLix.WinForms.Common;

/// <summary>Meldungen an die Anwenderin, einheitlich mit dem Programmnamen als Titel.</summary>
internal static class UserMessages
{
    /// <summary>
    /// Title of every message box shown here.
    /// </summary>
    private const string Caption = "TorroLix Forderungsmanager";

    public static void ShowError(IWin32Window owner, string message)
        => MessageBox.Show(owner, message, Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);

    public static void ShowInformation(IWin32Window owner, string message)
        => MessageBox.Show(owner, message, Caption, MessageBoxButtons.OK, MessageBoxIcon.Information);

    /// <summary>Fragt nach; nur „Ja“ bestätigt.</summary>
    public static bool Confirm(IWin32Window owner, string message)
        => MessageBox.Show(owner, message, Caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)
           == DialogResult.Yes;
}
