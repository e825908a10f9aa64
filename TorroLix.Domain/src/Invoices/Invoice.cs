using TorroLix.Domain.Common;

namespace TorroLix.Domain.Invoices;

/// <summary>
/// Importierte offene Rechnung eines Kunden (es gibt keine manuelle Rechnungserfassung).
/// Zahlungsbedingungen sind bewusst NICHT Teil des Rechnungsdatensatzes.
/// </summary>
/// <remarks>
/// Identität ist <see cref="Id"/> allein; Wertgleichheit ist absichtlich nicht verfügbar.
/// Das Aggregat interpretiert den optionalen Quellstatus nicht.
/// </remarks>
public sealed class Invoice
{
    public const int InvoiceNumberMaxLength = 64;
    public const int ExternalIdMaxLength = 100;
    public const int SourceStatusMaxLength = 100;

    private decimal _originalAmount;
    private decimal _openAmount;

    private Invoice() { }

    /// <summary>Internes technisches Primärschlüssel-Attribut, kein Geschäftsbegriff.</summary>
    public Guid Id { get; private set; }

    /// <summary>Kunde, an den die Rechnung gerichtet ist.</summary>
    public Guid CustomerId { get; private set; }

    public string InvoiceNumber { get; private set; } = string.Empty;

    /// <summary>Schlüssel der Quelle; null ohne Quelle.</summary>
    public string ExternalSourceKey { get; private set; }

    /// <summary>Externe Rechnungs-ID; eine gesetzte ist nie leer und nie länger als <see cref="ExternalIdMaxLength"/> Zeichen.</summary>
    public string ExternalInvoiceId { get; private set; }

    /// <summary>Quellreferenz als Wertobjekt (Quelle und externe ID).</summary>
    public ExternalReference ExternalReference => ExternalReference.FromStored(ExternalSourceKey, ExternalInvoiceId);

    public DateOnly? InvoiceDate { get; private set; }

    public DateOnly DueDate { get; private set; }

    public Money OriginalAmount => new(_originalAmount, Currency);

    public Money OpenAmount => new(_openAmount, Currency);

    /// <summary>
    /// true, solange der Ursprungsbetrag aus dem offenen Betrag übernommen ist, weil er beim Import fehlte.
    /// Eine Bestätigung über <see cref="ConfirmOriginalAmount"/> beendet die Ableitung endgültig.
    /// </summary>
    public bool OriginalAmountIsDerived { get; private set; }

    public CurrencyCode Currency { get; private set; } = CurrencyCode.Euro;

    public InvoiceStatus Status { get; private set; }

    /// <summary>Optionaler Quellstatus eines importierten Satzes oder null ohne Angabe.</summary>
    public string SourceStatus { get; private set; }

    /// <summary>Zeitpunkt (UTC), seit dem die Rechnung in der Quelle fehlt, oder null.</summary>
    public DateTimeOffset? MissingFromSourceSinceUtc { get; private set; }

    public bool IsPaid => Status == InvoiceStatus.Paid;

    public DateTimeOffset CreatedAtUtc { get; private set; }

    public DateTimeOffset UpdatedAtUtc { get; private set; }

    /// <summary>
    /// Fabrik mit Quellreferenz als Wertobjekt (optional) und Pflicht-Ursprungsbetrag.
    /// </summary>
    public static Invoice Create(
        Guid customerId, string invoiceNumber, ExternalReference externalReference,
        DateOnly? invoiceDate, DateOnly dueDate,
        Money originalAmount, Money openAmount,
        DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(originalAmount);
        // A null reference yields both a null source and a null external ID; the source status is
        // always null on this path.
        return Create(customerId, invoiceNumber, externalReference is null ? null : SourceKey.Create(externalReference.SourceKey),
            externalReference?.ExternalId, invoiceDate, dueDate, originalAmount, openAmount, null, nowUtc);
    }

