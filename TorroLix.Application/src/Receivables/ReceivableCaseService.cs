/*
 * Applies confirmed manual user actions to one receivable case inside a write transaction. Each
 * action method hands a check and an action to ExecuteCoreAsync, which loads the case and its
 * invoice, runs the check before anything changes, and builds a context with one timestamp. It
 * then runs the action, insists on at least one audit entry and only then calls SaveChangesAsync.
 * Methods taking a ReceivableCaseVersion compare a fingerprint of the whole invoice and case,
 * while the FollowUpReference overloads compare only the targeted follow-up's id, open state and
 * due date. GetDetailAsync is a read-only path that opens no transaction and attaches a workflow
 * proposal.
 */
using Microsoft.Extensions.Logging;
using TorroLix.Application.Common;
using TorroLix.Application.Common.Persistence;
using TorroLix.Application.Common.Time;
using TorroLix.Domain.Audit;
using TorroLix.Domain.Common;
using TorroLix.Domain.Invoices;
using TorroLix.Domain.Receivables;
using TorroLix.Domain.Receivables.Workflow;

namespace TorroLix.Application.Receivables;

/// <summary>
/// Setzt <b>bestätigte</b> manuelle Aktionen auf einem bestehenden Forderungsvorgang um.
/// </summary>
/// <remarks>
/// Jede Operation läuft in einer Schreibtransaktion (<see cref="IUnitOfWork.BeginWriteTransactionAsync"/>).
/// Der Stand wird geprüft, bevor irgendetwas gespeichert wird, und jede Aktion schreibt mindestens
/// einen Audit-Eintrag in derselben Transaktion wie die Änderung.
/// </remarks>
public sealed class ReceivableCaseService
{
    /// <summary>
    /// Entity type written into every audit entry, next to the case id as a string.
    /// </summary>
    private const string CaseEntityType = "ReceivableCase";

    /// <summary>
    /// A fresh unit of work is created per operation, so no transaction state is shared between
    /// calls.
    /// </summary>
    private readonly IUnitOfWorkFactory unitOfWorkFactory;
    /// <summary>
    /// Used only by GetDetailAsync; the action methods read through the unit of work's repositories
    /// instead.
    /// </summary>
    private readonly IReceivableQueries queries;
    /// <summary>
    /// Supplies both the UTC timestamp for changes and the local date used for past-date checks.
    /// </summary>
    private readonly IClock clock;
    private readonly WorkflowSettings settings;
    private readonly ILogger<ReceivableCaseService> logger;

    public ReceivableCaseService(
        IUnitOfWorkFactory unitOfWorkFactory,
        IReceivableQueries queries,
        IClock clock,
        WorkflowSettings settings,
        ILogger<ReceivableCaseService> logger)
    {
        // Null dependencies fail at construction, not on the first call.
        ArgumentNullException.ThrowIfNull(unitOfWorkFactory);
        ArgumentNullException.ThrowIfNull(queries);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(logger);

        this.unitOfWorkFactory = unitOfWorkFactory;
        this.queries = queries;
        this.clock = clock;
        this.settings = settings;
        this.logger = logger;
    }

    /// <summary>
    /// Liest den Vorgang ohne Sperre und ergänzt ihn um den aktuellen Vorschlag.
    /// </summary>
    public async Task<ReceivableDetail?> GetDetailAsync(Guid receivableCaseId, CancellationToken cancellationToken)
    {
        // The local date is read once and passed to both the query and the evaluation, so both
        // work against the same day.
        var today = clock.GetLocalToday();
        var detail = await queries.GetDetailAsync(receivableCaseId, today, cancellationToken).ConfigureAwait(false);

        // A missing case yields null; otherwise a copy of the record is returned with only
        // Proposal replaced.
        return detail is null
            ? null
            : detail with { Proposal = ReceivableWorkflow.Evaluate(detail.ToFacts(), today, settings) };
    }

    /// <summary>Hält einen Streitfall inklusive Klär-Wiedervorlage fest.</summary>
    public Task RecordDisputeAsync(
        Guid receivableCaseId,
        ReceivableCaseVersion expectedVersion,
        string description,
        DateOnly? reviewDate,
        CancellationToken cancellationToken)
        => RecordDisputeAsync(receivableCaseId, expectedVersion, description, reviewDate, null, cancellationToken);

