using TorroLix.Domain.Receivables;

namespace TorroLix.Domain.Communications;

/// <summary>
/// Eine eingehende E-Mail mit dem, was die Zuordnung von ihr braucht: dem Absender,
/// den Header-Verweisen, dem Betreff und dem Text.
/// </summary>
public sealed record MailCorrelationInput(
    string? SenderAddress,
    IReadOnlyCollection<string> ReferencedMessageIds,
    string? Subject,
    string? Body);

/// <summary>
/// Ordnet eine eingehende E-Mail einem Zuordnungsvorgang zu — <strong>nur wenn der
/// Absender bekannt und eindeutig ist</strong>.
/// </summary>
/// <remarks>
/// <para>Die Reihenfolge der Prüfungen:</para>
/// <list type="number">
/// <item>
///   Antwortet die Mail genau einer unserer Nachrichten, entscheidet diese Verbindung —
///   aber nur, wenn der Absender eindeutig dem Kunden dieses Vorgangs gehört.
/// </item>
/// <item>
///   Ohne Verbindung muss der Absender bekannt sein; Rechnungsnummern aus Betreff und
///   Text werden nur unter den Vorgängen seiner Kunden gesucht.
/// </item>
/// <item>
///   Hilft die Nummer nicht, wird nur bei genau einem Kunden mit genau einem offenen
///   Vorgang zugeordnet.
/// </item>
/// </list>
/// </remarks>
public static class MailCorrelator
{
    /// <summary>
    /// Returns exactly one outcome per mail; a case id is set only for AssignedExact, every other
    /// path goes through Unassigned with a null case.
    /// </summary>
    public static MailCorrelationResult Correlate(MailCorrelationInput input, MailCorrelationDirectory directory)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(directory);

        // A missing or unparseable sender yields no customers, so the thread check below can never
        // verify it and the content steps end at UnknownSender.
        var sender = EmailAddresses.TryNormalize(input.SenderAddress);
        IReadOnlyList<Guid> customers = sender is null
            ? Array.Empty<Guid>()
            : directory.CustomersWithEmail(sender);

        // 1. Unsere Nachricht im Verlauf. Die Verknüpfung allein genügt nicht: der
        //    Absender muss eindeutig dem Kunden des Vorgangs gehören.
        var threaded = input.ReferencedMessageIds
            .Select(directory.CaseOfOutgoingMessage)
            .OfType<Guid>()
            .Distinct()
            .ToList();

        // Message ids that map to no case are dropped and duplicates collapse, so three references
        // to one of our mails still count as a single thread.
        if (threaded.Count == 1)
        {
            // Ein Vorgang, ein Kunde: kommt der Absender aus einer anderen Akte als
            // unsere Nachricht, wird nicht zugeordnet.
            return
                customers is [var claimant]
                && directory.CustomerOfCase(threaded[0]) == claimant
                    ? new MailCorrelationResult(MailCorrelationOutcome.AssignedExact, MailCorrelationReason.ReplyToKnownMessage, 1, threaded[0])
                    : Unassigned(MailCorrelationOutcome.Unassigned, MailCorrelationReason.ThreadSenderNotVerified, 1);
        }

        // Once any of our messages is referenced, the later sender and content steps are never
        // reached, whatever the outcome here.
        if (threaded.Count > 1)
        {
            // Eine Mail, die zwei unserer Nachrichten verbindet, tut das nie in gutem Glauben.
            return Unassigned(MailCorrelationOutcome.Ambiguous, MailCorrelationReason.AmbiguousThread, threaded.Count);
        }

        // 2. Absender. Unbekannt, so wird diese Mail gar nicht gelesen: was Dritte
        //    schreiben, ist nicht vertrauenswürdiger, nur weil eine Nummer im Text steht.
        if (customers.Count == 0)
        {
            return Unassigned(
                MailCorrelationOutcome.Unassigned,
                MailCorrelationReason.UnknownSender,
                candidates: 0);
        }

        // 3. Inhalt. Gesucht wird nur unter den Vorgängen der Kunden dieses Absenders.
        var tokens = InvoiceNumberTokens.Extract($"{input.Subject}\n{input.Body}");
        // Candidates span all customers sharing this address, so an invoice number can still
        // single out one case even when the sender is ambiguous.
        var candidates = customers
            .SelectMany(directory.CasesOf)
            .ToList();

        // Cases whose invoice number yields no key never match, and a number mentioned twice still
        // counts once because ids are made distinct.
        var byNumber = candidates
            .Where(c => InvoiceNumberTokens.KeyOf(c.InvoiceNumber) is { } key && tokens.Contains(key))
            .Select(c => c.ReceivableCaseId)
            .Distinct()
            .ToList();

        // Example: tokens {A, B} where only A belongs to one of this sender's cases gives exactly
        // one hit and an exact assignment.
        if (byNumber.Count == 1)
        {
            return new MailCorrelationResult(MailCorrelationOutcome.AssignedExact, MailCorrelationReason.InvoiceNumberAndSender, 1, byNumber[0]);
        }

        if (byNumber.Count > 1)
        {
            return Unassigned(MailCorrelationOutcome.Ambiguous, MailCorrelationReason.AmbiguousInvoiceNumber, byNumber.Count);
        }

        // 4. Dieser Absender gehört zu mehreren Kunden und die Nummer hilft nicht:
        //    Raten ist hier keine Option.
        if (customers.Count > 1)
        {
            return Unassigned(
                MailCorrelationOutcome.Unassigned,
                MailCorrelationReason.SenderMatchesMultipleCustomers,
                candidates: customers.Count);
        }

        // 5. Dieser Kunde hat genau einen offenen Vorgang — noch einmal: <em>seines</em>
        //    Absenders.
        var openCases = candidates
            .Where(c => c.IsOpen)
            .Select(c => c.ReceivableCaseId)
            .Distinct()
            .ToList();

        // Only reached with exactly one customer; closed cases are ignored, so a customer with one
        // open and five closed cases still gets an assignment.
        return openCases.Count switch
        {
            0 => Unassigned(MailCorrelationOutcome.Unassigned, MailCorrelationReason.NoMatch, 0),
            1 => new MailCorrelationResult(MailCorrelationOutcome.AssignedExact, MailCorrelationReason.SenderWithSingleOpenCase, 1, openCases[0]),
            _ => Unassigned(MailCorrelationOutcome.Unassigned, MailCorrelationReason.SenderHasMultipleOpenCases, openCases.Count)
        };
    }

    /// <summary>
    /// Candidates defaults to zero, so callers that omit it report no candidates.
    /// </summary>
    private static MailCorrelationResult Unassigned(
        MailCorrelationOutcome outcome,
        MailCorrelationReason reason,
        int candidates = 0)
        => new(outcome, reason, candidates, null);
}
