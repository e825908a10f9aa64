using System.Globalization;
using TorroLix.Domain.Common;
using TorroLix.Domain.Invoices;

namespace TorroLix.Domain.Receivables;

/// <summary>
/// Der Forderungsvorgang zu genau einer Rechnung: Status (aktiv, strittig, Zahlungsversprechen,
/// abgeschlossen), Pausentermin, Wiedervorlagen und die Vorgangshistorie.
/// </summary>
/// <remarks>
/// Jede Änderung schreibt ein <see cref="CaseEvent"/> und setzt <see cref="UpdatedAtUtc"/>.
/// </remarks>
public sealed class ReceivableCase
{
    // Not readonly: EF Core 3.1 under Mono cannot set read-only backing fields.
    private List<FollowUp> _followUps = [];
    private List<CaseEvent> _events = [];

    private ReceivableCase() { }

    public Guid Id { get; private set; }

    public Guid InvoiceId { get; private set; }

    public ReceivableStatus Status { get; private set; }

    /// <summary>Bis einschließlich zu diesem Tag ruht die Mahnung (Zahlungsversprechen).</summary>
    public DateOnly? PausedUntil { get; private set; }

    public DateTimeOffset CreatedAtUtc { get; private set; }

    public DateTimeOffset UpdatedAtUtc { get; private set; }

    public bool IsClosed => Status == ReceivableStatus.Closed;

    public IReadOnlyCollection<FollowUp> FollowUps => _followUps;

    public IReadOnlyCollection<CaseEvent> Events => _events;

    /// <summary>Eröffnet den Vorgang zu einer Rechnung.</summary>
    public static ReceivableCase Open(Guid invoiceId, ActorType actor, DateTimeOffset nowUtc)
    {
        Guard.Utc(nowUtc);
        var receivableCase = new ReceivableCase
        {
            Id = Guard.NewId(nowUtc),
            InvoiceId = Guard.RequiredId(invoiceId, "Die Rechnung des Vorgangs"),
            Status = ReceivableStatus.Active,
            CreatedAtUtc = nowUtc,
            UpdatedAtUtc = nowUtc
        };
        receivableCase.AddEvent(CaseEventType.CaseCreated, "Vorgang eröffnet.", actor, nowUtc);
        return receivableCase;
    }

    /// <summary>Hält einen Streitfall fest; ein Zahlungsversprechen endet damit, offene Prüfungen der Zusage entfallen.</summary>
    public void RecordDispute(string description, ActorType actor, DateTimeOffset nowUtc)
    {
        EnsureOpen();
        if (Status == ReceivableStatus.Disputed)
            throw new DomainRuleViolationException("Für den Vorgang ist bereits ein Streitfall erfasst.");
        var text = Guard.RequiredText(description, CaseEvent.SummaryMaxLength, "Die Beschreibung des Streitfalls");

        Status = ReceivableStatus.Disputed;
        PausedUntil = null;
        CancelOpenFollowUps(FollowUpReason.PaymentPromiseCheck, nowUtc);
        AddEvent(CaseEventType.DisputeRecorded, $"Streitfall: {text}", actor, nowUtc);
    }

    /// <summary>Schließt einen Streitfall ab; der Vorgang ist wieder aktiv, offene Klär-Wiedervorlagen entfallen.</summary>
    public void ResolveDispute(string resolution, ActorType actor, DateTimeOffset nowUtc)
    {
        EnsureOpen();
        if (Status != ReceivableStatus.Disputed)
            throw new DomainRuleViolationException("Für den Vorgang ist kein Streitfall offen.");
        var text = Guard.RequiredText(resolution, CaseEvent.SummaryMaxLength, "Die Klärung");

        Status = ReceivableStatus.Active;
        CancelOpenFollowUps(FollowUpReason.DisputeReview, nowUtc);
        AddEvent(CaseEventType.DisputeResolved, $"Streitfall geklärt: {text}", actor, nowUtc);
    }

