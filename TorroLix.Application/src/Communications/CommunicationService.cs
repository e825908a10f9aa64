/*
 * Changes communication messages and the receivable cases that hold them, and records each change
 * in the audit log. Reads go straight to the query interface and pass along the clock's current
 * time. Each write opens its own unit of work and begins a write transaction. It then loads the
 * message, updates the message and any affected cases, adds one audit entry, and saves once at the
 * end. Assigning and unassigning first check that the message still belongs to the case the caller
 * expects. Manual delivery confirmation is accepted only when the send status is unclear.
 */
using Microsoft.Extensions.Logging;
using TorroLix.Application.Common;
using TorroLix.Application.Common.Persistence;
using TorroLix.Application.Common.Time;
using TorroLix.Application.Email;
using TorroLix.Domain.Audit;
using TorroLix.Domain.Common;
using TorroLix.Domain.Communications;
using TorroLix.Domain.Receivables;

namespace TorroLix.Application.Communications;

public sealed class CommunicationService
{
    /// <summary>
    /// Entity type written into every audit entry this service creates, paired with the message id
    /// as the entity key.
    /// </summary>
    private const string EntityType = "CommunicationMessage";

    private readonly IUnitOfWorkFactory _unitOfWorkFactory;
    private readonly ICommunicationQueries _queries;
    private readonly IClock _clock;
    private readonly ILogger<CommunicationService> _logger;

