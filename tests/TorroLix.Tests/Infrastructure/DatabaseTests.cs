using Microsoft.EntityFrameworkCore;
using TorroLix.Application.Receivables;
using TorroLix.Infrastructure.Persistence;
using TorroLix.Tests.Support;

namespace TorroLix.Tests.Infrastructure;

public class DatabaseTests
{
    [Fact]
    public async Task New_database_is_migrated_and_round_trips_the_demo_data()
    {
        using var app = await TestApp.StartAsync(developmentData: true);

        using (var context = app.Get<IDbContextFactory<TorroLixDbContext>>().CreateDbContext())
        {
            Assert.Empty(context.Database.GetPendingMigrations());
        }

        var queue = await app.Get<ReceivableWorkQueueService>().GetWorkQueueAsync(WorkQueueFilter.All, CancellationToken.None);
        Assert.Equal(9, queue.TotalCount);
    }
}
