using TorroLix.Application.Common;
using TorroLix.Application.Common.Persistence;

namespace TorroLix.Application.Ai;

internal static class AiCaseContextLoader
{
    public static async Task<AiCaseContext> LoadAsync(
        IUnitOfWork unitOfWork,
        Guid? receivableCaseId,
        bool includeCustomer,
        CancellationToken cancellationToken)
    {
        // Without a case id there is nothing to load, and the empty context is returned.
        if (receivableCaseId is not { } caseId)
        {
            return AiCaseContext.Empty;
        }

        var receivableCase = await unitOfWork.ReceivableCases.GetAsync(caseId, cancellationToken).ConfigureAwait(false);

        // A missing case or a case without an invoice leaves the invoice null instead of failing.
        var invoice = receivableCase?.InvoiceId is { } invoiceId
            ? await unitOfWork.Invoices.GetAsync(invoiceId, cancellationToken).ConfigureAwait(false)
            : null;

        // The customer is loaded only on request and only when the invoice names one; otherwise it
        // stays null.
        var customer = includeCustomer && invoice?.CustomerId is { } customerId
            ? await unitOfWork.Customers.GetAsync(customerId, cancellationToken).ConfigureAwait(false)
            : null;

        return new AiCaseContext(receivableCase, invoice, customer);
    }
}
