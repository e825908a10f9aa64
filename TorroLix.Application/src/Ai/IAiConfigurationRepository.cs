/*
 * Reads the AI configuration, which takes no key and may be null, or registers a new one.
 */
using TorroLix.Domain.Ai;

namespace TorroLix.Application.Ai;

public interface IAiConfigurationRepository
{
    Task<AiConfiguration?> GetAsync(CancellationToken cancellationToken);

    void Add(AiConfiguration configuration);
}