    /// <summary>
    /// Interne Fassung: führt vorher <paramref name="withinTransaction"/> in derselben Transaktion aus.
    /// </summary>
    internal Task RecordDisputeAsync(
        Guid receivableCaseId,
        ReceivableCaseVersion expectedVersion,
        string description,
        DateOnly? reviewDate,
        Func<IUnitOfWork, DateTimeOffset, CancellationToken, Task>? withinTransaction,
        CancellationToken cancellationToken)
    {
        // The optional delegate runs first and gets the same unit of work and NowUtc, so its
        // changes carry the same timestamp and are saved by the same SaveChangesAsync, or not at
        // all.
        return ExecuteAsync(receivableCaseId, expectedVersion, async context =>
        {
            if (withinTransaction is not null)
            {
                await withinTransaction(context.UnitOfWork, context.NowUtc, cancellationToken).ConfigureAwait(false);
            }

            // The dispute is recorded and audited before the review date is checked; a past review
            // date then throws, and ExecuteCoreAsync stops before SaveChangesAsync.
            context.Case.RecordDispute(description, ActorType.User, context.NowUtc);
            context.Audit(AuditActionType.DisputeRecorded, "Streitfall erfasst.");

            // Without a review date the action writes exactly one audit entry; with one it writes
            // two.
            if (reviewDate.HasValue)
            {
                // A review date equal to Today passes; one day earlier is rejected.
                EnsureNotInPast(reviewDate.Value, context.Today, "Die Klär-Wiedervorlage");
                context.Case.ScheduleFollowUp(FollowUpReason.DisputeReview, reviewDate.Value, ActorType.User, context.NowUtc);
                context.Audit(AuditActionType.FollowUpScheduled, "Wiedervorlage angelegt: Streitfall klären.");
            }
        }, cancellationToken);
    }

    /// <summary>Hält eine Zahlungszusage fest.</summary>
    public Task RecordPaymentPromiseAsync(
        Guid receivableCaseId,
        ReceivableCaseVersion expectedVersion,
        DateOnly promisedPaymentDate,
        string? note,
        CancellationToken cancellationToken)
        => RecordPaymentPromiseAsync(receivableCaseId, expectedVersion, promisedPaymentDate, note, null, cancellationToken);

    /// <summary>Interne Fassung der Zahlungszusage; siehe <see cref="RecordDisputeAsync(Guid,ReceivableCaseVersion,string,DateOnly?,Func{IUnitOfWork,DateTimeOffset,CancellationToken,Task},CancellationToken)"/>.</summary>
    internal Task RecordPaymentPromiseAsync(
        Guid receivableCaseId,
        ReceivableCaseVersion expectedVersion,
        DateOnly promisedPaymentDate,
        string? note,
        Func<IUnitOfWork, DateTimeOffset, CancellationToken, Task>? withinTransaction,
        CancellationToken cancellationToken)
    {
        return ExecuteAsync(receivableCaseId, expectedVersion, async context =>
        {
            if (withinTransaction is not null)
            {
                await withinTransaction(context.UnitOfWork, context.NowUtc, cancellationToken).ConfigureAwait(false);
            }

            // Today is passed along with the promised date; any date rule for the promise is
            // applied inside ReceivableCase.
            context.Case.RecordPaymentPromise(promisedPaymentDate, context.Today, ActorType.User, context.NowUtc, note);
            context.Audit(AuditActionType.PaymentPromiseRecorded, "Zahlungsversprechen erfasst.");
        }, cancellationToken);
    }

    /// <summary>Schließt einen Streitfall ab.</summary>
    public Task ResolveDisputeAsync(Guid receivableCaseId, ReceivableCaseVersion expectedVersion, string resolution, CancellationToken cancellationToken)
        => ExecuteAsync(receivableCaseId, expectedVersion, context =>
        {
            context.Case.ResolveDispute(resolution, ActorType.User, context.NowUtc);
            context.Audit(AuditActionType.DisputeResolved, "Streitfall geklärt.");
        }, cancellationToken);

