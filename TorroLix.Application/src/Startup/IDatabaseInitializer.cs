/*
 * Initializes the database asynchronously with cancellation; the call returns no value.
 */
namespace TorroLix.Application.Startup;

public interface IDatabaseInitializer
{
    Task InitializeAsync(CancellationToken cancellationToken);
}
