/*
 * Pins the order in which CollectionPolicy reports why collection is blocked, and how long a
 * payment promise keeps blocking. Each row also passes a promise date three days ahead, which
 * loses to a paid invoice, a closed case and a dispute.
 */
using TorroLix.Domain.Invoices;
using TorroLix.Domain.Receivables;

namespace TorroLix.Tests.Domain;

public class CollectionPolicyTests
{
    private static readonly DateOnly Today = new(2026, 12, 1);

    /// <summary>
    /// A paid invoice outranks an open dispute, so the invoice status is checked before the case
    /// status.
    /// </summary>
    [Theory]
    [InlineData(InvoiceStatus.Paid, ReceivableStatus.Disputed, CollectionBlockReason.InvoicePaid)]
    [InlineData(InvoiceStatus.Open, ReceivableStatus.Closed, CollectionBlockReason.CaseClosed)]
    [InlineData(InvoiceStatus.Open, ReceivableStatus.Disputed, CollectionBlockReason.Disputed)]
    public void First_block_reason_wins(InvoiceStatus invoice, ReceivableStatus status, CollectionBlockReason expected)
        => Assert.Equal(expected, CollectionPolicy.GetBlockReason(invoice, status, Today.AddDays(3), Today));

    [Fact]
    public void Promise_blocks_through_its_date_only()
    {
        Assert.Equal(CollectionBlockReason.PaymentPromiseActive,
            CollectionPolicy.GetBlockReason(InvoiceStatus.Open, ReceivableStatus.PaymentPromised, Today, Today));
        // A promise that ended yesterday no longer blocks, even though the status still says
        // PaymentPromised.
        Assert.Null(CollectionPolicy.GetBlockReason(InvoiceStatus.Open, ReceivableStatus.PaymentPromised, Today.AddDays(-1), Today));
        // An active case with no promise date has no block reason at all.
        Assert.Null(CollectionPolicy.GetBlockReason(InvoiceStatus.Open, ReceivableStatus.Active, null, Today));
    }
}
