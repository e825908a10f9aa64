/*
 * Translates internal enum and domain values into German display strings and formats money, dates,
 * file sizes, percentages and local times for the WinForms screens. Every member is a static,
 * stateless mapping, so calls can happen in any order and from any form. Each enum switch ends in
 * a discard arm, so a value without its own arm still shows as its enum name instead of throwing;
 * AiCallStatus is the exception and shows a fixed generic error text. Reason builds its sentences
 * from FormatDate and Days, and all number and date output follows CultureInfo.CurrentCulture.
 */
using System.Globalization;
using TorroLix.Domain.Ai;
using TorroLix.Domain.Common;
using TorroLix.Domain.Communications;
using TorroLix.Domain.Invoices;
using TorroLix.Domain.Receivables;
using TorroLix.Domain.Receivables.Workflow;
using EmailEntities = TorroLix.Application.Email;
using CommunicationQueries = TorroLix.Application.Communications;
using WorkflowQueries = TorroLix.Application.Receivables;
using AiQueries = TorroLix.Application.Ai;

namespace TorroLix.WinForms.Common;

/// <summary>Deutsche Anzeigetexte für die intern englischen Enumerations- und Domänenwerte. Reine Darstellungssache – Domäne/Persistenz bleiben unverändert.</summary>
internal static class DisplayTexts
{
    /// <summary>
    /// Maps the case status on its own; CaseStatus adds the combined closed-and-paid wording on top
    /// of this mapping.
    /// </summary>
    public static string For(ReceivableStatus status) => status switch
    {
        ReceivableStatus.Active => "Aktiv",
        ReceivableStatus.Disputed => "Streitfall",
        ReceivableStatus.PaymentPromised => "Zahlungsversprechen",
        ReceivableStatus.Closed => "Abgeschlossen",
        _ => status.ToString()
    };

    /// <summary>
    /// Only Open and Paid have German labels here; any other invoice status falls through to its
    /// enum name.
    /// </summary>
    public static string For(InvoiceStatus status) => status switch
    {
        InvoiceStatus.Open => "Offen",
        InvoiceStatus.Paid => "Bezahlt",
        _ => status.ToString()
    };

    /// <summary>
    /// Produces the labels for case history entries; events that come from the import are prefixed
    /// with "Import:", and mail events with "E-Mail", so their origin is visible in the list.
    /// </summary>
    public static string For(CaseEventType type) => type switch
    {
        CaseEventType.CaseCreated => "Vorgang angelegt",
        CaseEventType.DisputeRecorded => "Streitfall",
        CaseEventType.PaymentPromiseRecorded => "Zahlungsversprechen",
        CaseEventType.Resumed => "Wiederaufnahme",
        CaseEventType.FollowUpCreated => "Wiedervorlage angelegt",
        CaseEventType.FollowUpCompleted => "Wiedervorlage erledigt",
        CaseEventType.MarkedPaid => "Bezahlt",
        CaseEventType.ManualOverride => "Manuelle Änderung",
        CaseEventType.SourceDataUpdated => "Import: Daten aktualisiert",
        CaseEventType.MissingFromSourceSnapshot => "Import: fehlt im OP-Bestand",
        CaseEventType.DisputeResolved => "Streitfall geklärt",
        CaseEventType.PaymentPromiseEnded => "Zahlungsversprechen beendet",
        CaseEventType.CommunicationReceived => "E-Mail eingegangen",
        CaseEventType.CommunicationAssigned => "E-Mail zugeordnet",
        CaseEventType.CommunicationUnassigned => "E-Mail-Zuordnung entfernt",
        CaseEventType.CommunicationSent => "E-Mail versendet",
        CaseEventType.CommunicationDeliveryUnknown => "E-Mail: Versand unklar",
        CaseEventType.CommunicationNotSent => "E-Mail nicht versendet",
        CaseEventType.FollowUpRescheduled => "Wiedervorlage verschoben",
        _ => type.ToString()
    };

    /// <summary>
    /// Maps the reason a follow-up was created; the discard arm keeps newly added reasons visible
    /// as their enum names.
    /// </summary>
    public static string For(FollowUpReason reason) => reason switch
    {
        FollowUpReason.PaymentPromiseCheck => "Zahlungsversprechen prüfen",
        FollowUpReason.DisputeReview => "Streitfall klären",
        FollowUpReason.General => "Allgemein",
        _ => reason.ToString()
    };

