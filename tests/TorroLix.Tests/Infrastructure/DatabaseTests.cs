/*
 * Checks the SQLite database that the startup service prepares. A new database must match the
 * migrations' model snapshot and return the demo data through the application services. An older
 * database must be backed up and migrated with its rows kept. A file that is not a database must
 * be refused and left untouched.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using TorroLix.Application.Receivables;
using TorroLix.Application.Startup;
using TorroLix.Infrastructure.Persistence;
using TorroLix.Tests.Support;

namespace TorroLix.Tests.Infrastructure;

public class DatabaseTests
{
    [Fact]
    public async Task New_database_is_migrated_to_the_snapshot_and_round_trips_the_demo_data()
    {
        using var app = await TestApp.StartAsync(developmentData: true);

        using (var context = app.Get<IDbContextFactory<TorroLixDbContext>>().CreateDbContext())
        {
            // No pending migrations, and no difference between the snapshot and the current model,
            // mean the migrations and the entity configuration agree.
            Assert.Empty(context.Database.GetPendingMigrations());
            var snapshot = context.GetService<IMigrationsAssembly>().ModelSnapshot!.Model;
            Assert.Empty(context.GetService<IMigrationsModelDiffer>().GetDifferences(snapshot, context.Model));
        }

        var queue = await app.Get<ReceivableWorkQueueService>().GetWorkQueueAsync(WorkQueueFilter.All, CancellationToken.None);
        // The development data holds nine receivables, exactly one of them disputed, with a
        // recorded dispute and one open follow-up.
        Assert.Equal(9, queue.TotalCount);
        var disputed = Assert.Single(queue.Items, i => i.CaseStatus == TorroLix.Domain.Receivables.ReceivableStatus.Disputed);
        var detail = await app.Get<ReceivableCaseService>().GetDetailAsync(disputed.ReceivableCaseId, CancellationToken.None);
        Assert.Contains(detail!.Timeline, e => e.Type == TorroLix.Domain.Receivables.CaseEventType.DisputeRecorded);
        Assert.Single(detail.OpenFollowUps);
    }

    [Fact]
    public async Task Older_database_is_migrated_with_its_data_after_a_backup()
    {
        using var app = await TestApp.StartAsync();
        var factory = app.Get<IDbContextFactory<TorroLixDbContext>>();
        // Removes the database that StartAsync created, so the migrator below starts from an empty
        // file.
        File.Delete(app.Locations.DatabaseFilePath);
        using (var context = factory.CreateDbContext())
        {
            // Applies only the first migration, so the rows below are written in that older
            // schema.
            context.GetService<IMigrator>().Migrate("20261006172928_InitialCreate");
            // The follow-up carries only a DueAtUtc value, and the customer has no
            // ExternalSourceKey; the later migrations must fill both in.
            context.Database.ExecuteSqlRaw("""
                INSERT INTO Customers (Id, Name, Email, ExternalCustomerId, CreatedAtUtc, UpdatedAtUtc) VALUES ('c1', 'Alt GmbH', NULL, 'K1', 1, 1);
                INSERT INTO Invoices (Id, CustomerId, InvoiceNumber, ExternalInvoiceId, InvoiceDate, DueDate, OriginalAmount, OpenAmount, Currency, Status, CreatedAtUtc, UpdatedAtUtc)
                    VALUES ('i1', 'c1', 'RE-1', 'X1', NULL, '2026-01-10', '10.00', '10.00', 'EUR', 'Open', 1, 1);
                INSERT INTO ReceivableCases (Id, InvoiceId, Status, PausedUntil, CreatedAtUtc, UpdatedAtUtc) VALUES ('r1', 'i1', 'Active', NULL, 1, 1);
                INSERT INTO FollowUps (Id, ReceivableCaseId, Reason, Status, DueAtUtc, CreatedAtUtc, CompletedAtUtc)
                    VALUES ('f1', 'r1', 'General', 'Open', 639038016000000000, 1, NULL);
                """);
        }

        // Startup must notice the older schema, write a backup and migrate the existing file in
        // place.
        await app.Get<ApplicationStartupService>().InitializeAsync(CancellationToken.None);

        using var migrated = factory.CreateDbContext();
        Assert.Empty(migrated.Database.GetPendingMigrations());
        var connection = (SqliteConnection)migrated.Database.GetDbConnection();
        // GetDbConnection returns the context's connection without opening it.
        connection.Open();
        using var command = connection.CreateCommand();
        // The cross join pairs the single follow-up with the single customer; the second statement
        // gives a second result set that NextResult moves to.
        command.CommandText = "SELECT f.DueDate, c.ExternalSourceKey FROM FollowUps f, Customers c; PRAGMA foreign_key_list(FollowUps);";
        using var reader = command.ExecuteReader();
        Assert.True(reader.Read());
        // The date derived from the old value only has to fall between the 10th and 19th of
        // January 2026.
        Assert.Matches(@"^2026-01-1\d$", reader.GetString(0));
        // A customer that existed before the migration gets the key legacy.
        Assert.Equal("legacy", reader.GetString(1));
        Assert.True(reader.NextResult() && reader.Read());
        // The foreign key rebuilt by the migration refuses to delete a case that still has
        // follow-ups.
        Assert.Equal("RESTRICT", reader.GetString(reader.GetOrdinal("on_delete")));
        // Exactly one backup file was written before migrating.
        Assert.Single(Directory.GetFiles(app.Locations.BackupsDirectory, "*.db"));
    }

    [Fact]
    public async Task A_file_that_is_not_a_database_is_refused_unchanged()
    {
        using var app = await TestApp.StartAsync();
        // A file of 4096 letters x has none of SQLite's header.
        File.WriteAllText(app.Locations.DatabaseFilePath, new string('x', 4096));

        var failure = await Assert.ThrowsAsync<DatabaseInitializationException>(
            () => app.Get<ApplicationStartupService>().InitializeAsync(CancellationToken.None));

        Assert.Equal(DatabaseInitializationFailure.UnrecognizedDatabase, failure.Failure);
        // The refused file must keep its exact content, so startup neither migrates nor overwrites
        // it.
        Assert.Equal(new string('x', 4096), File.ReadAllText(app.Locations.DatabaseFilePath));
    }
}
