/*
 * Manages stored e-mail signatures: it lists them sorted by name, reads the default, and creates,
 * updates, deletes and switches the default signature. Each write method opens its own unit of
 * work and begins a write transaction. It loads every signature, then checks the target and its
 * revision with Find and name uniqueness with EnsureNameFree. Only then does it change the domain
 * object, add an audit entry and save through SaveAsync. SaveAsync turns a persistence conflict
 * into EmailSignatureChangedException, so a clash found only by the database looks the same to
 * callers as a stale revision. Reads use a unit of work without a transaction.
 */
using TorroLix.Application.Audit;
using TorroLix.Application.Common.Persistence;
using TorroLix.Application.Common.Time;
using TorroLix.Domain.Audit;
using TorroLix.Domain.Common;
using TorroLix.Domain.Communications;
using Microsoft.Extensions.Logging;

namespace TorroLix.Application.Communications;

/// <summary>Use cases für die serverseitige E-Mail-Signaturverwaltung.</summary>
/// <remarks>
/// Änderungen, Löschungen und Standardwechsel sind <b>konkurrenzsicher</b> (Revision, Optimistic Concurrency)
/// und werden auditiert.
/// </remarks>
public sealed class EmailSignatureService
{
    /// <summary>
    /// Entity type written into every audit entry this service creates.
    /// </summary>
    private const string EntityType = "EmailSignature";

    private readonly IUnitOfWorkFactory _unitOfWorkFactory;
    private readonly IClock _clock;
    private readonly ILogger<EmailSignatureService> _logger;