    /// <summary>
    /// The Done filter label covers both finished and cancelled follow-ups, which FollowUpState
    /// tells apart per row.
    /// </summary>
    public static string For(WorkflowQueries.FollowUpWorkListFilter filter) => filter switch
    {
        WorkflowQueries.FollowUpWorkListFilter.Open => "Offen",
        WorkflowQueries.FollowUpWorkListFilter.Overdue => "Überfällig",
        WorkflowQueries.FollowUpWorkListFilter.Today => "Heute",
        WorkflowQueries.FollowUpWorkListFilter.Upcoming => "Kommend",
        WorkflowQueries.FollowUpWorkListFilter.Done => "Erledigt / Entfallen",
        WorkflowQueries.FollowUpWorkListFilter.All => "Alle",
        _ => filter.ToString()
    };

    /// <summary>
    /// The follow-up status is only consulted for the Done state: Cancelled shows "Entfallen" and
    /// every other status shows "Erledigt". For Overdue, Today and Upcoming the status argument is
    /// ignored.
    /// </summary>
    public static string FollowUpState(WorkflowQueries.FollowUpDueState state, FollowUpStatus status) => state switch
    {
        WorkflowQueries.FollowUpDueState.Overdue => "Überfällig",
        WorkflowQueries.FollowUpDueState.Today => "Heute",
        WorkflowQueries.FollowUpDueState.Upcoming => "Kommend",
        WorkflowQueries.FollowUpDueState.Done => status == FollowUpStatus.Cancelled ? "Entfallen" : "Erledigt",
        _ => state.ToString()
    };

    /// <summary>
    /// A null reason means nothing blocks collection and shows "Möglich". InvoicePaid and
    /// CaseClosed read "Keine" (no further action), while Disputed and PaymentPromiseActive read
    /// "Pausiert", so the wording distinguishes final stops from temporary holds.
    /// </summary>
    public static string ForCollectionBlock(CollectionBlockReason? reason) => reason switch
    {
        null => "Möglich",
        CollectionBlockReason.InvoicePaid => "Keine – Rechnung bezahlt",
        CollectionBlockReason.CaseClosed => "Keine – Vorgang abgeschlossen",
        CollectionBlockReason.Disputed => "Pausiert – Streitfall",
        CollectionBlockReason.PaymentPromiseActive => "Pausiert – Zahlungsversprechen",
        _ => reason.ToString()
    };

    /// <summary>
    /// Maps the proposed next action for a receivable; only the label changes, never the proposal
    /// itself.
    /// </summary>
    public static string For(ReceivableActionType action) => action switch
    {
        ReceivableActionType.NoAction => "Keine Aktion",
        ReceivableActionType.ReviewRequired => "Prüfen",
        ReceivableActionType.PrepareReminder => "Zahlungserinnerung vorbereiten",
        ReceivableActionType.FollowUpPaymentPromise => "Zahlungsversprechen nachfassen",
        ReceivableActionType.ResolveDispute => "Streitfall klären",
        ReceivableActionType.ReviewMissingFromSource => "Fehlen im OP-Bestand prüfen",
        _ => action.ToString()
    };

    /// <summary>
    /// Maps the work priority; CriticalReview is labelled as a critical review rather than as a
    /// priority level.
    /// </summary>
    public static string For(WorkPriority priority) => priority switch
    {
        WorkPriority.CriticalReview => "Prüfung (kritisch)",
        WorkPriority.High => "Hoch",
        WorkPriority.Normal => "Normal",
        WorkPriority.Low => "Niedrig",
        _ => priority.ToString()
    };

    /// <summary>
    /// Provides the German captions for the work queue filter choices.
    /// </summary>
    public static string For(WorkflowQueries.WorkQueueFilter filter) => filter switch
    {
        WorkflowQueries.WorkQueueFilter.All => "Alle",
        WorkflowQueries.WorkQueueFilter.DueToday => "Heute zu bearbeiten",
        WorkflowQueries.WorkQueueFilter.Overdue => "Überfällig",
        WorkflowQueries.WorkQueueFilter.PaymentPromises => "Zahlungsversprechen",
        WorkflowQueries.WorkQueueFilter.Disputes => "Streitfälle",
        WorkflowQueries.WorkQueueFilter.Reviews => "Prüffälle",
        _ => filter.ToString()
    };

