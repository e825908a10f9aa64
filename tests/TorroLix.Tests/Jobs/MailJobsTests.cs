/*
 * Runs the mailbox settings, sync, communication and outbound services against the local mail
 * server, using the mailbox and customer accounts from LocalMail. StartWithCustomerAsync is also
 * the setup for AiJobsTests. It empties both inboxes, saves the mailbox settings and password,
 * imports one invoice whose row carries the customer's mail address, and returns that invoice's
 * case. SendReminderAsync walks the outbound order: prepare, create draft, approve, send. The
 * tests cover connection results per protocol, correlating and reassigning a reply, blocking
 * reminders on a disputed case, recovering sends left unfinished, and correcting a failed send.
 */
using System.Text;
using TorroLix.Application.Common.Persistence;
using TorroLix.Application.Communications;
using TorroLix.Application.Email;
using TorroLix.Application.Imports;
using TorroLix.Application.Imports.Csv;
using TorroLix.Application.Receivables;
using TorroLix.Domain.Common;
using TorroLix.Domain.Communications;
using TorroLix.Domain.Imports;
using TorroLix.Domain.Receivables;
using TorroLix.Tests.Infrastructure;
using TorroLix.Tests.Support;

namespace TorroLix.Tests.Jobs;

/// <summary>The mailbox, communication and outbound mail jobs against the local mail server (stubs/mailserver).</summary>
[Collection("LocalMail")]
public class MailJobsTests
{
    /// <summary>A configured mailbox and one overdue invoice of a customer who writes from kunde@torrolix.test.</summary>
    internal static async Task<(TestApp App, Guid CaseId)> StartWithCustomerAsync()
    {
        // Both inboxes are emptied so later Single and inbox asserts see only mail from this test.
        // The shared collection keeps other LocalMail users from running at the same time.
        await LocalMail.ClearAsync(LocalMail.Mailbox);
        await LocalMail.ClearAsync(LocalMail.Customer);
        var app = await TestApp.StartAsync();
        await app.Get<MailboxSettingsService>().SaveAsync(LocalMail.Settings(), LocalMail.Password, CancellationToken.None);

        // The extra Mail column is mapped to CustomerEmail, so the imported customer has an
        // address that reminders can be sent to.
        var settings = SecretAndCsvTests.Settings() with
        {
            ColumnMappings = [.. SecretAndCsvTests.Settings().ColumnMappings, new("Mail", ImportField.CustomerEmail)]
        };
        var profile = await app.Get<ImportProfileService>().CreateProfileAsync("OP", settings, CancellationToken.None);
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "Kunde;KdNr;Rechnung;Faellig;Offen;Mail\nKunde GmbH;K9;RE-4711;01.10.2026;250,00;" + LocalMail.Customer + "\n", new UTF8Encoding(false));
        var imports = app.Get<ReceivablesImportService>();
        await imports.ApplyAsync(await imports.CreatePreviewAsync(profile.Id, path, ImportMode.IncrementalImport, null, CancellationToken.None), null, CancellationToken.None);