    /// <summary>Initialisiert den Dienst.</summary>
    public EmailSignatureService(IUnitOfWorkFactory unitOfWorkFactory, IClock clock, ILogger<EmailSignatureService> logger)
    {
        ArgumentNullException.ThrowIfNull(unitOfWorkFactory);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(logger);
        _unitOfWorkFactory = unitOfWorkFactory;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>Liest alle Signaturen (nach Name sortiert).</summary>
    public async Task<IReadOnlyList<EmailSignatureView>> GetAllAsync(CancellationToken cancellationToken)
    {
        await using var unitOfWork = _unitOfWorkFactory.Create();
        // The repository's order does not matter here, because ToViews does the sorting.
        IReadOnlyList<EmailSignature> all = await unitOfWork.EmailSignatures.GetAllAsync(cancellationToken).ConfigureAwait(false);
        return ToViews(all);
    }

    /// <summary>Liest die aktuelle Standardsignatur (falls eine ausgewählt ist).</summary>
    public async Task<EmailSignatureView?> GetDefaultAsync(CancellationToken cancellationToken)
    {
        // Reuses the sorted full list and returns null when no signature carries the default flag;
        // if several did, the first by name would be returned.
        IReadOnlyList<EmailSignatureView> all = await GetAllAsync(cancellationToken).ConfigureAwait(false);
        return all.FirstOrDefault(signature => signature.IsDefault);
    }

    /// <summary>Legt eine neue Signatur an.</summary>
    /// <exception cref="EmailSignatureNameTakenException">Der Name ist (fall-unsensitiv) bereits vergeben.</exception>
    public async Task<Guid> CreateAsync(string name, string text, CancellationToken cancellationToken)
    {
        await using var unitOfWork = _unitOfWorkFactory.Create();
        // The transaction starts before the read, so the name check and the insert run inside the
        // same write transaction.
        await unitOfWork.BeginWriteTransactionAsync(cancellationToken).ConfigureAwait(false);
        IReadOnlyList<EmailSignature> existing = await unitOfWork.EmailSignatures.GetAllAsync(cancellationToken).ConfigureAwait(false);

        DateTimeOffset nowUtc = _clock.UtcNow;
        // The signature is built before the name check because the check needs its computed
        // NameKey; exceptId is null, so every existing signature counts as a possible clash.
        var signature = EmailSignature.Create(name, text, nowUtc);
        EnsureNameFree(existing, signature.NameKey, exceptId: null);

        unitOfWork.EmailSignatures.Add(signature);
        // The audit entry joins the same unit of work, so it is saved together with the new
        // signature in one SaveChangesAsync call or not at all.
        Audit(unitOfWork, AuditActionType.EmailSignatureCreated, signature.Id, "E-Mail-Signatur angelegt.", nowUtc);
        await SaveAsync(unitOfWork, cancellationToken).ConfigureAwait(false);

        _logger.LogInformation("E-Mail-Signatur angelegt.");
        return signature.Id;
    }

    /// <summary>Ändert Name und Text einer Signatur (konkurrenzsicher: Compare-and-set über die Revision).</summary>
    /// <exception cref="EmailSignatureChangedException">Die Revision ist veraltet.</exception>
    /// <exception cref="EmailSignatureNameTakenException">Der Name ist bereits von einer anderen Signatur belegt.</exception>
    public async Task UpdateAsync(Guid signatureId, int expectedRevision, string name, string text, CancellationToken cancellationToken)
    {
        await using var unitOfWork = _unitOfWorkFactory.Create();
        await unitOfWork.BeginWriteTransactionAsync(cancellationToken).ConfigureAwait(false);
        IReadOnlyList<EmailSignature> existing = await unitOfWork.EmailSignatures.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // Throws EmailSignatureChangedException both when the id is gone and when the revision
        // differs, e.g. the caller read revision 3 but another save already produced 4.
        EmailSignature signature = Find(existing, signatureId, expectedRevision);
        // The key comes from the new name because the entity is not changed yet; excluding its own
        // id lets a signature keep its name or change only its letter case.
        EnsureNameFree(existing, EmailSignature.KeyOf(name), exceptId: signatureId);

        DateTimeOffset nowUtc = _clock.UtcNow;
        // Change reports false when nothing differs; then neither an audit entry nor a save
        // happens.
        if (!signature.Change(name, text, nowUtc))
        {
            return; // nichts geändert
        }

        Audit(unitOfWork, AuditActionType.EmailSignatureUpdated, signature.Id, "E-Mail-Signatur geändert.", nowUtc);
        await SaveAsync(unitOfWork, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Löscht eine Signatur (konkurrenzsicher). Ist sie die Standardsignatur, gibt es danach keine mehr.</summary>
    /// <exception cref="EmailSignatureChangedException">Die Revision ist veraltet.</exception>
    public async Task DeleteAsync(Guid signatureId, int expectedRevision, CancellationToken cancellationToken)
    {
        await using var unitOfWork = _unitOfWorkFactory.Create();
        await unitOfWork.BeginWriteTransactionAsync(cancellationToken).ConfigureAwait(false);
        IReadOnlyList<EmailSignature> existing = await unitOfWork.EmailSignatures.GetAllAsync(cancellationToken).ConfigureAwait(false);
        EmailSignature signature = Find(existing, signatureId, expectedRevision);

        DateTimeOffset nowUtc = _clock.UtcNow;
        // The entity stays in memory after Remove, so its IsDefault flag can still be read for the
        // audit summary.
        unitOfWork.EmailSignatures.Remove(signature);
        // No other signature is promoted when the default is deleted; afterwards no default
        // exists.
        string summary = signature.IsDefault ? "E-Mail-Signatur gelöscht (war Standard; es gibt jetzt keine Standardsignatur)." : "E-Mail-Signatur gelöscht.";
        Audit(unitOfWork, AuditActionType.EmailSignatureDeleted, signature.Id, summary, nowUtc);
        await SaveAsync(unitOfWork, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Legt eine Signatur als einzige Standardsignatur fest (konkurrenzsicher gegenüber dem Partial-Unique-Index).</summary>
    public async Task SetDefaultAsync(Guid signatureId, CancellationToken cancellationToken)
    {
        await using var unitOfWork = _unitOfWorkFactory.Create();
        await unitOfWork.BeginWriteTransactionAsync(cancellationToken).ConfigureAwait(false);
        IReadOnlyList<EmailSignature> existing = await unitOfWork.EmailSignatures.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // No revision check here: only existence matters, and an unknown id still throws
        // EmailSignatureChangedException.
        EmailSignature target = Find(existing, signatureId, expectedRevision: null);
        // Selecting the current default again is a no-op without audit or save.
        if (!target.IsDefault)
        {
            DateTimeOffset nowUtc = _clock.UtcNow;
            // Gets the whole loaded list rather than just the target; a concurrent default change
            // in another instance surfaces at save time as a conflict.
            EmailSignature.SetDefault(existing, signatureId, nowUtc);
            Audit(unitOfWork, AuditActionType.EmailSignatureDefaultChanged, target.Id, "Standardsignatur festgelegt.", nowUtc);
            await SaveAsync(unitOfWork, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Entfernt die Standardsignatur von der gegebenen Signatur (es gibt dann wieder keine Standardsignatur).</summary>
    public async Task ClearDefaultAsync(Guid signatureId, CancellationToken cancellationToken)
    {
        await using var unitOfWork = _unitOfWorkFactory.Create();
        await unitOfWork.BeginWriteTransactionAsync(cancellationToken).ConfigureAwait(false);
        IReadOnlyList<EmailSignature> existing = await unitOfWork.EmailSignatures.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // Unlike Find, an unknown id is not an error: like a target that is not the default, it
        // just leads to no write.
        EmailSignature? target = existing.FirstOrDefault(signature => signature.Id == signatureId);
        if (target is not null && target.IsDefault)
        {
            DateTimeOffset nowUtc = _clock.UtcNow;
            target.ClearDefault(nowUtc);
            Audit(unitOfWork, AuditActionType.EmailSignatureDefaultChanged, target.Id, "Standardsignatur entfernt; es gibt keine Standardsignatur.", nowUtc);
            await SaveAsync(unitOfWork, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sorts by display name under the current culture ignoring case, e.g. "beta", "Alpha", "Gamma"
    /// become "Alpha", "beta", "Gamma". The view keeps the revision that callers hand back as
    /// expectedRevision.
    /// </summary>
    internal static IReadOnlyList<EmailSignatureView> ToViews(IEnumerable<EmailSignature> signatures)
    {
        return signatures
            .OrderBy(signature => signature.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(signature => new EmailSignatureView(signature.Id, signature.Name, signature.BodyText, signature.IsDefault, signature.Revision))
            .ToList();
    }

    /// <summary>Sucht die Signatur; prüft auf Wunsch die Revision (concurrency check).</summary>
    private static EmailSignature Find(IReadOnlyList<EmailSignature> all, Guid signatureId, int? expectedRevision)
    {
        EmailSignature? found = all.FirstOrDefault(signature => signature.Id == signatureId);
        // A missing signature and a stale revision are reported with the same exception; a null
        // expectedRevision skips only the revision check.
        if (found is null || (expectedRevision.HasValue && found.Revision != expectedRevision.Value))
        {
            throw new EmailSignatureChangedException();
        }

        return found;
    }

    /// <summary>Stellt sicher, dass der Anzeigename frei ist (eindeutig, fall-unsensitiv).</summary>
    /// <exception cref="EmailSignatureNameTakenException">Der Name ist bereits vergeben.</exception>
    private static void EnsureNameFree(IReadOnlyList<EmailSignature> all, string nameKey, Guid? exceptId)
    {
        // Compares precomputed name keys ordinally; with exceptId null, Id != exceptId holds for
        // every signature, so all of them are checked.
        if (all.Any(signature => signature.Id != exceptId && string.Equals(signature.NameKey, nameKey, StringComparison.Ordinal)))
        {
            throw new EmailSignatureNameTakenException();
        }
    }

    /// <summary>Speichert konfliktbewusst; ein Datenbank-Konflikt (z. B. Name-Uniqueness) → <see cref="EmailSignatureChangedException"/>.</summary>
    private static async Task SaveAsync(IUnitOfWork unitOfWork, CancellationToken cancellationToken)
    {
        try
        {
            await unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (PersistenceConflictException exception)
        {
            // The original conflict stays attached as the inner exception; callers see the same
            // exception type as for a stale revision.
            throw new EmailSignatureChangedException(
                "Die Signaturen wurden zwischenzeitlich geändert (z. B. gleicher Name oder Standard in einer anderen Programminstanz). Es wurde nichts gespeichert; die Liste wird neu geladen.",
                exception);
        }
    }

    private static void Audit(IUnitOfWork unitOfWork, AuditActionType action, Guid signatureId, string summary, DateTimeOffset nowUtc)
    {
        // Every entry is recorded with ActorType.User and the signature id as text, and is only
        // added here; it is saved by the caller's SaveAsync.
        unitOfWork.AuditLog.Add(AuditEntry.Create(
            actionType: action,
            entityType: EntityType,
            entityId: signatureId.ToString(),
            summary: summary,
            actor: ActorType.User,
            nowUtc: nowUtc));
    }
}