    /// <summary>
    /// Hält ein Zahlungsversprechen fest: die Mahnung ruht bis einschließlich <paramref name="promisedDate"/>.
    /// Der zugesagte Tag darf nicht vor <paramref name="today"/> liegen.
    /// </summary>
    public void RecordPaymentPromise(DateOnly promisedDate, DateOnly today, ActorType actor, DateTimeOffset nowUtc, string? note = null)
    {
        EnsureOpen();
        if (promisedDate < today)
            throw new DomainRuleViolationException("Das zugesagte Zahlungsdatum darf nicht in der Vergangenheit liegen.");
        var text = Guard.OptionalText(note, CaseEvent.SummaryMaxLength - 60, "Die Notiz");

        Status = ReceivableStatus.PaymentPromised;
        PausedUntil = promisedDate;
        var summary = $"Zahlungsversprechen bis {promisedDate.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)}.";
        AddEvent(CaseEventType.PaymentPromiseRecorded, text is null ? summary : $"{summary} {text}", actor, nowUtc);
    }

    /// <summary>Beendet ein Zahlungsversprechen mit Begründung; der Vorgang ist wieder aktiv, offene Prüfungen der Zusage entfallen.</summary>
    public void EndPaymentPromise(string justification, DateOnly today, ActorType actor, DateTimeOffset nowUtc)
    {
        EnsureOpen();
        if (Status != ReceivableStatus.PaymentPromised)
            throw new DomainRuleViolationException("Für den Vorgang besteht kein Zahlungsversprechen.");
        var text = Guard.RequiredText(justification, CaseEvent.SummaryMaxLength - 40, "Die Begründung");

        var expired = PausedUntil is { } until && until < today;
        Status = ReceivableStatus.Active;
        PausedUntil = null;
        CancelOpenFollowUps(FollowUpReason.PaymentPromiseCheck, nowUtc);
        AddEvent(CaseEventType.PaymentPromiseEnded,
            expired ? $"Abgelaufenes Zahlungsversprechen beendet: {text}" : $"Zahlungsversprechen beendet: {text}",
            actor, nowUtc);
    }

    /// <summary>Plant eine Wiedervorlage.</summary>
    public FollowUp ScheduleFollowUp(FollowUpReason reason, DateOnly dueDate, ActorType actor, DateTimeOffset nowUtc)
    {
        EnsureOpen();
        var followUp = FollowUp.Create(Id, reason, dueDate, nowUtc);
        _followUps.Add(followUp);
        AddEvent(CaseEventType.FollowUpCreated,
            $"Wiedervorlage zum {dueDate.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)} angelegt.", actor, nowUtc);
        return followUp;
    }

    /// <summary>Erledigt eine offene Wiedervorlage.</summary>
    public void CompleteFollowUp(Guid followUpId, ActorType actor, DateTimeOffset nowUtc)
    {
        var followUp = OpenFollowUp(followUpId);
        followUp.Complete(nowUtc);
        AddEvent(CaseEventType.FollowUpCompleted, "Wiedervorlage erledigt.", actor, nowUtc);
    }

    /// <summary>Verschiebt eine offene Wiedervorlage; der neue Tag darf nicht vor <paramref name="today"/> liegen.</summary>
    public void RescheduleFollowUp(Guid followUpId, DateOnly newDueDate, DateOnly today, ActorType actor, DateTimeOffset nowUtc)
    {
        EnsureOpen();
        var followUp = OpenFollowUp(followUpId);
        if (newDueDate < today)
            throw new DomainRuleViolationException("Die Wiedervorlage darf nicht in die Vergangenheit verschoben werden.");
        if (newDueDate == followUp.DueDate)
            throw new DomainRuleViolationException("Die Wiedervorlage ist bereits für diesen Tag geplant.");

        var previous = followUp.DueDate;
        followUp.Reschedule(newDueDate);
        AddEvent(CaseEventType.FollowUpRescheduled,
            $"Wiedervorlage vom {previous.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)} auf den {newDueDate.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)} verschoben.",
            actor, nowUtc);
    }

    /// <summary>Hält eine manuell erfasste Zahlung fest: die Rechnung wird bezahlt und der Vorgang abgeschlossen.</summary>
    public void RecordManualPayment(Invoice invoice, string justification, ActorType actor, DateTimeOffset nowUtc)
    {
        EnsureOwnInvoice(invoice);
        EnsureOpen();
        var text = Guard.RequiredText(justification, CaseEvent.SummaryMaxLength - 40, "Die Begründung");

        invoice.MarkPaid(nowUtc);
        AddEvent(CaseEventType.ManualOverride, $"Manuell als bezahlt erfasst: {text}", actor, nowUtc);
        CloseAsPaid(invoice, actor, nowUtc);
    }