    /// <summary>Beendet ein Zahlungsversprechen mit Begründung.</summary>
    public Task EndPaymentPromiseAsync(Guid receivableCaseId, ReceivableCaseVersion expectedVersion, string justification, CancellationToken cancellationToken)
        => ExecuteAsync(receivableCaseId, expectedVersion, context =>
        {
            context.Case.EndPaymentPromise(justification, context.Today, ActorType.User, context.NowUtc);
            context.Audit(AuditActionType.PaymentPromiseEnded, "Zahlungsversprechen beendet.");
        }, cancellationToken);

    /// <summary>Plant eine Wiedervorlage; ein Ziel in der Vergangenheit wird abgelehnt.</summary>
    public Task ScheduleFollowUpAsync(
        Guid receivableCaseId,
        ReceivableCaseVersion expectedVersion,
        FollowUpReason reason,
        DateOnly dueDate,
        CancellationToken cancellationToken)
        => ExecuteAsync(receivableCaseId, expectedVersion, context =>
        {
            // All three checks (past date, paid invoice, duplicate reason) run before the case is
            // touched, so a rejection leaves the case in memory unchanged.
            EnsureNotInPast(dueDate, context.Today, "Die Wiedervorlage");
            EnsureInvoiceOpen(context.Invoice);

            // Uniqueness is per reason among open follow-ups only; a completed follow-up with the
            // same reason does not block a new one.
            if (context.Case.FollowUps.Any(f => f.IsOpen && f.Reason == reason))
            {
                throw new DomainRuleViolationException("Für diesen Zweck besteht bereits eine offene Wiedervorlage.");
            }

            context.Case.ScheduleFollowUp(reason, dueDate, ActorType.User, context.NowUtc);
            context.Audit(AuditActionType.FollowUpScheduled, "Wiedervorlage angelegt.");
        }, cancellationToken);

    /// <remarks>
    /// Erledigt wird nur die Wiedervorlage, deren Stand die Mitarbeiterin gesehen hat
    /// (<see cref="FollowUpChangedException"/>).
    /// </remarks>
    public Task CompleteFollowUpAsync(FollowUpReference expected, CancellationToken cancellationToken)
    {
        // This method is not async, so a null reference throws directly to the caller instead of
        // inside the returned task.
        ArgumentNullException.ThrowIfNull(expected);

        // Only the targeted follow-up is checked, so unrelated changes to the case or invoice do
        // not block completing it.
        return ExecuteCoreAsync(expected.ReceivableCaseId, (_, receivableCase) =>
        {
            EnsureFollowUpUnchanged(receivableCase, expected);
        }, context =>
        {
            context.Case.CompleteFollowUp(expected.FollowUpId, ActorType.User, context.NowUtc);
            context.Audit(AuditActionType.FollowUpCompleted, "Wiedervorlage erledigt.");
            return Task.CompletedTask;
        }, cancellationToken);
    }

    /// <summary>Schiebt eine Wiedervorlage, deren Stand die Mitarbeiterin gesehen hat.</summary>
    public Task RescheduleFollowUpAsync(FollowUpReference expected, DateOnly newDueDate, CancellationToken cancellationToken)
    {
        // Like CompleteFollowUpAsync, this throws synchronously on null.
        ArgumentNullException.ThrowIfNull(expected);

        return ExecuteCoreAsync(expected.ReceivableCaseId, (_, receivableCase) =>
        {
            EnsureFollowUpUnchanged(receivableCase, expected);
        }, context =>
        {
            // Rescheduling is refused on a paid invoice, while completing a follow-up is not.
            EnsureInvoiceOpen(context.Invoice);

            context.Case.RescheduleFollowUp(expected.FollowUpId, newDueDate, context.Today, ActorType.User, context.NowUtc);
            context.Audit(AuditActionType.FollowUpRescheduled, "Wiedervorlage verschoben.");
            return Task.CompletedTask;
        }, cancellationToken);
    }

    /// <summary>
    /// Erledigt die Wiedervorlage gegen den erwarteten Stand des ganzen Vorgangs.
    /// </summary>
    public Task CompleteFollowUpAsync(Guid receivableCaseId, ReceivableCaseVersion expectedVersion, Guid followUpId, CancellationToken cancellationToken)
        => ExecuteAsync(receivableCaseId, expectedVersion, context =>
        {
            // Unlike the FollowUpReference overload, this rejects the action if anything in the
            // case fingerprint changed, even if the follow-up itself did not.
            context.Case.CompleteFollowUp(followUpId, ActorType.User, context.NowUtc);
            context.Audit(AuditActionType.FollowUpCompleted, "Wiedervorlage erledigt.");
        }, cancellationToken);

