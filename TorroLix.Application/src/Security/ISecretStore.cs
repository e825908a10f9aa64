/*
 * Asynchronous secret store keyed by SecretKey that can check, read, write and remove a secret.
 * TryGetAsync may return null, and RemoveAsync returns a bool.
 */
namespace TorroLix.Application.Security;

public interface ISecretStore
{
    Task<bool> ExistsAsync(SecretKey key, CancellationToken cancellationToken);

    Task<string?> TryGetAsync(SecretKey key, CancellationToken cancellationToken);

    Task SetAsync(SecretKey key, string secret, CancellationToken cancellationToken);

    Task<bool> RemoveAsync(SecretKey key, CancellationToken cancellationToken);
}