    /// <summary>Schließt den Vorgang zu einer bezahlten Rechnung; offene Wiedervorlagen entfallen.</summary>
    public void CloseAsPaid(Invoice invoice, ActorType actor, DateTimeOffset nowUtc)
    {
        EnsureOwnInvoice(invoice);
        EnsureOpen();
        if (!invoice.IsPaid)
            throw new DomainRuleViolationException("Nur der Vorgang einer bezahlten Rechnung wird als bezahlt abgeschlossen.");

        foreach (var followUp in _followUps.Where(f => f.IsOpen))
            followUp.Cancel(nowUtc);
        Status = ReceivableStatus.Closed;
        PausedUntil = null;
        AddEvent(CaseEventType.MarkedPaid, "Rechnung bezahlt, Vorgang abgeschlossen.", actor, nowUtc);
    }

    /// <summary>Vermerkt, dass die Rechnung im vollständigen Quellbestand fehlt.</summary>
    public void RecordMissingFromSourceSnapshot(string summary, DateTimeOffset nowUtc)
        => AddEvent(CaseEventType.MissingFromSourceSnapshot, summary, ActorType.System, nowUtc);

    /// <summary>Vermerkt eine Aussage der Quelle zu diesem Vorgang.</summary>
    public void RecordSourceUpdate(string summary, DateTimeOffset nowUtc)
        => AddEvent(CaseEventType.SourceDataUpdated, summary, ActorType.System, nowUtc);

    /// <summary>Vermerkt eine eingegangene (<paramref name="isReply"/>) oder manuell zugeordnete Nachricht.</summary>
    public void RecordIncomingCommunication(string subject, bool isReply, ActorType actor, DateTimeOffset nowUtc)
        => AddEvent(isReply ? CaseEventType.CommunicationReceived : CaseEventType.CommunicationAssigned,
            isReply ? $"Nachricht eingegangen: {subject}" : $"Nachricht zugeordnet: {subject}", actor, nowUtc);

    /// <summary>Vermerkt, dass eine Nachricht dem Vorgang nicht mehr zugeordnet ist.</summary>
    public void RecordCommunicationRemoved(string subject, bool wasReply, ActorType actor, DateTimeOffset nowUtc)
        => AddEvent(CaseEventType.CommunicationUnassigned,
            wasReply ? $"Antwort neu zugeordnet: {subject}" : $"Zuordnung aufgehoben: {subject}", actor, nowUtc);

    /// <summary>
    /// Vermerkt eine ausgehende Nachricht: gesendet, oder mit <paramref name="protectsOpenCase"/> ein
    /// möglicher Kontakt mit unklarem Ausgang.
    /// </summary>
    public void RecordOutgoingCommunication(string subject, bool protectsOpenCase, bool clearMatching, ActorType actor, DateTimeOffset nowUtc)
        => AddEvent(protectsOpenCase ? CaseEventType.CommunicationDeliveryUnknown : CaseEventType.CommunicationSent,
            protectsOpenCase ? $"Versand unklar: {subject}" : $"E-Mail gesendet: {subject}", actor, nowUtc);

    /// <summary>Vermerkt eine ausgehende Nachricht, die sicher nicht versendet wurde.</summary>
    public void RecordOutgoingCommunicationNotSent(string subject, ActorType actor, DateTimeOffset nowUtc)
        => AddEvent(CaseEventType.CommunicationNotSent, $"E-Mail nicht versendet: {subject}", actor, nowUtc);

    private void CancelOpenFollowUps(FollowUpReason reason, DateTimeOffset nowUtc)
    {
        foreach (var followUp in _followUps.Where(f => f.IsOpen && f.Reason == reason))
            followUp.Cancel(nowUtc);
    }

    private FollowUp OpenFollowUp(Guid followUpId)
        => _followUps.FirstOrDefault(f => f.Id == followUpId && f.IsOpen)
           ?? throw new DomainRuleViolationException("Die Wiedervorlage ist nicht mehr offen.");

    private void EnsureOpen()
    {
        if (IsClosed)
            throw new DomainRuleViolationException("Der Vorgang ist abgeschlossen.");
    }

    private void EnsureOwnInvoice(Invoice invoice)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        if (invoice.Id != InvoiceId)
            throw new DomainRuleViolationException("Die Rechnung gehört nicht zu diesem Vorgang.");
    }

    private void AddEvent(CaseEventType type, string summary, ActorType actor, DateTimeOffset nowUtc)
    {
        _events.Add(CaseEvent.Create(Id, type, summary, actor, nowUtc));
        UpdatedAtUtc = nowUtc;
    }
}
