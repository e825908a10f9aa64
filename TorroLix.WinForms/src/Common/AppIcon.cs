using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace TorroLix.WinForms.Common;

/// <summary>
/// Markenbild der Anwendung – wird im Hauptfenster, in den Authentifizierungsdialogen und bei den Hinweisen verwendet.
/// Die Bilddateien selbst liegen als eingebettete Ressourcen vor.
/// </summary>
internal static class AppIcon
{
    /// <summary>
    /// Manifest resource names are the default namespace plus the folder path with dots; renaming
    /// the file or the folder silently makes the lookup return null.
    /// </summary>
    private const string ResourceName = "TorroLix.WinForms.Resources.TorroLix.ico";
    private const string LogoResourceName = "TorroLix.WinForms.Resources.torrolix-logo.png";
    /// <summary>
    /// Loaded once on first access and shared by every window, so callers must never dispose this
    /// icon.
    /// </summary>
    private static readonly Lazy<Icon?> Shared = new(Load);

    /// <summary>Das gemeinsame Symbol, <c>null</c> falls die Ressource nicht lesbar ist.</summary>
    public static Icon? Current => Shared.Value;

    /// <summary>Weist das Fenstersymbol zu (Taskleiste/Alt+Tab/Fenstertitel), falls eine Vorlage vorhanden ist.</summary>
    public static void ApplyTo(Form form)
    {
        ArgumentNullException.ThrowIfNull(form);
        Icon? icon = Current;
        if (icon is not null)
        {
            // The same Icon instance is assigned to every form; disposing it from one form would
            // break the others.
            form.Icon = icon;
        }
    }

    /// <summary>
    /// Die TorroLix-Markengrafik für das Hauptfenster; <c>null</c>, falls die Ressource nicht lesbar ist.
    /// Der Aufrufer ist für das Freigeben des Bitmaps verantwortlich.
    /// </summary>
    public static Bitmap? LoadLogo()
    {
        using Stream? stream = typeof(AppIcon).Assembly.GetManifestResourceStream(LogoResourceName);
        if (stream is null)
        {
            return null;
        }

        using Image image = Image.FromStream(stream);
        // Copying into a new Bitmap detaches the image from the stream, which GDI+ otherwise needs
        // to keep open for the image's lifetime.
        return new Bitmap(image);
    }

    private static Icon? Load()
    {
        using Stream? stream = typeof(AppIcon).Assembly.GetManifestResourceStream(ResourceName);
        // A missing resource yields null instead of an exception, so the forms keep their default
        // icon.
        return stream is null ? null : new Icon(stream);
    }
}