    public CommunicationService(
        IUnitOfWorkFactory unitOfWorkFactory,
        ICommunicationQueries queries,
        IClock clock,
        ILogger<CommunicationService> logger)
    {
        ArgumentNullException.ThrowIfNull(unitOfWorkFactory);
        ArgumentNullException.ThrowIfNull(queries);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(logger);

        _unitOfWorkFactory = unitOfWorkFactory;
        _queries = queries;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// The current time is passed to the queries rather than read there, so every list and detail
    /// is computed against this service's clock.
    /// </summary>
    public Task<IReadOnlyList<CommunicationListItem>> GetListAsync(
        CommunicationFilter filter, CancellationToken cancellationToken) =>
        _queries.GetListAsync(filter, _clock.UtcNow, cancellationToken);

    public Task<CommunicationDetail> GetDetailAsync(Guid messageId, CancellationToken cancellationToken) =>
        _queries.GetDetailAsync(messageId, _clock.UtcNow, cancellationToken);

    /// <summary>
    /// A null expectedCurrentCaseId means the caller believes the message is unassigned; any
    /// mismatch aborts before anything changes.
    /// </summary>
    public async Task AssignAsync(
        Guid messageId, Guid? expectedCurrentCaseId, Guid targetCaseId, CancellationToken cancellationToken)
    {
        await using var unitOfWork = _unitOfWorkFactory.Create();
        await unitOfWork.BeginWriteTransactionAsync(cancellationToken).ConfigureAwait(false);

        var message = await LoadAsync(unitOfWork, messageId, expectedCurrentCaseId, cancellationToken)
            .ConfigureAwait(false);

        var target = await unitOfWork.Receivables.GetByIdAsync(targetCaseId, cancellationToken)
            .ConfigureAwait(false)
            ?? throw new EntityNotFoundException("Der Forderungsvorgang wurde nicht gefunden.");

        // One timestamp is shared by the message, both cases and the audit entry, so all records
        // of this change carry the same time.
        var now = _clock.UtcNow;
        var previous = message.AssignManually(target.Id, now);
        // AssignManually returns the case the message belonged to before, if any. That case gets a
        // removal record. If the case no longer loads, the removal record is skipped but the
        // assignment still proceeds.
        if (previous is { } previousId)
        {
            var previousCase = await unitOfWork.Receivables.GetByIdAsync(previousId, cancellationToken).ConfigureAwait(false);
            previousCase?.RecordCommunicationRemoved(message.Subject, wasReply: false, ActorType.System, now);
        }

        target.RecordIncomingCommunication(message.Subject, isReply: false, ActorType.System, now);

        // The audit action and text depend on whether a previous case existed: Assigned for a
        // first assignment, Reassigned when moving from one case to another.
        unitOfWork.AuditLog.Add(AuditEntry.Create(
            previous is null ? AuditActionType.CommunicationAssigned : AuditActionType.CommunicationReassigned,
            EntityType, message.Id.ToString(),
            previous is null
                ? $"Nachricht manuell Vorgang {target.Id} zugeordnet."
                : $"Zuordnung der Nachricht von Vorgang {previous} auf Vorgang {target.Id} geändert.",
            ActorType.System, now));

        // Changes are saved only here, so an exception thrown by any earlier step leaves this call
        // unreached.
        await unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Nachricht {MessageId} manuell zugeordnet.", messageId);
    }

    /// <summary>
    /// Unlike AssignAsync, the expected case is required, so the message must currently be assigned
    /// to exactly that case.
    /// </summary>
    public async Task UnassignAsync(Guid messageId, Guid expectedCurrentCaseId, CancellationToken cancellationToken)
    {
        await using var unitOfWork = _unitOfWorkFactory.Create();
        await unitOfWork.BeginWriteTransactionAsync(cancellationToken).ConfigureAwait(false);

        var message = await LoadAsync(unitOfWork, messageId, expectedCurrentCaseId, cancellationToken)
            .ConfigureAwait(false);

        var now = _clock.UtcNow;
        var previous = message.Unassign(now);
        var previousCase = await unitOfWork.Receivables.GetByIdAsync(previous, cancellationToken).ConfigureAwait(false);
        previousCase?.RecordCommunicationRemoved(message.Subject, wasReply: false, ActorType.System, now);

        unitOfWork.AuditLog.Add(AuditEntry.Create(
            AuditActionType.CommunicationUnassigned, EntityType, message.Id.ToString(),
            $"Zuordnung der Nachricht zu Vorgang {previous} aufgehoben.", ActorType.System, now));

        await unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public Task ConfirmDeliveredAsync(Guid messageId, CancellationToken cancellationToken) =>
        ResolveDeliveryAsync(messageId, delivered: true, cancellationToken);

    public Task ConfirmNotDeliveredAsync(Guid messageId, CancellationToken cancellationToken) =>
        ResolveDeliveryAsync(messageId, delivered: false, cancellationToken);

    /// <summary>
    /// Shared by assign and unassign to load the message and enforce the caller's expected
    /// assignment.
    /// </summary>
    private static async Task<CommunicationMessage> LoadAsync(
        IUnitOfWork unitOfWork,
        Guid messageId,
        Guid? expectedCurrentCaseId,
        CancellationToken cancellationToken)
    {
        var message = await unitOfWork.Communications.GetByIdAsync(messageId, cancellationToken).ConfigureAwait(false)
            ?? throw new EntityNotFoundException("Die Nachricht wurde nicht gefunden.");

        // Nullable Guid comparison: null equals null, so an unassigned message passes only when
        // the caller also expected no case. If the message was reassigned elsewhere in the
        // meantime, this throws.
        if (message.ReceivableCaseId != expectedCurrentCaseId)
        {
            throw new CommunicationChangedException();
        }

        return message;
    }

    private async Task ResolveDeliveryAsync(Guid messageId, bool delivered, CancellationToken cancellationToken)
    {
        await using var unitOfWork = _unitOfWorkFactory.Create();
        await unitOfWork.BeginWriteTransactionAsync(cancellationToken).ConfigureAwait(false);

        var message = await unitOfWork.Communications.GetByIdAsync(messageId, cancellationToken).ConfigureAwait(false)
            ?? throw new EntityNotFoundException("Die Nachricht wurde nicht gefunden.");

        var now = _clock.UtcNow;
        // The status counts as unclear if it is DeliveryUnknown, or if it is still Sending and
        // unchanged for at least MailLimits.StaleSendingAfter. For example, a Sending message last
        // updated at time t qualifies from t plus that limit onward. Before then, confirmation is
        // rejected.
        var unclear = message.DeliveryStatus is OutboundDeliveryStatus.DeliveryUnknown
            || (message.DeliveryStatus is OutboundDeliveryStatus.Sending
                && now - message.UpdatedAtUtc >= MailLimits.StaleSendingAfter);
        if (!unclear)
        {
            throw new DomainRuleViolationException(
                "Der Versandstatus dieser Nachricht ist nicht unklar und kann nicht manuell bestätigt werden.");
        }

        // A case is loaded only for assigned messages; for unassigned ones just the message and
        // audit log change.
        var caseId = message.ReceivableCaseId;
        var @case = caseId is { } id
            ? await unitOfWork.Receivables.GetByIdAsync(id, cancellationToken).ConfigureAwait(false)
            : null;

        // Confirming delivery records an outgoing communication on the case with protectsOpenCase
        // and clearMatching both false.
        if (delivered)
        {
            message.ConfirmDelivered(now);
            @case?.RecordOutgoingCommunication(message.Subject, protectsOpenCase: false, clearMatching: false, ActorType.System, now);
        }
        else
        {
            message.ConfirmNotDelivered(now);
            @case?.RecordOutgoingCommunicationNotSent(message.Subject, ActorType.System, now);

            // When not delivered, a linked draft is set back with ReturnToDraft only if it is
            // still Approved; drafts in any other status, or missing ones, stay as they are.
            if (message.DraftId is { } draftId)
            {
                var draft = await unitOfWork.Drafts.GetByIdAsync(draftId, cancellationToken).ConfigureAwait(false);
                if (draft is not null && draft.Status == DraftStatus.Approved)
                {
                    draft.ReturnToDraft(now);
                }
            }
        }

        unitOfWork.AuditLog.Add(AuditEntry.Create(
            delivered ? AuditActionType.MailDeliveryConfirmed : AuditActionType.MailDeliveryRejected,
            EntityType, message.Id.ToString(),
            delivered
                ? "Unklarer Versand als versendet bestätigt."
                : "Unklarer Versand als nicht versendet bestätigt.",
            ActorType.System, now));

        await unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }
}
