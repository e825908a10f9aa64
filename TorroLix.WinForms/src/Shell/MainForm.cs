/*
 * Builds the main window and drives the application's start and navigation. The constructor stores
 * each injected view in a dictionary keyed by NavigationArea and writes each navigation button's
 * area into its Tag. Navigation stays disabled until OnLoad has prepared the database on a worker
 * thread and recovered interrupted sends. After that it opens the receivables area. ShowAreaAsync
 * swaps the single control inside contentPanel, asks an IUnsavedChangesView before leaving it, and
 * activates an IActivatableView with the lifetime token. When the window closes, that token is
 * cancelled and views that were never shown are disposed.
 */
using System.Threading;
using Microsoft.Extensions.Logging;
using TorroLix.Application.Common;
using TorroLix.Application.Communications;
using TorroLix.Application.Startup;
using TorroLix.WinForms.Common;
using TorroLix.WinForms.Theming;
using TorroLix.WinForms.Views.Communications;
using TorroLix.WinForms.Views.Dashboard;
using TorroLix.WinForms.Views.FollowUps;
using TorroLix.WinForms.Views.Imports;
using TorroLix.WinForms.Views.Receivables;
using TorroLix.WinForms.Views.Settings;
using TorroLix.WinForms.Views;

namespace TorroLix.WinForms.Shell;

/// <summary>
/// Das Hauptfenster: links eine feste Navigationsleiste, rechts der Inhaltsbereich.
/// Es bereitet beim Laden die lokale Datenbank vor.
/// </summary>
internal sealed class MainForm : Form
{
    private readonly ILogger<MainForm> _logger;
    private readonly ApplicationStartupService _startupService;
    /// <summary>
    /// Used only at startup to recover interrupted send attempts, and its count is shown in the
    /// status bar.
    /// </summary>
    private readonly OutboundMailService _outboundMail;
    /// <summary>
    /// Kept apart from _views so OpenReceivableCaseAsync can pre-select a case on it before
    /// switching areas.
    /// </summary>
    private readonly ReceivablesView _receivablesView;
    /// <summary>
    /// Filled only after InitializeComponent, because the buttons it maps are created there and are
    /// null before.
    /// </summary>
    private readonly Dictionary<NavigationArea, ToolStripButton> _navigationButtons;
    /// <summary>
    /// One view per area; the displayed view is whichever of these is contentPanel.Controls[0],
    /// which CurrentArea and ShowAreaAsync both rely on.
    /// </summary>
    private readonly Dictionary<NavigationArea, Control> _views = new();
    /// <summary>
    /// Its token is passed to database startup, send recovery and every view activation, and
    /// OnFormClosed cancels it, so all of these stop together.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    private System.ComponentModel.IContainer? components;
    private MenuStrip mainMenuStrip = null!;
    private ToolStripMenuItem fileMenuItem = null!;
    private ToolStripMenuItem exitMenuItem = null!;
    private ToolStripMenuItem helpMenuItem = null!;
    private ToolStripMenuItem aboutMenuItem = null!;
    private StatusStrip mainStatusStrip = null!;
    private ToolStripStatusLabel statusLabel = null!;
    private ToolStrip navigationToolStrip = null!;
    private ToolStripButton dashboardButton = null!;
    private ToolStripButton receivablesButton = null!;
    private ToolStripButton communicationButton = null!;
    private ToolStripButton followUpsButton = null!;
    private ToolStripButton importButton = null!;
    private ToolStripButton settingsButton = null!;
    private Panel contentPanel = null!;

    public MainForm(
        ILogger<MainForm> logger,
        ApplicationStartupService startupService,
        OutboundMailService outboundMail,
        DashboardView dashboardView,
        ReceivablesView receivablesView,
        CommunicationsView communicationsView,
        FollowUpsView followUpsView,
        ImportView importView,
        SettingsView settingsView)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(startupService);
        ArgumentNullException.ThrowIfNull(outboundMail);
        ArgumentNullException.ThrowIfNull(dashboardView);
        ArgumentNullException.ThrowIfNull(receivablesView);
        ArgumentNullException.ThrowIfNull(importView);
        ArgumentNullException.ThrowIfNull(communicationsView);
        ArgumentNullException.ThrowIfNull(followUpsView);
        ArgumentNullException.ThrowIfNull(settingsView);

