/*
 * Creates the profile of the own company with a validated name and default currency, stamping
 * creation and update with the same instant.
 */
using TorroLix.Domain.Common;

namespace TorroLix.Domain.Companies;

/// <summary>
/// Das eigene Unternehmen (Mandant) mit seiner Standardwährung.
/// </summary>
public sealed class CompanyProfile
{
    public const int NameMaxLength = 200;

    private CompanyProfile() { }

    public Guid Id { get; private set; }

    public string Name { get; private set; } = string.Empty;

    public CurrencyCode DefaultCurrency { get; private set; } = CurrencyCode.Euro;

    public DateTimeOffset CreatedAtUtc { get; private set; }

    public DateTimeOffset UpdatedAtUtc { get; private set; }

    public static CompanyProfile Create(string name, CurrencyCode defaultCurrency, DateTimeOffset nowUtc)
    {
        // A null currency is rejected explicitly before any other check.
        ArgumentNullException.ThrowIfNull(defaultCurrency);
        Guard.Utc(nowUtc);

        // CreatedAtUtc and UpdatedAtUtc start equal; no member here changes them later.
        return new CompanyProfile
        {
            Id = Guard.NewId(nowUtc),
            Name = Guard.RequiredText(name, NameMaxLength, "Der Firmenname"),
            DefaultCurrency = defaultCurrency,
            CreatedAtUtc = nowUtc,
            UpdatedAtUtc = nowUtc
        };
    }
}
