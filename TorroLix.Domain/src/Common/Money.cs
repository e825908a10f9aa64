/*
 * Holds an amount with its currency, and Add and Subtract return new values only after
 * EnsureSameCurrency has ruled out a null argument or a different currency.
 */
using System.Globalization;

namespace TorroLix.Domain.Common;

/// <summary>
/// Ein Geldbetrag mit Währung.
/// </summary>
/// <remarks>
/// Betrag und Währung gehören zusammen; Beträge in unterschiedlichen Währungen werden
/// nicht verrechnet.
/// </remarks>
public sealed record Money
{
    /// <summary>
    /// Zero and negative amounts are allowed; only a null currency is rejected.
    /// </summary>
    public Money(decimal amount, CurrencyCode currency)
    {
        ArgumentNullException.ThrowIfNull(currency);
        Amount = amount;
        Currency = currency;
    }

    public decimal Amount { get; }
    public CurrencyCode Currency { get; }

    public bool IsZero => Amount == 0m;
    public bool IsNegative => Amount < 0m;

    public static Money Zero(CurrencyCode currency) => new(0m, currency);

    public Money Add(Money other)
    {
        EnsureSameCurrency(other);
        return new Money(Amount + other.Amount, Currency);
    }

    public Money Subtract(Money other)
    {
        EnsureSameCurrency(other);
        return new Money(Amount - other.Amount, Currency);
    }

    /// <summary>
    /// At least two and at most four decimals, so 12.5 EUR prints as "12.50 EUR".
    /// </summary>
    public override string ToString()
        => string.Create(
            CultureInfo.InvariantCulture,
            $"{Amount:0.00##} {Currency.Value}");

    private void EnsureSameCurrency(Money other)
    {
        ArgumentNullException.ThrowIfNull(other);

        // CurrencyCode is a record, so codes compare by Value: two separately created "USD" codes
        // are equal.
        if (other.Currency != Currency)
        {
            throw new DomainRuleViolationException(
                $"Beträge in unterschiedlichen Währungen ({Currency.Value}, {other.Currency.Value}) können nicht verrechnet werden.");
        }
    }
}
