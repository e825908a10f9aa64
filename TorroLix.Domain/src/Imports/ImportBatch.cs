/*
 * Records one import run through two factories, and no mutators follow. CreateCompleted copies a
 * validated counts object onto the separate counter properties. CreateFailed keeps only the rows
 * read and a shortened failure text. Both factories go through CreateBase, which checks the source
 * key, the UTC timestamps, the file name, the mode and the time order before building the
 * instance. Counts rebuilds a counts value from the stored fields on every read.
 */
using TorroLix.Domain.Common;

namespace TorroLix.Domain.Imports;

/// <summary>
/// Aufzeichnung eines einzelnen Importlaufs mit Importprofil, Quelle und Zählern.
/// Nur der Dateiname ohne Verzeichnis wird gespeichert.
/// </summary>
/// <remarks>
/// Identität ist <see cref="Id"/> allein; Wertgleichheit ist absichtlich nicht verfügbar.
/// </remarks>
public sealed class ImportBatch
{
    /// <summary>
    /// Upper limit for the stored file name; CreateBase enforces it through Guard.RequiredText.
    /// </summary>
    public const int SourceFileNameMaxLength = 260;
    /// <summary>
    /// Longer failure texts are shortened to this length, not rejected.
    /// </summary>
    public const int FailureSummaryMaxLength = 500;

    /// <summary>Pfadtrenner, die in einem reinen Dateinamen nicht vorkommen dürfen.</summary>
    private static readonly char[] PathCharacters = ['\\', '/', ':'];

    /// <summary>
    /// Private, so code outside the class gets instances only from the two factories below.
    /// </summary>
    private ImportBatch() { }

    /// <summary>Internes technisches Primärschlüssel-Attribut, kein Geschäftsbegriff.</summary>
    public Guid Id { get; private set; }

    /// <summary>Nur der Dateiname ohne Verzeichnisbestandteil; nie leer.</summary>
    public string SourceFileName { get; private set; } = string.Empty;

    public ImportMode Mode { get; private set; }

    /// <summary>Importprofil des Laufs.</summary>
    public Guid? ImportProfileId { get; private set; }

    /// <summary>Quelle des Laufs.</summary>
    public string SourceKey { get; private set; } = string.Empty;

    public ImportBatchStatus Status { get; private set; }

    public DateTimeOffset StartedAtUtc { get; private set; }

    /// <summary>
    /// For a failed run this holds the failure time passed to CreateFailed.
    /// </summary>
    public DateTimeOffset CompletedAtUtc { get; private set; }

    /// <summary>
    /// Set only by CreateFailed and left null for completed runs.
    /// </summary>
    public string? FailureSummary { get; private set; }

    /// <summary>
    /// In a failed run this is the only counter that is set; all the others stay 0.
    /// </summary>
    public int RowsRead { get; private set; }

    public int RowsProcessed { get; private set; }

    public int NewCustomers { get; private set; }

    public int UpdatedCustomers { get; private set; }

    public int NewInvoices { get; private set; }

    public int UpdatedInvoices { get; private set; }

    public int InvoicesMarkedPaid { get; private set; }

    public int Unchanged { get; private set; }

    public int DuplicateRows { get; private set; }

    public int Conflicts { get; private set; }

    public int InvalidRows { get; private set; }

    public int MissingFromSnapshot { get; private set; }

    /// <summary>Zähler des Laufs als Wertobjekt.</summary>
    public ImportBatchCounts Counts => new(
        RowsRead, RowsProcessed,
        NewCustomers, UpdatedCustomers, NewInvoices, UpdatedInvoices, InvoicesMarkedPaid,
        Unchanged, DuplicateRows, Conflicts, InvalidRows, MissingFromSnapshot);

