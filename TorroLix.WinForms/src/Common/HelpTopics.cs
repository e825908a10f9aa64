using System.Diagnostics;

namespace TorroLix.WinForms.Common;

/// <summary>Öffnet eine Hilfeseite aus dem Ordner „Help“ neben dem Programm im Standardbrowser.</summary>
internal static class HelpTopics
{
    public static void Show(IWin32Window owner, string topicFile)
    {
        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Help", topicFile);
        if (!File.Exists(path))
        {
            UserMessages.ShowError(owner, $"Die Hilfeseite „{topicFile}“ wurde nicht gefunden.");
            return;
        }

        try
        {
            // Mono does not shell-open a document and does not fall back to the desktop's opener (xdg-open).
            using var process = Process.Start(Environment.OSVersion.Platform == PlatformID.Win32NT
                ? new ProcessStartInfo(path) { UseShellExecute = true }
                : new ProcessStartInfo("xdg-open") { UseShellExecute = false, ArgumentList = { path } });
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            UserMessages.ShowError(owner, $"Die Hilfe konnte nicht geöffnet werden. Sie liegt unter:{Environment.NewLine}{path}");
        }
    }
}
