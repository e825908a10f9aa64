/*
 * Builds and applies invoice imports from CSV files in two steps. CreatePreviewAsync loads an
 * import profile and validates its stored settings, then reads the file through a source from the
 * factory. It loads the customers, invoices and receivable cases of the profile's source key and
 * lets ImportPlanner classify the rows, writing nothing. ApplyAsync lets a preview run once and
 * re-checks the file fingerprint, the profile and a data token computed over the current rows;
 * only then does ImportExecutor write the plan with an import batch and an audit entry. If
 * applying fails for a technical reason, a failed batch is recorded in a separate unit of work.
 */
using System;
using Microsoft.Extensions.Logging;
using TorroLix.Application.Audit;
using TorroLix.Application.Common;
using TorroLix.Application.Common.Persistence;
using TorroLix.Application.Common.Time;
using TorroLix.Application.Imports.Csv;
using TorroLix.Application.Imports.Planning;
using TorroLix.Domain.Audit;
using TorroLix.Domain.Common;
using TorroLix.Domain.Customers;
using TorroLix.Domain.Imports;
using TorroLix.Domain.Invoices;
using TorroLix.Domain.Receivables;

namespace TorroLix.Application.Imports;

/// <summary>
/// Vorschau und Anwendung von Rechnungsimporten. Eine Vorschau entsteht aus einem Importprofil und einer Datei; die Anwendung
/// setzt den im Profil hinterlegten Quellschlüssel ein. Eine bloße Vorschau schreibt nichts; erst <see cref="ApplyAsync"/>
/// ändert Daten — und läuft dabei immer zusätzlich gegen den Datenbankzustand ab, nicht nur gegen den aus der Vorschau.
/// </summary>
public sealed class ReceivablesImportService
{
    private readonly IUnitOfWorkFactory _unitOfWorkFactory;
    /// <summary>
    /// Creates the source that reads the file; the same source object is kept in the preview, so
    /// ApplyOnceAsync can ask it for the current fingerprint.
    /// </summary>
    private readonly ICsvReceivablesSourceFactory _sourceFactory;
    private readonly ICsvFileInspector _fileInspector;
    private readonly IClock _clock;
    private readonly ILogger<ReceivablesImportService> _logger;

