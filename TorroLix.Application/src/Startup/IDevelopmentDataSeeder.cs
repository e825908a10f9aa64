/*
 * Seeds development data when the store is empty and returns a bool for whether seeding happened.
 */
namespace TorroLix.Application.Startup;

public interface IDevelopmentDataSeeder
{
    Task<bool> SeedIfEmptyAsync(CancellationToken cancellationToken);
}
