/*
 * Provides the optional AI setup panel: picking a provider, entering, testing, replacing or
 * removing an API key, and toggling classification and reply drafting. Each button handler reads
 * the form on the UI thread, then hands a background action to RunAsync, which runs it on the
 * thread pool, shows the result and reloads the stored state through LoadAsync. The last loaded
 * AiSettingsView drives which buttons are enabled and the status texts, which UpdateState
 * recomputes. A lifetime token cancelled in OnHandleDestroyed ends every pending call, and a
 * per-operation token lets the user cancel the test and replace actions.
 */
using Microsoft.Extensions.Logging;
using TorroLix.Application.Ai;
using TorroLix.Domain.Common;
using TorroLix.Domain.Ai;
using TorroLix.WinForms.Common;
using TorroLix.WinForms.Theming;

namespace TorroLix.WinForms.Views.Settings;

/// <summary>
/// Einrichtungsbereich für die OPTIONALE AI-Unterstützung in den
/// Allgemeinen Einstellungen: Anbieterwahl, Key-Erfassung sowie die
/// Schaltmöglichkeiten für Klassifikation und Antwortentwürfe.
///
/// **Grundsätze:** Der Key verlässt diese Maske nur über den
/// [AiSettingsService] (verschlüsselt im Windows-Benutzerprofil); die
/// Anzeige nennt nur Statuszustände („Key hinterlegt“), niemals
/// Keyfragmente. Ein bestehender Key wird NIE stillschweigend
/// überschrieben: „Key ersetzen“ prüft den neuen Key zuerst und
/// hinterlegt erst bei Erfolg; das schlichte Speichern lehnt einen
/// zweiten Key ab.
///
/// Der Datenschutzhinweis ist fest: AI ist an den aktiven Anbieter
/// gebunden, übermittelt wird nur auf ausdrückliche Anforderung.
///
/// Alle Aufrufe laufen im Hintergrund im Scope der Maske
/// ([LifetimeScope]) mit Abbruchmöglichkeit; Schließen der Maske
/// beendet sie ebenso.
/// </summary>
internal sealed class AiSettingsSection : UserControl
{
    private readonly AiSettingsService _settings;
    private readonly Microsoft.Extensions.Logging.ILogger<AiSettingsSection> _logger;
    /// <summary>
    /// Cancelled once in OnHandleDestroyed. Every load and every RunAsync operation is linked to
    /// this token, so closing the panel stops all background work.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    private readonly ComboBox _providerComboBox = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Width = 260,
        Anchor = AnchorStyles.Left,
    };

    /// <summary>
    /// The system password character masks the typed key. The 512-character limit caps what can
    /// reach the settings service.
    /// </summary>
    private readonly TextBox _keyTextBox = new()
    {
        UseSystemPasswordChar = true,
        Dock = DockStyle.Fill,
        MaxLength = 512,
    };

    private readonly Label _keyStateLabel = new()
    {
        AutoSize = true,
        Margin = new Padding(3, 0, 3, 6),
    };

    private readonly CheckBox _classificationCheckBox = new()
    {
        Text = "AI-&Klassifikation aktivieren",
        AutoSize = true,
    };

    private readonly CheckBox _draftingCheckBox = new()
    {
        Text = "AI-&Antwortentwürfe aktivieren",
        AutoSize = true,
    };

    private readonly Button _saveButton = new()
    {
        Text = "&Speichern",
        AutoSize = true,
        MinimumSize = new Size(110, 30),
    };

    private readonly Button _testButton = new()
    {
        Text = "&Verbindung testen",
        AutoSize = true,
        MinimumSize = new Size(140, 30),
    };

    private readonly Button _replaceButton = new()
    {
        Text = "Key &ersetzen",
        AutoSize = true,
        MinimumSize = new Size(110, 30),
    };

    private readonly Button _removeButton = new()
    {
        Text = "Key ent&fernen",
        AutoSize = true,
        MinimumSize = new Size(110, 30),
    };

    private readonly Button _cancelButton = new()
    {
        Text = "Abbre&chen",
        AutoSize = true,
        MinimumSize = new Size(110, 30),
        Enabled = false,
    };

    /// <summary>
    /// UseMnemonic is off so that an '&amp;' in a status text, including exception messages shown
    /// by RunAsync, appears literally instead of becoming an underlined access key.
    /// </summary>
    private readonly Label _resultLabel = new()
    {
        AutoSize = true,
        MaximumSize = new Size(720, 0),
        Margin = new Padding(3, 6, 3, 6),
        UseMnemonic = false,
    };

    private readonly Label _privacyLabel = new()
    {
        AutoSize = true,
        MaximumSize = new Size(720, 0),
        Margin = new Padding(3, 6, 3, 3),
    };

    /// <summary>
    /// Set only while a cancellable action runs. The cancel button calls Cancel on it, and a null
    /// value makes that click a no-op.
    /// </summary>
    private CancellationTokenSource? _operation;
    /// <summary>
    /// The stored state from the last successful load. It stays null until the first load, so
    /// UpdateState treats every provider as having no key until then.
    /// </summary>
    private AiSettingsView? _view;
    /// <summary>
    /// Re-entrancy guard for RunAsync. While it is true, UpdateState disables every input.
    /// </summary>
    private bool _busy;

    /// <summary>Erzeugt den Bereich.</summary>
    public AiSettingsSection(AiSettingsService settings,
                             Microsoft.Extensions.Logging.ILogger<AiSettingsSection> logger)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(logger);
        _settings = settings;
        _logger = logger;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        BuildLayout();
        UiStyler.ApplyButton(_saveButton, ButtonRole.Primary);
        UiStyler.ApplyButton(_testButton, ButtonRole.Secondary);
        UiStyler.ApplyButton(_replaceButton, ButtonRole.Secondary);
        UiStyler.ApplyButton(_removeButton, ButtonRole.Danger);
        UiStyler.ApplyButton(_cancelButton, ButtonRole.Secondary);
        UiStyler.ApplySecondaryText(_keyStateLabel);
        UiStyler.ApplyStatus(_privacyLabel, StatusRole.Information);

        // Each enum value becomes one entry in declaration order, and index 0 is preselected until
        // LoadAsync selects the stored provider.
        foreach (AiProviderType provider in Enum.GetValues<AiProviderType>())
        {
            _providerComboBox.Items.Add(new ProviderChoice(provider));
        }
        _providerComboBox.SelectedIndex = 0;
        _providerComboBox.SelectedIndexChanged += (_, _) => UpdateState();
        _keyTextBox.TextChanged += (_, _) => UpdateState();

        _saveButton.Click += OnSaveClick;
        _testButton.Click += OnTestClick;
        _replaceButton.Click += OnReplaceClick;
        _removeButton.Click += OnRemoveClick;
        _cancelButton.Click += (_, _) => _operation?.Cancel();

        // Sets the initial texts and enabled states before any stored data exists. At this point
        // _view is null, so hasKey is false.
        UpdateState();
    }

    /// <summary>
    /// Falls back to OpenAI when no entry is selected or the item is not a ProviderChoice.
    /// </summary>
    private AiProviderType SelectedProvider =>
        (_providerComboBox.SelectedItem as ProviderChoice)?.Provider
        ?? AiProviderType.OpenAI;

    /// <summary>
    /// Lädt den persistierten Zustand (Anbieter, Schalter, Anzeigestatus)
    /// im Hintergrund.
    /// </summary>
    public async Task LoadAsync(bool keepEnteredKey = false)
    {
        try
        {
            // The settings read runs on the thread pool. ConfigureAwait(true) brings the
            // continuation back to the UI thread, which is required for the control updates that
            // follow.
            AiSettingsView view = await Task.Run(() => _settings.GetAsync(_lifetime.Token),
                _lifetime.Token).ConfigureAwait(true);
            _view = view;
            // When keepEnteredKey is true, only _view is refreshed, and the user's provider
            // choice, checkboxes and typed key stay as they are. RunAsync passes true after test
            // and replace so the entered key survives the reload.
            if (!keepEnteredKey)
            {
                // A stored state without a provider selects OpenAI, matching the SelectedProvider
                // fallback.
                SelectProvider(view.ProviderType ?? AiProviderType.OpenAI);
                _classificationCheckBox.Checked = view.ClassificationEnabled;
                _draftingCheckBox.Checked = view.DraftingEnabled;
                _keyTextBox.Clear();
            }
            UpdateState();
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            // Maske geschlossen.
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "AI-Einstellungen konnten nicht geladen werden.");
            UiStyler.ShowStatus(_resultLabel, StatusRole.Error,
                "Die AI-Einstellungen konnten nicht geladen werden.");
        }
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        // A handle can be recreated, for example after certain property changes, without the
        // control going away. Cancelling then would abort running work while the panel is still in
        // use.
        if (!RecreatingHandle)
        {
            _lifetime.Cancel();
            _operation?.Cancel();
        }
        base.OnHandleDestroyed(e);
    }

    private void BuildLayout()
    {
        GroupBox box = new()
        {
            Text = "AI-Unterstützung (eigener API-Key, optional)",
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(12, 8, 12, 12),
            MinimumSize = new Size(760, 0),
        };
        TableLayoutPanel table = new()
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            ColumnCount = 2,
        };
        // Column 0 holds the fixed 150-pixel captions, and column 1 takes the remaining width for
        // the inputs.
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150F));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        FlowLayoutPanel buttons = new()
        {
            AutoSize = true,
            Margin = new Padding(0, 6, 0, 0),
            WrapContents = true,
        };
        buttons.Controls.AddRange(
        [
            _saveButton,
            _testButton,
            _replaceButton,
            _removeButton,
            _cancelButton,
        ]);
        table.Controls.Add(new Label { Text = "A&nbieter", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
        table.Controls.Add(_providerComboBox, 1, 0);
        table.Controls.Add(new Label { Text = "API-&Key", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1);
        table.Controls.Add(_keyTextBox, 1, 1);
        table.Controls.Add(_keyStateLabel, 1, 2);
        table.Controls.Add(_classificationCheckBox, 1, 3);
        table.Controls.Add(_draftingCheckBox, 1, 4);
        // The button row, the result label and the privacy notice span both columns so they start
        // at the left edge, below the captions.
        table.Controls.Add(buttons, 0, 5);
        table.SetColumnSpan(buttons, 2);
        table.Controls.Add(_resultLabel, 0, 6);
        table.SetColumnSpan(_resultLabel, 2);
        table.Controls.Add(_privacyLabel, 0, 7);
        table.SetColumnSpan(_privacyLabel, 2);
        // One AutoSize style per row, 0 through 7, matching the eight rows filled above and the
        // RowCount set below.
        for (int row = 0; row < 8; row++)
        {
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }
        table.RowCount = 8;

        box.Controls.Add(table);
        Controls.Add(box);
    }

    private void SelectProvider(AiProviderType provider)
    {
        foreach (object item in _providerComboBox.Items)
        {
            if (item is ProviderChoice choice && choice.Provider == provider)
            {
                _providerComboBox.SelectedItem = item;
                return;
            }
        }
    }

    private void UpdateState()
    {
        AiProviderType provider = SelectedProvider;
        string name = DisplayTexts.For(provider);
        // Key state is per provider. Switching the combo box to a provider without a stored key
        // changes the label and disables Remove, even if another provider has a key.
        bool hasKey = _view is not null && _view.HasKey(provider);
        bool hasDraft = _keyTextBox.TextLength > 0;
        _keyStateLabel.Text = hasKey
            ? "Für " + name + " ist ein API-Key hinterlegt (wird nicht angezeigt). Feld leer lassen, um ihn beizubehalten."
            : "Für " + name + " ist kein API-Key hinterlegt.";
        // The active provider named here is the stored one from _view, not the current combo box
        // selection, so an unsaved provider change does not alter this line.
        string? activeProvider = _view?.ProviderType is { } configuredProvider
            ? DisplayTexts.For(configuredProvider)
            : null;
        _privacyLabel.Text =
            (activeProvider is null
                ? "AI ist noch nicht eingerichtet. "
                : "Aktiver Anbieter: " + activeProvider + ". ")
            + "Nur wenn Sie bei einer Nachricht ausdrücklich „Analysieren“ oder „Antwortentwurf erstellen“ wählen, "
            + "werden Betreff und Text dieser einen Nachricht sowie minimale Vorgangsdaten (Rechnungsnummer, offener Betrag, "
            + "Fälligkeit, Status; beim Entwurf zusätzlich der Kundenname) an den aktiven Anbieter übermittelt und dort nach "
            + "dessen Bedingungen verarbeitet. Es gibt keine automatische Analyse und keinen automatischen Versand. "
            + "Die Nutzung wird über Ihr eigenes Konto beim Anbieter abgerechnet. Der API-Key wird verschlüsselt in Ihrem "
            + "Windows-Benutzerprofil gespeichert. Ein Anbieterwechsel löscht den Key des anderen Anbieters nicht.";

        _providerComboBox.Enabled = !_busy;
        _keyTextBox.Enabled = !_busy;
        _classificationCheckBox.Enabled = !_busy;
        _draftingCheckBox.Enabled = !_busy;
        _saveButton.Enabled = !_busy;
        // Testing needs either a stored key or a typed one. Replacing needs typed text, and
        // removing needs a stored key. Cancel is offered only while a cancellable operation is
        // running.
        _testButton.Enabled = !_busy && (hasKey || hasDraft);
        _replaceButton.Enabled = !_busy && hasDraft;
        _removeButton.Enabled = !_busy && hasKey;
        _cancelButton.Enabled = _busy && _operation != null;
        UseWaitCursor = _busy;
    }

    private async void OnSaveClick(object? sender, EventArgs e)
    {
        AiProviderType provider = SelectedProvider;
        // Form values are read here on the UI thread because the lambda passed to RunAsync runs on
        // the thread pool and must not touch controls.
        string key = _keyTextBox.Text;
        // A typed key is refused when the selected provider already has one, so a stored key is
        // only overwritten through the test-first replace path. An empty field passes as a null
        // key, meaning the existing key is kept.
        if (key.Length > 0 && _view?.HasKey(provider) == true)
        {
            UserMessages.ShowError(this, "Für " + DisplayTexts.For(provider)
                + " ist bereits ein API-Key hinterlegt. Bitte „Key ersetzen“ verwenden – der neue Key wird dann "
                + "zuerst getestet und nur bei Erfolg gespeichert, damit ein funktionierender Key nicht "
                + "versehentlich überschrieben wird.");
            return;
        }
        bool classification = _classificationCheckBox.Checked;
        bool drafting = _draftingCheckBox.Checked;
        // Saving is not cancellable and uses the default clearKey true. The follow-up reload then
        // runs with keepEnteredKey false and resets all fields from the stored state, whether or
        // not the save succeeded.
        await RunAsync(async token =>
        {
            await _settings.SaveAsync(provider, classification, drafting,
                key.Length == 0 ? null : key, token).ConfigureAwait(false);
            return (StatusRole.Success, key.Length == 0
                ? "AI-Einstellungen gespeichert. Aktiver Anbieter: " + DisplayTexts.For(provider) + "."
                : "AI-Einstellungen und API-Key für " + DisplayTexts.For(provider)
                    + " gespeichert. Mit „Verbindung testen“ können Sie den Key prüfen.");
        }, cancellable: false).ConfigureAwait(true);
    }

    private async void OnTestClick(object? sender, EventArgs e)
    {
        AiProviderType provider = SelectedProvider;
        string key = _keyTextBox.Text;
        await RunAsync(async token =>
        {
            AiKeyTestResult result = await _settings
                .TestAsync(provider, key.Length == 0 ? null : key, token)
                .ConfigureAwait(false);
            // The arms are checked top to bottom. A missing key wins over any status, success
            // comes next, then any other status is shown by name, and a null status falls to the
            // generic failure.
            return result switch
            {
                { KeyAvailable: false } => (StatusRole.Warning,
                    "Für " + DisplayTexts.For(provider) + " ist kein API-Key hinterlegt bzw. eingegeben."),
                { Status: AiCallStatus.Success } => (
                    StatusRole.Success,
                    "Verbindungstest erfolgreich: Key, Klassifikations- und Entwurfsmodell von "
                    + DisplayTexts.For(provider)
                    + " mit je einer minimalen Testanfrage ohne Kundendaten geprüft."
                    + (key.Length == 0 ? string.Empty : " Der eingegebene Key ist noch NICHT gespeichert.")),
                { Status: { } status } => (StatusRole.Error,
                    "Verbindungstest fehlgeschlagen: " + DisplayTexts.For(status) + "."),
                _ => (StatusRole.Error, "Verbindungstest fehlgeschlagen."),
            };
        }, cancellable: true, clearKey: false).ConfigureAwait(true);
    }

    private async void OnReplaceClick(object? sender, EventArgs e)
    {
        AiProviderType provider = SelectedProvider;
        string key = _keyTextBox.Text;
        // The replace button is disabled for an empty field, so this return only guards a call
        // made while the field is empty.
        if (key.Length == 0)
        {
            return;
        }
        bool cleared = false;
        await RunAsync(async token =>
        {
            AiKeyTestResult result = await _settings.ReplaceKeyAsync(
                provider, key, token).ConfigureAwait(false);
            // Written on the background thread and read after the await. It clears the field only
            // when the service reports the new key as stored, so a rejected key stays visible for
            // correction.
            cleared = result.KeyStored;
            return result switch
            {
                { KeyStored: false } => (
                    StatusRole.Error,
                    "Der neue Key wurde NICHT gespeichert ("
                    + (result.Status is { } status
                        ? DisplayTexts.For(status) : "Test fehlgeschlagen")
                    + "). Ein bisher hinterlegter Key bleibt unverändert."),
                _ => (
                    StatusRole.Success,
                    "Neuer API-Key für " + DisplayTexts.For(provider)
                    + " erfolgreich getestet und gespeichert."),
            };
        }, cancellable: true, clearKey: false).ConfigureAwait(true);
        if (cleared)
        {
            _keyTextBox.Clear();
        }
    }

    private async void OnRemoveClick(object? sender, EventArgs e)
    {
        AiProviderType provider = SelectedProvider;
        // Removal asks for confirmation first, and a declined dialog returns before any busy state
        // is set.
        if (!UserMessages.Confirm(this, "Den API-Key für " + DisplayTexts.For(provider)
            + " wirklich entfernen? AI-Funktionen mit diesem Anbieter sind danach nicht mehr verfügbar."))
        {
            return;
        }
        // Removal is not cancellable, so RunAsync shows the "Wird gespeichert …" text for it.
        // clearKey false keeps any typed key through the reload.
        await RunAsync(async token =>
        {
            bool removed = await _settings.RemoveKeyAsync(provider, token)
                .ConfigureAwait(false);
            return removed
                ? (StatusRole.Success, "API-Key für " + DisplayTexts.For(provider) + " entfernt.")
                : (StatusRole.Information, "Es war kein API-Key hinterlegt.");
        }, cancellable: false, clearKey: false).ConfigureAwait(true);
    }

    /// <summary>
    /// Führt [action] im Hintergrund im Scope der Maske aus (mit
    /// Abbruch, falls [cancellable]), zeigt das Ergebnis an und lädt
    /// den Status anschließend neu.
    /// </summary>
    private async Task RunAsync(
        Func<CancellationToken, Task<(StatusRole Role, string Text)>> action,
        bool cancellable,
        bool clearKey = true)
    {
        // A second action started while one is running is dropped silently rather than queued.
        if (_busy)
        {
            return;
        }
        using CancellationTokenSource operation =
            CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _operation = cancellable ? operation : null;
        _busy = true;
        // The cancellable flag also picks the progress text. Test and replace show the connection
        // check message, and save and remove show the saving message.
        UiStyler.ShowStatus(_resultLabel, StatusRole.Information,
            cancellable
                ? "Verbindung zu " + DisplayTexts.For(SelectedProvider) + " wird geprüft …"
                : "Wird gespeichert …");
        UpdateState();
        try
        {
            (StatusRole role, string text) = await Task.Run(
                () => action(operation.Token), operation.Token).ConfigureAwait(true);
            UiStyler.ShowStatus(_resultLabel, role,
                text);
            // This clear runs only on success. After a failure the reload with keepEnteredKey
            // false empties the field anyway.
            if (clearKey)
            {
                _keyTextBox.Clear();
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            return;
        }
        catch (OperationCanceledException)
        {
            UiStyler.ShowStatus(_resultLabel, StatusRole.Neutral,
                "Abgebrochen. Es wurde nichts gespeichert.");
        }
        catch (DomainRuleViolationException ex)
        {
            UiStyler.ShowStatus(_resultLabel, StatusRole.Error, ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "AI-Einstellungen: Aktion fehlgeschlagen.");
            UiStyler.ShowStatus(_resultLabel, StatusRole.Error,
                "Die Aktion konnte nicht ausgeführt werden. Bitte erneut versuchen.");
        }
        finally
        {
            _operation = null;
            _busy = false;
        }
        // Refreshes _view after every completed, failed or user-cancelled action so key state and
        // buttons reflect what was actually stored. Controls stay disabled until this reload calls
        // UpdateState.
        await LoadAsync(keepEnteredKey: !clearKey).ConfigureAwait(true);
    }

    /// <summary>
    /// Wraps a provider so the combo box displays its display text through ToString. Record
    /// equality on Provider is what SelectProvider compares against.
    /// </summary>
    private sealed record ProviderChoice(AiProviderType Provider)
    {
        public override string ToString() => DisplayTexts.For(Provider);
    }
}
