/*
 * Holds the chosen AI provider and two feature switches, together with creation and update
 * timestamps. Create stamps both timestamps with the same UTC time. Update validates the provider
 * first, then returns false without touching anything when all three values equal the stored ones,
 * so UpdatedAtUtc moves only on a real change.
 */
using TorroLix.Domain.Common;

namespace TorroLix.Domain.Ai;

public sealed class AiConfiguration
{
    private AiConfiguration() { }

    public Guid Id { get; private set; }
    public AiProviderType ProviderType { get; private set; }
    public bool ClassificationEnabled { get; private set; }
    public bool DraftingEnabled { get; private set; }
    public DateTimeOffset CreatedAtUtc { get; private set; }
    public DateTimeOffset UpdatedAtUtc { get; private set; }

    public static AiConfiguration Create(
        AiProviderType providerType,
        bool classificationEnabled,
        bool draftingEnabled,
        DateTimeOffset nowUtc)
    {
        Guard.Utc(nowUtc);
        return new AiConfiguration
        {
            Id = Guard.NewId(nowUtc),
            ProviderType = ValidProvider(providerType),
            ClassificationEnabled = classificationEnabled,
            DraftingEnabled = draftingEnabled,
            CreatedAtUtc = nowUtc,
            UpdatedAtUtc = nowUtc
        };
    }

    /// <returns>Ob sich die Konfiguration wirklich geändert hat.</returns>
    public bool Update(
        AiProviderType providerType,
        bool classificationEnabled,
        bool draftingEnabled,
        DateTimeOffset nowUtc)
    {
        Guard.Utc(nowUtc);
        // Validation runs before the comparison, so an undefined provider throws instead of
        // counting as a change.
        var validProvider = ValidProvider(providerType);
        if (validProvider == ProviderType &&
            classificationEnabled == ClassificationEnabled &&
            draftingEnabled == DraftingEnabled)
            return false;

        ProviderType = validProvider;
        ClassificationEnabled = classificationEnabled;
        DraftingEnabled = draftingEnabled;
        UpdatedAtUtc = nowUtc;
        return true;
    }

    /// <summary>
    /// Used by both Create and Update. It returns its input unchanged when the value is a defined
    /// member; a cast number such as 5 throws.
    /// </summary>
    private static AiProviderType ValidProvider(AiProviderType providerType)
    {
        if (!Enum.IsDefined(providerType))
            throw new DomainRuleViolationException("Unbekannter AI-Anbieter.");
        return providerType;
    }
}
