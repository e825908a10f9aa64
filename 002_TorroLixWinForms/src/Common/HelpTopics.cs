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
            using var process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            UserMessages.ShowError(owner, $"Die Hilfe konnte nicht geöffnet werden. Sie liegt unter:{Environment.NewLine}{path}");
        }
    }
}
