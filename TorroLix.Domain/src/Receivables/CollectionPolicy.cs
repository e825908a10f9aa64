using TorroLix.Domain.Invoices;

namespace TorroLix.Domain.Receivables;

/// <summary>
/// Ob und warum das Mahnen eines Vorgangs gesperrt ist: bezahlte Rechnung, abgeschlossener Vorgang,
/// Streitfall oder ein Zahlungsversprechen, dessen Pausentermin noch nicht abgelaufen ist.
/// </summary>
public static class CollectionPolicy
{
    /// <summary>Die erste zutreffende Sperre in dieser Reihenfolge, sonst <see langword="null"/>.</summary>
    public static CollectionBlockReason? GetBlockReason(
        InvoiceStatus invoiceStatus, ReceivableStatus caseStatus, DateOnly? pausedUntil, DateOnly today)
    {
        if (invoiceStatus == InvoiceStatus.Paid)
            return CollectionBlockReason.InvoicePaid;
        if (caseStatus == ReceivableStatus.Closed)
            return CollectionBlockReason.CaseClosed;
        if (caseStatus == ReceivableStatus.Disputed)
            return CollectionBlockReason.Disputed;
        // Die Sperre gilt bis einschließlich zum Pausentermin.
        if (caseStatus == ReceivableStatus.PaymentPromised && pausedUntil is { } until && today <= until)
            return CollectionBlockReason.PaymentPromiseActive;
        return null;
    }

    public static CollectionBlockReason? GetBlockReason(Invoice invoice, ReceivableCase receivableCase, DateOnly today)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        ArgumentNullException.ThrowIfNull(receivableCase);
        return GetBlockReason(invoice.Status, receivableCase.Status, receivableCase.PausedUntil, today);
    }
}
