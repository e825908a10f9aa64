/*
 * Runs the receivables CSV import screen: a profile chosen in the combo box supplies stored format
 * and column-mapping settings, the import service inspects a chosen file to fill the mapping grid,
 * and a preview built from the stored profile can then be applied once. Service calls go through
 * RunAsync, which runs them off the UI thread, sets the busy state and turns exceptions into
 * messages. The fields _profile, _inspection, _filePath and _preview hold the shared state, and
 * InvalidatePreview and UpdateState follow each change so the buttons match it. Programmatic
 * control updates run under _suppressEvents so change handlers ignore them.
 */
using System.Text;
using TorroLix.Application.Common;
using TorroLix.Application.Imports;
using TorroLix.Application.Imports.Csv;
using TorroLix.Domain.Imports;
using TorroLix.WinForms.Common;
using Microsoft.Extensions.Logging;
using TorroLix.WinForms.Theming;

namespace TorroLix.WinForms.Views.Imports;

/// <summary>
/// Data import view for the receivables CSV import.
///
/// Workflow:
/// 1. Select a profile (or start fresh) → 2. choose CSV file →
/// 3. format/mapping handling (inspect columns, adjust, save as a new profile) →
/// 4. preview (a scan only, nothing is saved) → 5. execute import (explicit confirmation).
///
/// Conventions:
/// - the profile's source key is never changed by saving or renaming;
/// - every service call runs on the thread pool, with a cancel button where the operation allows it;
/// - service/domain exceptions are never shown raw – domain messages can be shown, technical
///   details go to the log;
/// - a preview that no longer matches the stored profile is reported by the service and the
///   preview is discarded.
/// </summary>
internal sealed class ImportView : UserControl, IActivatableView
{
    // grid value for "no target field"
    private const int NoField = 0;
    /// <summary>
    /// Upper bound on history entries requested from GetRecentImportsAsync each time the history
    /// grid is reloaded.
    /// </summary>
    private const int HistoryCount = 50;

    /// <summary>
    /// Cancelled only when the control's handle is destroyed for good; RunAsync links every
    /// operation's token to it, so closing the view cancels the token of any running operation as
    /// well.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    // rows of the current preview; the grid shows them filtered through a sortable binding list
    private List<ImportPreviewRowView> _previewRows = [];

    private readonly ImportProfileService _profileService;
    private readonly ReceivablesImportService _importService;
    private readonly ILogger<ImportView> _logger;

    // running cancellable operation (cancel button); null otherwise
    private CancellationTokenSource? _operation;
    /// <summary>
    /// Full details of the selected profile, or null for the "no profile" entry; previews are built
    /// from this stored version, never from the controls.
    /// </summary>
    private ImportProfileDetails? _profile;
    /// <summary>
    /// Result of the last successful file inspection; it stays null while an inspection runs or
    /// after one fails, and ValidateMapping then asks for a file.
    /// </summary>
    private CsvFileInspection? _inspection;
    /// <summary>
    /// Set only in OnChooseFileClick and never cleared, so reloading or switching profiles keeps
    /// the chosen file and re-inspects it.
    /// </summary>
    private string? _filePath;
    /// <summary>
    /// Preview shown in the grid, null after InvalidatePreview; the import button is enabled only
    /// while it is present and not yet applied.
    /// </summary>
    private ImportPreview? _preview;
    /// <summary>
    /// Set before the first load starts, so later activations return at once instead of reloading
    /// profiles and history.
    /// </summary>
    private bool _isLoaded;
    /// <summary>
    /// True while RunAsync executes an action; RunAsync refuses a second action and UpdateState
    /// disables the inputs.
    /// </summary>
    private bool _isBusy;
    /// <summary>
    /// Raised around programmatic control changes so the change handlers return early instead of
    /// treating the code's own updates as user edits.
    /// </summary>
    private bool _suppressEvents;
    /// <summary>
    /// Whether a preview may start without asking about the encoding: each inspection sets it from
    /// EncodingIsCertain, and OnPreviewClick sets it after the user confirms.
    /// </summary>
    private bool _encodingConfirmed;

    /// <summary>
    /// The order matters: InitializeComponent creates the controls, InitializeChoices fills the
    /// combo boxes and selects index 0 so later Selected&lt;T&gt; casts find an item, and only then
    /// do InvalidatePreview and UpdateRequiredFields set the initial labels and enabled states.
    /// </summary>
    public ImportView(ImportProfileService profileService, ReceivablesImportService importService,
        ILogger<ImportView> logger)
    {
        ArgumentNullException.ThrowIfNull(profileService);
        ArgumentNullException.ThrowIfNull(importService);
        ArgumentNullException.ThrowIfNull(logger);

        _profileService = profileService;
        _importService = importService;
        _logger = logger;

        InitializeComponent();
        ApplyStyles();
        InitializeChoices();
        InvalidatePreview();
        UpdateRequiredFields();
    }

    /// <summary>
    /// Null both when nothing is selected and for the "no profile" entry at index 0, whose value is
    /// null.
    /// </summary>
    private ImportProfileSummary? SelectedProfileSummary =>
        (profileComboBox.SelectedItem as Choice<ImportProfileSummary>)?.Value;

    /// <summary>True while the open profile's stored format/mapping settings differ from the
    /// controls.</summary>
    private bool IsMappingDirty =>
        _profile is not null && _inspection is not null && !_profile.Settings.IsEquivalentTo(BuildSettings());

    /// <summary>
    /// Loads the profile list and the import history once; the load runs with cancellable: false,
    /// so the cancel button stays disabled, but its token still follows _lifetime.
    /// </summary>
    public async Task ActivateAsync(CancellationToken cancellationToken)
    {
        if (_isLoaded)
        {
            return;
        }
        _isLoaded = true;

        await RunAsync("Importprofile werden geladen …", cancellable: false,
            async token =>
            {
                await ReloadProfilesAsync(null, token).ConfigureAwait(true);
                await ReloadHistoryAsync(token).ConfigureAwait(true);
                SetStatus("Bereit.");
            }).ConfigureAwait(true);
    }

    /// <summary>
    /// Handle recreation also destroys the handle; only a final destruction cancels _lifetime and
    /// with it the linked token of a running operation.
    /// </summary>
    protected override void OnHandleDestroyed(EventArgs e)
    {
        if (!RecreatingHandle)
        {
            _lifetime.Cancel();
        }
        base.OnHandleDestroyed(e);
    }

    #region Choices and state

    // ComboBox items are Choice<T> (value + display text); helpers keep the access casts local
    private static T Selected<T>(ComboBox comboBox) => ((Choice<T>)comboBox.SelectedItem!).Value;

    /// <summary>
    /// Selects the first item whose Choice&lt;T&gt; value equals the given value by the default
    /// comparer; with no match the current selection stays as it is. Setting SelectedIndex raises
    /// SelectedIndexChanged, so callers wrap this in _suppressEvents.
    /// </summary>
    private static void Select<T>(ComboBox comboBox, T value)
    {
        for (var i = 0; i < comboBox.Items.Count; i++)
        {
            if (comboBox.Items[i] is Choice<T> item && EqualityComparer<T>.Default.Equals(item.Value, value))
            {
                comboBox.SelectedIndex = i;
                return;
            }
        }
    }

    /// <summary>
    /// Fills the format combo boxes with typed choices, then binds the grid's target-field column
    /// to a list whose first entry is NoField and whose other entries are the ImportField values as
    /// int, with " *" appended to required fields.
    /// </summary>
    private void InitializeChoices()
    {
        encodingComboBox.Items.AddRange(
        [
            new Choice<CsvTextEncoding>(CsvTextEncoding.Utf8, "UTF-8"),
            new Choice<CsvTextEncoding>(CsvTextEncoding.Windows1252, "Windows-1252 (ANSI)"),
            new Choice<CsvTextEncoding>(CsvTextEncoding.Utf16LittleEndian, "UTF-16 (Unicode)")
        ]);
        delimiterComboBox.Items.AddRange(
        [
            new Choice<CsvDelimiter>(CsvDelimiter.Semicolon, "Semikolon ( ; )"),
            new Choice<CsvDelimiter>(CsvDelimiter.Comma, "Komma ( , )"),
            new Choice<CsvDelimiter>(CsvDelimiter.Tab, "Tabulator")
        ]);
        numberFormatComboBox.Items.AddRange(
        [
            new Choice<CsvNumberFormat>(CsvNumberFormat.German, "Deutsch (1.234,56)"),
            new Choice<CsvNumberFormat>(CsvNumberFormat.Invariant, "Englisch (1,234.56)")
        ]);
        // "no default currency" plus the common currencies – other currencies stored in a
        // profile are added as ad-hoc items when the profile is loaded
        defaultCurrencyComboBox.Items.AddRange(
        [
            new Choice<string?>(null, "(keine – Währungsspalte nötig)"),
            new Choice<string?>("EUR", "EUR (Euro)"),
            new Choice<string?>("CHF", "CHF (Schweizer Franken)"),
            new Choice<string?>("USD", "USD (US-Dollar)"),
            new Choice<string?>("GBP", "GBP (Pfund Sterling)")
        ]);
        // Preselecting index 0 in each box (UTF-8, semicolon, German numbers, no default currency)
        // gives BuildSettings a value to read before any profile or inspection has set the
        // controls.
        encodingComboBox.SelectedIndex = 0;
        delimiterComboBox.SelectedIndex = 0;
        numberFormatComboBox.SelectedIndex = 0;
        defaultCurrencyComboBox.SelectedIndex = 0;

        // ValueMember is the int Value, so grid cells hold ints; CurrentMappings and
        // OnMappingCellValueChanged rely on that when they test "is int".
        var fieldChoices = new List<FieldChoice> { new(NoField, "(nicht importieren)") };
        fieldChoices.AddRange(ImportFieldInfo.All.Select(f => new FieldChoice(
            (int)f,
            ImportFieldInfo.DisplayName(f) + (ImportFieldInfo.IsRequired(f) ? " *" : string.Empty))));
        targetFieldColumn.CellTemplate = new FieldChoiceCell();
        targetFieldColumn.DataSource = fieldChoices;
        targetFieldColumn.DisplayMember = nameof(FieldChoice.Text);
        targetFieldColumn.ValueMember = nameof(FieldChoice.Value);
        targetFieldColumn.ValueType = typeof(int);
    }

