// Stub (platform compatibility): IDbContextFactory<TContext> of EF Core 5+, which EF Core 3.1
// lacks, and a plain factory that builds a new context per call (AddDbContextFactory's job).
namespace Microsoft.EntityFrameworkCore;

public interface IDbContextFactory<TContext>
    where TContext : DbContext
{
    TContext CreateDbContext();

    Task<TContext> CreateDbContextAsync(CancellationToken cancellationToken = default);
}

public sealed class DbContextFactory<TContext> : IDbContextFactory<TContext>
    where TContext : DbContext
{
    private readonly Func<TContext> _create;

    public DbContextFactory(Func<TContext> create) => _create = create;

    public TContext CreateDbContext() => _create();

    public Task<TContext> CreateDbContextAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(_create());
    }
}
