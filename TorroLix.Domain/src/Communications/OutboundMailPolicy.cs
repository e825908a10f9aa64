using TorroLix.Domain.Invoices;
using TorroLix.Domain.Receivables;
using TorroLix.Domain.Receivables.Workflow;

namespace TorroLix.Domain.Communications;

/// <summary>
/// Wann wir <em>niemals</em> eine Nachricht versenden — bewusst getrennt von der
/// Empfehlung der nächsten Aktion.
/// </summary>
public static class OutboundMailPolicy
{
    /// <summary>
    /// <c>null</c>, wenn die Nachricht versendet werden darf; sonst der Grund der Sperre.
    /// </summary>
    public static OutboundBlockReason? GetBlockReason(
        DraftKind kind,
        ReceivableWorkflowFacts facts,
        ActionProposal proposal)
    {
        // Paid and closed are checked first because they block every kind of draft, including
        // general messages.
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(proposal);

        if (facts.InvoiceStatus == InvoiceStatus.Paid)
        {
            return OutboundBlockReason.InvoicePaid;
        }

        if (facts.CaseStatus == ReceivableStatus.Closed)
        {
            return OutboundBlockReason.CaseClosed;
        }

        // Allgemeine Nachrichten sind keine Mahnungen: für sie gelten nur die beiden Sperren oben.
        if (kind == DraftKind.General)
        {
            return null;
        }

        // A new DraftKind value fails loudly here instead of slipping through as unblocked.
        if (kind != DraftKind.PaymentReminder)
        {
            throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unbekannte Art des Entwurfs.");
        }

        // Ein verschwundener Beleg ist keine mahnbare Rechnung.
        if (facts.IsMissingFromSource)
        {
            return OutboundBlockReason.MissingFromSource;
        }

        if (facts.CaseStatus == ReceivableStatus.Disputed)
        {
            return OutboundBlockReason.Disputed;
        }

        // While a payment promise is active, only the follow-up on that promise may be sent.
        if (facts.CaseStatus == ReceivableStatus.PaymentPromised
            && proposal.ActionType != ReceivableActionType.FollowUpPaymentPromise)
        {
            return OutboundBlockReason.PaymentPromiseActive;
        }

        // A proposed reminder or promise follow-up may be sent; any other proposed action is blocked
        // as not due.
        return proposal.ActionType switch
        {
            ReceivableActionType.PrepareReminder
            or ReceivableActionType.FollowUpPaymentPromise => null,

            _ => OutboundBlockReason.NotDueForReminder
        };
    }
}
