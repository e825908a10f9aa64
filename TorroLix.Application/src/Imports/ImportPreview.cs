using TorroLix.Domain.Common;
using TorroLix.Domain.Imports;
using TorroLix.Application.Imports.Planning;

namespace TorroLix.Application.Imports;

/// <summary>
/// Die Vorschau hält alles, was der Import geplant hat: die Quelle mit ihrem Fingerabdruck,
/// den Plan und das Profil mit seinem Zeitstempel und seiner Belegung zum Vorschauzeitpunkt.
/// </summary>
public sealed class ImportPreview
{
    // Zustand der Anwendung: offen, läuft, angewendet. Eine verfehlte Anwendung gibt die
    // Vorschau wieder frei; eine gelungene ist einmalig.
    private const int OpenState = 0;
    /// <summary>
    /// Set while an apply is running, so a second parallel apply is refused.
    /// </summary>
    private const int ApplyingState = 1;
    /// <summary>
    /// Final state: once applied, the preview can never be applied again.
    /// </summary>
    private const int AppliedState = 2;
    /// <summary>
    /// Changed only through Interlocked and Volatile, so threads agree on the state without a lock.
    /// </summary>
    private int _applyState;

    internal ImportPreview(
        Guid profileId,
        string profileName,
        SourceKey sourceKey,
        DateTimeOffset profileUpdatedAtUtc,
        // Die ganze Profilbelegung zum Vorschauzeitpunkt.
        string profileSettings,
        ImportMode mode,
        IReceivablesSource source,
        string sourceFingerprint,
        ImportPlan plan,
        DateTimeOffset createdAtUtc)
    {
        // Profile timestamp and settings are kept so an apply can tell whether the profile changed
        // after the preview was made.
        ProfileId = profileId;
        ProfileName = profileName;
        SourceKeyValue = sourceKey;
        ProfileUpdatedAtUtc = profileUpdatedAtUtc;
        ProfileSettings = profileSettings;
        Mode = mode;
        Source = source;
        // The fingerprint is kept so an apply can tell whether the source changed after the
        // preview.
        SourceFingerprint = sourceFingerprint;
        Plan = plan;
        CreatedAtUtc = createdAtUtc;
    }

    public Guid ProfileId { get; }
    public string ProfileName { get; }
    public string SourceKey => SourceKeyValue.Value;
    public ImportMode Mode { get; }
    public string SourceName => Source.SourceName;
    public DateTimeOffset CreatedAtUtc { get; }

    public IReadOnlyList<ImportPreviewRow> Rows => Plan.Rows;
    public ImportBatchCounts Counts => Plan.Counts;

    /// <summary>Die Währungen der Zeilen, die der Import übernimmt.</summary>
    public IReadOnlyList<string> Currencies => Plan.Rows
        .Where(r => r.Action is ImportRowAction.NewInvoice or ImportRowAction.UpdatedInvoice
            or ImportRowAction.MarkPaid or ImportRowAction.Unchanged)
        .Select(r => r.Currency)
        .OfType<string>()
        .Distinct(StringComparer.Ordinal)
        .Order(StringComparer.Ordinal)
        .ToList();

    /// <summary>
    /// Ist die Anwendung bereits gelungen? Die Anwendung ist einmalig.
    /// </summary>
    public bool IsApplied => Volatile.Read(ref _applyState) == AppliedState;

    /// <summary>Belegt den Anwendungslauf; ein zweiter offener wird abgewiesen.</summary>
    internal bool TryBeginApply()
        => Interlocked.CompareExchange(ref _applyState, ApplyingState, OpenState) == OpenState;

    /// <summary>Gibt die Vorschau nach einer verfehlten Anwendung wieder frei; gelingt sie, ist sie einmalig.</summary>
    internal void EndApply(bool applied)
        => Volatile.Write(ref _applyState, applied ? AppliedState : OpenState);

    internal SourceKey SourceKeyValue { get; }
    internal DateTimeOffset ProfileUpdatedAtUtc { get; }
    internal string ProfileSettings { get; }
    internal IReceivablesSource Source { get; }
    internal string SourceFingerprint { get; }
    internal ImportPlan Plan { get; }
}