    /// <summary>
    /// Hält die manuell bezahlte Rechnung fest und <b>schließt den Vorgang</b>.
    /// </summary>
    public Task MarkInvoicePaidAsync(Guid receivableCaseId, ReceivableCaseVersion expectedVersion, string justification, CancellationToken cancellationToken)
        => ExecuteAsync(receivableCaseId, expectedVersion, context =>
        {
            // The loaded invoice is handed to the case; the audit summary states that the case is
            // closed by this action.
            context.Case.RecordManualPayment(context.Invoice, justification, ActorType.User, context.NowUtc);
            context.Audit(AuditActionType.InvoiceMarkedPaid, "Rechnung manuell als bezahlt erfasst, Vorgang abgeschlossen.");
        }, cancellationToken);

    /// <summary>
    /// Called only by ScheduleFollowUpAsync and RescheduleFollowUpAsync.
    /// </summary>
    private static void EnsureInvoiceOpen(Invoice invoice)
    {
        if (invoice.IsPaid)
        {
            throw new DomainRuleViolationException(
                "Die Rechnung ist bezahlt; für diesen Vorgang werden keine Wiedervorlagen mehr geplant.");
        }
    }

    /// <summary>
    /// Prüft unter der Sperre, ob die Wiedervorlage, deren Stand die Mitarbeiterin gesehen hat,
    /// noch <b>dieselbe</b> offene Wiedervorlage ist — dieselbe Kennung und derselbe Fälligkeitstag.
    /// Alles andere wird abgelehnt, bevor etwas geschrieben wird.
    /// </summary>
    private void EnsureFollowUpUnchanged(ReceivableCase receivableCase, FollowUpReference expected)
    {
        // A missing id, a follow-up that is no longer open and a changed due date all lead to the
        // same FollowUpChangedException.
        var current = receivableCase.FollowUps.FirstOrDefault(f => f.Id == expected.FollowUpId);
        if (current is null || !current.IsOpen || current.DueDate != expected.DueDate)
        {
            logger.LogInformation(
                "Aktion an Wiedervorlage {FollowUpId} (Vorgang {ReceivableCaseId}) abgelehnt: Stand veraltet.",
                expected.FollowUpId,
                expected.ReceivableCaseId);

            throw new FollowUpChangedException();
        }
    }

    /// <summary>
    /// The comparison is strict, so a date equal to today is allowed.
    /// </summary>
    private static void EnsureNotInPast(DateOnly date, DateOnly today, string subject)
    {
        if (date < today)
        {
            throw new DomainRuleViolationException($"{subject} darf nicht in der Vergangenheit liegen.");
        }
    }

    /// <summary>
    /// Adapts synchronous actions to the asynchronous ExecuteAsync overload by returning a
    /// completed task.
    /// </summary>
    private Task ExecuteAsync(
        Guid receivableCaseId,
        ReceivableCaseVersion expectedVersion,
        Action<CaseActionContext> action,
        CancellationToken cancellationToken)
        => ExecuteAsync(receivableCaseId, expectedVersion, context =>
        {
            action(context);
            return Task.CompletedTask;
        }, cancellationToken);

    /// <remarks>
    /// Der Stand wird unter der Sperre geprüft, <b>bevor</b> die Aktion die Rechnung und den Vorgang
    /// ändert; eine Änderung gegen einen veralteten Stand wird abgebrochen.
    /// </remarks>
    private Task ExecuteAsync(
        Guid receivableCaseId,
        ReceivableCaseVersion expectedVersion,
        Func<CaseActionContext, Task> action,
        CancellationToken cancellationToken)
    {
        // Checked before any unit of work is created; since the method is not async, the exception
        // reaches the caller directly.
        ArgumentNullException.ThrowIfNull(expectedVersion);

        return ExecuteCoreAsync(receivableCaseId, (invoice, receivableCase) =>
        {
            // The fingerprint is rebuilt from the freshly loaded invoice and case; record equality
            // compares the Fingerprint strings, so any difference in status, amount, dates, event
            // count or open follow-ups rejects the action.
            if (ReceivableCaseVersion.Of(invoice, receivableCase) != expectedVersion)
            {
                logger.LogInformation(
                    "Manuelle Aktion für Vorgang {ReceivableCaseId} abgelehnt: Stand veraltet.",
                    receivableCaseId);

                throw new ReceivableCaseChangedException();
            }
        }, action, cancellationToken);
    }