    /// <summary>Allgemeine Erklärung der Begründung – konkrete Daten ergänzen Aufrufer.</summary>
    public static string Reason(ActionProposal proposal)
    {
        // A null proposal throws ArgumentNullException before any of its fields are read.
        ArgumentNullException.ThrowIfNull(proposal);

        // Only the reasons that need numbers use the proposal's DueDate or DaysOverdue. For an
        // active or overdue payment promise, DueDate is shown minus one day, so a DueDate one day
        // after the promised day displays the promised day itself. A null DueDate flows through
        // FormatDate(DateOnly?) and appears as "–". DaysOverdue goes through Days, which yields
        // "Seit 1 Tag" for one day and "Seit 5 Tagen" for five.
        return proposal.Reason switch
        {
            ActionReason.InvoicePaid => "Rechnung bezahlt – keine Forderungsaktion",
            ActionReason.ClosedWithOpenAmount => "Vorgang abgeschlossen, Rechnung laut Daten aber offen – bitte prüfen",
            ActionReason.MissingFromSource => "Im letzten vollständigen OP-Import nicht mehr enthalten – prüfen (kein Zahlungsnachweis)",
            ActionReason.DisputeOpen => "Streitfall klären – keine Zahlungserinnerung",
            ActionReason.DisputeReviewScheduled => $"Streitfall – Klärung geplant am {FormatDate(proposal.DueDate)}",
            ActionReason.PaymentPromiseActive => $"Zahlungsversprechen läuft bis {FormatDate(proposal.DueDate?.AddDays(-1))}",
            ActionReason.PaymentPromiseOverdue => $"Zahlungsversprechen überfällig (zugesagt bis {FormatDate(proposal.DueDate?.AddDays(-1))})",
            ActionReason.NotYetDue => "Noch nicht fällig",
            ActionReason.DueToday => "Heute fällig – noch nicht überfällig",
            ActionReason.WithinGracePeriod => $"Seit {Days(proposal.DaysOverdue)} überfällig – innerhalb der Kulanz (Erinnerung ab {FormatDate(proposal.DueDate)})",
            ActionReason.FollowUpDue => "Wiedervorlage fällig",
            ActionReason.Overdue => $"Rechnung seit {Days(proposal.DaysOverdue)} überfällig",
            _ => proposal.Reason.ToString()
        };
    }

    /// <summary>Tageszahl formatiert.</summary>
    public static string Days(int days) => days == 1 ? "1 Tag" : days.ToString(CultureInfo.CurrentCulture) + " Tagen";

    /// <summary>Kombinierter, bereinigter Vorgangsstatus.</summary>
    public static string CaseStatus(ReceivableStatus caseStatus, InvoiceStatus invoiceStatus) =>
        caseStatus == ReceivableStatus.Closed && invoiceStatus == InvoiceStatus.Paid
            ? "Abgeschlossen (bezahlt)"
            : For(caseStatus);

    /// <summary>
    /// Formats an amount followed by a space and the currency's Value.
    /// </summary>
    public static string FormatMoney(Money money)
    {
        // A null money argument throws ArgumentNullException instead of producing partial text.
        ArgumentNullException.ThrowIfNull(money);
        // "N2" gives two decimals with culture-specific group separators, so an amount of 1234.5
        // becomes "1.234,50" under a German culture and "1,234.50" under an English one.
        return money.Amount.ToString("N2", CultureInfo.CurrentCulture) + " " + money.Currency.Value;
    }

    /// <summary>
    /// "d" is the current culture's short date pattern, so the shown format changes with the user's
    /// regional settings.
    /// </summary>
    public static string FormatDate(DateOnly date) => date.ToString("d", CultureInfo.CurrentCulture);

    /// <summary>Dateigröße für die Anzeige (KB/MB).</summary>
    public static string FormatFileSize(long bytes) => bytes < 1_048_576
        ? (bytes / 1024.0).ToString("0.0", CultureInfo.CurrentCulture) + " KB"
        : (bytes / 1024.0 / 1024.0).ToString("0.0", CultureInfo.CurrentCulture) + " MB";

    /// <summary>
    /// A missing date shows as an en dash; a present one uses the short date pattern of the
    /// non-nullable overload.
    /// </summary>
    public static string FormatDate(DateOnly? date) =>
        date.HasValue ? FormatDate(date.Value) : "–";

