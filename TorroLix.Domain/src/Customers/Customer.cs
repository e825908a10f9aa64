using TorroLix.Domain.Common;
using TorroLix.Domain.Communications;

namespace TorroLix.Domain.Customers;

/// <summary>
/// Ein Kunde (Debitor), an den Rechnungen gerichtet sind; angelegt per Import.
/// </summary>
/// <remarks>
/// Identität ist <see cref="Id"/> allein. Die Quellreferenz (Quelle und externe Kunden-ID) ist optional.
/// </remarks>
public sealed class Customer
{
    public const int NameMaxLength = 200;
    public const int ExternalIdMaxLength = 100;

    private Customer() { }

    public Guid Id { get; private set; }

    public string Name { get; private set; } = string.Empty;

    /// <summary>Normalisierte E-Mail-Adresse oder null.</summary>
    public string? Email { get; private set; }

    public string? ExternalCustomerId { get; private set; }

    public string? ExternalSourceKey { get; private set; }

    public DateTimeOffset CreatedAtUtc { get; private set; }

    public DateTimeOffset UpdatedAtUtc { get; private set; }

    /// <summary>Ob der Wert als E-Mail-Adresse gespeichert werden kann.</summary>
    public static bool IsPlausibleEmail(string email) => EmailAddresses.TryNormalize(email) is not null;

    public static Customer Create(string name, ExternalReference externalReference, string? email, DateTimeOffset nowUtc)
        => Create(name, externalReference is null ? null : SourceKey.Create(externalReference.SourceKey),
            externalReference?.ExternalId, email, nowUtc);

    /// <summary>
    /// Legt einen Kunden an; eine externe Kunden-ID verlangt eine Quelle, eine ungültige E-Mail-Adresse wird abgelehnt.
    /// </summary>
    public static Customer Create(string name, SourceKey? source, string? externalCustomerId, string? email, DateTimeOffset nowUtc)
    {
        Guard.Utc(nowUtc);

        string? normalizedExternalId = null;
        if (!string.IsNullOrWhiteSpace(externalCustomerId))
        {
            if (source is null)
                throw new DomainRuleViolationException("Eine externe Kunden-ID erfordert eine Quelle.");
            normalizedExternalId = ExternalReference.Create(source, externalCustomerId!)
                .EnsureIdMaxLength(ExternalIdMaxLength, "Die externe Kunden-ID")
                .ExternalId;
        }

        return new Customer
        {
            Id = Guard.NewId(nowUtc),
            Name = Guard.RequiredText(name, NameMaxLength, "Der Kundenname"),
            Email = NormalizeEmail(email),
            ExternalCustomerId = normalizedExternalId,
            ExternalSourceKey = normalizedExternalId is null ? null : source!.Value,
            CreatedAtUtc = nowUtc,
            UpdatedAtUtc = nowUtc
        };
    }

    /// <summary>Ändert den Namen; gleicher Wert wird verworfen.</summary>
    public bool ChangeName(string name, DateTimeOffset nowUtc)
    {
        Guard.Utc(nowUtc);
        var normalized = Guard.RequiredText(name, NameMaxLength, "Der Kundenname");
        if (string.Equals(normalized, Name, StringComparison.Ordinal))
            return false;

        Name = normalized;
        UpdatedAtUtc = nowUtc;
        return true;
    }

    /// <summary>Ergänzt die E-Mail-Adresse nur, wenn noch keine hinterlegt ist.</summary>
    public bool AssignEmailIfMissing(string email, DateTimeOffset nowUtc)
    {
        Guard.Utc(nowUtc);
        if (Email is not null)
            return false;

        Email = NormalizeEmail(email);
        UpdatedAtUtc = nowUtc;
        return Email is not null;
    }

    private static string? NormalizeEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return null;
        return EmailAddresses.TryNormalize(email)
               ?? throw new DomainRuleViolationException("Die E-Mail-Adresse des Kunden ist ungültig.");
    }
}
