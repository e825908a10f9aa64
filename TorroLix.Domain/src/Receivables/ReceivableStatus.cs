/*
 * The four states a receivable case can be in, each numbered from 1.
 */
namespace TorroLix.Domain.Receivables;

public enum ReceivableStatus
{
    Active = 1,
    Disputed = 2,
    PaymentPromised = 3,
    Closed = 4
}