    /// <summary>
    /// Provides the captions for the communication list filters, including the NeedsReview
    /// selection.
    /// </summary>
    public static string For(CommunicationQueries.CommunicationFilter filter) => filter switch
    {
        CommunicationQueries.CommunicationFilter.All => "Alle",
        CommunicationQueries.CommunicationFilter.Unassigned => "Unzugeordnet",
        CommunicationQueries.CommunicationFilter.Assigned => "Zugeordnet",
        CommunicationQueries.CommunicationFilter.Inbound => "Eingehend",
        CommunicationQueries.CommunicationFilter.Outbound => "Ausgehend",
        CommunicationQueries.CommunicationFilter.NeedsReview => "Zu prüfen",
        _ => filter.ToString()
    };

    /// <summary>
    /// Maps the mail direction; the same German words also appear in the Inbound and Outbound
    /// communication filter captions.
    /// </summary>
    public static string For(CommunicationDirection direction) => direction switch
    {
        CommunicationDirection.Inbound => "Eingehend",
        CommunicationDirection.Outbound => "Ausgehend",
        _ => direction.ToString()
    };

    /// <summary>
    /// DeliveryUnknown carries a prompt to check, because the outcome of the send is not known.
    /// </summary>
    public static string For(OutboundDeliveryStatus status) => status switch
    {
        OutboundDeliveryStatus.Sending => "Wird gesendet",
        OutboundDeliveryStatus.Sent => "Versendet",
        OutboundDeliveryStatus.Failed => "Fehlgeschlagen",
        OutboundDeliveryStatus.DeliveryUnknown => "Versand unklar – prüfen",
        _ => status.ToString()
    };

    /// <summary>
    /// For TooLarge and Unreadable the text tells the user to look in the mailbox itself, since the
    /// stored content for these statuses is incomplete or missing.
    /// </summary>
    public static string For(MessageContentStatus status) => status switch
    {
        MessageContentStatus.Complete => "Vollständig",
        MessageContentStatus.Truncated => "Text gekürzt (Größenbegrenzung)",
        MessageContentStatus.TooLarge => "Text zu groß – nicht verarbeitet, bitte im Postfach prüfen",
        MessageContentStatus.Unreadable => "Inhalt nicht lesbar – bitte im Postfach prüfen",
        MessageContentStatus.NoText => "Kein Textinhalt",
        _ => status.ToString()
    };

    /// <summary>
    /// Explains how a received mail was matched to a case. The ambiguous cases and
    /// ThreadSenderNotVerified end with a request to assign the mail manually, while the matching
    /// cases only state the evidence used.
    /// </summary>
    public static string For(MailCorrelationReason reason) => reason switch
    {
        MailCorrelationReason.ReplyToKnownMessage => "Antwort auf eine aus TorroLix versendete E-Mail",
        MailCorrelationReason.InvoiceNumberAndSender => "Rechnungsnummer und Absender passen eindeutig",
        MailCorrelationReason.SenderWithSingleOpenCase => "Absender = Kunde mit genau einem offenen Vorgang",
        MailCorrelationReason.AmbiguousThread => "Verweist auf E-Mails mehrerer Vorgänge – bitte manuell zuordnen",
        MailCorrelationReason.AmbiguousInvoiceNumber => "Mehrere Rechnungen des Absenders genannt – bitte manuell zuordnen",
        MailCorrelationReason.SenderHasMultipleOpenCases => "Absender hat mehrere offene Vorgänge – bitte manuell zuordnen",
        MailCorrelationReason.SenderMatchesMultipleCustomers => "Absenderadresse ist bei mehreren Kunden hinterlegt – bitte manuell zuordnen",
        MailCorrelationReason.UnknownSender => "Absender ist keinem Kunden zugeordnet",
        MailCorrelationReason.NoMatch => "Keine eindeutigen Hinweise",
        MailCorrelationReason.ManualAssignment => "Manuell",
        MailCorrelationReason.ThreadSenderNotVerified => "Antwortbezug, aber Absender ist nicht die Kundenadresse des Vorgangs – bitte prüfen und manuell zuordnen",
        _ => reason.ToString()
    };