    /// <summary>Runs a service-backed operation off the UI thread with a cancel button and busy
    /// state (never freezes the window).</summary>
    private async Task RunAsync(string status, bool cancellable, Func<CancellationToken, Task> action)
    {
        // A second operation while one is running is dropped silently, not queued.
        if (_isBusy)
        {
            return;
        }

        // Linked to _lifetime so the cancel button and destruction of the view cancel the same
        // token; the source is disposed when RunAsync returns, which is why _operation is reset in
        // finally.
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        // Only cancellable operations expose their source to the cancel button; UpdateState
        // enables the button only while _operation is set.
        _operation = cancellable ? operation : null;
        SetBusy(true, status);
        try
        {
            await action(operation.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (operation.IsCancellationRequested)
        {
            // Only a cancellation of this operation's own token counts as a user cancel; it is
            // reported in the status line without a message box.
            SetStatus("Abgebrochen.");
        }
        catch (ImportPreviewOutdatedException outdated)
        {
            // The service reports that the preview no longer matches the stored profile, so the
            // preview is discarded and cannot be imported.
            InvalidatePreview();
            ShowProblem(outdated.Message);
        }
        catch (ImportApplyException applyException)
        {
            // A failed apply is logged with its details and also discards the preview, so a new
            // preview must be created before retrying.
            _logger.LogError(applyException, "Import fehlgeschlagen.");
            InvalidatePreview();
            ShowProblem(applyException.Message);
        }
        catch (Exception ex) when (ex is ReceivablesSourceException or ImportProfileValidationException
            or ImportProfileInUseException or EntityNotFoundException)
        {
            // These exceptions carry messages meant for the user, so they are shown as they are
            // and not logged.
            ShowProblem(ex.Message);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Anything else is logged and replaced by a generic message, keeping technical details
            // out of the dialog.
            _logger.LogError(ex, "Unerwarteter Fehler in der Importansicht.");
            ShowProblem("Ein unerwarteter Fehler ist aufgetreten. Es wurden keine Daten geändert, " +
                "sofern kein Import bestätigt wurde. Bitte erneut versuchen.");
        }
        finally
        {
            // Runs after every outcome, so the busy flag and the button states are always
            // restored.
            _operation = null;
            SetBusy(false, null);
        }
    }

    /// <summary>Reloads the profile list, selects <paramref name="selectProfileId"/> (or the
    /// first profile / "no profile" entry), and loads the selected profile.</summary>
    private async Task ReloadProfilesAsync(Guid? selectProfileId, CancellationToken cancellationToken)
    {
        // The service call runs on the thread pool; ConfigureAwait(true) brings the continuation
        // back to the UI thread, which the control updates below need.
        var profiles = await Task.Run(() => _profileService.GetProfilesAsync(cancellationToken), cancellationToken)
            .ConfigureAwait(true);
        // Clearing the items and setting SelectedIndex would raise OnProfileSelectionChanged; it
        // is suppressed here and the selected profile is loaded explicitly at the end instead.
        _suppressEvents = true;
        try
        {
            profileComboBox.Items.Clear();
            profileComboBox.Items.Add(new Choice<ImportProfileSummary?>(null, "(kein Profil – neues CSV-Format einrichten)"));
            foreach (var profile in profiles)
            {
                profileComboBox.Items.Add(new Choice<ImportProfileSummary?>(profile, profile.Name));
            }
            // Index 0 is the "no profile" entry, so a found profile sits one position further.
            // Example with profiles A and B: B's id is found at 1 and item 2 is selected; null
            // with no file chosen selects item 1 (A); null after a file was chosen, or an id not
            // in the list, selects item 0.
            var selectIndex = profiles.ToList().FindIndex(p => p.Id == selectProfileId);
            profileComboBox.SelectedIndex = selectIndex >= 0
                ? selectIndex + 1
                : (profiles.Count > 0 && selectProfileId is null && _filePath is null ? 1 : 0);
        }
        finally
        {
            _suppressEvents = false;
        }
        await LoadSelectedProfileAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// _profile is cleared before the await, so a failed load leaves no profile active rather than
    /// the previous one.
    /// </summary>
    private async Task LoadSelectedProfileAsync(CancellationToken cancellationToken)
    {
        _profile = null;
        InvalidatePreview();
        var summary = SelectedProfileSummary;
        _profile = summary is null
            ? null
            : await Task.Run(() => _profileService.GetProfileAsync(summary.Id, cancellationToken), cancellationToken)
                .ConfigureAwait(true);

        sourceKeyLabel.Text = _profile is null
            ? "Neues Format: Datei wählen, Spalten zuordnen und „Als neues Profil speichern …“."
            : $"Technischer Quellschlüssel: {_profile.SourceKey} – bleibt auch beim Umbenennen unverändert.";

        // profile selection is also the "reload settings from profile" action: file reading
        // and mapping use exactly these settings
        if (_profile is not null)
        {
            ApplyFormatControls(_profile.Settings);
        }

        if (_filePath is not null)
        {
            // With a file chosen, the file is inspected again using the profile's format and
            // mapping; without a profile both are null, so the inspection detects the format
            // itself and InspectAsync keeps the grid's current mapping.
            await InspectAsync(_profile?.Settings.GetFormat(), cancellationToken, _profile?.Settings.ColumnMappings).ConfigureAwait(true);
        }
        else
        {
            // Without a file the grid is emptied; RebuildMappingGrid creates rows only for
            // inspected columns.
            RebuildMappingGrid([]);
        }
        // Invalidated a second time so the summary text and button states reflect the profile and
        // inspection just loaded.
        InvalidatePreview();
    }

    /// <summary>
    /// Copies stored format settings into the controls without triggering the change handlers;
    /// column mappings are not set here but reach the grid through InspectAsync.
    /// </summary>
    private void ApplyFormatControls(CsvImportSettings settings)
    {
        _suppressEvents = true;
        try
        {
            Select(encodingComboBox, settings.Encoding);
            Select(delimiterComboBox, settings.Delimiter);
            headerCheckBox.Checked = settings.HasHeaderRow;
            Select(numberFormatComboBox, settings.NumberFormat);
            var currency = settings.DefaultCurrency;
            // A stored currency that is not among the preset items, such as "SEK", is added as its
            // own item so it can be selected; this presence check ignores case.
            if (currency is not null &&
                !defaultCurrencyComboBox.Items.OfType<Choice<string?>>().Any(c =>
                    string.Equals(c.Value, currency, StringComparison.OrdinalIgnoreCase)))
            {
                defaultCurrencyComboBox.Items.Add(new Choice<string?>(currency, currency));
            }
            Select(defaultCurrencyComboBox, settings.DefaultCurrency);
        }
        finally
        {
            _suppressEvents = false;
        }
    }

    /// <summary>
    /// Needs _filePath; without it the InvalidOperationException below reaches RunAsync's generic
    /// handler and is logged.
    /// </summary>
    private async Task InspectAsync(CsvFormatOptions? format, CancellationToken cancellationToken,
        IReadOnlyList<CsvColumnMapping>? preferredMappings)
    {
        var path = _filePath ?? throw new InvalidOperationException("Keine Datei gewählt.");
        // keep the mapping the user came from (profile settings or current choices) – the
        // inspection only re-evaluates what the file itself can prove (headers, delimiter,
        // encoding)
        var keepMapping = preferredMappings ?? CurrentMappings();

        // Cleared before the await, so a failed or cancelled inspection leaves no stale column
        // list behind.
        _inspection = null;
        var inspection = await Task.Run(
            () => _importService.InspectFileAsync(path, format, cancellationToken), cancellationToken).ConfigureAwait(true);
        _inspection = inspection;
        // Each inspection resets the confirmation, so an uncertain encoding must be confirmed
        // again before the next preview.
        _encodingConfirmed = inspection.EncodingIsCertain;

        _suppressEvents = true;
        try
        {
            // show the encoding, delimiter and header setting the inspection used
            Select(encodingComboBox, inspection.Encoding);
            Select(delimiterComboBox, inspection.Delimiter);
            headerCheckBox.Checked = inspection.HasHeaderRow;
        }
        finally
        {
            _suppressEvents = false;
        }

        // Either uncertainty switches the detection label to the warning style and appends the
        // matching hint.
        var uncertain = !inspection.EncodingIsCertain || !inspection.DelimiterIsCertain;
        detectionLabel.ApplyStatusText(uncertain ? StatusRole.Warning : StatusRole.Secondary);
        detectionLabel.Text = $"{inspection.FileName}: {inspection.DataRowCount} Datenzeilen, " +
            $"{inspection.Columns.Count} Spalten." +
            (inspection.EncodingIsCertain
                ? string.Empty
                : " Kodierung nicht sicher erkannt – bitte Umlaute in den Beispielwerten prüfen und ggf. ändern.") +
            (inspection.DelimiterIsCertain
                ? string.Empty
                : " Trennzeichen nicht eindeutig erkannt – bitte prüfen.");

        // Suggestions are used only on a fresh start with no profile and nothing to keep. Example:
        // choosing a file with no profile passes an empty list, so fields are suggested from the
        // column names; with a profile whose mapping is empty, the grid stays unmapped.
        RebuildMappingGrid(keepMapping.Count > 0 || _profile is not null
            ? keepMapping
            : ImportMappingSuggestions.Suggest(inspection.Columns.Select(c => c.Name)));
    }

    /// <summary>
    /// One row per inspected column: name, sample values joined by "  |  ", and the mapped field as
    /// int or NoField. Mappings are matched by exact, case-sensitive column name, so a mapping for
    /// a column the file lacks does not appear in the grid.
    /// </summary>
    private void RebuildMappingGrid(IReadOnlyList<CsvColumnMapping> mappings)
    {
        _suppressEvents = true;
        try
        {
            mappingGrid.Rows.Clear();
            foreach (var column in (_inspection?.Columns ?? []))
            {
                var mapping = mappings.FirstOrDefault(m => string.Equals(m.ColumnName, column.Name, StringComparison.Ordinal));
                mappingGrid.Rows.Add(
                    column.Name,
                    string.Join("  |  ", column.SampleValues),
                    mapping is null ? NoField : (int)mapping.Field);
            }
        }
        finally
        {
            _suppressEvents = false;
        }
        UpdateRequiredFields();
        UpdateState();
    }

    /// <summary>Mapping currently chosen in the grid (sample columns without a target field are
    /// ignored; a field assigned twice invalidates the import – validated separately).</summary>
    private List<CsvColumnMapping> CurrentMappings()
    {
        var mappings = new List<CsvColumnMapping>();
        foreach (DataGridViewRow row in mappingGrid.Rows)
        {
            // Rows still at NoField, or whose cell does not hold an int, produce no mapping.
            if (row.Cells[targetFieldColumn.Index].Value is not int fieldValue || fieldValue == NoField)
            {
                continue;
            }
            // A row without a column name is skipped as well.
            if (row.Cells[columnNameColumn.Index].Value is not string columnName)
            {
                continue;
            }
            mappings.Add(new CsvColumnMapping(columnName, (ImportField)fieldValue));
        }
        return mappings;
    }

    /// <summary>
    /// Reads the whole control state; the Selected&lt;T&gt; casts would throw on a combo box
    /// without a selection, which InitializeChoices prevents. IsMappingDirty compares this result
    /// with the stored settings.
    /// </summary>
    private CsvImportSettings BuildSettings() => new()
    {
        Encoding = Selected<CsvTextEncoding>(encodingComboBox),
        Delimiter = Selected<CsvDelimiter>(delimiterComboBox),
        HasHeaderRow = headerCheckBox.Checked,
        NumberFormat = Selected<CsvNumberFormat>(numberFormatComboBox),
        DefaultCurrency = Selected<string?>(defaultCurrencyComboBox),
        ColumnMappings = CurrentMappings()
    };

    /// <summary>Mapping problems as display messages (empty = OK); mirrors the service's
    /// validation so problems are shown before anything is written.</summary>
    private IReadOnlyList<string> ValidateMapping()
    {
        // Without an inspection there are no column names to validate against, so a single message
        // asks for a file.
        if (_inspection is null)
        {
            return ["Bitte zuerst eine CSV-Datei wählen."];
        }
        return ImportMappingValidator.Validate(BuildSettings(), _inspection.Columns.Select(c => c.Name).ToList());
    }

    /// <summary>
    /// Each required field gets ✓ or ✗ depending on whether some grid row maps it; the validation
    /// problems follow, or, when there are none, hints for missing optional fields. Before any
    /// inspection no problems are computed, so the label keeps the neutral style.
    /// </summary>
    private void UpdateRequiredFields()
    {
        var mapped = CurrentMappings().Select(m => m.Field).ToHashSet();
        var problems = _inspection is null
            ? []
            : ValidateMapping();
        var required = string.Join(", ", ImportFieldInfo.Required.Select(f => $"{ImportFieldInfo.DisplayName(f)} " +
            (mapped.Contains(f) ? "✓" : "✗")));
        requiredFieldsLabel.ApplyStatusText(problems.Count > 0 ? StatusRole.Blocking : StatusRole.Secondary);

        // hints for optional fields whose absence limits how rows can be matched
        var hints = new List<string>();
        if (!mapped.Contains(ImportField.ExternalCustomerId))
        {
            hints.Add("Ohne Kundennummer: Kunden nur über den Namen erkennbar – neue Rechnungen " +
                "vorhandener Kunden nur bei gleicher E-Mail.");
        }
        if (!mapped.Contains(ImportField.ExternalInvoiceId))
        {
            hints.Add("Ohne Beleg-ID: mehrere Positionen derselben Rechnungsnummer werden nicht " +
                "importiert (Konflikt).");
        }
        var hintsText = hints.Count == 0 ? string.Empty : Environment.NewLine + string.Join(Environment.NewLine, hints);

        requiredFieldsLabel.Text = problems.Count > 0
            ? $"Pflichtfelder: {required}{Environment.NewLine}" + string.Join(Environment.NewLine, problems)
            : $"Pflichtfelder: {required}" + (_inspection is null ? string.Empty : " – Mapping vollständig.") + hintsText;
        // An empty string clears the error icon next to the grid.
        errorProvider.SetError(mappingGrid, problems.Count > 0 ? string.Join(Environment.NewLine, problems) : string.Empty);
    }

    /// <summary>
    /// Drops the preview and its rows, binds an empty list and refreshes the button states, so the
    /// import button stays disabled until a new preview exists.
    /// </summary>
    private void InvalidatePreview()
    {
        _preview = null;
        _previewRows = [];
        previewBindingSource.DataSource = new SortableBindingList<ImportPreviewRowView>([]);
        previewSummaryLabel.Text = "Noch keine Vorschau. Profil und Datei wählen, Modus prüfen und " +
            "„Vorschau erstellen“ klicken.";
        UpdateState();
    }

    /// <summary>
    /// Rows are converted to view items once and kept in _previewRows, so a filter change only
    /// re-filters this list instead of rebuilding the preview.
    /// </summary>
    private void ShowPreview(ImportPreview preview)
    {
        _preview = preview;
        _previewRows = preview.Rows.Select(ImportPreviewRowView.From).ToList();
        ApplyFilter();
        // A preview without currencies shows a dash.
        var currencies = preview.Currencies.Count == 0 ? "–" : string.Join(", ", preview.Currencies);
        previewSummaryLabel.Text = $"Profil: {preview.ProfileName} · Modus: {ImportDisplayTexts.For(preview.Mode)} · " +
            $"Datei: {preview.SourceName} · Währung: {currencies}" + Environment.NewLine +
            ImportDisplayTexts.Counts(preview.Counts, preview.Mode == ImportMode.CompleteOpenItemsSnapshot);
        mainTabs.SelectedTab = previewTab;
        SetStatus("Vorschau erstellt – bitte prüfen und dann „Import ausführen …“ wählen. " +
            "Konflikte und Fehler werden nicht übernommen.");
        UpdateState();
    }

    /// <summary>
    /// The "Alle" button has no branch of its own: when none of the other three is checked, all
    /// rows are shown.
    /// </summary>
    private void ApplyFilter()
    {
        IEnumerable<ImportPreviewRowView> rows = _previewRows;
        if (filterChangesRadioButton.Checked)
        {
            rows = rows.Where(r => r.Row.IsChange);
        }
        else if (filterErrorsRadioButton.Checked)
        {
            rows = rows.Where(r => r.Row.Action == ImportRowAction.Invalid);
        }
        else if (filterConflictsRadioButton.Checked)
        {
            // rows that require review count as conflicts for the user even when their
            // action is not a conflict
            rows = rows.Where(r => r.Row.Action is ImportRowAction.Conflict or ImportRowAction.DuplicateRow ||
                r.Row.RequiresReview);
        }
        // A new sortable list on every filter change. Sorting is lost when the filter changes.
        // Mono's grid moves to the old row while it rebinds and fails when that row is beyond the new list.
        previewBindingSource.Position = 0;
        previewBindingSource.DataSource = new SortableBindingList<ImportPreviewRowView>(rows);
    }

    /// <summary>
    /// Replaces the history grid's data source with up to HistoryCount recent imports.
    /// </summary>
    private async Task ReloadHistoryAsync(CancellationToken cancellationToken)
    {
        var imports = await Task.Run(
            () => _importService.GetRecentImportsAsync(HistoryCount, cancellationToken), cancellationToken).ConfigureAwait(true);
        historyBindingSource.DataSource = new SortableBindingList<ImportHistoryRowView>(
            imports.Select(ImportHistoryRowView.From));
    }

    #endregion

    #region UI state

    /// <summary>
    /// A null status leaves the current text in place; RunAsync passes null when it finishes, so
    /// the last message from the action or an error handler stays visible.
    /// </summary>
    private void SetBusy(bool isBusy, string? status)
    {
        _isBusy = isBusy;
        progressBar.Visible = isBusy;
        UseWaitCursor = isBusy;
        if (status is not null)
        {
            SetStatus(status);
        }
        UpdateState();
    }

    private void SetStatus(string text)
    {
        statusLabel.Text = text;
    }

    /// <summary>
    /// Preview, import and mapping save are styled as primary actions and delete as dangerous; the
    /// remaining buttons are secondary.
    /// </summary>
    private void ApplyStyles()
    {
        UiStyler.StyleSurface(this);
        UiStyler.ApplyButton(saveAsNewProfileButton, ButtonRole.Secondary);
        UiStyler.ApplyButton(renameProfileButton, ButtonRole.Secondary);
        UiStyler.ApplyButton(deleteProfileButton, ButtonRole.Danger);
        UiStyler.ApplyButton(chooseFileButton, ButtonRole.Secondary);
        UiStyler.ApplyButton(previewButton, ButtonRole.Primary);
        UiStyler.ApplyButton(importButton, ButtonRole.Primary);
        UiStyler.ApplyButton(cancelOperationButton, ButtonRole.Secondary);
        UiStyler.ApplyButton(reloadFileButton, ButtonRole.Secondary);
        UiStyler.ApplyButton(saveMappingButton, ButtonRole.Primary);
        UiStyler.StyleGrid(mappingGrid);
        UiStyler.StyleGrid(previewGrid);
        UiStyler.StyleGrid(historyGrid);
        sourceKeyLabel.ApplySecondaryText();
    }

    /// <summary>
    /// Example: a validation message of three lines puts only the first into the status line, while
    /// the dialog shows all three.
    /// </summary>
    private void ShowProblem(string message)
    {
        // keep the status line free of multi-line details – always show the first line
        SetStatus(message.Split(Environment.NewLine)[0]);
        UserMessages.ShowError(this, message);
    }

    /// <summary>
    /// Derives every enabled flag from the shared state, so it can be called after any change. The
    /// format panel needs a file, rename and delete a loaded profile, mapping save unsaved
    /// differences, and preview both profile and file; the cancel button is visible during every
    /// operation but enabled only for cancellable ones.
    /// </summary>
    private void UpdateState()
    {
        var idle = !_isBusy;
        profileComboBox.Enabled = idle;
        chooseFileButton.Enabled = idle;
        modePanel.Enabled = idle;
        formatPanel.Enabled = idle && _filePath is not null;
        mappingGrid.Enabled = idle;
        saveAsNewProfileButton.Enabled = idle && _inspection is not null;
        renameProfileButton.Enabled = idle && _profile is not null;
        deleteProfileButton.Enabled = idle && _profile is not null;
        saveMappingButton.Enabled = idle && IsMappingDirty;
        previewButton.Enabled = idle && _profile is not null && _filePath is not null;
        importButton.Enabled = idle && _preview is { IsApplied: false };
        cancelOperationButton.Enabled = _isBusy && _operation is not null;
        cancelOperationButton.Visible = _isBusy;
    }

    #endregion

    #region Event handlers

    /// <summary>
    /// Reacts only to user selections; programmatic ones are suppressed and loaded by
    /// ReloadProfilesAsync directly.
    /// </summary>
    private async void OnProfileSelectionChanged(object sender, EventArgs e)
    {
        if (_suppressEvents)
        {
            return;
        }
        await RunAsync("Profil wird geladen …", cancellable: false,
            async token =>
            {
                await LoadSelectedProfileAsync(token).ConfigureAwait(true);
                SetStatus(_profile is null ? "Kein Profil gewählt." : $"Profil „{_profile.Name}“ geladen.");
            }).ConfigureAwait(true);
    }

    /// <summary>
    /// The path is stored and the old preview discarded before the inspection starts, so after a
    /// failed or cancelled inspection the new file stays selected and no preview of the previous
    /// file remains.
    /// </summary>
    private async void OnChooseFileClick(object? sender, EventArgs e)
    {
        if (openFileDialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        _filePath = openFileDialog.FileName;
        fileTextBox.Text = _filePath;
        errorProvider.SetError(fileTextBox, string.Empty);
        InvalidatePreview();
        await RunAsync("Datei wird untersucht …", cancellable: true,
            async token =>
            {
                // An empty array rather than null means the grid's earlier mapping is not carried
                // over: without a profile mappings are suggested, with one the profile's mapping
                // is used.
                await InspectAsync(_profile?.Settings.GetFormat(), token,
                    _profile?.Settings.ColumnMappings ?? Array.Empty<CsvColumnMapping>()).ConfigureAwait(true);
                if (_profile is null)
                {
                    mainTabs.SelectedTab = mappingTab;
                    SetStatus("Datei untersucht. Bitte Format und Zuordnung prüfen und als neues Profil speichern.");
                }
                else
                {
                    SetStatus("Datei untersucht. Mit „Vorschau erstellen“ fortfahren.");
                }
            }).ConfigureAwait(true);
    }

    /// <summary>
    /// Wired to the encoding and delimiter boxes, the header check box and the reload button. The
    /// format is read before RunAsync, and null mappings keep what the grid currently shows;
    /// afterwards the controls show the values the inspection reports.
    /// </summary>
    private async void OnFormatChangedByUser(object? sender, EventArgs e)
    {
        if (_suppressEvents || _filePath is null)
        {
            return;
        }
        InvalidatePreview();
        var format = new CsvFormatOptions(
            Selected<CsvTextEncoding>(encodingComboBox),
            Selected<CsvDelimiter>(delimiterComboBox),
            headerCheckBox.Checked);
        await RunAsync("Datei wird neu eingelesen …", cancellable: true,
            async token =>
            {
                await InspectAsync(format, token, null).ConfigureAwait(true);
                SetStatus("Datei mit dem gewählten Format eingelesen.");
            }).ConfigureAwait(true);
    }

    /// <summary>
    /// Number format and default currency are not part of the CsvFormatOptions passed to the
    /// inspection, so a change only revalidates and discards the preview without re-reading the
    /// file.
    /// </summary>
    private void OnMappingSettingChanged(object? sender, EventArgs e)
    {
        if (_suppressEvents)
        {
            return;
        }
        UpdateRequiredFields();
        InvalidatePreview();
    }

    private void OnMappingCurrentCellDirtyStateChanged(object? sender, EventArgs e)
    {
        // commit combo box selections immediately so the grid raises CellValueChanged and the
        // required-field state stays current
        if (mappingGrid.IsCurrentCellDirty && mappingGrid.CurrentCell?.ColumnIndex == targetFieldColumn.Index)
        {
            mappingGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        }
    }

    /// <summary>
    /// Example: column X maps to field F and the user assigns F to column Y; the loop resets X to
    /// NoField and names it in the status line, so each field is mapped at most once in the grid
    /// before the preview is discarded.
    /// </summary>
    private void OnMappingCellValueChanged(object? sender, DataGridViewCellEventArgs e)
    {
        if (_suppressEvents || e.RowIndex < 0 || e.ColumnIndex != targetFieldColumn.Index)
        {
            return;
        }
        var value = mappingGrid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value;
        if (value is int fieldValue && fieldValue != NoField)
        {
            // assigning a field that another column already has would break the import – keep
            // the field assigned exactly once
            _suppressEvents = true;
            try
            {
                foreach (DataGridViewRow row in mappingGrid.Rows)
                {
                    if (row.Index == e.RowIndex)
                    {
                        continue;
                    }
                    value = row.Cells[targetFieldColumn.Index].Value;
                    if (value is int otherValue && otherValue == fieldValue)
                    {
                        // Writing the cell raises CellValueChanged again; _suppressEvents makes
                        // that nested call return at once.
                        row.Cells[targetFieldColumn.Index].Value = NoField;
                        SetStatus($"„{ImportFieldInfo.DisplayName((ImportField)fieldValue)}“ war der Spalte " +
                            $"„{row.Cells[columnNameColumn.Index].Value}“ zugeordnet; die Zuordnung wurde dorthin verschoben.");
                    }
                }
            }
            finally
            {
                _suppressEvents = false;
            }
        }
        UpdateRequiredFields();
        InvalidatePreview();
    }

    /// <summary>
    /// Invalid cell values are logged at debug level and otherwise ignored, so the grid does not
    /// throw.
    /// </summary>
    private void OnMappingGridDataError(object? sender, DataGridViewDataErrorEventArgs e)
    {
        e.ThrowException = false;
        _logger.LogDebug(e.Exception, "Ungültiger Wert im Mapping-Grid.");
    }

    /// <summary>
    /// Validation, confirmation and the name prompt all happen on the UI thread before any service
    /// call, and the settings are captured from the controls at that point.
    /// </summary>
    private async void OnSaveAsNewProfileClick(object? sender, EventArgs e)
    {
        var problems = ValidateMapping();
        if (problems.Count > 0)
        {
            mainTabs.SelectedTab = mappingTab;
            ShowProblem(string.Join(Environment.NewLine, problems));
            return;
        }
        // More than one item means at least one real profile exists besides the "no profile"
        // entry; only then is the warning about a second data source shown.
        if (profileComboBox.Items.Count > 1 && !UserMessages.Confirm(this,
            "Ein neues Profil ist eine neue, eigene Datenquelle mit eigenem Quellschlüssel." +
            Environment.NewLine + Environment.NewLine +
            "Wurde diese Quelle (z. B. dieselbe Buchhaltung) bereits mit einem vorhandenen Profil importiert, " +
            "bitte jenes Profil verwenden – sonst werden dieselben Kunden und Rechnungen ein zweites Mal angelegt." +
            Environment.NewLine + Environment.NewLine +
            "Trotzdem ein neues Profil anlegen?"))
        {
            return;
        }
        // The file name without extension is offered as the default profile name.
        var suggestedName = _filePath is null ? string.Empty : Path.GetFileNameWithoutExtension(_filePath);
        var name = TextInputDialog.Ask(this, "Neues Importprofil", "Name des Profils (z. B. „Lexware OP-Liste“):", suggestedName, 200);
        if (name is null)
        {
            return;
        }
        var settings = BuildSettings();
        await RunAsync("Profil wird gespeichert …", cancellable: false,
            async token =>
            {
                var created = await Task.Run(() => _profileService.CreateProfileAsync(name, settings, token), token)
                    .ConfigureAwait(true);
                // Reloading with the new id selects it, and LoadSelectedProfileAsync then
                // re-inspects the file with the saved settings.
                await ReloadProfilesAsync(created.Id, token).ConfigureAwait(true);
                SetStatus($"Profil „{created.Name}“ gespeichert (Quellschlüssel {created.SourceKey}).");
            }).ConfigureAwait(true);
    }

    /// <summary>
    /// The profile is captured in a local so the lambda works on the profile that was open when the
    /// button was clicked.
    /// </summary>
    private async void OnSaveMappingClick(object? sender, EventArgs e)
    {
        var profile = _profile;
        if (profile is null)
        {
            return;
        }
        var problems = ValidateMapping();
        if (problems.Count > 0)
        {
            ShowProblem(string.Join(Environment.NewLine, problems));
            return;
        }
        var settings = BuildSettings();
        await RunAsync("Mapping wird gespeichert …", cancellable: false,
            async token =>
            {
                var updated = await Task.Run(() => _profileService.UpdateSettingsAsync(profile.Id, settings, token), token)
                    .ConfigureAwait(true);
                // The returned details replace _profile, so IsMappingDirty becomes false and the
                // save button is disabled again.
                _profile = updated;
                SetStatus($"Mapping im Profil „{_profile.Name}“ gespeichert. Der Quellschlüssel bleibt unverändert.");
            }).ConfigureAwait(true);
    }

    /// <summary>
    /// Renames by id, then reloads the list keeping the same profile selected, which also
    /// re-inspects a chosen file.
    /// </summary>
    private async void OnRenameProfileClick(object sender, EventArgs e)
    {
        var profile = _profile;
        if (profile is null)
        {
            return;
        }
        var name = TextInputDialog.Ask(this, "Profil umbenennen", "Neuer Name (der technische Quellschlüssel bleibt unverändert):",
            profile.Name, 200);
        if (name is null)
        {
            return;
        }
        await RunAsync("Profil wird umbenannt …", cancellable: false,
            async token =>
            {
                await Task.Run(() => _profileService.RenameProfileAsync(profile.Id, name, token), token)
                    .ConfigureAwait(true);
                await ReloadProfilesAsync(profile.Id, token).ConfigureAwait(true);
                // The source key shown comes from the details captured before the rename.
                SetStatus($"Profil umbenannt. Quellschlüssel unverändert: {profile.SourceKey}.");
            }).ConfigureAwait(true);
    }

    /// <summary>
    /// If the delete throws one of the exceptions RunAsync translates, its message is shown and the
    /// list is not reloaded.
    /// </summary>
    private async void OnDeleteProfileClick(object sender, EventArgs e)
    {
        var profile = _profile;
        if (profile is null || !UserMessages.Confirm(this, $"Profil „{profile.Name}“ löschen?" +
            $"{Environment.NewLine}{Environment.NewLine}Profile, mit denen bereits importiert wurde, können nicht gelöscht werden."))
        {
            return;
        }
        await RunAsync("Profil wird gelöscht …", cancellable: false,
            async token =>
            {
                await Task.Run(() => _profileService.DeleteProfileAsync(profile.Id, token), token).ConfigureAwait(true);
                // Reloading with null selects the first remaining profile when no file is chosen,
                // otherwise the "no profile" entry.
                await ReloadProfilesAsync(null, token).ConfigureAwait(true);
                SetStatus($"Profil „{profile.Name}“ gelöscht.");
            }).ConfigureAwait(true);
    }

    /// <summary>
    /// CheckedChanged fires both for the button losing the check and the one gaining it; reacting
    /// only to the checked one invalidates once per switch.
    /// </summary>
    private void OnModeChanged(object? sender, EventArgs e)
    {
        if (sender is RadioButton radioButton && radioButton.Checked)
        {
            InvalidatePreview();
        }
    }

    /// <summary>
    /// Checks, confirmations and BuildSettings run on the UI thread before RunAsync; only the
    /// optional save and the preview itself run inside it.
    /// </summary>
    private async void OnPreviewClick(object sender, EventArgs e)
    {
        if (_profile is not { } profile || _filePath is not { } path)
        {
            ShowProblem("Bitte ein Importprofil und eine CSV-Datei wählen.");
            return;
        }
        // uncertain encoding: the user confirms the chosen encoding once before the preview
        if (_inspection is { EncodingIsCertain: false } && !_encodingConfirmed)
        {
            var encodingText = encodingComboBox.SelectedItem?.ToString();
            if (!UserMessages.Confirm(this,
                $"Die Zeichenkodierung konnte nicht sicher erkannt werden (gewählt: {encodingText}).{Environment.NewLine}{Environment.NewLine}" +
                "Bitte prüfen Sie Umlaute in den Beispielwerten. Ist die Kodierung korrekt?"))
            {
                mainTabs.SelectedTab = mappingTab;
                return;
            }
            // Remembered so the question is not asked again until the next inspection resets it.
            _encodingConfirmed = true;
        }
        var saveFirst = IsMappingDirty;
        if (saveFirst)
        {
            // the preview reads the stored profile (never the unsaved control state) – so valid
            // changes are saved first
            var problems = ValidateMapping();
            if (problems.Count > 0)
            {
                mainTabs.SelectedTab = mappingTab;
                ShowProblem(string.Join(Environment.NewLine, problems));
                return;
            }
            if (!UserMessages.Confirm(this,
                "Format oder Mapping wurden geändert. Änderungen jetzt im Profil speichern und dann " +
                "die Vorschau erstellen?"))
            {
                return;
            }
        }
        var settings = BuildSettings();
        // The mode is taken from the radio buttons at click time; the preview carries it, and
        // OnImportClick reads it from there.
        var mode = snapshotRadioButton.Checked ? ImportMode.CompleteOpenItemsSnapshot : ImportMode.IncrementalImport;
        // Created on the UI thread, so Progress<T> posts each stage back to it and SetStatus can
        // update the label.
        var progress = new Progress<ImportStage>(
            stage => SetStatus(ImportDisplayTexts.For(stage)));
        await RunAsync("Vorschau wird erstellt …", cancellable: true,
            async token =>
            {
                // Saving inside the same operation means a failed or cancelled save stops the
                // preview from being created.
                if (saveFirst)
                {
                    var saved = await Task.Run(() => _profileService.UpdateSettingsAsync(profile.Id, settings, token), token)
                        .ConfigureAwait(true);
                    _profile = saved;
                }
                var preview = await Task.Run(
                    () => _importService.CreatePreviewAsync(profile.Id, path, mode, progress, token), token).ConfigureAwait(true);
                ShowPreview(preview);
            }).ConfigureAwait(true);
    }

    /// <summary>
    /// The button is disabled before the modal confirmation so a second click cannot start another
    /// import; declining restores the states through UpdateState.
    /// </summary>
    private async void OnImportClick(object sender, EventArgs e)
    {
        if (_isBusy || _preview is not { IsApplied: false } preview)
        {
            return;
        }
        importButton.Enabled = false;
        // the import applies exactly the reviewed preview and cannot be cancelled
        var counts = preview.Counts;
        var snapshot = preview.Mode == ImportMode.CompleteOpenItemsSnapshot;
        var question = $"Import mit Profil „{preview.ProfileName}“ ausführen?{Environment.NewLine}{Environment.NewLine}" +
            $"Modus: {ImportDisplayTexts.For(preview.Mode)}{Environment.NewLine}Datei: {preview.SourceName}{Environment.NewLine}{Environment.NewLine}" +
            $"Neue Kunden: {counts.NewCustomers}, geänderte Kunden: {counts.UpdatedCustomers}{Environment.NewLine}" +
            $"Neue Rechnungen: {counts.NewInvoices}, aktualisiert: {counts.UpdatedInvoices}, als bezahlt übernommen: {counts.InvoicesMarkedPaid}, " +
            $"unverändert: {counts.Unchanged}{Environment.NewLine}" +
            $"Nicht übernommen: {counts.Conflicts} Konflikte, {counts.InvalidRows} fehlerhafte Zeilen, {counts.DuplicateRows} Duplikate.{Environment.NewLine}" +
            (snapshot ? $"{counts.MissingFromSnapshot} im OP-Bestand fehlende Rechnungen werden nur zur Prüfung markiert – nicht als bezahlt." :
                "Rechnungen, die nicht in der Datei stehen, bleiben unverändert.");
        if (!UserMessages.Confirm(this, question))
        {
            UpdateState();
            return;
        }
        var progress = new Progress<ImportStage>(stage => SetStatus(ImportDisplayTexts.For(stage)));
        // Set only when ApplyAsync returns, because RunAsync catches failures; the summary dialog
        // below therefore appears only after success.
        ImportResult? result = null;
        await RunAsync("Import wird ausgeführt …", cancellable: false,
            async token =>
            {
                // CancellationToken.None keeps the apply itself from being cancelled, by the
                // cancel button or by closing the view; only the history reload afterwards uses
                // the operation token.
                result = await Task.Run(
                    () => _importService.ApplyAsync(preview, progress, CancellationToken.None), CancellationToken.None).ConfigureAwait(true);
                // Discarding the applied preview disables the import button, so the same preview
                // cannot be applied twice.
                InvalidatePreview();
                await ReloadHistoryAsync(token).ConfigureAwait(true);
                mainTabs.SelectedTab = historyTab;
                SetStatus("Import abgeschlossen.");
            }).ConfigureAwait(true);
        if (result is not null)
        {
            // Counts come from the result rather than the preview, while the snapshot flag comes
            // from the preview's mode.
            UserMessages.ShowInformation(this, "Import abgeschlossen." + Environment.NewLine + Environment.NewLine +
                ImportDisplayTexts.Counts(result.Counts, snapshot));
        }
    }

    /// <summary>
    /// Does nothing when no cancellable operation is running.
    /// </summary>
    private void OnCancelOperationClick(object? sender, EventArgs e)
    {
        _operation?.Cancel();
    }

    /// <summary>
    /// As with the mode buttons, only the newly checked filter button triggers a re-filter.
    /// </summary>
    private void OnFilterChanged(object? sender, EventArgs e)
    {
        if (sender is RadioButton radioButton && radioButton.Checked)
        {
            ApplyFilter();
        }
    }

    #endregion

    #region Designer

    /// <summary>
    /// Owns the binding sources and the error provider created in InitializeComponent; Dispose
    /// releases it.
    /// </summary>
    private System.ComponentModel.IContainer? components;
    private TableLayoutPanel rootLayout;
    private GroupBox topGroup;
    private TableLayoutPanel topLayout;
    private Label profileLabel;
    private ComboBox profileComboBox;
    private FlowLayoutPanel profileButtonsPanel;
    private Button saveAsNewProfileButton;
    private Button renameProfileButton;
    private Button deleteProfileButton;
    private Label sourceKeyLabel;
    private Label fileLabel;
    private TextBox fileTextBox;
    private Button chooseFileButton;
    private Label modeLabel;
    private FlowLayoutPanel modePanel;
    private RadioButton incrementalRadioButton;
    private RadioButton snapshotRadioButton;
    private FlowLayoutPanel actionPanel;
    private Button previewButton;
    private Button importButton;
    private Button cancelOperationButton;
    private TabControl mainTabs;
    private TabPage mappingTab;
    private TableLayoutPanel mappingLayout;
    private FlowLayoutPanel formatPanel;
    private Label encodingLabel;
    private ComboBox encodingComboBox;
    private Label delimiterLabel;
    private ComboBox delimiterComboBox;
    private CheckBox headerCheckBox;
    private Label numberFormatLabel;
    private ComboBox numberFormatComboBox;
    private Label currencyLabel;
    private ComboBox defaultCurrencyComboBox;
    private Button reloadFileButton;
    private Label detectionLabel;
    private DataGridView mappingGrid;
    private DataGridViewTextBoxColumn columnNameColumn;
    private DataGridViewTextBoxColumn sampleValuesColumn;
    private DataGridViewComboBoxColumn targetFieldColumn;
    private Label requiredFieldsLabel;
    private FlowLayoutPanel mappingButtonsPanel;
    private Button saveMappingButton;
    private TabPage previewTab;
    private TableLayoutPanel previewLayout;
    private FlowLayoutPanel filterPanel;
    private RadioButton filterAllRadioButton;
    private RadioButton filterChangesRadioButton;
    private RadioButton filterErrorsRadioButton;
    private RadioButton filterConflictsRadioButton;
    private Label previewSummaryLabel;
    private DataGridView previewGrid;
    private DataGridViewTextBoxColumn lineColumn;
    private DataGridViewTextBoxColumn customerColumn;
    private DataGridViewTextBoxColumn invoiceColumn;
    private DataGridViewTextBoxColumn dueDateColumn;
    private DataGridViewTextBoxColumn openAmountColumn;
    private DataGridViewTextBoxColumn currencyColumn;
    private DataGridViewTextBoxColumn actionColumn;
    private DataGridViewTextBoxColumn messageColumn;
    private BindingSource previewBindingSource;
    private TabPage historyTab;
    private DataGridView historyGrid;
    private DataGridViewTextBoxColumn historyStartedColumn;
    private DataGridViewTextBoxColumn historyFileColumn;
    private DataGridViewTextBoxColumn historyModeColumn;
    private DataGridViewTextBoxColumn historyStatusColumn;
    private DataGridViewTextBoxColumn historyRowsColumn;
    private DataGridViewTextBoxColumn historyNewColumn;
    private DataGridViewTextBoxColumn historyUpdatedColumn;
    private DataGridViewTextBoxColumn historyPaidColumn;
    private DataGridViewTextBoxColumn historyConflictsColumn;
    private DataGridViewTextBoxColumn historyInvalidColumn;
    private DataGridViewTextBoxColumn historyMissingColumn;
    private BindingSource historyBindingSource;
    private TableLayoutPanel statusPanel;
    private ProgressBar progressBar;
    private Label statusLabel;
    private ErrorProvider errorProvider;
    private OpenFileDialog openFileDialog;

    /// <summary>
    /// Releases the designer components; child controls are disposed by the base class.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components is not null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Creates and lays out the controls and wires the events. The format boxes use
    /// SelectionChangeCommitted and the header check box uses Click, which WinForms raises only for
    /// user actions, while the profile box and the mapping grid use events that also fire on
    /// programmatic changes and so rely on _suppressEvents. The preview and history grids disable
    /// AutoGenerateColumns and bind their columns by DataPropertyName to the row view properties.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        var sampleValuesCellStyle = new DataGridViewCellStyle();
        var dueDateCellStyle = new DataGridViewCellStyle();
        var openAmountCellStyle = new DataGridViewCellStyle();
        var messageCellStyle = new DataGridViewCellStyle();
        var historyStartedCellStyle = new DataGridViewCellStyle();
        rootLayout = new TableLayoutPanel();
        topGroup = new GroupBox();
        topLayout = new TableLayoutPanel();
        profileLabel = new Label();
        profileComboBox = new ComboBox();
        profileButtonsPanel = new FlowLayoutPanel();
        saveAsNewProfileButton = new Button();
        renameProfileButton = new Button();
        deleteProfileButton = new Button();
        sourceKeyLabel = new Label();
        fileLabel = new Label();
        fileTextBox = new TextBox();
        chooseFileButton = new Button();
        modeLabel = new Label();
        modePanel = new FlowLayoutPanel();
        incrementalRadioButton = new RadioButton();
        snapshotRadioButton = new RadioButton();
        actionPanel = new FlowLayoutPanel();
        previewButton = new Button();
        importButton = new Button();
        cancelOperationButton = new Button();
        mainTabs = new TabControl();
        mappingTab = new TabPage();
        mappingLayout = new TableLayoutPanel();
        formatPanel = new FlowLayoutPanel();
        encodingLabel = new Label();
        encodingComboBox = new ComboBox();
        delimiterLabel = new Label();
        delimiterComboBox = new ComboBox();
        headerCheckBox = new CheckBox();
        numberFormatLabel = new Label();
        numberFormatComboBox = new ComboBox();
        currencyLabel = new Label();
        defaultCurrencyComboBox = new ComboBox();
        reloadFileButton = new Button();
        detectionLabel = new Label();
        mappingGrid = new DataGridView();
        columnNameColumn = new DataGridViewTextBoxColumn();
        sampleValuesColumn = new DataGridViewTextBoxColumn();
        targetFieldColumn = new DataGridViewComboBoxColumn();
        requiredFieldsLabel = new Label();
        mappingButtonsPanel = new FlowLayoutPanel();
        saveMappingButton = new Button();
        previewTab = new TabPage();
        previewLayout = new TableLayoutPanel();
        filterPanel = new FlowLayoutPanel();
        filterAllRadioButton = new RadioButton();
        filterChangesRadioButton = new RadioButton();
        filterErrorsRadioButton = new RadioButton();
        filterConflictsRadioButton = new RadioButton();
        previewSummaryLabel = new Label();
        previewGrid = new DataGridView();
        lineColumn = new DataGridViewTextBoxColumn();
        customerColumn = new DataGridViewTextBoxColumn();
        invoiceColumn = new DataGridViewTextBoxColumn();
        dueDateColumn = new DataGridViewTextBoxColumn();
        openAmountColumn = new DataGridViewTextBoxColumn();
        currencyColumn = new DataGridViewTextBoxColumn();
        actionColumn = new DataGridViewTextBoxColumn();
        messageColumn = new DataGridViewTextBoxColumn();
        previewBindingSource = new BindingSource(components);
        historyTab = new TabPage();
        historyGrid = new DataGridView();
        historyStartedColumn = new DataGridViewTextBoxColumn();
        historyFileColumn = new DataGridViewTextBoxColumn();
        historyModeColumn = new DataGridViewTextBoxColumn();
        historyStatusColumn = new DataGridViewTextBoxColumn();
        historyRowsColumn = new DataGridViewTextBoxColumn();
        historyNewColumn = new DataGridViewTextBoxColumn();
        historyUpdatedColumn = new DataGridViewTextBoxColumn();
        historyPaidColumn = new DataGridViewTextBoxColumn();
        historyConflictsColumn = new DataGridViewTextBoxColumn();
        historyInvalidColumn = new DataGridViewTextBoxColumn();
        historyMissingColumn = new DataGridViewTextBoxColumn();
        historyBindingSource = new BindingSource(components);
        statusPanel = new TableLayoutPanel();
        progressBar = new ProgressBar();
        statusLabel = new Label();
        errorProvider = new ErrorProvider(components);
        openFileDialog = new OpenFileDialog();
        rootLayout.SuspendLayout();
        topGroup.SuspendLayout();
        topLayout.SuspendLayout();
        profileButtonsPanel.SuspendLayout();
        modePanel.SuspendLayout();
        actionPanel.SuspendLayout();
        mainTabs.SuspendLayout();
        mappingTab.SuspendLayout();
        mappingLayout.SuspendLayout();
        formatPanel.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)mappingGrid).BeginInit();
        mappingButtonsPanel.SuspendLayout();
        previewTab.SuspendLayout();
        previewLayout.SuspendLayout();
        filterPanel.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)previewGrid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)previewBindingSource).BeginInit();
        historyTab.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)historyGrid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)historyBindingSource).BeginInit();
        statusPanel.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)errorProvider).BeginInit();
        SuspendLayout();
        //
        // rootLayout
        //
        rootLayout.ColumnCount = 1;
        rootLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        rootLayout.Controls.Add(topGroup, 0, 0);
        rootLayout.Controls.Add(mainTabs, 0, 1);
        rootLayout.Controls.Add(statusPanel, 0, 2);
        rootLayout.Dock = DockStyle.Fill;
        rootLayout.Location = new Point(0, 0);
        rootLayout.Name = "rootLayout";
        rootLayout.Padding = new Padding(8);
        rootLayout.RowCount = 3;
        rootLayout.RowStyles.Add(new RowStyle());
        rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        rootLayout.RowStyles.Add(new RowStyle());
        rootLayout.Size = new Size(1000, 640);
        rootLayout.TabIndex = 0;
        //
        // topGroup
        //
        topGroup.AutoSize = true;
        topGroup.Controls.Add(topLayout);
        topGroup.Dock = DockStyle.Fill;
        topGroup.Name = "topGroup";
        topGroup.Padding = new Padding(8, 4, 8, 4);
        topGroup.TabIndex = 0;
        topGroup.TabStop = false;
        topGroup.Text = "Import offener Posten (CSV)";
        //
        // topLayout
        //
        topLayout.AutoSize = true;
        topLayout.ColumnCount = 3;
        topLayout.ColumnStyles.Add(new ColumnStyle());
        topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        topLayout.ColumnStyles.Add(new ColumnStyle());
        topLayout.Controls.Add(profileLabel, 0, 0);
        topLayout.Controls.Add(profileComboBox, 1, 0);
        topLayout.Controls.Add(profileButtonsPanel, 2, 0);
        topLayout.Controls.Add(sourceKeyLabel, 1, 1);
        topLayout.Controls.Add(fileLabel, 0, 2);
        topLayout.Controls.Add(fileTextBox, 1, 2);
        topLayout.Controls.Add(chooseFileButton, 2, 2);
        topLayout.Controls.Add(modeLabel, 0, 3);
        topLayout.Controls.Add(modePanel, 1, 3);
        topLayout.Controls.Add(actionPanel, 1, 4);
        topLayout.Dock = DockStyle.Top;
        topLayout.Name = "topLayout";
        topLayout.RowCount = 5;
        topLayout.RowStyles.Add(new RowStyle());
        topLayout.RowStyles.Add(new RowStyle());
        topLayout.RowStyles.Add(new RowStyle());
        topLayout.RowStyles.Add(new RowStyle());
        topLayout.RowStyles.Add(new RowStyle());
        topLayout.TabIndex = 0;
        //
        // profileLabel
        //
        profileLabel.Anchor = AnchorStyles.Left;
        profileLabel.AutoSize = true;
        profileLabel.Name = "profileLabel";
        profileLabel.TabIndex = 0;
        profileLabel.Text = "&Profil:";
        //
        // profileComboBox
        //
        profileComboBox.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        profileComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        profileComboBox.Name = "profileComboBox";
        profileComboBox.Size = new Size(400, 23);
        profileComboBox.TabIndex = 1;
        profileComboBox.SelectedIndexChanged += OnProfileSelectionChanged;
        //
        // profileButtonsPanel
        //
        profileButtonsPanel.AutoSize = true;
        profileButtonsPanel.Controls.Add(saveAsNewProfileButton);
        profileButtonsPanel.Controls.Add(renameProfileButton);
        profileButtonsPanel.Controls.Add(deleteProfileButton);
        profileButtonsPanel.Margin = new Padding(0);
        profileButtonsPanel.Name = "profileButtonsPanel";
        profileButtonsPanel.TabIndex = 2;
        profileButtonsPanel.WrapContents = false;
        //
        // saveAsNewProfileButton
        //
        saveAsNewProfileButton.AutoSize = true;
        saveAsNewProfileButton.Name = "saveAsNewProfileButton";
        saveAsNewProfileButton.TabIndex = 0;
        saveAsNewProfileButton.Text = "Als &neues Profil speichern …";
        saveAsNewProfileButton.UseVisualStyleBackColor = true;
        saveAsNewProfileButton.Click += OnSaveAsNewProfileClick;
        //
        // renameProfileButton
        //
        renameProfileButton.AutoSize = true;
        renameProfileButton.Name = "renameProfileButton";
        renameProfileButton.TabIndex = 1;
        renameProfileButton.Text = "&Umbenennen …";
        renameProfileButton.UseVisualStyleBackColor = true;
        renameProfileButton.Click += OnRenameProfileClick;
        //
        // deleteProfileButton
        //
        deleteProfileButton.AutoSize = true;
        deleteProfileButton.Name = "deleteProfileButton";
        deleteProfileButton.TabIndex = 2;
        deleteProfileButton.Text = "&Löschen";
        deleteProfileButton.UseVisualStyleBackColor = true;
        deleteProfileButton.Click += OnDeleteProfileClick;
        //
        // sourceKeyLabel
        //
        sourceKeyLabel.AutoSize = true;
        sourceKeyLabel.Margin = new Padding(3, 0, 3, 6);
        sourceKeyLabel.Name = "sourceKeyLabel";
        sourceKeyLabel.TabIndex = 3;
        //
        // fileLabel
        //
        fileLabel.Anchor = AnchorStyles.Left;
        fileLabel.AutoSize = true;
        fileLabel.Name = "fileLabel";
        fileLabel.TabIndex = 4;
        fileLabel.Text = "&Datei:";
        //
        // fileTextBox
        //
        fileTextBox.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        fileTextBox.Name = "fileTextBox";
        fileTextBox.ReadOnly = true;
        fileTextBox.Size = new Size(400, 23);
        fileTextBox.TabIndex = 5;
        //
        // chooseFileButton
        //
        chooseFileButton.AutoSize = true;
        chooseFileButton.Name = "chooseFileButton";
        chooseFileButton.TabIndex = 6;
        chooseFileButton.Text = "Datei &wählen …";
        chooseFileButton.UseVisualStyleBackColor = true;
        chooseFileButton.Click += OnChooseFileClick;
        //
        // modeLabel
        //
        modeLabel.AutoSize = true;
        modeLabel.Margin = new Padding(3, 6, 3, 0);
        modeLabel.Name = "modeLabel";
        modeLabel.TabIndex = 7;
        modeLabel.Text = "Modus:";
        //
        // modePanel
        //
        modePanel.AutoSize = true;
        modePanel.Controls.Add(incrementalRadioButton);
        modePanel.Controls.Add(snapshotRadioButton);
        modePanel.FlowDirection = FlowDirection.TopDown;
        modePanel.Name = "modePanel";
        modePanel.TabIndex = 8;
        modePanel.WrapContents = false;
        //
        // incrementalRadioButton
        //
        incrementalRadioButton.AutoSize = true;
        incrementalRadioButton.Checked = true;
        incrementalRadioButton.Name = "incrementalRadioButton";
        incrementalRadioButton.TabIndex = 0;
        incrementalRadioButton.TabStop = true;
        incrementalRadioButton.Text = "&Inkrementell – Datei enthält neue/geänderte Posten; fehlende Rechnungen bleiben unverändert";
        incrementalRadioButton.UseVisualStyleBackColor = true;
        incrementalRadioButton.CheckedChanged += OnModeChanged;
        //
        // snapshotRadioButton
        //
        snapshotRadioButton.AutoSize = true;
        snapshotRadioButton.Name = "snapshotRadioButton";
        snapshotRadioButton.TabIndex = 1;
        snapshotRadioButton.Text = "&Vollständiger OP-Bestand – fehlende Rechnungen werden zur Prüfung markiert (nie als bezahlt)";
        snapshotRadioButton.UseVisualStyleBackColor = true;
        snapshotRadioButton.CheckedChanged += OnModeChanged;
        //
        // actionPanel
        //
        actionPanel.AutoSize = true;
        actionPanel.Controls.Add(previewButton);
        actionPanel.Controls.Add(importButton);
        actionPanel.Controls.Add(cancelOperationButton);
        actionPanel.Margin = new Padding(0, 6, 0, 0);
        actionPanel.Name = "actionPanel";
        actionPanel.TabIndex = 9;
        actionPanel.WrapContents = false;
        //
        // previewButton
        //
        previewButton.AutoSize = true;
        previewButton.Name = "previewButton";
        previewButton.TabIndex = 0;
        previewButton.Text = "&Vorschau erstellen";
        previewButton.UseVisualStyleBackColor = true;
        previewButton.Click += OnPreviewClick;
        //
        // importButton
        //
        importButton.AutoSize = true;
        importButton.Name = "importButton";
        importButton.TabIndex = 1;
        importButton.Text = "Import &ausführen …";
        importButton.UseVisualStyleBackColor = true;
        importButton.Click += OnImportClick;
        //
        // cancelOperationButton
        //
        cancelOperationButton.AutoSize = true;
        cancelOperationButton.Name = "cancelOperationButton";
        cancelOperationButton.TabIndex = 2;
        cancelOperationButton.Text = "A&bbrechen";
        cancelOperationButton.UseVisualStyleBackColor = true;
        cancelOperationButton.Click += OnCancelOperationClick;
        //
        // mainTabs
        //
        mainTabs.Controls.Add(mappingTab);
        mainTabs.Controls.Add(previewTab);
        mainTabs.Controls.Add(historyTab);
        mainTabs.Dock = DockStyle.Fill;
        mainTabs.Name = "mainTabs";
        mainTabs.SelectedIndex = 0;
        mainTabs.TabIndex = 1;
        //
        // mappingTab
        //
        mappingTab.Controls.Add(mappingLayout);
        mappingTab.Name = "mappingTab";
        mappingTab.Padding = new Padding(6);
        mappingTab.TabIndex = 0;
        mappingTab.Text = "Format und Mapping";
        mappingTab.UseVisualStyleBackColor = true;
        //
        // mappingLayout
        //
        mappingLayout.ColumnCount = 1;
        mappingLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        mappingLayout.Controls.Add(formatPanel, 0, 0);
        mappingLayout.Controls.Add(detectionLabel, 0, 1);
        mappingLayout.Controls.Add(mappingGrid, 0, 2);
        mappingLayout.Controls.Add(requiredFieldsLabel, 0, 3);
        mappingLayout.Controls.Add(mappingButtonsPanel, 0, 4);
        mappingLayout.Dock = DockStyle.Fill;
        mappingLayout.Name = "mappingLayout";
        mappingLayout.RowCount = 5;
        mappingLayout.RowStyles.Add(new RowStyle());
        mappingLayout.RowStyles.Add(new RowStyle());
        mappingLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        mappingLayout.RowStyles.Add(new RowStyle());
        mappingLayout.RowStyles.Add(new RowStyle());
        mappingLayout.TabIndex = 0;
        //
        // formatPanel
        //
        formatPanel.AutoSize = true;
        formatPanel.Controls.Add(encodingLabel);
        formatPanel.Controls.Add(encodingComboBox);
        formatPanel.Controls.Add(delimiterLabel);
        formatPanel.Controls.Add(delimiterComboBox);
        formatPanel.Controls.Add(headerCheckBox);
        formatPanel.Controls.Add(numberFormatLabel);
        formatPanel.Controls.Add(numberFormatComboBox);
        formatPanel.Controls.Add(currencyLabel);
        formatPanel.Controls.Add(defaultCurrencyComboBox);
        formatPanel.Controls.Add(reloadFileButton);
        formatPanel.Dock = DockStyle.Fill;
        formatPanel.Name = "formatPanel";
        formatPanel.TabIndex = 0;
        //
        // encodingLabel
        //
        encodingLabel.Anchor = AnchorStyles.Left;
        encodingLabel.AutoSize = true;
        encodingLabel.Name = "encodingLabel";
        encodingLabel.TabIndex = 0;
        encodingLabel.Text = "&Kodierung:";
        //
        // encodingComboBox
        //
        encodingComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        encodingComboBox.Name = "encodingComboBox";
        encodingComboBox.Size = new Size(140, 23);
        encodingComboBox.TabIndex = 1;
        encodingComboBox.SelectionChangeCommitted += OnFormatChangedByUser;
        //
        // delimiterLabel
        //
        delimiterLabel.Anchor = AnchorStyles.Left;
        delimiterLabel.AutoSize = true;
        delimiterLabel.Margin = new Padding(12, 0, 3, 0);
        delimiterLabel.Name = "delimiterLabel";
        delimiterLabel.TabIndex = 2;
        delimiterLabel.Text = "&Trennzeichen:";
        //
        // delimiterComboBox
        //
        delimiterComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        delimiterComboBox.Name = "delimiterComboBox";
        delimiterComboBox.Size = new Size(120, 23);
        delimiterComboBox.TabIndex = 3;
        delimiterComboBox.SelectionChangeCommitted += OnFormatChangedByUser;
        //
        // headerCheckBox
        //
        headerCheckBox.Anchor = AnchorStyles.Left;
        headerCheckBox.AutoSize = true;
        headerCheckBox.Checked = true;
        headerCheckBox.CheckState = CheckState.Checked;
        headerCheckBox.Margin = new Padding(12, 3, 3, 3);
        headerCheckBox.Name = "headerCheckBox";
        headerCheckBox.TabIndex = 4;
        headerCheckBox.Text = "&Kopfzeile vorhanden";
        headerCheckBox.UseVisualStyleBackColor = true;
        headerCheckBox.Click += OnFormatChangedByUser;
        //
        // numberFormatLabel
        //
        numberFormatLabel.Anchor = AnchorStyles.Left;
        numberFormatLabel.AutoSize = true;
        numberFormatLabel.Margin = new Padding(12, 0, 3, 0);
        numberFormatLabel.Name = "numberFormatLabel";
        numberFormatLabel.TabIndex = 5;
        numberFormatLabel.Text = "&Zahlenformat:";
        //
        // numberFormatComboBox
        //
        numberFormatComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        numberFormatComboBox.Name = "numberFormatComboBox";
        numberFormatComboBox.Size = new Size(170, 23);
        numberFormatComboBox.TabIndex = 6;
        numberFormatComboBox.SelectionChangeCommitted += OnMappingSettingChanged;
        //
        // currencyLabel
        //
        currencyLabel.Anchor = AnchorStyles.Left;
        currencyLabel.AutoSize = true;
        currencyLabel.Margin = new Padding(12, 0, 3, 0);
        currencyLabel.Name = "currencyLabel";
        currencyLabel.TabIndex = 7;
        currencyLabel.Text = "&Standardwährung:";
        //
        // defaultCurrencyComboBox
        //
        defaultCurrencyComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        defaultCurrencyComboBox.Name = "defaultCurrencyComboBox";
        defaultCurrencyComboBox.Size = new Size(200, 23);
        defaultCurrencyComboBox.TabIndex = 8;
        defaultCurrencyComboBox.SelectionChangeCommitted += OnMappingSettingChanged;
        //
        // reloadFileButton
        //
        reloadFileButton.AutoSize = true;
        reloadFileButton.Margin = new Padding(12, 3, 3, 3);
        reloadFileButton.Name = "reloadFileButton";
        reloadFileButton.TabIndex = 9;
        reloadFileButton.Text = "Datei neu &einlesen";
        reloadFileButton.UseVisualStyleBackColor = true;
        reloadFileButton.Click += OnFormatChangedByUser;
        //
        // detectionLabel
        //
        detectionLabel.AutoSize = true;
        detectionLabel.Margin = new Padding(3, 3, 3, 6);
        detectionLabel.Name = "detectionLabel";
        detectionLabel.TabIndex = 1;
        //
        // mappingGrid
        //
        mappingGrid.AllowUserToAddRows = false;
        mappingGrid.AllowUserToDeleteRows = false;
        mappingGrid.AllowUserToResizeRows = false;
        mappingGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        mappingGrid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
        mappingGrid.BackgroundColor = SystemColors.Window;
        mappingGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        mappingGrid.Columns.AddRange(new DataGridViewColumn[] { columnNameColumn, sampleValuesColumn, targetFieldColumn });
        mappingGrid.Dock = DockStyle.Fill;
        mappingGrid.EditMode = DataGridViewEditMode.EditOnEnter;
        mappingGrid.MultiSelect = false;
        mappingGrid.Name = "mappingGrid";
        mappingGrid.RowHeadersVisible = false;
        mappingGrid.TabIndex = 2;
        mappingGrid.CellValueChanged += OnMappingCellValueChanged;
        mappingGrid.CurrentCellDirtyStateChanged += OnMappingCurrentCellDirtyStateChanged;
        mappingGrid.DataError += OnMappingGridDataError;
        //
        // columnNameColumn
        //
        columnNameColumn.FillWeight = 80F;
        columnNameColumn.HeaderText = "CSV-Spalte";
        columnNameColumn.Name = "columnNameColumn";
        columnNameColumn.ReadOnly = true;
        //
        // sampleValuesColumn
        //
        sampleValuesCellStyle.WrapMode = DataGridViewTriState.True;
        sampleValuesColumn.DefaultCellStyle = sampleValuesCellStyle;
        sampleValuesColumn.FillWeight = 160F;
        sampleValuesColumn.HeaderText = "Beispielwerte";
        sampleValuesColumn.Name = "sampleValuesColumn";
        sampleValuesColumn.ReadOnly = true;
        //
        // targetFieldColumn
        //
        targetFieldColumn.DisplayStyle = DataGridViewComboBoxDisplayStyle.ComboBox;
        targetFieldColumn.FillWeight = 100F;
        targetFieldColumn.FlatStyle = FlatStyle.Flat;
        targetFieldColumn.HeaderText = "TorroLix-Zielfeld (* = Pflichtfeld)";
        targetFieldColumn.Name = "targetFieldColumn";
        //
        // requiredFieldsLabel
        //
        requiredFieldsLabel.AutoSize = true;
        requiredFieldsLabel.Margin = new Padding(3, 6, 3, 3);
        requiredFieldsLabel.Name = "requiredFieldsLabel";
        requiredFieldsLabel.TabIndex = 3;
        //
        // mappingButtonsPanel
        //
        mappingButtonsPanel.AutoSize = true;
        mappingButtonsPanel.Controls.Add(saveMappingButton);
        mappingButtonsPanel.Dock = DockStyle.Fill;
        mappingButtonsPanel.Name = "mappingButtonsPanel";
        mappingButtonsPanel.TabIndex = 4;
        //
        // saveMappingButton
        //
        saveMappingButton.AutoSize = true;
        saveMappingButton.Name = "saveMappingButton";
        saveMappingButton.TabIndex = 0;
        saveMappingButton.Text = "&Mapping im Profil speichern";
        saveMappingButton.UseVisualStyleBackColor = true;
        saveMappingButton.Click += OnSaveMappingClick;
        //
        // previewTab
        //
        previewTab.Controls.Add(previewLayout);
        previewTab.Name = "previewTab";
        previewTab.Padding = new Padding(6);
        previewTab.TabIndex = 1;
        previewTab.Text = "Vorschau";
        previewTab.UseVisualStyleBackColor = true;
        //
        // previewLayout
        //
        previewLayout.ColumnCount = 1;
        previewLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        previewLayout.Controls.Add(filterPanel, 0, 0);
        previewLayout.Controls.Add(previewSummaryLabel, 0, 1);
        previewLayout.Controls.Add(previewGrid, 0, 2);
        previewLayout.Dock = DockStyle.Fill;
        previewLayout.Name = "previewLayout";
        previewLayout.RowCount = 3;
        previewLayout.RowStyles.Add(new RowStyle());
        previewLayout.RowStyles.Add(new RowStyle());
        previewLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        previewLayout.TabIndex = 0;
        //
        // filterPanel
        //
        filterPanel.AutoSize = true;
        filterPanel.Controls.Add(filterAllRadioButton);
        filterPanel.Controls.Add(filterChangesRadioButton);
        filterPanel.Controls.Add(filterErrorsRadioButton);
        filterPanel.Controls.Add(filterConflictsRadioButton);
        filterPanel.Dock = DockStyle.Fill;
        filterPanel.Name = "filterPanel";
        filterPanel.TabIndex = 0;
        //
        // filterAllRadioButton
        //
        filterAllRadioButton.AutoSize = true;
        filterAllRadioButton.Checked = true;
        filterAllRadioButton.Name = "filterAllRadioButton";
        filterAllRadioButton.TabIndex = 0;
        filterAllRadioButton.TabStop = true;
        filterAllRadioButton.Text = "Alle";
        filterAllRadioButton.UseVisualStyleBackColor = true;
        filterAllRadioButton.CheckedChanged += OnFilterChanged;
        //
        // filterChangesRadioButton
        //
        filterChangesRadioButton.AutoSize = true;
        filterChangesRadioButton.Name = "filterChangesRadioButton";
        filterChangesRadioButton.TabIndex = 1;
        filterChangesRadioButton.Text = "Änderungen";
        filterChangesRadioButton.UseVisualStyleBackColor = true;
        filterChangesRadioButton.CheckedChanged += OnFilterChanged;
        //
        // filterErrorsRadioButton
        //
        filterErrorsRadioButton.AutoSize = true;
        filterErrorsRadioButton.Name = "filterErrorsRadioButton";
        filterErrorsRadioButton.TabIndex = 2;
        filterErrorsRadioButton.Text = "Fehler";
        filterErrorsRadioButton.UseVisualStyleBackColor = true;
        filterErrorsRadioButton.CheckedChanged += OnFilterChanged;
        //
        // filterConflictsRadioButton
        //
        filterConflictsRadioButton.AutoSize = true;
        filterConflictsRadioButton.Name = "filterConflictsRadioButton";
        filterConflictsRadioButton.TabIndex = 3;
        filterConflictsRadioButton.Text = "Konflikte und Hinweise";
        filterConflictsRadioButton.UseVisualStyleBackColor = true;
        filterConflictsRadioButton.CheckedChanged += OnFilterChanged;
        //
        // previewSummaryLabel
        //
        previewSummaryLabel.AutoSize = true;
        previewSummaryLabel.Margin = new Padding(3, 3, 3, 6);
        previewSummaryLabel.Name = "previewSummaryLabel";
        previewSummaryLabel.TabIndex = 1;
        //
        // previewGrid
        //
        previewGrid.AllowUserToAddRows = false;
        previewGrid.AllowUserToDeleteRows = false;
        previewGrid.AllowUserToResizeRows = false;
        previewGrid.AutoGenerateColumns = false;
        previewGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        previewGrid.BackgroundColor = SystemColors.Window;
        previewGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        previewGrid.Columns.AddRange(new DataGridViewColumn[] { lineColumn, customerColumn, invoiceColumn, dueDateColumn, openAmountColumn, currencyColumn, actionColumn, messageColumn });
        previewGrid.DataSource = previewBindingSource;
        previewGrid.Dock = DockStyle.Fill;
        previewGrid.MultiSelect = false;
        previewGrid.Name = "previewGrid";
        previewGrid.ReadOnly = true;
        previewGrid.RowHeadersVisible = false;
        previewGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        previewGrid.TabIndex = 2;
        //
        // lineColumn
        //
        lineColumn.DataPropertyName = "LineNumber";
        lineColumn.FillWeight = 35F;
        lineColumn.HeaderText = "Zeile";
        lineColumn.Name = "lineColumn";
        lineColumn.ReadOnly = true;
        //
        // customerColumn
        //
        customerColumn.DataPropertyName = "CustomerName";
        customerColumn.FillWeight = 120F;
        customerColumn.HeaderText = "Kunde";
        customerColumn.Name = "customerColumn";
        customerColumn.ReadOnly = true;
        //
        // invoiceColumn
        //
        invoiceColumn.DataPropertyName = "InvoiceNumber";
        invoiceColumn.FillWeight = 80F;
        invoiceColumn.HeaderText = "Rechnung";
        invoiceColumn.Name = "invoiceColumn";
        invoiceColumn.ReadOnly = true;
        //
        // dueDateColumn
        //
        dueDateColumn.DataPropertyName = "DueDate";
        dueDateCellStyle.Format = "d";
        dueDateColumn.DefaultCellStyle = dueDateCellStyle;
        dueDateColumn.FillWeight = 60F;
        dueDateColumn.HeaderText = "Fälligkeit";
        dueDateColumn.Name = "dueDateColumn";
        dueDateColumn.ReadOnly = true;
        //
        // openAmountColumn
        //
        openAmountColumn.DataPropertyName = "OpenAmount";
        openAmountCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        openAmountCellStyle.Format = "N2";
        openAmountColumn.DefaultCellStyle = openAmountCellStyle;
        openAmountColumn.FillWeight = 65F;
        openAmountColumn.HeaderText = "Offener Betrag";
        openAmountColumn.Name = "openAmountColumn";
        openAmountColumn.ReadOnly = true;
        //
        // currencyColumn
        //
        currencyColumn.DataPropertyName = "Currency";
        currencyColumn.FillWeight = 40F;
        currencyColumn.HeaderText = "Währung";
        currencyColumn.Name = "currencyColumn";
        currencyColumn.ReadOnly = true;
        //
        // actionColumn
        //
        actionColumn.DataPropertyName = "ActionText";
        actionColumn.FillWeight = 90F;
        actionColumn.HeaderText = "Aktion";
        actionColumn.Name = "actionColumn";
        actionColumn.ReadOnly = true;
        //
        // messageColumn
        //
        messageColumn.DataPropertyName = "Message";
        messageCellStyle.WrapMode = DataGridViewTriState.False;
        messageColumn.DefaultCellStyle = messageCellStyle;
        messageColumn.FillWeight = 230F;
        messageColumn.HeaderText = "Status/Fehler";
        messageColumn.Name = "messageColumn";
        messageColumn.ReadOnly = true;
        //
        // historyTab
        //
        historyTab.Controls.Add(historyGrid);
        historyTab.Name = "historyTab";
        historyTab.Padding = new Padding(6);
        historyTab.TabIndex = 2;
        historyTab.Text = "Importhistorie";
        historyTab.UseVisualStyleBackColor = true;
        //
        // historyGrid
        //
        historyGrid.AllowUserToAddRows = false;
        historyGrid.AllowUserToDeleteRows = false;
        historyGrid.AllowUserToResizeRows = false;
        historyGrid.AutoGenerateColumns = false;
        historyGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        historyGrid.BackgroundColor = SystemColors.Window;
        historyGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        historyGrid.Columns.AddRange(new DataGridViewColumn[] { historyStartedColumn, historyFileColumn, historyModeColumn, historyStatusColumn, historyRowsColumn, historyNewColumn, historyUpdatedColumn, historyPaidColumn, historyConflictsColumn, historyInvalidColumn, historyMissingColumn });
        historyGrid.DataSource = historyBindingSource;
        historyGrid.Dock = DockStyle.Fill;
        historyGrid.MultiSelect = false;
        historyGrid.Name = "historyGrid";
        historyGrid.ReadOnly = true;
        historyGrid.RowHeadersVisible = false;
        historyGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        historyGrid.TabIndex = 0;
        //
        // historyStartedColumn
        //
        historyStartedColumn.DataPropertyName = "StartedLocal";
        historyStartedCellStyle.Format = "g";
        historyStartedColumn.DefaultCellStyle = historyStartedCellStyle;
        historyStartedColumn.FillWeight = 80F;
        historyStartedColumn.HeaderText = "Zeitpunkt";
        historyStartedColumn.Name = "historyStartedColumn";
        historyStartedColumn.ReadOnly = true;
        //
        // historyFileColumn
        //
        historyFileColumn.DataPropertyName = "FileName";
        historyFileColumn.FillWeight = 120F;
        historyFileColumn.HeaderText = "Datei";
        historyFileColumn.Name = "historyFileColumn";
        historyFileColumn.ReadOnly = true;
        //
        // historyModeColumn
        //
        historyModeColumn.DataPropertyName = "ModeText";
        historyModeColumn.FillWeight = 90F;
        historyModeColumn.HeaderText = "Modus";
        historyModeColumn.Name = "historyModeColumn";
        historyModeColumn.ReadOnly = true;
        //
        // historyStatusColumn
        //
        historyStatusColumn.DataPropertyName = "StatusText";
        historyStatusColumn.FillWeight = 70F;
        historyStatusColumn.HeaderText = "Ergebnis";
        historyStatusColumn.Name = "historyStatusColumn";
        historyStatusColumn.ReadOnly = true;
        //
        // historyRowsColumn
        //
        historyRowsColumn.DataPropertyName = "RowsRead";
        historyRowsColumn.FillWeight = 45F;
        historyRowsColumn.HeaderText = "Zeilen";
        historyRowsColumn.Name = "historyRowsColumn";
        historyRowsColumn.ReadOnly = true;
        //
        // historyNewColumn
        //
        historyNewColumn.DataPropertyName = "NewInvoices";
        historyNewColumn.FillWeight = 45F;
        historyNewColumn.HeaderText = "Neu";
        historyNewColumn.Name = "historyNewColumn";
        historyNewColumn.ReadOnly = true;
        //
        // historyUpdatedColumn
        //
        historyUpdatedColumn.DataPropertyName = "UpdatedInvoices";
        historyUpdatedColumn.FillWeight = 55F;
        historyUpdatedColumn.HeaderText = "Geändert";
        historyUpdatedColumn.Name = "historyUpdatedColumn";
        historyUpdatedColumn.ReadOnly = true;
        //
        // historyPaidColumn
        //
        historyPaidColumn.DataPropertyName = "InvoicesMarkedPaid";
        historyPaidColumn.FillWeight = 50F;
        historyPaidColumn.HeaderText = "Bezahlt";
        historyPaidColumn.Name = "historyPaidColumn";
        historyPaidColumn.ReadOnly = true;
        //
        // historyConflictsColumn
        //
        historyConflictsColumn.DataPropertyName = "Conflicts";
        historyConflictsColumn.FillWeight = 55F;
        historyConflictsColumn.HeaderText = "Konflikte";
        historyConflictsColumn.Name = "historyConflictsColumn";
        historyConflictsColumn.ReadOnly = true;
        //
        // historyInvalidColumn
        //
        historyInvalidColumn.DataPropertyName = "InvalidRows";
        historyInvalidColumn.FillWeight = 45F;
        historyInvalidColumn.HeaderText = "Fehler";
        historyInvalidColumn.Name = "historyInvalidColumn";
        historyInvalidColumn.ReadOnly = true;
        //
        // historyMissingColumn
        //
        historyMissingColumn.DataPropertyName = "MissingFromSnapshot";
        historyMissingColumn.FillWeight = 55F;
        historyMissingColumn.HeaderText = "Fehlend";
        historyMissingColumn.Name = "historyMissingColumn";
        historyMissingColumn.ReadOnly = true;
        //
        // statusPanel
        //
        statusPanel.AutoSize = true;
        statusPanel.ColumnCount = 2;
        statusPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160F));
        statusPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        statusPanel.Controls.Add(progressBar, 0, 0);
        statusPanel.Controls.Add(statusLabel, 1, 0);
        statusPanel.Dock = DockStyle.Fill;
        statusPanel.Name = "statusPanel";
        statusPanel.RowCount = 1;
        statusPanel.RowStyles.Add(new RowStyle());
        statusPanel.TabIndex = 2;
        //
        // progressBar
        //
        progressBar.Dock = DockStyle.Fill;
        progressBar.MarqueeAnimationSpeed = 30;
        progressBar.Name = "progressBar";
        progressBar.Size = new Size(150, 18);
        progressBar.Style = ProgressBarStyle.Marquee;
        progressBar.TabIndex = 0;
        progressBar.Visible = false;
        //
        // statusLabel
        //
        statusLabel.Anchor = AnchorStyles.Left;
        statusLabel.AutoSize = true;
        statusLabel.Name = "statusLabel";
        statusLabel.TabIndex = 1;
        //
        // errorProvider
        //
        errorProvider.BlinkStyle = ErrorBlinkStyle.NeverBlink;
        errorProvider.ContainerControl = this;
        //
        // openFileDialog
        //
        openFileDialog.Filter = "CSV-Dateien (*.csv;*.txt)|*.csv;*.txt|Alle Dateien (*.*)|*.*";
        openFileDialog.Title = "CSV-Datei mit offenen Posten wählen";
        //
        // ImportView
        //
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.Add(rootLayout);
        Name = "ImportView";
        Size = new Size(1000, 640);
        rootLayout.ResumeLayout(false);
        rootLayout.PerformLayout();
        topGroup.ResumeLayout(false);
        topGroup.PerformLayout();
        topLayout.ResumeLayout(false);
        topLayout.PerformLayout();
        profileButtonsPanel.ResumeLayout(false);
        profileButtonsPanel.PerformLayout();
        modePanel.ResumeLayout(false);
        modePanel.PerformLayout();
        actionPanel.ResumeLayout(false);
        actionPanel.PerformLayout();
        mainTabs.ResumeLayout(false);
        mappingTab.ResumeLayout(false);
        mappingLayout.ResumeLayout(false);
        mappingLayout.PerformLayout();
        formatPanel.ResumeLayout(false);
        formatPanel.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)mappingGrid).EndInit();
        mappingButtonsPanel.ResumeLayout(false);
        mappingButtonsPanel.PerformLayout();
        previewTab.ResumeLayout(false);
        previewLayout.ResumeLayout(false);
        previewLayout.PerformLayout();
        filterPanel.ResumeLayout(false);
        filterPanel.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)previewGrid).EndInit();
        ((System.ComponentModel.ISupportInitialize)previewBindingSource).EndInit();
        historyTab.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)historyGrid).EndInit();
        ((System.ComponentModel.ISupportInitialize)historyBindingSource).EndInit();
        statusPanel.ResumeLayout(false);
        statusPanel.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)errorProvider).EndInit();
        ResumeLayout(false);
    }

    #endregion
}
