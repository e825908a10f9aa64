using TorroLix.Domain.Ai;
namespace TorroLix.Application.Ai;

/// <summary>
/// Löst genau einen Provider-Adapter je <see cref="AiProviderType"/> auf. Null
/// zugleich, wenn keiner oder mehr als einer je Typ gemeldet wurde.
/// </summary>
public sealed class AiProviderResolver {
    /// <summary>
    /// The list is materialised once in the constructor, so each lookup filters the same providers;
    /// a duplicate registration for one type makes Get return null rather than pick one.
    /// </summary>
    private readonly IReadOnlyList<IAiProvider> _providers;

    public AiProviderResolver(IEnumerable<IAiProvider> providers) {
        ArgumentNullException.ThrowIfNull(providers);
        _providers = providers.ToList();
    }

    /// <summary>
    /// Returns null both when no adapter and when several adapters report this type.
    /// </summary>
    public IAiProvider? Get(AiProviderType providerType) {
        var matching = _providers.Where(p => p.ProviderType == providerType).ToList();
        return matching.Count == 1 ? matching[0] : null;
    }
}
