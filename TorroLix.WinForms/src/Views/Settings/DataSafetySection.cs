/*
 * Builds a settings card that shows the program version, the data folder and the backup counts,
 * with buttons to create a manual backup, show a diagnostics report and open the backup or log
 * folder. LoadAsync fetches the database facts from the maintenance service on a worker thread,
 * fills the labels and decides which buttons are enabled. The backup handler calls LoadAsync again
 * afterwards, so the counts are read anew. A single _busy flag shared by both long-running
 * handlers keeps them from overlapping. Every service call gets the token of one lifetime source,
 * which is cancelled only when the handle is destroyed for good.
 */
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Extensions.Logging;
using TorroLix.Application.Common;
using TorroLix.Application.Maintenance;
using TorroLix.WinForms.Common;
using TorroLix.WinForms.Theming;

namespace TorroLix.WinForms.Views.Settings;

/// <summary>
/// Einstellungsbereich "Datensicherung und Diagnose". Zeigt den Datenordner,
/// legt manuelle Sicherungen an, erstellt einen Diagnosebericht und öffnet die eigenen Ordner.
/// Laufende Aktionen werden beim Abbau des Handles abgebrochen; bei Steuerelement-
/// Neuanlage (Handle-Erzeugung) läuft eine laufende Aktion der Instanz weiter zu Ende.
/// </summary>
internal sealed class DataSafetySection : UserControl
{
    private readonly MaintenanceService _maintenance;
    private readonly ILogger<DataSafetySection> _logger;
    /// <summary>
    /// Supplies the token passed to every service call and Task.Run. OnHandleDestroyed cancels it
    /// unless the handle is only being recreated, so running work survives a handle recreation but
    /// not the control's teardown.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// UseMnemonic is off on the labels that show the version, paths, counts and messages, so an
    /// ampersand in those texts is displayed as is and not taken as an access-key prefix.
    /// </summary>
    private readonly Label _versionLabel = new()
    {
        AutoSize = true,
        Anchor = AnchorStyles.Left,
        UseMnemonic = false,
    };
    /// <summary>
    /// A MaximumSize height of 0 caps only the width at 560 pixels, so a long folder path wraps
    /// onto further lines while the height still grows with the text.
    /// </summary>
    private readonly Label _dataFolderLabel = new()
    {
        AutoSize = true,
        MaximumSize = new Size(560, 0),
        Anchor = AnchorStyles.Left,
        UseMnemonic = false,
    };
    private readonly Label _backupStateLabel = new()
    {
        AutoSize = true,
        MaximumSize = new Size(560, 0),
        Anchor = AnchorStyles.Left,
        UseMnemonic = false,
    };
    /// <summary>
    /// The ampersand in each caption marks that button's access-key letter.
    /// </summary>
    private readonly Button _backupButton = new()
    {
        AutoSize = true,
        MinimumSize = new Size(140, 30),
        Text = "Jetzt sic&hern",
    };
    private readonly Button _openBackupsButton = new()
    {
        AutoSize = true,
        MinimumSize = new Size(140, 30),
        Text = "Sicherungs&ordner öffnen",
    };
    private readonly Button _diagnosticsButton = new()
    {
        AutoSize = true,
        MinimumSize = new Size(140, 30),
        Text = "Diagnose an&zeigen …",
    };
    private readonly Button _openLogsButton = new()
    {
        AutoSize = true,
        MinimumSize = new Size(140, 30),
        Text = "Logo&rdner öffnen",
    };
    private readonly Label _resultLabel = new()
    {
        AutoSize = true,
        MaximumSize = new Size(720, 0),
        Margin = new Padding(3, 6, 3, 6),
        UseMnemonic = false,
    };
    private readonly Label _noteLabel = new()
    {
        AutoSize = true,
        MaximumSize = new Size(720, 0),
        Margin = new Padding(3, 6, 3, 3),
    };

    /// <summary>
    /// Stays null until LoadAsync succeeds. While it is null, the two folder buttons stay disabled
    /// and the folder click handlers pass null, which OpenFolder ignores.
    /// </summary>
    private DatabaseFacts? _facts;
    /// <summary>
    /// Set by the backup and diagnostics handlers while their service call runs. It disables the
    /// buttons and makes a repeated click return early, so only one operation runs at a time.
    /// </summary>
    private bool _busy;