    /// <summary>
    /// Maps the stored reason why an outgoing mail failed; ConfirmedNotDelivered is worded as a
    /// user confirmation rather than as a technical error.
    /// </summary>
    public static string For(OutboundFailureReason reason) => reason switch
    {
        OutboundFailureReason.ConnectionFailed => "Server nicht erreichbar",
        OutboundFailureReason.TlsFailure => "Sichere Verbindung (TLS) nicht möglich",
        OutboundFailureReason.AuthenticationFailed => "Anmeldung abgelehnt",
        OutboundFailureReason.AuthenticationMethodNotSupported => "Server unterstützt keine Anmeldung mit Passwort",
        OutboundFailureReason.Rejected => "Vom Server abgelehnt",
        OutboundFailureReason.InvalidConfiguration => "Konfiguration oder Zugangsdaten fehlen",
        OutboundFailureReason.Timeout => "Zeitüberschreitung",
        OutboundFailureReason.ConfirmedNotDelivered => "Als nicht versendet bestätigt",
        _ => reason.ToString()
    };

    /// <summary>Ergebniswörter für Verbindungstest und Operations-eMails.</summary>
    public static string For(EmailEntities.EmailOperationStatus status) => status switch
    {
        EmailEntities.EmailOperationStatus.Success => "erfolgreich",
        EmailEntities.EmailOperationStatus.AuthenticationFailed => "fehlgeschlagen – Anmeldung abgelehnt (Benutzername/Passwort prüfen)",
        EmailEntities.EmailOperationStatus.TlsFailure => "fehlgeschlagen – keine sichere Verbindung (Zertifikat ungültig oder Verschlüsselungsmodus/Port passen nicht)",
        EmailEntities.EmailOperationStatus.ConnectionFailed => "fehlgeschlagen – Server nicht erreichbar (Servername/Port prüfen)",
        EmailEntities.EmailOperationStatus.Timeout => "fehlgeschlagen – Zeitüberschreitung",
        EmailEntities.EmailOperationStatus.ServerRejected => "fehlgeschlagen – vom Server abgelehnt",
        EmailEntities.EmailOperationStatus.InvalidConfiguration => "fehlgeschlagen – Konfiguration unvollständig",
        EmailEntities.EmailOperationStatus.AuthenticationMethodNotSupported => "fehlgeschlagen – der Server erlaubt keine Anmeldung mit Passwort (z. B. nur OAuth; folgt in einer späteren Version)",
        EmailEntities.EmailOperationStatus.MissingCredentials => "nicht möglich – kein Passwort hinterlegt",
        EmailEntities.EmailOperationStatus.ProtocolError => "fehlgeschlagen – unerwartete Antwort des Servers",
        _ => status.ToString()
    };

    /// <summary>Zuordnungsbelegung.</summary>
    public static string AssignmentText(CommunicationAssignmentSource source) => source switch
    {
        CommunicationAssignmentSource.Automatic => "automatisch",
        CommunicationAssignmentSource.Manual => "manuell",
        CommunicationAssignmentSource.Outgoing => "versendet aus dem Vorgang",
        _ => source.ToString()
    };

    /// <summary>
    /// Distinguishes implicit TLS on connect from STARTTLS; any other mode shows its enum name.
    /// </summary>
    public static string For(MailSecurityMode mode) => mode switch
    {
        MailSecurityMode.SslOnConnect => "SSL/TLS (implizit)",
        MailSecurityMode.StartTls => "STARTTLS",
        _ => mode.ToString()
    };

    /// <summary>Art des Entwurfs.</summary>
    public static string For(DraftKind kind) => kind switch
    {
        DraftKind.PaymentReminder => "Zahlungserinnerung",
        DraftKind.General => "Nachricht zum Vorgang",
        _ => kind.ToString()
    };

    /// <summary>
    /// Provider names are returned unchanged as brand names; an unmapped provider shows its enum
    /// name.
    /// </summary>
    public static string For(AiProviderType provider) => provider switch
    {
        AiProviderType.Anthropic => "Anthropic",
        AiProviderType.OpenAI => "OpenAI",
        _ => provider.ToString()
    };

    /// <summary>
    /// Maps the intent detected in a customer message; Unknown reads as "not clear" rather than as
    /// an error.
    /// </summary>
    public static string For(CommunicationIntent intent) => intent switch
    {
        CommunicationIntent.PaymentPromised => "Zahlungsankündigung",
        CommunicationIntent.AlreadyPaid => "Bereits bezahlt (laut Kunde)",
        CommunicationIntent.InvoiceMissing => "Rechnung liegt nicht vor",
        CommunicationIntent.InvoiceDispute => "Beanstandung der Rechnung",
        CommunicationIntent.PurchaseOrderMissing => "Bestellnummer fehlt",
        CommunicationIntent.PartialPaymentRequested => "Bitte um Teilzahlung",
        CommunicationIntent.ContactChanged => "Kontaktdaten geändert",
        CommunicationIntent.GeneralQuestion => "Allgemeine Frage",
        CommunicationIntent.Unknown => "Nicht eindeutig",
        _ => intent.ToString()
    };

