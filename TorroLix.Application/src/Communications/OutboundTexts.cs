/*
 * Builds the German subject and body of outbound drafts from an invoice. Payment reminders get a
 * complete text with the invoice number, an optional invoice date, the due date and the open
 * amount, while every other kind gets only a greeting to be continued. Dates and amounts use the
 * de-DE culture.
 */
using System.Globalization;
using TorroLix.Domain.Communications;
using TorroLix.Domain.Invoices;

namespace TorroLix.Application.Communications;

public static class OutboundTexts
{
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>Der Betreff: deterministisch aus Entwurfstyp und Rechnungsnummer — bewusst ohne Kundendaten.</summary>
    public static string Subject(DraftKind kind, string invoiceNumber)
        => kind == DraftKind.PaymentReminder
            ? $"Zahlungserinnerung zur Rechnung {invoiceNumber}"
            : $"Ihre Rechnung {invoiceNumber}";

    /// <summary>Der Text – die einzige, verbindliche Fassung des Entwurfs.</summary>
    public static string Body(DraftKind kind, Invoice invoice)
    {
        ArgumentNullException.ThrowIfNull(invoice);

        if (kind != DraftKind.PaymentReminder)
        {
            return "Guten Tag,\n\n";
        }

        // The date clause is left out entirely when the invoice has no invoice date, rather than
        // being replaced by a placeholder.
        var invoiceDate = invoice.InvoiceDate.HasValue
            ? $" vom {invoice.InvoiceDate.Value.ToString("dd.MM.yyyy", German)}"
            : string.Empty;

        return string.Join(
            '\n',
            "Guten Tag,",
            string.Empty,
            $"nach unseren Unterlagen ist die Rechnung {invoice.InvoiceNumber}{invoiceDate}, fällig am {invoice.DueDate.ToString("dd.MM.yyyy", German)}, noch mit {Amount(invoice.OpenAmount.Amount, invoice.Currency.Value)} offen.",
            string.Empty,
            "Sollten Sie die Zahlung bereits veranlasst haben, betrachten Sie diese Nachricht bitte als gegenstandslos. Andernfalls bitten wir um Ausgleich des offenen Betrags. Bei Rückfragen antworten Sie gern auf diese E-Mail.");
    }

    /// <summary>
    /// For example, 1234.5 with currency EUR gives "1.234,50 EUR", with thousands separators and
    /// two decimals.
    /// </summary>
    private static string Amount(decimal amount, string currency)
        => amount.ToString("N2", German) + " " + currency;
}
