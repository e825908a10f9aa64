using TorroLix.Application.Common;
using TorroLix.Application.Common.Persistence;

namespace TorroLix.Application.Ai;

internal static class AiCaseContextLoader
{
    public static async Task<AiCaseContext?> LoadAsync(
        IUnitOfWork unitOfWork,
        Guid? receivableCaseId,
        bool includeCustomer = false,
        CancellationToken cancellationToken = default)
    {
        // Without a case id there is nothing to load, and no context is returned.
        if (receivableCaseId is not { } caseId)
        {
            return null;
        }

        var receivableCase = await unitOfWork.Receivables.GetByIdAsync(caseId, cancellationToken).ConfigureAwait(false);

        // A missing case or a case without an invoice gives no context instead of failing.
        var invoice = receivableCase?.InvoiceId is { } invoiceId
            ? await unitOfWork.Invoices.GetByIdAsync(invoiceId, cancellationToken).ConfigureAwait(false)
            : null;
        if (receivableCase is null || invoice is null)
        {
            return null;
        }

        // The customer is loaded only on request and only when the invoice names one; otherwise it
        // stays null.
        var customer = includeCustomer && invoice?.CustomerId is { } customerId
            ? await unitOfWork.Customers.GetByIdAsync(customerId, cancellationToken).ConfigureAwait(false)
            : null;

        return new AiCaseContext(
            invoice.InvoiceNumber, invoice.OpenAmount.Amount, invoice.Currency.Value, invoice.DueDate,
            receivableCase.Status, receivableCase.PausedUntil, invoice.MissingFromSourceSinceUtc.HasValue, customer?.Name);
    }
}