    public DataSafetySection(MaintenanceService maintenance, ILogger<DataSafetySection> logger)
    {
        ArgumentNullException.ThrowIfNull(maintenance);
        ArgumentNullException.ThrowIfNull(logger);

        _maintenance = maintenance;
        _logger = logger;

        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        BuildLayout();

        UiStyler.ApplyButton(_backupButton, ButtonRole.Primary);
        UiStyler.ApplyButton(_openBackupsButton, ButtonRole.Secondary);
        UiStyler.ApplyButton(_diagnosticsButton, ButtonRole.Secondary);
        UiStyler.ApplyButton(_openLogsButton, ButtonRole.Secondary);
        UiStyler.ApplySecondaryText(_dataFolderLabel);
        UiStyler.ApplySecondaryText(_backupStateLabel);
        UiStyler.ApplySecondaryText(_noteLabel);

        _versionLabel.Text = ProductInfo.Version;
        _noteLabel.Text =
            "Vor jeder Datenbankaktualisierung legt das Programm automatisch eine geprüfte Sicherung an "
            + "(die neuesten 10 bleiben erhalten). Manuelle Sicherungen werden nie automatisch gelöscht. "
            + "Sicherungen liegen unverschlüsselt im Windows-Benutzerprofil – kopieren Sie sie regelmäßig "
            + "auf ein geschütztes Laufwerk; Geräteverschlüsselung (z. B. BitLocker) wird empfohlen. "
            + "Eine Wiederherstellung erfolgt bei geschlossenem Programm nach der Anleitung in der "
            + "Dokumentation (Fehlerbehebung). Der Diagnosebericht enthält keine Zugangsdaten, "
            + "E-Mail-Inhalte, Kunden- oder Rechnungsdaten, aber den Pfad des Datenordners; er wird "
            + "nicht automatisch übertragen.";

        _backupButton.Click += OnBackupClick;
        // The lambdas read _facts at click time, not at construction, so they use whatever the
        // latest successful LoadAsync stored.
        _openBackupsButton.Click += (_, _) => OpenFolder(_facts?.BackupsDirectory);
        _openLogsButton.Click += (_, _) => OpenFolder(_facts?.LogsDirectory);
        _diagnosticsButton.Click += OnDiagnosticsClick;

        // Runs before any facts exist, so the two folder buttons start disabled.
        UpdateState();
    }

