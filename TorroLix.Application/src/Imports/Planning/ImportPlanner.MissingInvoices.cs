/*
 * Flags open invoices of this source that no snapshot row identified. Each one becomes a planned
 * missing invoice plus a preview row that needs review, noting whether it was already marked
 * before. It relies on _identifiedInvoices being filled before this runs, and on _input holding
 * the source's customers and invoices.
 */
using TorroLix.Domain.Invoices;

namespace TorroLix.Application.Imports.Planning;

internal static partial class ImportPlanner
{
    private sealed partial class PlanningRun
    {
        /// <summary>
        /// Phase 4 of a complete snapshot: every open invoice of this source that no row identified is
        /// only marked for review, never changed in status.
        /// </summary>
        private void DetectMissingInvoices()
        {
            // Customer names by id for the preview rows; ToDictionary throws if two customers
            // share an Id.
            var customerNames = _input.Customers.ToDictionary(c => c.Id, c => c.Name);
            // Paid or otherwise non-open invoices are skipped. Ordinal order of invoice numbers
            // keeps the preview stable, e.g. "R-10" sorts before "R-9".
            foreach (var invoice in _input.Invoices
                         .Where(i => i.Status == InvoiceStatus.Open && !_identifiedInvoices.Contains(i.Id))
                         .OrderBy(i => i.InvoiceNumber, StringComparer.Ordinal))
            {
                // An existing mark changes only the flag and the message; the invoice is listed
                // either way.
                var alreadyMarked = invoice.MissingFromSourceSinceUtc.HasValue;
                _missing.Add(new PlannedMissingInvoice(invoice.Id, alreadyMarked));
                // Customers missing from the lookup are shown as "–" instead of failing.
                _previewRows.Add(new ImportPreviewRow
                {
                    CustomerName = customerNames.TryGetValue(invoice.CustomerId, out var name) ? name : "–",
                    InvoiceNumber = invoice.InvoiceNumber,
                    DueDate = invoice.DueDate,
                    OpenAmount = invoice.OpenAmount.Amount,
                    Currency = invoice.Currency.Value,
                    Action = ImportRowAction.MissingFromSnapshot,
                    CustomerAction = ImportCustomerAction.None,
                    Message = alreadyMarked
                        ? "Weiterhin nicht im vollständigen OP-Bestand enthalten – bitte prüfen."
                        : "Nicht im vollständigen OP-Bestand enthalten – wird zur Prüfung markiert; Status bleibt unverändert.",
                    RequiresReview = true
                });
            }
        }
    }
}
