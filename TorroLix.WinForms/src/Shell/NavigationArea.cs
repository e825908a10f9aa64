/*
 * Declares the navigation areas, plus a simple view for an area without its own screen that shows
 * a bold heading above filling text.
 */
namespace TorroLix.WinForms.Shell;

/// <summary>Die Bereiche der Navigationsleiste.</summary>
internal enum NavigationArea
{
    Dashboard,
    Receivables,
    Communication,
    FollowUps,
    Import,
    Settings
}

/// <summary>Ein Bereich ohne eigene Ansicht: Titel und Hinweistext.</summary>
internal sealed class PlaceholderView : UserControl
{
    public PlaceholderView(string title, string text)
    {
        var heading = new Label { Text = title, Dock = DockStyle.Top, AutoSize = false, Height = 40, Padding = new Padding(12, 12, 12, 0) };
        var body = new Label { Text = text, Dock = DockStyle.Fill, Padding = new Padding(12) };
        // The fill label is added first because docking lays out the last-added control first; the
        // heading takes the top 40 pixels and the body fills the rest.
        Controls.Add(body);
        Controls.Add(heading);
        Theming.UiStyler.ApplyHeading(heading);
        Theming.UiStyler.StyleSurface(this);
    }
}