    /// <summary>
    /// Die gemeinsame Hülle: Vorgang und Rechnung holen, den Stand <b>unter der Sperre</b> prüfen,
    /// die Aktion ausführen und speichern.
    /// </summary>
    private async Task ExecuteCoreAsync(
        Guid receivableCaseId,
        Action<Invoice, ReceivableCase> verifyCurrent,
        Func<CaseActionContext, Task> action,
        CancellationToken cancellationToken)
    {
        // await using disposes the unit of work on every path, including the exceptions thrown
        // before SaveChangesAsync.
        await using var unitOfWork = unitOfWorkFactory.Create();
        // The transaction starts before the reads, so the check below sees the state read within
        // this write transaction.
        await unitOfWork.BeginWriteTransactionAsync(cancellationToken).ConfigureAwait(false);

        // Missing case and missing invoice both throw EntityNotFoundException, with different
        // messages.
        var receivableCase = await unitOfWork.Receivables.GetByIdAsync(receivableCaseId, cancellationToken).ConfigureAwait(false)
            ?? throw new EntityNotFoundException("Der Forderungsvorgang wurde nicht gefunden.");

        var invoice = await unitOfWork.Invoices.GetByIdAsync(receivableCase.InvoiceId, cancellationToken).ConfigureAwait(false)
            ?? throw new EntityNotFoundException("Die Rechnung zum Vorgang wurde nicht gefunden.");

        // The verification runs before the clock is read and before the action, so a stale state
        // fails without any change being made.
        verifyCurrent(invoice, receivableCase);

        // One UtcNow serves every change and audit entry of the action, and Today is derived from
        // that same instant, so both always refer to the same moment.
        var nowUtc = clock.UtcNow;
        var context = new CaseActionContext(receivableCase, invoice, unitOfWork, nowUtc, clock.ToLocalDate(nowUtc));

        await action(context).ConfigureAwait(false);

        // An action that wrote no audit entry is refused before saving, so a change is never
        // persisted without its audit record.
        if (context.AuditCount == 0)
        {
            throw new InvalidOperationException("Eine manuelle Aktion muss auditiert werden.");
        }

        // Case, invoice and audit entries are saved together here; nothing in this method saves
        // earlier.
        await unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // Logged only after a successful save, together with how many audit entries were written.
        logger.LogInformation(
            "Manuelle Aktion für Vorgang {ReceivableCaseId} gespeichert ({AuditCount} Audit-Einträge).",
            receivableCaseId,
            context.AuditCount);
    }

    /// <summary>Was eine manuelle Aktion zur Ausführung braucht.</summary>
    private sealed class CaseActionContext
    {
        /// <summary>
        /// Bundles the loaded entities, the unit of work and the one timestamp so that every step
        /// of an action uses the same values.
        /// </summary>
        public CaseActionContext(ReceivableCase receivableCase, Invoice invoice, IUnitOfWork unitOfWork, DateTimeOffset nowUtc, DateOnly today)
        {
            Case = receivableCase;
            Invoice = invoice;
            UnitOfWork = unitOfWork;
            NowUtc = nowUtc;
            Today = today;
        }

        public ReceivableCase Case { get; }

        public Invoice Invoice { get; }

        public IUnitOfWork UnitOfWork { get; }

        public DateTimeOffset NowUtc { get; }

        public DateOnly Today { get; }

        /// <summary>Wie viele Protokolleinträge die Aktion geschrieben hat.</summary>
        public int AuditCount { get; private set; }

        /// <summary>
        /// The entry goes into the unit of work's audit log, so it is saved by the same
        /// SaveChangesAsync call as the change it describes.
        /// </summary>
        public void Audit(AuditActionType action, string summary)
        {
            UnitOfWork.AuditLog.Add(AuditEntry.Create(
                action,
                CaseEntityType,
                Case.Id.ToString(),
                summary,
                ActorType.User,
                NowUtc));

            // ExecuteCoreAsync reads this counter to enforce at least one audit entry per action.
            AuditCount++;
        }
    }
}
