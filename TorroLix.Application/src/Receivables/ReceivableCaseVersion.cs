using System.Globalization;
using System.Text;
using TorroLix.Domain.Invoices;
using TorroLix.Domain.Receivables;

namespace TorroLix.Application.Receivables;

/// <summary>
/// Fingerprint des veränderlichen Teils des Bearbeitungsstands: der Ist-Stand der Rechnung
/// (Status, offener Betrag, Währung, Fälligkeit, Fehlt-in-Quelle-Zeitpunkt), der Ist-Stand des
/// Vorgangs (Status, Pause, letzte Änderung, Anzahl der Ereignisse) und die offenen
/// Wiedervorlagen. Zeitmarken werden in Ticks eingebracht.
/// </summary>
/// <param name="Fingerprint">Der unveränderliche Text der Kennung.</param>
public sealed record ReceivableCaseVersion(string Fingerprint)
{
    /// <summary>Bestimmt die Kennung aus Rechnung und Vorgang.</summary>
    /// <exception cref="ArgumentNullException">Eines der Objekte fehlt.</exception>
    /// <exception cref="ArgumentException">Rechnung und Vorgang gehören nicht zusammen.</exception>
    public static ReceivableCaseVersion Of(Invoice invoice, ReceivableCase receivableCase)
    {
        // A null argument throws here. The fingerprint cannot be built without both objects.
        ArgumentNullException.ThrowIfNull(invoice);
        ArgumentNullException.ThrowIfNull(receivableCase);

        // Building a fingerprint from an unrelated invoice would mix two cases' state, so the
        // pairing is checked first.
        if (invoice.Id != receivableCase.InvoiceId)
        {
            throw new ArgumentException("Rechnung und Vorgang gehören nicht zusammen.", nameof(receivableCase));
        }

        // The invariant culture keeps the text identical across machines and cultures. Otherwise a
        // decimal comma against a decimal point could make equal states compare as different.
        var builder = new StringBuilder(256);
        var culture = CultureInfo.InvariantCulture;

        // Der Vorgang.
        builder.Append(culture, $"case:{receivableCase.Id:N}|{(int)receivableCase.Status}|{Date(receivableCase.PausedUntil)}");
        // The event count changes when an event is added even if the other fields come out the
        // same. The UTC ticks capture changes down to a single tick.
        builder.Append(culture, $"|{receivableCase.UpdatedAtUtc.UtcTicks}|{receivableCase.Events.Count}");

        // Die Rechnung mit ihrem Betriebszustand.
        builder.Append(culture, $";invoice:{invoice.Id:N}|{(int)invoice.Status}|{invoice.OpenAmount.Amount.ToString(culture)}");
        // A null missing-since time becomes "-". This keeps "never missing" distinct from any tick
        // value, and the field count stays fixed.
        builder.Append(culture, $"|{invoice.Currency}|{Date(invoice.DueDate)}|{invoice.MissingFromSourceSinceUtc?.UtcTicks.ToString(culture) ?? "-"}");

        // Die offenen Wiedervorlagen, nach Kennung, damit die Reihenfolge des Lesens keine
        // Rolle spielt.
        builder.Append(";followups:");
        // Only open follow-ups take part, sorted by id. Completing one removes it from the text,
        // and reading order cannot change the result.
        foreach (var followUp in receivableCase.FollowUps.Where(f => f.IsOpen).OrderBy(f => f.Id))
        {
            // Every entry ends with a comma, so two open follow-ups produce "a|r|d,b|r|d,". No
            // open follow-ups leave the text ending in "followups:".
            builder.Append(culture, $"{followUp.Id:N}|{(int)followUp.Reason}|{Date(followUp.DueDate)},");
        }

        return new ReceivableCaseVersion(builder.ToString());
    }

    /// <summary>
    /// A missing date is written as "-", and a present one as year-month-day with fixed digits, so
    /// dates compare exactly as text.
    /// </summary>
    private static string Date(DateOnly? date)
        => date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "-";
}