        _logger = logger;
        _startupService = startupService;
        _outboundMail = outboundMail;
        _receivablesView = receivablesView;
        _views[NavigationArea.Dashboard] = dashboardView;
        _views[NavigationArea.Receivables] = receivablesView;
        _views[NavigationArea.Import] = importView;
        _views[NavigationArea.Communication] = communicationsView;
        _views[NavigationArea.FollowUps] = followUpsView;
        // The follow-ups view gets a delegate rather than a reference to this form, so opening a
        // case there runs through OpenReceivableCaseAsync.
        followUpsView.SetOpenCaseHandler(OpenReceivableCaseAsync);
        _views[NavigationArea.Settings] = settingsView;

        // Must run before the styling calls and the button map below, since it creates every
        // control they touch.
        InitializeComponent();
        ApplyProductTexts();
        UiStyler.StyleNavigation(navigationToolStrip);
        UiStyler.StyleStatusBar(mainStatusStrip);
        UiStyler.StyleSurface(contentPanel);
        _navigationButtons = new Dictionary<NavigationArea, ToolStripButton>
        {
            [NavigationArea.Dashboard] = dashboardButton,
            [NavigationArea.Receivables] = receivablesButton,
            [NavigationArea.Communication] = communicationButton,
            [NavigationArea.FollowUps] = followUpsButton,
            [NavigationArea.Import] = importButton,
            [NavigationArea.Settings] = settingsButton,
        };
        foreach (var (area, button) in _navigationButtons)
        {
            // Die Zuordnung Schaltfläche → Bereich liegt im Tag der Schaltfläche.
            button.Tag = area;
        }
        // Während der Datenbankvorbereitung ist Navigation gesperrt.
        navigationToolStrip.Enabled = false;
    }

    /// <summary>
    /// The method is async void, so no caller can observe its failures; every outcome is handled
    /// inside the try.
    /// </summary>
    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        SetStatus("Lokale Datenbank wird vorbereitet …");
        UseWaitCursor = true;
        try
        {
            var cancellationToken = _lifetime.Token;
            // Task.Run keeps the UI thread responsive during preparation. ConfigureAwait(true)
            // resumes on the UI thread, so the controls below may be touched.
            await Task.Run(() => _startupService.InitializeAsync(cancellationToken), cancellationToken)
                .ConfigureAwait(true);
            // Runs only after database preparation has succeeded. A failure here yields 0 and does
            // not stop the start.
            var recovered = await RecoverInterruptedSendsAsync(cancellationToken).ConfigureAwait(true);

            // Reached only on success; on any failure the navigation stays disabled and the window
            // closes.
            navigationToolStrip.Enabled = true;
            SetStatus(recovered > 0
                ? $"Bereit – {recovered} unterbrochene(r) Versandversuch(e) mit unklarem Ausgang, bitte unter „Kommunikation“ prüfen"
                : "Bereit");
            await ShowAreaAsync(NavigationArea.Receivables).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            // Das Fenster wurde während der Vorbereitung geschlossen; kein Fehlerdialog.
            _logger.LogDebug("Anwendungsstart abgebrochen, weil das Hauptfenster geschlossen wurde.");
        }
        catch (DatabaseInitializationException ex)
        {
            // Known failure kinds get a specific message from GetStartupErrorMessage; anything
            // else falls to the generic catch below.
            _logger.LogError(ex, "Anwendungsstart fehlgeschlagen ({Failure}).", ex.Failure);
            SetStatus("Start fehlgeschlagen");
            UserMessages.ShowError(this, GetStartupErrorMessage(ex.Failure));
            // BeginInvoke posts Close to the message queue, so it runs after OnLoad has returned.
            // At that point contentPanel is still empty, so OnFormClosing shows no leave prompt.
            BeginInvoke(Close);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unerwarteter Fehler beim Anwendungsstart.");
            SetStatus("Start fehlgeschlagen");
            UserMessages.ShowError(this, "TorroLix Forderungsmanager konnte nicht gestartet werden. Bitte wenden Sie sich an den Support.");
            BeginInvoke(Close);
        }
        finally
        {
            // Resets the wait cursor on every outcome, including cancellation.
            UseWaitCursor = false;
        }
    }

    /// <summary>
    /// Unterbrochene Versandversuche mit unklarem Ausgang beim Anwendungsstart
    /// zurückholen. Best-effort: Fehler werden geloggt, der Start läuft weiter.
    /// </summary>
    private async Task<int> RecoverInterruptedSendsAsync(CancellationToken cancellationToken)
    {
        // Returns the number reported by the outbound mail service; OnLoad shows that number in
        // the status text when it is above zero.
        try
        {
            return await Task.Run(() => _outboundMail.RecoverInterruptedSendsAsync(cancellationToken),
                cancellationToken).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded from this catch, so it reaches OnLoad, whose filter ends
            // the start quietly.
            _logger.LogError(ex, "Unterbrochene Versandversuche konnten beim Start nicht geprüft werden.");
            return 0;
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a close with CloseReason.UserClosing asks the displayed view to confirm. Other
        // reasons, such as a Windows shutdown, skip the prompt.
        if (e.CloseReason == CloseReason.UserClosing
            && contentPanel.Controls.Count > 0
            && contentPanel.Controls[0] is IUnsavedChangesView cleanup
            && !cleanup.ConfirmLeave())
        {
            e.Cancel = true;
        }

        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Laufende Ladevorgänge abbrechen, damit kein verspätetes Ergebnis ein
        // bereits entsorgtes Fenster aktualisiert.
        _lifetime.Cancel();
        // Nicht angezeigte Bereiche hängen an keinem Container und werden hier entsorgt.
        foreach (var view in _views.Values.Where(v => v.Parent is null))
        {
            view.Dispose();
        }

        base.OnFormClosed(e);
    }

    /// <summary>
    /// Maps each known failure kind to its own user text; any unlisted value falls to the generic
    /// message.
    /// </summary>
    private static string GetStartupErrorMessage(DatabaseInitializationFailure failure) => failure switch
    {
        DatabaseInitializationFailure.StorageUnavailable =>
            "Der lokale Datenspeicher konnte nicht angelegt oder beschrieben werden. Bitte prüfen Sie die Berechtigungen Ihres Windows-Benutzerprofils und den freien Speicherplatz.",
        DatabaseInitializationFailure.DatabaseDamaged =>
            "Die lokale Datenbank ist beschädigt und wurde nicht verändert. Bitte wenden Sie sich an den Support; Sicherungen liegen im Ordner „Backups“ des TorroLix-Datenordners.",
        DatabaseInitializationFailure.UnrecognizedDatabase =>
            "Die vorhandene Datenbankdatei stammt nicht von TorroLix oder ist unvollständig und wurde nicht verändert. Bitte wenden Sie sich an den Support.",
        DatabaseInitializationFailure.DatabaseBusy =>
            "Eine andere TorroLix-Instanz bereitet die lokale Datenbank gerade vor (z. B. Aktualisierung mit Sicherung). Bitte warten Sie, bis diese Instanz gestartet ist, und starten Sie TorroLix dann erneut.",
        DatabaseInitializationFailure.DatabaseNewerThanApplication =>
            "Die lokale Datenbank wurde mit einer neueren Version von TorroLix erstellt. Bitte installieren Sie die aktuelle Programmversion.",
        _ =>
            "Die lokale Datenbank konnte nicht geöffnet oder aktualisiert werden; TorroLix wird beendet. Vor jeder Aktualisierung wird automatisch eine geprüfte Sicherung angelegt. Bitte wenden Sie sich an den Support."
    };

    /// <summary>
    /// Die Hilfedatei zum angezeigten Bereich; ohne Bereich die Startseite der Hilfe.
    /// </summary>
    private static string HelpTopicFor(NavigationArea? area) => area switch
    {
        NavigationArea.Dashboard => "dashboard.htm",
        NavigationArea.Receivables => "forderungen.htm",
        NavigationArea.Communication => "kommunikation.htm",
        NavigationArea.FollowUps => "wiedervorlagen.htm",
        NavigationArea.Import => "import.htm",
        NavigationArea.Settings => "einstellungen.htm",
        _ => "index.htm"
    };

    /// <summary>
    /// Finds the area whose view is the displayed control. It yields null when the panel is empty,
    /// and then F1 opens index.htm. Example: with the receivables view shown, this yields
    /// Receivables, and F1 opens forderungen.htm.
    /// </summary>
    private NavigationArea? CurrentArea => contentPanel.Controls.Count > 0
        ? _views.Where(entry => entry.Value == contentPanel.Controls[0]).Select(entry => (NavigationArea?)entry.Key).FirstOrDefault()
        : null;

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Handled in ProcessCmdKey so F1 works whichever child control has focus; returning true
        // marks the key as consumed.
        if (keyData == Keys.F1)
        {
            HelpTopics.Show(this, HelpTopicFor(CurrentArea));
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    private void OnHelpMenuItemClick(object? sender, EventArgs e)
        => HelpTopics.Show(this, HelpTopicFor(CurrentArea));

    /// <summary>
    /// Den gewählten Bereich anzeigen. Bereiche sind UserControls, die ihre Daten
    /// selbst laden (vgl. <see cref="IActivatableView"/>).
    /// </summary>
    private async Task ShowAreaAsync(NavigationArea area)
    {
        // Ungespeicherte Änderungen zuerst.
        if (contentPanel.Controls.Count > 0
            && contentPanel.Controls[0] is IUnsavedChangesView outgoing
            && !ReferenceEquals(contentPanel.Controls[0], _views.GetValueOrDefault(area))
            && !outgoing.ConfirmLeave())
        {
            // Die Schaltflächen wieder auf den gehaltenen Bereich setzen.
            foreach (var (navigationArea, button) in _navigationButtons)
            {
                // The leave prompt is skipped when the requested area is already displayed,
                // because of the ReferenceEquals check above. When leaving is declined, the
                // Checked state is rebuilt from the view still in the panel.
                button.Checked = ReferenceEquals(_views.GetValueOrDefault(navigationArea), contentPanel.Controls[0]);
            }

            return;
        }

        // The constructor registers a view for all six areas, so a placeholder is created only for
        // an area without one. It is then cached in _views and reused.
        if (!_views.TryGetValue(area, out var view))
        {
            view = CreatePlaceholder(area);
            _views[area] = view;
        }

        foreach (var (navigationArea, button) in _navigationButtons)
        {
            button.Checked = navigationArea == area;
        }

        // If the view is already displayed, it is not re-added; it is only activated again.
        // Example: clicking "Forderungen" while receivables are shown reruns ActivateAsync.
        if (!contentPanel.Controls.Contains(view))
        {
            contentPanel.SuspendLayout();
            // Clear detaches the previous view without disposing it. The view stays in _views, and
            // OnFormClosed disposes it if it is still unparented then.
            contentPanel.Controls.Clear();
            view.Dock = DockStyle.Fill;
            contentPanel.Controls.Add(view);
            contentPanel.ResumeLayout();
        }

        if (view is IActivatableView activatable)
        {
            // Activation receives the lifetime token, so a load still running when the window
            // closes is cancelled.
            await activatable.ActivateAsync(_lifetime.Token).ConfigureAwait(true);
        }
    }

    private static PlaceholderView CreatePlaceholder(NavigationArea area)
        => new(area.ToString(), string.Empty);

    /// <summary>
    /// Einen Forderungsakt aus den Wiedervorlagen öffnen: die Auswahl vormerken,
    /// dann in den Forderungsbereich wechseln.
    /// </summary>
    private async Task OpenReceivableCaseAsync(Guid receivableCaseId)
    {
        // The selection is set before the switch so that the activation inside ShowAreaAsync can
        // use it. If the user declines leaving the current view, ShowAreaAsync returns without
        // showing receivables.
        _receivablesView.SelectCaseOnNextActivation(receivableCaseId);
        await ShowAreaAsync(NavigationArea.Receivables).ConfigureAwait(true);
    }

    private void ApplyProductTexts()
    {
        // Sets the window title, the icon and the tooltip of the info menu entry.
        Text = "TorroLix Forderungsmanager";
        AppIcon.ApplyTo(this);
        aboutMenuItem.ToolTipText = "Über TorroLix Forderungsmanager";
    }

    private void SetStatus(string text) => statusLabel.Text = text;

    /// <summary>
    /// async void as an event handler. The try/catch turns failures from switching or activating
    /// into a logged error and a dialog, and the current window stays open.
    /// </summary>
    private async void OnNavigationButtonClick(object? sender, EventArgs e)
    {
        // Clicks only act on buttons whose Tag holds a NavigationArea, as set in the constructor.
        if (sender is ToolStripButton { Tag: NavigationArea area })
        {
            try
            {
                await ShowAreaAsync(area).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Der Bereich {Area} konnte nicht angezeigt werden.", area);
                UserMessages.ShowError(this, "Der Bereich konnte nicht angezeigt werden.");
            }
        }
    }

    private void OnExitMenuItemClick(object? sender, EventArgs e) => Close();

    private void OnAboutMenuItemClick(object? sender, EventArgs e)
    {
        // Builds the info text line by line; string.Join below puts Environment.NewLine between
        // the lines.
        var lines = new List<string>
        {
            "TorroLix Forderungsmanager",
            "Version " + ProductInfo.Version,
            string.Empty
        };
        lines.AddRange(ProductInfo.OwnerLines);
        if (ProductInfo.Copyright.Length > 0)
        {
            lines.Add(string.Empty);
            lines.Add(ProductInfo.Copyright);
        }

        // Hinweis auf Fremdsoftware; die Lizenzhinweise liegen im Programmordner.
        lines.Add(string.Empty);
        lines.Add("Enthält Software von Drittanbietern (u. a. .NET, Entity Framework Core, MailKit, MimeKit,");
        lines.Add("BouncyCastle, SQLitePCLRaw, SQLite). Lizenzhinweise: Datei THIRD-PARTY-NOTICES.txt im Programmordner.");

        MessageBox.Show(
            this,
            string.Join(Environment.NewLine, lines),
            "Über TorroLix Forderungsmanager",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components is not null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the controls with layout suspended. Docking is processed from the last added control
    /// to the first. So the menu, added last, takes the top and the status strip takes the bottom.
    /// The navigation strip docks left, and contentPanel, added first, fills the remaining area.
    /// </summary>
    private void InitializeComponent()
    {
        mainMenuStrip = new MenuStrip();
        fileMenuItem = new ToolStripMenuItem();
        exitMenuItem = new ToolStripMenuItem();
        helpMenuItem = new ToolStripMenuItem();
        aboutMenuItem = new ToolStripMenuItem();
        mainStatusStrip = new StatusStrip();
        statusLabel = new ToolStripStatusLabel();
        navigationToolStrip = new ToolStrip();
        dashboardButton = new ToolStripButton();
        receivablesButton = new ToolStripButton();
        communicationButton = new ToolStripButton();
        followUpsButton = new ToolStripButton();
        importButton = new ToolStripButton();
        settingsButton = new ToolStripButton();
        contentPanel = new Panel();
        mainMenuStrip.SuspendLayout();
        mainStatusStrip.SuspendLayout();
        navigationToolStrip.SuspendLayout();
        SuspendLayout();

        // mainMenuStrip
        mainMenuStrip.Items.AddRange(new ToolStripItem[] { fileMenuItem, helpMenuItem, aboutMenuItem });
        mainMenuStrip.Location = new Point(0, 0);
        mainMenuStrip.Name = "mainMenuStrip";
        mainMenuStrip.Size = new Size(1264, 24);
        mainMenuStrip.TabIndex = 0;

        // fileMenuItem
        fileMenuItem.DropDownItems.AddRange(new ToolStripItem[] { exitMenuItem });
        fileMenuItem.Name = "fileMenuItem";
        fileMenuItem.Size = new Size(46, 20);
        fileMenuItem.Text = "&Datei";

        // exitMenuItem
        exitMenuItem.Name = "exitMenuItem";
        exitMenuItem.ShortcutKeys = Keys.Alt | Keys.F4;
        exitMenuItem.Size = new Size(180, 22);
        exitMenuItem.Text = "&Beenden";
        exitMenuItem.Click += OnExitMenuItemClick;

        // helpMenuItem
        helpMenuItem.Name = "helpMenuItem";
        helpMenuItem.Size = new Size(44, 20);
        helpMenuItem.Text = "&Hilfe";
        helpMenuItem.ToolTipText = "Hilfe zum aktuellen Bereich öffnen (F1)";
        helpMenuItem.Click += OnHelpMenuItemClick;

        // aboutMenuItem
        aboutMenuItem.Name = "aboutMenuItem";
        aboutMenuItem.Size = new Size(40, 20);
        aboutMenuItem.Text = "&Info";
        aboutMenuItem.ToolTipText = "Über TorroLix Forderungsmanager";
        aboutMenuItem.Click += OnAboutMenuItemClick;

        // mainStatusStrip
        mainStatusStrip.Items.AddRange(new ToolStripItem[] { statusLabel });
        mainStatusStrip.Location = new Point(0, 659);
        mainStatusStrip.Name = "mainStatusStrip";
        mainStatusStrip.Size = new Size(1264, 22);
        mainStatusStrip.TabIndex = 3;

        // statusLabel
        statusLabel.Name = "statusLabel";
        statusLabel.Size = new Size(39, 17);
        statusLabel.Text = "Bereit";

        // navigationToolStrip
        navigationToolStrip.AutoSize = false;
        navigationToolStrip.Dock = DockStyle.Left;
        navigationToolStrip.GripStyle = ToolStripGripStyle.Hidden;
        navigationToolStrip.Items.AddRange(new ToolStripItem[]
        {
            dashboardButton, receivablesButton, communicationButton, followUpsButton, importButton, settingsButton
        });
        navigationToolStrip.LayoutStyle = ToolStripLayoutStyle.VerticalStackWithOverflow;
        navigationToolStrip.Location = new Point(0, 24);
        navigationToolStrip.Name = "navigationToolStrip";
        navigationToolStrip.Padding = new Padding(4, 8, 4, 8);
        navigationToolStrip.Size = new Size(180, 635);
        navigationToolStrip.TabIndex = 1;

        ConfigureNavigationButton(dashboardButton, "dashboardButton", "Dashboard");
        ConfigureNavigationButton(receivablesButton, "receivablesButton", "Forderungen");
        ConfigureNavigationButton(communicationButton, "communicationButton", "Kommunikation");
        ConfigureNavigationButton(followUpsButton, "followUpsButton", "Wiedervorlagen");
        ConfigureNavigationButton(importButton, "importButton", "Import");
        ConfigureNavigationButton(settingsButton, "settingsButton", "Einstellungen");

        // contentPanel
        contentPanel.Dock = DockStyle.Fill;
        contentPanel.Location = new Point(180, 24);
        contentPanel.Name = "contentPanel";
        contentPanel.Size = new Size(1084, 635);
        contentPanel.TabIndex = 2;

        // MainForm
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(1264, 681);
        Controls.Add(contentPanel);
        Controls.Add(navigationToolStrip);
        Controls.Add(mainStatusStrip);
        Controls.Add(mainMenuStrip);
        MainMenuStrip = mainMenuStrip;
        MinimumSize = new Size(1024, 640);
        Name = "MainForm";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "TorroLix Forderungsmanager";
        mainMenuStrip.ResumeLayout(false);
        mainMenuStrip.PerformLayout();
        mainStatusStrip.ResumeLayout(false);
        mainStatusStrip.PerformLayout();
        navigationToolStrip.ResumeLayout(false);
        navigationToolStrip.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }

    /// <summary>
    /// Gives the six navigation buttons the same fixed size and text layout. It also attaches the
    /// shared click handler, which reads the target area from the button's Tag.
    /// </summary>
    private void ConfigureNavigationButton(ToolStripButton button, string name, string text)
    {
        button.AutoSize = false;
        button.DisplayStyle = ToolStripItemDisplayStyle.Text;
        button.Margin = new Padding(0, 2, 0, 2);
        button.Name = name;
        button.Size = new Size(172, 32);
        button.Text = text;
        button.TextAlign = ContentAlignment.MiddleLeft;
        button.Click += OnNavigationButtonClick;
    }
}
