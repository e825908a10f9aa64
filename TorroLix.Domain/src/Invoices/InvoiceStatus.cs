/*
 * An invoice is either Open or Paid. No other member exists.
 */
namespace TorroLix.Domain.Invoices;

public enum InvoiceStatus
{
    Open = 1,
    Paid = 2
}