    /// <summary>
    /// Fills the folder and backup labels from the service. Nothing in the constructor calls it, so
    /// those labels stay empty until it runs. On failure the labels keep their previous text and
    /// the error appears in the result label.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            // Task.Run keeps even the synchronous part of GetFactsAsync off the UI thread.
            // ConfigureAwait(true) resumes on the UI thread, which the label updates below
            // require.
            _facts = await Task.Run(() => _maintenance.GetFactsAsync(_lifetime.Token), _lifetime.Token)
                .ConfigureAwait(true);
            _dataFolderLabel.Text = _facts.DataDirectory;
            // The counts are formatted with the current culture.
            _backupStateLabel.Text = string.Create(
                CultureInfo.CurrentCulture,
                $"Automatische Sicherungen: {_facts.AutomaticBackupCount}, manuelle Sicherungen: {_facts.ManualBackupCount}");
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Angaben zur Datensicherung konnten nicht geladen werden.");
            UiStyler.ShowStatus(_resultLabel, StatusRole.Error,
                "Die Angaben zur Datensicherung konnten nicht geladen werden.");
        }

        // Runs after success, failure and cancellation alike, so the folder buttons are enabled
        // exactly when _facts is set and no operation is busy.
        UpdateState();
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        // RecreatingHandle is true while WinForms rebuilds the window handle of a control that
        // lives on. Cancelling then would abort a running backup for no reason.
        if (!RecreatingHandle)
        {
            _lifetime.Cancel();
        }

        base.OnHandleDestroyed(e);
    }

    private void BuildLayout()
    {
        var card = new GroupBox
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(12, 8, 12, 12),
            Text = "Datensicherung und Diagnose",
            MinimumSize = new Size(760, 0),
        };

        // Column 0 is a fixed 150-pixel caption column and column 1 takes the remaining width.
        // Rows 3 to 5 span both columns.
        var layout = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 2,
            Dock = DockStyle.Fill,
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150f));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        // WrapContents lets the four buttons move onto a second line when the card is narrower
        // than their combined width.
        var buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = true,
            Margin = new Padding(0, 6, 0, 0),
        };
        buttons.Controls.AddRange(new Control[]
        {
            _backupButton, _openBackupsButton, _diagnosticsButton, _openLogsButton,
        });

        layout.Controls.Add(
            new Label { AutoSize = true, Anchor = AnchorStyles.Left, Text = "Programmversion" }, 0, 0);
        layout.Controls.Add(_versionLabel, 1, 0);
        layout.Controls.Add(
            new Label { AutoSize = true, Anchor = AnchorStyles.Left, Text = "Datenordner" }, 0, 1);
        layout.Controls.Add(_dataFolderLabel, 1, 1);
        // Row 2 has no caption, so the backup counts appear under the data folder in the value
        // column.
        layout.Controls.Add(_backupStateLabel, 1, 2);
        layout.Controls.Add(buttons, 0, 3);
        layout.SetColumnSpan(buttons, 2);
        layout.Controls.Add(_resultLabel, 0, 4);
        layout.SetColumnSpan(_resultLabel, 2);
        layout.Controls.Add(_noteLabel, 0, 5);
        layout.SetColumnSpan(_noteLabel, 2);

        // All six rows size to their content, matching the RowCount set below.
        for (var i = 0; i < 6; i++)
        {
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }

        layout.RowCount = 6;
        card.Controls.Add(layout);
        Controls.Add(card);
    }

    private void UpdateState()
    {
        // Backup and diagnostics need no facts, so only the busy flag gates them. The folder
        // buttons also need the paths from _facts.
        _backupButton.Enabled = !_busy;
        _diagnosticsButton.Enabled = !_busy;
        _openBackupsButton.Enabled = !_busy && _facts is not null;
        _openLogsButton.Enabled = !_busy && _facts is not null;
        UseWaitCursor = _busy;
    }

    private async void OnBackupClick(object? sender, EventArgs e)
    {
        // Returns without action while the other handler or an earlier click still holds the busy
        // flag.
        if (_busy)
        {
            return;
        }

        _busy = true;
        UiStyler.ShowStatus(_resultLabel, StatusRole.Information, "Sicherung wird erstellt und geprüft …");
        UpdateState();
        try
        {
            var backup = await Task.Run(
                () => _maintenance.CreateBackupAsync(_lifetime.Token),
                _lifetime.Token).ConfigureAwait(true);
            UiStyler.ShowStatus(
                _resultLabel,
                StatusRole.Success,
                $"Sicherung erstellt und geprüft: {Path.GetFileName(backup.FilePath)} "
                + $"({DisplayTexts.FormatFileSize(backup.SizeBytes)}).");
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            // After a teardown cancellation the handler leaves without touching the labels or
            // reloading. The finally block still clears the busy flag.
            return;
        }
        catch (DatabaseBackupException exception)
        {
            // A DatabaseBackupException's message is shown to the user unchanged. Any other
            // exception is logged and replaced by a generic message.
            UiStyler.ShowStatus(_resultLabel, StatusRole.Error, exception.Message);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Manuelle Datensicherung: unerwarteter Fehler.");
            UiStyler.ShowStatus(_resultLabel, StatusRole.Error,
                "Die Sicherung konnte nicht erstellt werden. Bitte erneut versuchen.");
        }
        finally
        {
            // Only the flag is reset here. The buttons are re-enabled by the UpdateState call at
            // the end of LoadAsync below.
            _busy = false;
        }

        // Runs after success and after failure. A successful LoadAsync leaves the result label
        // alone, so the backup message stays visible next to the refreshed counts.
        await LoadAsync().ConfigureAwait(true);
    }

    private async void OnDiagnosticsClick(object? sender, EventArgs e)
    {
        if (_busy)
        {
            return;
        }

        _busy = true;
        UpdateState();
        // Declared outside the try so the dialog can open after the finally block has already
        // cleared the busy flag and re-enabled the buttons.
        DiagnosticsReport? report = null;
        try
        {
            report = await Task.Run(() => _maintenance.CreateDiagnosticsAsync(_lifetime.Token),
                _lifetime.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            return;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Diagnosebericht konnte nicht erstellt werden.");
            UiStyler.ShowStatus(_resultLabel, StatusRole.Error,
                "Der Diagnosebericht konnte nicht erstellt werden.");
        }
        finally
        {
            _busy = false;
            UpdateState();
        }

        // After an error, report is still null, so only the error message is shown and no dialog
        // opens.
        if (report is not null)
        {
            // FindForm returns null while the section is on no form. The report is then dropped
            // without a dialog.
            var owner = FindForm();
            if (owner is not null)
            {
                // The using scope disposes the dialog once it closes, which also releases its
                // monospace font.
                using var dialog = new DiagnosticsDialog(report.ToText());
                dialog.ShowDialog(owner);
            }
        }
    }

    /// <summary>
    /// Returns at once for a null or relative path, so no path that depends on the current
    /// directory is created or opened.
    /// </summary>
    private void OpenFolder(string? folder)
    {
        if (folder is null || !Path.IsPathFullyQualified(folder))
        {
            return;
        }

        try
        {
            // The folder is created first, so the opener always receives an existing directory.
            // For a folder that already exists, the call does nothing.
            Directory.CreateDirectory(folder);
            // Explorer is started from the Windows directory by its full path and without the
            // shell; elsewhere the desktop's opener (xdg-open). The folder is passed as one
            // argument, so spaces in it need no quoting.
            var explorer = Environment.OSVersion.Platform == PlatformID.Win32NT
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe")
                : "xdg-open";
            // The Process object is only disposed, never awaited, so the opener keeps running on
            // its own.
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = explorer,
                UseShellExecute = false,
                ArgumentList = { folder },
            });
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            // Only the exception type name is logged, without the message.
            _logger.LogWarning("Ordner konnte nicht geöffnet werden ({ExceptionType}).", exception.GetType().Name);
            UiStyler.ShowStatus(_resultLabel, StatusRole.Warning,
                "Der Ordner konnte nicht geöffnet werden: " + folder);
        }
    }
}