    /// <summary>
    /// Erstellt eine importierte offene Rechnung: Ursprungsbetrag und offener Betrag
    /// sind getrennte Importwerte; fehlt der Ursprungsbetrag, wird der offene Betrag übernommen und
    /// als abgeleitet (<see cref="OriginalAmountIsDerived"/>) markiert — ein späterer Import kann ihn bestätigen.
    /// <paramref name="source"/> null bedeutet: keine Quelle und keine externe Rechnungs-ID.
    /// </summary>
    public static Invoice Create(
        Guid customerId, string invoiceNumber, SourceKey source, string externalInvoiceId,
        DateOnly? invoiceDate, DateOnly dueDate,
        Money originalAmount, Money openAmount,
        string sourceStatus, DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(openAmount);
        Guard.Utc(nowUtc);

        // A missing original amount falls back to the open amount, so both currency and sign
        // checks then run on the same value; OriginalAmountIsDerived below records that fallback.
        var recorded = originalAmount ?? openAmount;
        if (recorded.Currency != openAmount.Currency)
            throw new DomainRuleViolationException("Ursprungsbetrag und offener Betrag müssen dieselbe Währung haben.");
        if (recorded.IsNegative || openAmount.IsNegative)
            throw new DomainRuleViolationException("Rechnungsbeträge dürfen nicht negativ sein.");
        EnsureDateOrder(invoiceDate, dueDate);

        string normalizedExternalId = null;
        // A blank or whitespace external ID is treated as absent and stored as null, so it needs
        // no source; only a real ID demands one.
        if (!string.IsNullOrWhiteSpace(externalInvoiceId))
        {
            if (source is null)
                throw new DomainRuleViolationException("Eine externe Rechnungs-ID erfordert eine Quelle.");
            normalizedExternalId = ExternalReference.Create(source, externalInvoiceId)
                .EnsureIdMaxLength(ExternalIdMaxLength, "Die externe Rechnungs-ID")
                .ExternalId;
        }

        return new Invoice
        {
            Id = Guard.NewId(nowUtc),
            CustomerId = Guard.RequiredId(customerId, "Der Kunde der Rechnung"),
            InvoiceNumber = Guard.RequiredText(invoiceNumber, InvoiceNumberMaxLength, "Die Rechnungsnummer"),
            ExternalSourceKey = source?.Value,
            ExternalInvoiceId = normalizedExternalId,
            InvoiceDate = invoiceDate,
            DueDate = dueDate,
            Currency = openAmount.Currency,
            _originalAmount = recorded.Amount,
            _openAmount = openAmount.Amount,
            OriginalAmountIsDerived = originalAmount is null,
            Status = openAmount.IsZero ? InvoiceStatus.Paid : InvoiceStatus.Open,
            SourceStatus = Guard.OptionalText(sourceStatus, SourceStatusMaxLength, "Der Quellstatus"),
            CreatedAtUtc = nowUtc,
            UpdatedAtUtc = nowUtc
        };
    }

    /// <summary>Markiert die Rechnung als bezahlt; der offene Betrag wird 0, ein Fehlen in der Quelle wird gelöscht.</summary>
    public void MarkPaid(DateTimeOffset nowUtc)
    {
        Guard.Utc(nowUtc);
        if (IsPaid)
            throw new DomainRuleViolationException("Die Rechnung ist bereits als bezahlt markiert.");

        _openAmount = 0m;
        Status = InvoiceStatus.Paid;
        // Paying clears the missing mark, since a paid invoice no longer needs to be found in the
        // source.
        MissingFromSourceSinceUtc = null;
        UpdatedAtUtc = nowUtc;
    }

    /// <summary>
    /// Aktualisiert den verbleibenden offenen Betrag; er muss größer als 0 sein.
    /// Gleicher Wert wird verworfen. Eine bezahlte Rechnung wird nicht wieder geöffnet.
    /// </summary>
    public bool ChangeOpenAmount(Money openAmount, DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(openAmount);
        Guard.Utc(nowUtc);
        EnsureSameCurrency(openAmount);

        if (IsPaid)
            throw new DomainRuleViolationException("Eine bezahlte Rechnung wird nicht wieder geöffnet.");
        // Zero is rejected here because reaching zero must go through MarkPaid, which also sets
        // the status and clears the missing-from-source mark.
        if (openAmount.IsNegative || openAmount.IsZero)
            throw new DomainRuleViolationException("Der offene Betrag muss größer als 0 sein; vollständige Zahlung über „bezahlt“ erfassen.");
        // Returning false on an unchanged amount leaves UpdatedAtUtc untouched, so callers can
        // count real changes.
        if (openAmount.Amount == _openAmount)
            return false;

        _openAmount = openAmount.Amount;
        UpdatedAtUtc = nowUtc;
        return true;
    }

    /// <summary>
    /// Bestätigt den Ursprungsbetrag: ein abgeleiteter Ursprungsbetrag wird ersetzt und
    /// <see cref="OriginalAmountIsDerived"/> endet. Ein bereits bestätigter Betrag wird nicht überschrieben;
    /// gleicher Wert wird verworfen, ein anderer Wert abgelehnt.
    /// </summary>
    public bool ConfirmOriginalAmount(Money originalAmount, DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(originalAmount);
        Guard.Utc(nowUtc);
        EnsureSameCurrency(originalAmount);
        if (originalAmount.IsNegative)
            throw new DomainRuleViolationException("Rechnungsbeträge dürfen nicht negativ sein.");

        // Once confirmed, the original amount is fixed: repeating the same value is a no-op, any
        // different value throws.
        if (!OriginalAmountIsDerived)
        {
            if (originalAmount.Amount != _originalAmount)
                throw new DomainRuleViolationException("Ein ausdrücklich erfasster Ursprungsbetrag wird nicht überschrieben.");
            return false;
        }

        _originalAmount = originalAmount.Amount;
        OriginalAmountIsDerived = false;
        UpdatedAtUtc = nowUtc;
        return true;
    }