    /// <summary>
    /// Erfolgreich abgeschlossener Importlauf mit geprüften Zählern.
    /// Parameter: Datei, Modus, Importprofil, Quelle.
    /// </summary>
    public static ImportBatch CreateCompleted(
        string sourceFileName, ImportMode mode, Guid importProfileId, SourceKey sourceKey,
        DateTimeOffset startedAtUtc, DateTimeOffset completedAtUtc, ImportBatchCounts counts)
    {
        // Counts are checked before CreateBase, so invalid counts throw before any file name or
        // time check runs.
        ArgumentNullException.ThrowIfNull(counts);
        counts.EnsureValid();

        var batch = CreateBase(sourceFileName, mode, importProfileId, sourceKey, startedAtUtc, completedAtUtc);
        batch.Status = ImportBatchStatus.Completed;
        batch.RowsRead = counts.RowsRead;
        batch.RowsProcessed = counts.RowsProcessed;
        batch.NewCustomers = counts.NewCustomers;
        batch.UpdatedCustomers = counts.UpdatedCustomers;
        batch.NewInvoices = counts.NewInvoices;
        batch.UpdatedInvoices = counts.UpdatedInvoices;
        batch.InvoicesMarkedPaid = counts.InvoicesMarkedPaid;
        batch.Unchanged = counts.Unchanged;
        batch.DuplicateRows = counts.DuplicateRows;
        batch.Conflicts = counts.Conflicts;
        batch.InvalidRows = counts.InvalidRows;
        batch.MissingFromSnapshot = counts.MissingFromSnapshot;
        return batch;
    }

    /// <summary>Fehlgeschlagener Importlauf; die Fehlerbeschreibung wird auf die Zeichengrenze gekürzt.</summary>
    public static ImportBatch CreateFailed(
        string sourceFileName, ImportMode mode, Guid importProfileId, SourceKey sourceKey,
        DateTimeOffset startedAtUtc, DateTimeOffset failedAtUtc, int rowsRead, string failureSummary)
    {
        // Checked before CreateBase, so a negative count fails ahead of every other rule.
        if (rowsRead < 0)
            throw new DomainRuleViolationException("Importzähler dürfen nicht negativ sein.");

        var batch = CreateBase(sourceFileName, mode, importProfileId, sourceKey, startedAtUtc, failedAtUtc);
        batch.Status = ImportBatchStatus.Failed;
        batch.RowsRead = rowsRead;
        // RequiredText gets int.MaxValue so that any length passes, and Truncate then caps the
        // text at 500 characters. An 800-character message is stored shortened, not refused.
        batch.FailureSummary = Guard.Truncate(
            Guard.RequiredText(failureSummary, int.MaxValue, "Die Fehlerbeschreibung"),
            FailureSummaryMaxLength);
        return batch;
    }

    private static ImportBatch CreateBase(
        string sourceFileName, ImportMode mode, Guid importProfileId, SourceKey sourceKey,
        DateTimeOffset startedAtUtc, DateTimeOffset completedAtUtc)
    {
        // The null check runs first because sourceKey.Value is read when the instance is built.
        ArgumentNullException.ThrowIfNull(sourceKey);
        Guard.Utc(startedAtUtc, "Der Startzeitpunkt");
        Guard.Utc(completedAtUtc, "Der Endzeitpunkt");

        // The name is normalized by RequiredText, and the path check then runs on that result.
        // "x.csv" passes, but "C:\in\x.csv" is rejected for its ':' and '\'.
        var normalizedFileName = Guard.RequiredText(sourceFileName, SourceFileNameMaxLength, "Der Dateiname");
        if (normalizedFileName.IndexOfAny(PathCharacters) >= 0)
            throw new DomainRuleViolationException("Es darf nur der Dateiname ohne Pfad gespeichert werden.");
        // Rejects integer values cast to ImportMode that match no declared member.
        if (!Enum.IsDefined(mode))
            throw new DomainRuleViolationException("Unbekannter Import-Modus.");
        // Equal start and end times are allowed, so a run with zero duration is valid.
        if (completedAtUtc < startedAtUtc)
            throw new DomainRuleViolationException("Das Ende eines Importlaufs darf nicht vor seinem Beginn liegen.");

        // The id is generated from the start time. ImportProfileId has a nullable type, but
        // RequiredId is applied here on every path.
        return new ImportBatch
        {
            Id = Guard.NewId(startedAtUtc),
            SourceFileName = normalizedFileName,
            Mode = mode,
            ImportProfileId = Guard.RequiredId(importProfileId, "Das Importprofil"),
            SourceKey = sourceKey.Value,
            StartedAtUtc = startedAtUtc,
            CompletedAtUtc = completedAtUtc
        };
    }
}
