/*
 * Exercises the signature service and the default signature on new drafts, then backup and
 * diagnostics through the maintenance service. Two tests start with developmentData true, so
 * invoices and cases exist for PrepareAsync and for the row count in the backup.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using TorroLix.Application.Communications;
using TorroLix.Application.Maintenance;
using TorroLix.Application.Receivables;
using TorroLix.Domain.Common;
using TorroLix.Domain.Communications;
using TorroLix.Infrastructure.Persistence;
using TorroLix.Tests.Support;

namespace TorroLix.Tests.Jobs;

/// <summary>Email signatures and data safety (backup, diagnostics) through the services as the program joins them.</summary>
public class SettingsJobsTests
{
    [Fact]
    public async Task Signatures_are_created_renamed_made_default_and_deleted_and_the_default_signs_new_drafts()
    {
        using var app = await TestApp.StartAsync(developmentData: true);
        var signatures = app.Get<EmailSignatureService>();

        // A blank name is refused with DomainRuleViolationException.
        await Assert.ThrowsAsync<DomainRuleViolationException>(() => signatures.CreateAsync(" ", "Text", CancellationToken.None));
        var team = await signatures.CreateAsync("Team", "Ihr Team Buchhaltung", CancellationToken.None);
        var personal = await signatures.CreateAsync("Persönlich", "Erika Muster", CancellationToken.None);
        var view = (await signatures.GetAllAsync(CancellationToken.None)).Single(s => s.Id == personal);
        // Renaming to "team" collides with the existing "Team", so the name check ignores case at
        // least here. The update that follows uses the same revision and succeeds.
        await Assert.ThrowsAsync<EmailSignatureNameTakenException>(() => signatures.UpdateAsync(personal, view.Revision, "team", "Erika Muster", CancellationToken.None));
        await signatures.UpdateAsync(personal, view.Revision, "Erika", "Erika Muster\nBuchhaltung", CancellationToken.None);
        // The successful update advanced the revision, so reusing the old revision throws
        // EmailSignatureChangedException.
        await Assert.ThrowsAsync<EmailSignatureChangedException>(() => signatures.UpdateAsync(personal, view.Revision, "Erika", "alt", CancellationToken.None));

        await signatures.SetDefaultAsync(team, CancellationToken.None);
        await signatures.SetDefaultAsync(personal, CancellationToken.None);
        // Making a second signature the default replaces the first, so only the later one is
        // returned.
        Assert.Equal(personal, (await signatures.GetDefaultAsync(CancellationToken.None))!.Id);

        var queue = await app.Get<ReceivableWorkQueueService>().GetWorkQueueAsync(WorkQueueFilter.All, CancellationToken.None);
        var proposal = await app.Get<OutboundMailService>().PrepareAsync(queue.Items[0].ReceivableCaseId, DraftKind.General, CancellationToken.None);
        // Start joins the prepared body with the text of the signature marked IsDefault, and the
        // result ends with the updated signature text.
        var signed = new DraftSignatureComposer().Start(proposal.Body, proposal.Signatures.Single(s => s.IsDefault).Text);
        Assert.EndsWith("Erika Muster\nBuchhaltung", signed);

        // The current revision is read again just before the delete, because deleting takes it.
        // One signature remains afterwards.
        var team2 = (await signatures.GetAllAsync(CancellationToken.None)).Single(s => s.Id == team);
        await signatures.DeleteAsync(team, team2.Revision, CancellationToken.None);
        Assert.Single(await signatures.GetAllAsync(CancellationToken.None));
    }

    [Fact]
    public async Task A_backup_is_a_valid_database_of_the_same_migration()
    {
        using var app = await TestApp.StartAsync(developmentData: true);
        var maintenance = app.Get<MaintenanceService>();

        var backup = await maintenance.CreateBackupAsync(CancellationToken.None);

        // The backup lies under the backups directory and records the same last migration as the
        // live database.
        Assert.StartsWith(app.Locations.BackupsDirectory, backup.FilePath);
        Assert.Equal((await maintenance.GetFactsAsync(CancellationToken.None)).LastMigration, backup.LastMigration);
        // The file is opened read-only, so checking it cannot change the backup.
        using var connection = new SqliteConnection("Data Source=" + backup.FilePath + ";Mode=ReadOnly");
        connection.Open();
        Assert.Equal(backup.LastMigration, SqliteBackup.ReadLastMigration(connection));
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM Invoices";
        // The development data leaves 9 rows in Invoices. ExecuteScalar returns a long because
        // SQLite integers come back as Int64.
        Assert.Equal(9L, command.ExecuteScalar());
    }

    [Fact]
    public async Task The_diagnostics_report_summarizes_the_log_and_holds_no_secret()
    {
        using var app = await TestApp.StartAsync();
        await app.Get<MailboxSettingsService>().SaveAsync(LocalMail.Settings(), "geheimes-passwort", CancellationToken.None);
        // A password is saved and a warning is logged under its own category, so the report has
        // both a secret and a log entry to handle.
        app.Get<ILoggerFactory>().CreateLogger("TorroLix.Test").LogWarning("Eine Warnung.");

        var report = (await app.Get<MaintenanceService>().CreateDiagnosticsAsync(CancellationToken.None)).ToText();

        Assert.Contains("TorroLix.Test", report);
        Assert.DoesNotContain("geheimes-passwort", report);
        // The report names the log category but contains neither the password nor the mailbox
        // address from the settings.
        Assert.DoesNotContain(LocalMail.Mailbox, report);
    }
}