    /// <summary>Aktualisiert Rechnungs- und Fälligkeitsdatum; ohne Rechnungsdatum bleibt das bisherige. Gleiche Werte werden verworfen.</summary>
    public bool ChangeDates(DateOnly? invoiceDate, DateOnly dueDate, DateTimeOffset nowUtc)
    {
        Guard.Utc(nowUtc);
        // A null invoice date keeps the stored one, so an import without an invoice date never
        // erases it; the order check then runs against the kept date.
        var appliedInvoiceDate = invoiceDate ?? InvoiceDate;
        EnsureDateOrder(appliedInvoiceDate, dueDate);
        // Compared after the merge, so a null invoice date together with the same due date counts
        // as unchanged.
        if (appliedInvoiceDate == InvoiceDate && dueDate == DueDate)
            return false;

        InvoiceDate = appliedInvoiceDate;
        DueDate = dueDate;
        UpdatedAtUtc = nowUtc;
        return true;
    }

    /// <summary>Aktualisiert die Rechnungsnummer; gleicher Wert wird verworfen.</summary>
    public bool ChangeInvoiceNumber(string invoiceNumber, DateTimeOffset nowUtc)
    {
        Guard.Utc(nowUtc);
        var normalizedInvoiceNumber = Guard.RequiredText(invoiceNumber, InvoiceNumberMaxLength, "Die Rechnungsnummer");
        if (string.Equals(normalizedInvoiceNumber, InvoiceNumber, StringComparison.Ordinal))
            return false;

        InvoiceNumber = normalizedInvoiceNumber;
        UpdatedAtUtc = nowUtc;
        return true;
    }

    /// <summary>Aktualisiert den Quellstatus; gleicher Wert wird verworfen.</summary>
    public bool ChangeSourceStatus(string sourceStatus, DateTimeOffset nowUtc)
    {
        Guard.Utc(nowUtc);
        var normalizedStatus = Guard.OptionalText(sourceStatus, SourceStatusMaxLength, "Der Quellstatus");
        if (string.Equals(normalizedStatus, SourceStatus, StringComparison.Ordinal))
            return false;

        SourceStatus = normalizedStatus;
        UpdatedAtUtc = nowUtc;
        return true;
    }

    /// <summary>Vermerkt, dass die Rechnung in der Quelle fehlt; ein bestehender Vermerk behält seinen ersten Zeitpunkt.</summary>
    public bool MarkMissingFromSource(DateTimeOffset nowUtc)
    {
        Guard.Utc(nowUtc);
        // Keeps the first missing timestamp, so repeated missing imports do not move it forward.
        if (MissingFromSourceSinceUtc.HasValue)
            return false;
        MissingFromSourceSinceUtc = nowUtc;
        UpdatedAtUtc = nowUtc;
        return true;
    }

    /// <summary>Erneutes Auftreten in der Quelle löscht den Vermerk.</summary>
    public bool MarkPresentInSource(DateTimeOffset nowUtc)
    {
        Guard.Utc(nowUtc);
        if (MissingFromSourceSinceUtc is null)
            return false;
        MissingFromSourceSinceUtc = null;
        UpdatedAtUtc = nowUtc;
        return true;
    }

    /// <summary>
    /// Leitet die Überfälligkeitstage an einem übergebenen Anzeigestichtag ab (expliziter Aufruf, keine Eigenschaft).
    /// 0 für bezahlte Rechnungen und ohne Verzug; sonst je ein Tag pro abgelaufenem Kalendertag.
    /// </summary>
    public int GetDaysOverdue(DateOnly today) =>
        IsPaid ? 0 : DueDates.DaysOverdue(DueDate, today);

    private static void EnsureDateOrder(DateOnly? invoiceDate, DateOnly dueDate)
    {
        // Only a present invoice date is checked; an invoice date equal to the due date is
        // allowed.
        if (invoiceDate is { } date && date > dueDate)
            throw new DomainRuleViolationException("Das Rechnungsdatum darf nicht nach dem Fälligkeitsdatum liegen.");
    }

    private void EnsureSameCurrency(Money amount)
    {
        // Currency is fixed at creation; every later amount must match it, so amounts are stored
        // as bare decimals beside one currency.
        if (amount.Currency != Currency)
            throw new DomainRuleViolationException("Die Währung einer Rechnung kann nicht geändert werden.");
    }
}