    /// <summary>
    /// Maps the action proposed by an AI review into a German instruction for the user.
    /// </summary>
    public static string For(AiReviewAction action) => action switch
    {
        AiReviewAction.ProposePaymentPromise => "Zahlungsversprechen erfassen",
        AiReviewAction.ProposeDispute => "Streitfall erfassen",
        AiReviewAction.ProposePaymentVerification => "Zahlung in der Buchhaltung prüfen",
        AiReviewAction.ProposeReply => "Antwort vorbereiten",
        AiReviewAction.ProposeReview => "Manuell prüfen",
        AiReviewAction.ReviewOnly => "Nur prüfen",
        _ => action.ToString()
    };

    /// <summary>
    /// Superseded asks the user to run a new analysis; Acknowledged means reviewed without any
    /// action on the case.
    /// </summary>
    public static string For(AiQueries.AiReviewStatus status) => status switch
    {
        AiQueries.AiReviewStatus.Pending => "Offen – noch nicht geprüft",
        AiQueries.AiReviewStatus.Accepted => "Übernommen",
        AiQueries.AiReviewStatus.Rejected => "Abgelehnt",
        AiQueries.AiReviewStatus.Superseded => "Veraltet – bitte neu analysieren",
        AiQueries.AiReviewStatus.Acknowledged => "Geprüft – ohne Vorgangsaktion",
        _ => status.ToString()
    };

    /// <summary>Verständlicher deutscher Text für ein strukturiertes KI-Ergebnis.</summary>
    public static string For(AiQueries.AiCallStatus status) => status switch
    {
        AiQueries.AiCallStatus.Success => "Verbindung erfolgreich",
        AiQueries.AiCallStatus.AuthenticationFailed => "Der API-Key wurde vom Anbieter abgelehnt (ungültig, abgelaufen oder ohne Berechtigung)",
        AiQueries.AiCallStatus.RateLimited => "Nutzungslimit oder Guthaben beim Anbieter erschöpft – bitte später erneut versuchen oder das Konto beim Anbieter prüfen",
        AiQueries.AiCallStatus.Timeout => "Zeitüberschreitung – der Anbieter hat nicht rechtzeitig geantwortet",
        AiQueries.AiCallStatus.ProviderUnavailable => "Der Anbieter ist vorübergehend nicht verfügbar",
        AiQueries.AiCallStatus.InvalidRequest => "Die Anfrage wurde vom Anbieter abgelehnt",
        AiQueries.AiCallStatus.InvalidResponse => "Die Antwort des Anbieters war unbrauchbar und wurde verworfen",
        AiQueries.AiCallStatus.NetworkError => "Keine Verbindung zum Anbieter (Netzwerk, Proxy oder Firewall prüfen)",
        AiQueries.AiCallStatus.UnsupportedConfiguration => "Das von TorroLix verwendete Modell ist für diesen Key nicht verfügbar",
        _ => "Unbekannter Fehler"
    };

    /// <summary>Prozentanzeige eines 0–1-Werts.</summary>
    public static string Percent(decimal value) => value.ToString("P0", CultureInfo.CurrentCulture);

    /// <summary>
    /// Chooses the unit by size: null reads "Größe unbekannt", values below 1024 are shown as whole
    /// bytes (negative values land here too), values below 1 MiB as KB with no decimals, and
    /// anything larger as MB with one decimal. So 1536 bytes shows "2 KB" because "N0" rounds 1.5,
    /// and 1,572,864 bytes shows "1,5 MB" under a German culture.
    /// </summary>
    public static string FileSize(long? bytes) => bytes switch
    {
        null => "Größe unbekannt",
        < 1024 => bytes.Value.ToString(CultureInfo.CurrentCulture) + " Byte",
        < 1024L * 1024 => (bytes.Value / 1024d).ToString("N0", CultureInfo.CurrentCulture) + " KB",
        _ => (bytes.Value / 1024d / 1024d).ToString("N1", CultureInfo.CurrentCulture) + " MB"
    };

    /// <summary>
    /// ToLocalTime converts any offset, not only UTC, to the machine's local time zone before
    /// formatting. "g" then gives the culture's short date and short time without seconds.
    /// </summary>
    public static string FormatLocal(DateTimeOffset utc) => utc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
}
