/*
 * Four reasons collection is blocked. OutboundBlockReason numbers the same names differently.
 */
namespace TorroLix.Domain.Receivables;

public enum CollectionBlockReason
{
    InvoicePaid = 1,
    CaseClosed = 2,
    Disputed = 3,
    PaymentPromiseActive = 4
}