        var queue = await app.Get<ReceivableWorkQueueService>().GetWorkQueueAsync(WorkQueueFilter.All, CancellationToken.None);
        // Single fails if the queue holds anything but the one imported case.
        return (app, queue.Items.Single().ReceivableCaseId);
    }

    /// <summary>
    /// Every step after PrepareAsync passes the CaseVersion that PrepareAsync read. Kind defaults
    /// to a payment reminder.
    /// </summary>
    internal static async Task<OutboundSendResult> SendReminderAsync(TestApp app, Guid caseId, DraftKind kind = DraftKind.PaymentReminder)
    {
        var outbound = app.Get<OutboundMailService>();
        var proposal = await outbound.PrepareAsync(caseId, kind, CancellationToken.None);
        var draftId = await outbound.CreateDraftAsync(caseId, proposal.CaseVersion, proposal.Recipient, kind, proposal.Subject, proposal.Body, CancellationToken.None);
        await outbound.ApproveAsync(draftId, proposal.CaseVersion, CancellationToken.None);
        return await outbound.SendAsync(draftId, CancellationToken.None);
    }

    [Fact]
    public async Task Settings_and_password_are_saved_and_the_connection_test_reports_both_protocols()
    {
        using var app = await TestApp.StartAsync();
        var settings = app.Get<MailboxSettingsService>();

        await settings.SaveAsync(LocalMail.Settings(), LocalMail.Password, CancellationToken.None);
        Assert.True((await settings.GetAsync(CancellationToken.None)).HasPassword);
        // The connection test gives a status for IMAP and one for the second protocol. With the
        // saved password, both must succeed.
        Assert.Equal(new MailboxConnectionTestResult(EmailOperationStatus.Success, EmailOperationStatus.Success),
            await settings.TestConnectionAsync(CancellationToken.None));

        await settings.ReplacePasswordAsync("falsch", CancellationToken.None);
        // A wrong password must fail with AuthenticationFailed on both protocols.
        Assert.Equal(new MailboxConnectionTestResult(EmailOperationStatus.AuthenticationFailed, EmailOperationStatus.AuthenticationFailed),
            await settings.TestConnectionAsync(CancellationToken.None));

        Assert.True(await settings.RemovePasswordAsync(CancellationToken.None));
        // Once the password is removed, IMAP reports MissingCredentials instead of an
        // authentication failure.
        Assert.Equal(EmailOperationStatus.MissingCredentials, (await settings.TestConnectionAsync(CancellationToken.None)).Imap);
    }

    [Fact]
    public async Task A_sent_reminder_arrives_and_the_customers_reply_is_synchronized_to_its_case()
    {
        var (app, caseId) = await StartWithCustomerAsync();
        using var _ = app;

        var sent = await SendReminderAsync(app, caseId);
        Assert.Equal(OutboundDeliveryStatus.Sent, sent.Status);
        var arrived = Assert.Single(await LocalMail.InboxAsync(LocalMail.Customer));
        Assert.Contains("RE-4711", arrived.Subject);
        var detail = await app.Get<ReceivableCaseService>().GetDetailAsync(caseId, CancellationToken.None);
        // A successful send also adds a CommunicationSent event to the case timeline.
        Assert.Contains(detail!.Timeline, e => e.Type == CaseEventType.CommunicationSent);

        // The reply passes the reminder's MessageId, and sync reports it as imported and
        // auto-assigned. The correlation reason is ReplyToKnownMessage, not the invoice number in
        // the subject.
        await LocalMail.SendAsync(LocalMail.Customer, LocalMail.Mailbox, "AW: " + arrived.Subject, "Wir zahlen bis zum 20.01.", arrived.MessageId);
        var sync = await app.Get<MailboxSyncService>().SyncAsync(null, CancellationToken.None);
        Assert.Equal((MailSyncStatus.Completed, 1, 1), (sync.Status, sync.Imported, sync.AutoAssigned));

        var communications = app.Get<CommunicationService>();
        var reply = (await communications.GetListAsync(CommunicationFilter.Inbound, CancellationToken.None)).Single();
        Assert.Equal((caseId, MailCorrelationReason.ReplyToKnownMessage), (reply.ReceivableCaseId, reply.CorrelationReason));

        await communications.UnassignAsync(reply.MessageId, caseId, CancellationToken.None);
        Assert.Single(await communications.GetListAsync(CommunicationFilter.Unassigned, CancellationToken.None));
        // Unassigning moves the reply to the Unassigned list. A second unassign from the same case
        // throws CommunicationChangedException because the message is no longer on that case.
        await Assert.ThrowsAsync<CommunicationChangedException>(() => communications.UnassignAsync(reply.MessageId, caseId, CancellationToken.None));
        await communications.AssignAsync(reply.MessageId, null, caseId, CancellationToken.None);
        Assert.Equal(caseId, (await communications.GetDetailAsync(reply.MessageId, CancellationToken.None)).Summary.ReceivableCaseId);
    }

    [Fact]
    public async Task A_reminder_is_refused_while_disputed_and_an_interrupted_send_is_recovered()
    {
        var (app, caseId) = await StartWithCustomerAsync();
        using var _ = app;
        var cases = app.Get<ReceivableCaseService>();
        var detail = await cases.GetDetailAsync(caseId, CancellationToken.None);
        // The dispute is recorded with the case's current Version, taken from the detail just
        // read.
        await cases.RecordDisputeAsync(caseId, detail!.Version, "Ware fehlt", null, CancellationToken.None);

        var blocked = await Assert.ThrowsAsync<OutboundMailBlockedException>(() => SendReminderAsync(app, caseId));
        // The block surfaces as an exception whose message is the fixed text for
        // OutboundBlockReason.Disputed.
        Assert.Equal(OutboundMailBlockedException.TextOf(OutboundBlockReason.Disputed), blocked.Message);

        // An outbound message is written directly through a unit of work, as if a send had started
        // and never finished. Its time is one minute past MailLimits.StaleSendingAfter, so
        // recovery treats it as stale. `await using` disposes the unit of work after the save.
        await using (var unitOfWork = app.Get<IUnitOfWorkFactory>().Create())
        {
            var draft = CommunicationDraft.Create(caseId, DraftKind.General, LocalMail.Customer, "Rückfrage", "Text", DateTimeOffset.UtcNow);
            unitOfWork.Drafts.Add(draft);
            unitOfWork.Communications.Add(CommunicationMessage.CreateOutbound(draft.Id, caseId, SourceKey.Create("mailbox-test"), LocalMail.Mailbox,
                LocalMail.Customer, "Rückfrage", "Text", "abc@torrolix.test", DateTimeOffset.UtcNow - MailLimits.StaleSendingAfter - TimeSpan.FromMinutes(1)));
            await unitOfWork.SaveChangesAsync(CancellationToken.None);
        }

        // Recovery reports one message, which becomes DeliveryUnknown, needs review, and can be
        // resolved by hand. Confirming delivery then turns it to Sent.
        Assert.Equal(1, await app.Get<OutboundMailService>().RecoverInterruptedSendsAsync(CancellationToken.None));
        var communications = app.Get<CommunicationService>();
        var unclear = Assert.Single(await communications.GetListAsync(CommunicationFilter.Outbound, CancellationToken.None));
        Assert.Equal(OutboundDeliveryStatus.DeliveryUnknown, unclear.DeliveryStatus);
        Assert.True(unclear.NeedsReview);
        Assert.True((await communications.GetDetailAsync(unclear.MessageId, CancellationToken.None)).CanResolveDelivery);
        await communications.ConfirmDeliveredAsync(unclear.MessageId, CancellationToken.None);
        Assert.Equal(OutboundDeliveryStatus.Sent, (await communications.GetDetailAsync(unclear.MessageId, CancellationToken.None)).Summary.DeliveryStatus);
    }

    [Fact]
    public async Task A_failed_send_offers_no_confirmation_and_its_draft_stays_correctable_after_a_refused_correction()
    {
        var (app, caseId) = await StartWithCustomerAsync();
        using var _ = app;
        var settings = app.Get<MailboxSettingsService>();
        // A wrong password makes the send fail outright, not end with an unknown outcome.
        await settings.ReplacePasswordAsync("falsch", CancellationToken.None);
        var outbound = app.Get<OutboundMailService>();
        var proposal = await outbound.PrepareAsync(caseId, DraftKind.PaymentReminder, CancellationToken.None);
        var draftId = await outbound.CreateDraftAsync(caseId, proposal.CaseVersion, proposal.Recipient, DraftKind.PaymentReminder,
            proposal.Subject, proposal.Body, CancellationToken.None);
        await outbound.ApproveAsync(draftId, proposal.CaseVersion, CancellationToken.None);

        var failed = await outbound.SendAsync(draftId, CancellationToken.None);
        Assert.Equal(OutboundDeliveryStatus.Failed, failed.Status);
        var communications = app.Get<CommunicationService>();
        // A Failed send cannot be resolved by hand, does not appear under NeedsReview, and
        // ConfirmDeliveredAsync throws DomainRuleViolationException.
        Assert.False((await communications.GetDetailAsync(failed.MessageId, CancellationToken.None)).CanResolveDelivery);
        Assert.Empty(await communications.GetListAsync(CommunicationFilter.NeedsReview, CancellationToken.None));
        await Assert.ThrowsAsync<DomainRuleViolationException>(() => communications.ConfirmDeliveredAsync(failed.MessageId, CancellationToken.None));

        // A blank subject is refused, and the draft stays correctable. After the password is
        // restored, the corrected draft is approved again and sent.
        await Assert.ThrowsAsync<DomainRuleViolationException>(() => outbound.UpdateDraftAsync(draftId, " ", proposal.Body, CancellationToken.None));
        await settings.ReplacePasswordAsync(LocalMail.Password, CancellationToken.None);
        await outbound.UpdateDraftAsync(draftId, proposal.Subject, "Korrigiert: " + proposal.Body, CancellationToken.None);
        await outbound.ApproveAsync(draftId, proposal.CaseVersion, CancellationToken.None);
        Assert.Equal(OutboundDeliveryStatus.Sent, (await outbound.SendAsync(draftId, CancellationToken.None)).Status);
        // The customer inbox holds only the corrected mail, whose body starts with the prefix
        // added in the update.
        Assert.StartsWith("Korrigiert:", Assert.Single(await LocalMail.InboxAsync(LocalMail.Customer)).TextBody);
    }
}