    public ReceivablesImportService(
        IUnitOfWorkFactory unitOfWorkFactory,
        ICsvReceivablesSourceFactory sourceFactory,
        ICsvFileInspector fileInspector,
        IClock clock,
        ILogger<ReceivablesImportService> logger)
    {
        ArgumentNullException.ThrowIfNull(unitOfWorkFactory);
        ArgumentNullException.ThrowIfNull(sourceFactory);
        ArgumentNullException.ThrowIfNull(fileInspector);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(logger);

        _unitOfWorkFactory = unitOfWorkFactory;
        _sourceFactory = sourceFactory;
        _fileInspector = fileInspector;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// Sichtet eine CSV-Datei mit den angegebenen Formatoptionen über den Datei-Inspektor, ohne sie zu importieren.
    /// </summary>
    public Task<CsvFileInspection> InspectFileAsync(string filePath, CsvFormatOptions format, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        return _fileInspector.InspectAsync(filePath, format, cancellationToken);
    }

    /// <summary>
    /// Erstellt eine Vorschau: liest die Datei mit den Einstellungen des Profils, plant den Import gegen den aktuellen Datenbestand
    /// der Quelle und liefert Klassifizierung und Zählungen — nichts wird geschrieben.
    /// Wirft <see cref="EntityNotFoundException"/>, wenn das Profil nicht existiert, und <see cref="ImportProfileValidationException"/>,
    /// wenn dessen Konfiguration ungültig ist.
    /// </summary>
    public async Task<ImportPreview> CreatePreviewAsync(
        Guid profileId,
        string filePath,
        ImportMode mode,
        IProgress<ImportStage>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        // Enum.IsDefined rejects cast integers that name no ImportMode, before any storage access.
        if (!Enum.IsDefined(mode))
        {
            throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unbekannter Import-Modus.");
        }

        await using var unitOfWork = _unitOfWorkFactory.Create();
        var profile = await unitOfWork.ImportProfiles.GetByIdAsync(profileId, cancellationToken).ConfigureAwait(false)
                      ?? throw new EntityNotFoundException("Das Importprofil wurde nicht gefunden.");
        // The stored settings are validated again here because they come from storage, not from
        // the caller, and could fail the current validator.
        var settings = CsvImportSettingsSerializer.Deserialize(profile.Settings);
        var validationErrors = ImportMappingValidator.Validate(settings);
        if (validationErrors.Count > 0)
        {
            throw new ImportProfileValidationException(validationErrors);
        }

        progress?.Report(ImportStage.ReadingFile);
        IReceivablesSource source = _sourceFactory.Create(filePath, settings);
        ReceivablesReadResult readResult = await source.ReadAsync(cancellationToken).ConfigureAwait(false);
        // In snapshot mode an empty file is refused before any planning; incremental mode lets an
        // empty file through.
        if (mode == ImportMode.CompleteOpenItemsSnapshot && readResult.RecordsRead == 0)
        {
            throw new ReceivablesSourceException(
                "Die Datei enthält keine Datensätze. Ein vollständiger OP-Bestand ohne Datensätze wird nicht importiert.");
        }

        progress?.Report(ImportStage.Validating);
        // The snapshot holds only rows of the profile's source key, so data of other sources never
        // enters the plan.
        var snapshot = await LoadSnapshotAsync(unitOfWork, profile.SourceKey, cancellationToken).ConfigureAwait(false);

        progress?.Report(ImportStage.BuildingPreview);
        // This is the last cancellation point before planning, since the planner itself gets no
        // token.
        cancellationToken.ThrowIfCancellationRequested();
        // createdAt goes to the planner and into the preview, so both carry the same timestamp.
        var createdAt = _clock.UtcNow;
        var plan = ImportPlanner.Plan(new ImportPlanInput(
            profile.SourceKey,
            mode,
            readResult,
            snapshot.Customers,
            snapshot.Invoices,
            snapshot.Cases,
            createdAt));

        _logger.LogInformation(
            "Importvorschau erstellt: {RowsRead} Zeilen, {New} neu, {Updated} geändert, {Paid} bezahlt, {Conflicts} Konflikte, {Invalid} ungültig, {Missing} fehlend.",
            plan.Counts.RowsRead,
            plan.Counts.NewInvoices,
            plan.Counts.UpdatedInvoices,
            plan.Counts.InvoicesMarkedPaid,
            plan.Counts.Conflicts,
            plan.Counts.InvalidRows,
            plan.Counts.MissingFromSnapshot);

        // The preview keeps the profile's UpdatedAtUtc, source key and serialized settings so
        // ApplyCoreAsync can detect profile changes. The source and its fingerprint let
        // ApplyOnceAsync detect file changes.
        return new ImportPreview(
            profile.Id,
            profile.Name,
            profile.SourceKey,
            profile.UpdatedAtUtc,
            profile.Settings,
            mode,
            source,
            readResult.SourceFingerprint,
            plan,
            createdAt);
    }

    /// <summary>
    /// Wendet eine Vorschau genau einmal an (<see cref="ImportPreview.TryBeginApply"/>): prüft Datei-Fingerabdruck <em>und</em>
    /// Datenbankzustand erneut (Änderung → <see cref="ImportPreviewOutdatedException"/>, ohne zu schreiben) und schreibt Plan,
    /// Importlauf und Änderungsprotokoll in einer Transaktion.
    /// </summary>
    public async Task<ImportResult> ApplyAsync(
        ImportPreview preview,
        IProgress<ImportStage>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(preview);
        // A false result from TryBeginApply means, as the message states, that this preview was
        // already applied or is being applied, so a second call cannot run the plan twice.
        if (!preview.TryBeginApply())
        {
            throw new InvalidOperationException("Diese Vorschau wurde bereits angewendet oder wird gerade angewendet.");
        }

        // applied becomes true only after ApplyOnceAsync returns; the finally block hands it to
        // EndApply on success, failure and cancellation alike.
        var applied = false;
        try
        {
            var result = await ApplyOnceAsync(preview, progress, cancellationToken).ConfigureAwait(false);
            applied = true;
            return result;
        }
        finally
        {
            preview.EndApply(applied);
        }
    }

    private async Task<ImportResult> ApplyOnceAsync(
        ImportPreview preview,
        IProgress<ImportStage>? progress,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report(ImportStage.Applying);
        var startedAt = _clock.UtcNow;

        // The fingerprint is read again from the same source as in the preview. A missing preview
        // fingerprint counts as a change, so a file without one is never applied.
        var currentFingerprint = await preview.Source.GetCurrentFingerprintAsync(cancellationToken).ConfigureAwait(false);
        if (preview.SourceFingerprint is null
            || !string.Equals(currentFingerprint, preview.SourceFingerprint, StringComparison.Ordinal))
        {
            // This check sits outside the try below, so this exception, and any error from reading
            // the fingerprint, reaches the caller unwrapped and records no failed batch.
            throw new ImportPreviewOutdatedException(
                "Die Datei wurde seit der Vorschau verändert oder ist nicht mehr lesbar. Bitte die Vorschau neu erstellen.");
        }

        ImportResult result;
        try
        {
            result = await ApplyCoreAsync(preview, startedAt, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not ImportPreviewOutdatedException
                                                      and not OperationCanceledException)
        {
            // Outdated-preview and cancellation exceptions pass through untouched. Every other
            // failure is logged, recorded as a failed batch and rethrown as ImportApplyException,
            // with the original kept as the inner exception.
            _logger.LogError(exception, "Der Import konnte nicht angewendet werden; die Transaktion wurde zurückgerollt.");
            await TryRecordFailureAsync(preview, startedAt).ConfigureAwait(false);
            throw new ImportApplyException("Der Import konnte nicht gespeichert werden. Es wurden keine Daten geändert.", exception);
        }

        progress?.Report(ImportStage.Completed);
        _logger.LogInformation(
            "Import angewendet (Batch {BatchId}): {New} neue, {Updated} geänderte, {Paid} bezahlte Rechnungen, {Missing} fehlend.",
            result.ImportBatchId, result.Counts.NewInvoices, result.Counts.UpdatedInvoices, result.Counts.InvoicesMarkedPaid, result.Counts.MissingFromSnapshot);
        return result;
    }

    /// <summary>Die zuletzt ausgeführten Importläufe (Erfolg wie Fehlschlag), neueste zuerst.</summary>
    public async Task<IReadOnlyList<ImportBatchSummary>> GetRecentImportsAsync(int count, CancellationToken cancellationToken)
    {
        // A count of zero or less throws before any unit of work is opened.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(count);
        await using var unitOfWork = _unitOfWorkFactory.Create();
        var batches = await unitOfWork.ImportBatches.GetRecentAsync(count, cancellationToken).ConfigureAwait(false);
        return batches.Select(b => new ImportBatchSummary(b.Id, b.StartedAtUtc, b.SourceFileName, b.SourceKey, b.Mode, b.Status, b.Counts)).ToList();
    }

    private static async Task<ImportDataSnapshot> LoadSnapshotAsync(IUnitOfWork unitOfWork, SourceKey source, CancellationToken cancellationToken)
    {
        // The three queries run on the caller's unit of work. In ApplyCoreAsync that means inside
        // the write transaction, so the rows checked are the rows the executor then changes.
        var customers = await unitOfWork.Customers.GetBySourceAsync(source, cancellationToken).ConfigureAwait(false);
        var invoices = await unitOfWork.Invoices.GetBySourceAsync(source, cancellationToken).ConfigureAwait(false);
        var cases = await unitOfWork.Receivables.GetByInvoiceSourceAsync(source, cancellationToken).ConfigureAwait(false);
        return new ImportDataSnapshot(customers, invoices, cases);
    }

    /// <summary>
    /// Schreibt den vorab validierten Plan gemeinsam mit Importlauf und Änderungsprotokoll; die Ausführung übernimmt
    /// <see cref="ImportExecutor"/> innerhalb der Transaktion.
    /// </summary>
    private async Task<ImportResult> ApplyCoreAsync(ImportPreview preview, DateTimeOffset startedAt, CancellationToken cancellationToken)
    {
        await using var unitOfWork = _unitOfWorkFactory.Create();
        // The write transaction is opened before the profile and snapshot are read again, so the
        // checks and the writes below run in the same transaction.
        await unitOfWork.BeginWriteTransactionAsync(cancellationToken).ConfigureAwait(false);

        var profile = await unitOfWork.ImportProfiles.GetByIdAsync(preview.ProfileId, cancellationToken).ConfigureAwait(false);
        // Any difference from the preview, a deleted profile included, makes the plan outdated;
        // the settings are compared as serialized strings, ordinally.
        if (profile is null
            || profile.UpdatedAtUtc != preview.ProfileUpdatedAtUtc
            || profile.SourceKey != preview.SourceKeyValue
            || !string.Equals(profile.Settings, preview.ProfileSettings, StringComparison.Ordinal))
        {
            throw new ImportPreviewOutdatedException(
                "Das Importprofil wurde seit der Vorschau geändert. Bitte die Vorschau neu erstellen.");
        }

        // The snapshot is reloaded instead of reused from the preview; the token check and the
        // executor both work on this fresh copy.
        var snapshot = await LoadSnapshotAsync(unitOfWork, profile.SourceKey, cancellationToken).ConfigureAwait(false);
        // Abweichung, die die Klassifizierung der Vorschau beeinflusst: der Plan ist nicht mehr aktuell.
        if (!string.Equals(ImportPlanner.ComputeDataToken(profile.SourceKey, snapshot.Customers, snapshot.Invoices, snapshot.Cases), preview.Plan.DataToken, StringComparison.Ordinal))
        {
            throw new ImportPreviewOutdatedException(
                "Die Daten dieser Quelle wurden seit der Vorschau geändert. Bitte die Vorschau neu erstellen.");
        }

        // This is the last cancellation point, because the executor takes no token and the save
        // below ignores it.
        cancellationToken.ThrowIfCancellationRequested();

        var completedAt = _clock.UtcNow;
        // completedAt goes to the executor and to the audit entry, while the batch end time is
        // read from the clock again after execution.
        var executor = new ImportExecutor(unitOfWork, snapshot, profile.SourceKey, preview.SourceName, completedAt);
        var counts = executor.Execute(preview.Plan);

        // The batch stores the counts the executor returned, not the counts from the preview.
        var batch = ImportBatch.CreateCompleted(preview.SourceName, preview.Mode, profile.Id, profile.SourceKey, startedAt, _clock.UtcNow, counts);
        unitOfWork.ImportBatches.Add(batch);
        unitOfWork.AuditLog.Add(AuditEntry.Create(
            AuditActionType.ImportCompleted,
            nameof(ImportBatch),
            batch.Id.ToString(),
            $"Import „{preview.SourceName}“ mit Profil „{profile.Name}“ ({ModeText(preview.Mode)}): {counts.NewInvoices} neu, {counts.UpdatedInvoices} geändert, {counts.InvoicesMarkedPaid} bezahlt, " +
            $"{counts.Unchanged} unverändert, {counts.Conflicts} Konflikte, {counts.InvalidRows} ungültig, {counts.MissingFromSnapshot} fehlend.",
            ActorType.System,
            completedAt));

        // Plan changes, batch and audit entry are saved in one call; CancellationToken.None keeps
        // a late cancellation from aborting this save.
        await unitOfWork.SaveChangesAsync(CancellationToken.None).ConfigureAwait(false);

        return new ImportResult(batch.Id, counts);
    }

    /// <summary>
    /// Protokolliert einen fehlgeschlagenen Lauf in einer eigenen Transaktion. Scheitert das Protokollieren selbst,
    /// wird der Fehler nur geloggt.
    /// </summary>
    private async Task TryRecordFailureAsync(ImportPreview preview, DateTimeOffset startedAt)
    {
        try
        {
            // A new unit of work is created, because the one from ApplyCoreAsync was disposed when
            // the exception left it.
            await using var unitOfWork = _unitOfWorkFactory.Create();
            var finishedAt = _clock.UtcNow;
            // The failed batch records only the rows-read count from the preview, since a failed
            // run yields no executor counts.
            var batch = ImportBatch.CreateFailed(
                preview.SourceName,
                preview.Mode,
                preview.ProfileId,
                preview.SourceKeyValue,
                startedAt,
                finishedAt,
                preview.Counts.RowsRead,
                "Technischer Fehler beim Speichern; es wurden keine Geschäftsdaten geändert.");
            unitOfWork.ImportBatches.Add(batch);
            unitOfWork.AuditLog.Add(AuditEntry.Create(
                AuditActionType.ImportFailed,
                nameof(ImportBatch),
                batch.Id.ToString(),
                $"Import „{preview.SourceName}“ fehlgeschlagen; keine Geschäftsdaten geändert.",
                ActorType.System,
                finishedAt));
            await unitOfWork.SaveChangesAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Every exception except OutOfMemoryException is only logged, so the caller still
            // receives the ImportApplyException thrown in ApplyOnceAsync and not this secondary
            // error.
            _logger.LogError(exception, "Der fehlgeschlagene Importlauf konnte nicht protokolliert werden.");
        }
    }

    /// <summary>
    /// A value without its own text falls back to the enum member name.
    /// </summary>
    private static string ModeText(ImportMode mode) => mode switch
    {
        ImportMode.IncrementalImport => "inkrementell",
        ImportMode.CompleteOpenItemsSnapshot => "vollständiger OP-Bestand",
        _ => mode.ToString(),
    };
}
