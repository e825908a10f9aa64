/*
 * Drives the AI settings, classification, review and reply-draft services against the process
 * started by the AiStandIn fixture, which accepts only AiStandIn.Key. The shared collection with
 * MailJobsTests keeps xUnit from running these tests in parallel with the other users of the local
 * mail server. StartWithReplyAsync reuses the mail setup, sends a customer mail about the imported
 * invoice, syncs the mailbox, and returns the inbound message already assigned to the case. Each
 * test then classifies that message and acts on the proposal.
 */
using TorroLix.Application.Ai;
using TorroLix.Application.Communications;
using TorroLix.Application.Receivables;
using TorroLix.Domain.Ai;
using TorroLix.Domain.Receivables;
using TorroLix.Tests.Support;

namespace TorroLix.Tests.Jobs;

/// <summary>The AI jobs against the stand-in service, on a customer reply synchronized from the local mail server.</summary>
[Collection("LocalMail")]
public class AiJobsTests : IClassFixture<AiStandIn>
{
    /// <summary>
    /// The subject names the invoice number imported by StartWithCustomerAsync, and the assert
    /// checks that sync put the reply on that case. Single relies on StartWithCustomerAsync
    /// clearing both inboxes first.
    /// </summary>
    private static async Task<(TestApp App, Guid CaseId, Guid MessageId)> StartWithReplyAsync(AiProviderType provider, string text)
    {
        var (app, caseId) = await MailJobsTests.StartWithCustomerAsync();
        await app.Get<AiSettingsService>().SaveAsync(provider, true, true, AiStandIn.Key, CancellationToken.None);
        await LocalMail.SendAsync(LocalMail.Customer, LocalMail.Mailbox, "Rechnung RE-4711", text);
        await app.Get<MailboxSyncService>().SyncAsync(null, CancellationToken.None);
        var message = (await app.Get<CommunicationService>().GetListAsync(CommunicationFilter.Inbound, CancellationToken.None)).Single();
        Assert.Equal(caseId, message.ReceivableCaseId);
        return (app, caseId, message.MessageId);
    }

    /// <summary>
    /// Runs once per provider, so both providers must behave alike against the same process.
    /// </summary>
    [Theory]
    [InlineData(AiProviderType.OpenAI)]
    [InlineData(AiProviderType.Anthropic)]
    public async Task A_key_is_stored_tested_refused_when_wrong_and_removed(AiProviderType provider)
    {
        using var app = await TestApp.StartAsync();
        var settings = app.Get<AiSettingsService>();

        // A wrong key comes back as AuthenticationFailed, and HasKey stays false, so a refused key
        // is not kept.
        Assert.Equal(AiCallStatus.AuthenticationFailed, (await settings.ReplaceKeyAsync(provider, "falscher-key", CancellationToken.None)).Status);
        Assert.False((await settings.GetAsync(CancellationToken.None)).HasKey(provider));

        var stored = await settings.ReplaceKeyAsync(provider, AiStandIn.Key, CancellationToken.None);
        Assert.Equal((AiCallStatus.Success, true), (stored.Status, stored.KeyStored));
        Assert.True((await settings.GetAsync(CancellationToken.None)).HasKey(provider));
        // After RemoveKeyAsync the same call reports KeyAvailable false, so this test depends on
        // the stored key.
        Assert.Equal(AiCallStatus.Success, (await settings.TestAsync(provider, null, CancellationToken.None)).Status);

        Assert.True(await settings.RemoveKeyAsync(provider, CancellationToken.None));
        Assert.False((await settings.TestAsync(provider, null, CancellationToken.None)).KeyAvailable);
    }

    [Fact]
    public async Task A_payment_promise_is_classified_and_its_proposal_applied_to_the_case()
    {
        var (app, caseId, messageId) = await StartWithReplyAsync(AiProviderType.Anthropic, "Guten Tag, wir zahlen bis zum 20.01.");
        // A deconstructed tuple cannot be declared with `using` directly, so the app is bound to a
        // discard to dispose it at the end.
        using var _ = app;

        var classified = await app.Get<CommunicationClassificationService>().ClassifyAsync(messageId, false, CancellationToken.None);
        Assert.Equal(AiRunStatus.Completed, classified.Status);
        Assert.Equal(CommunicationIntent.PaymentPromised, classified.Analysis!.Intent);

        var reviews = app.Get<AiReviewService>();
        var proposal = (await reviews.GetAsync(messageId, CancellationToken.None))!;
        // The accept call takes the analysis id and case version from this same proposal read.
        Assert.Equal((AiReviewAction.ProposePaymentPromise, true), (proposal.ProposedAction, proposal.CanDecide));
        await reviews.AcceptPaymentPromiseAsync(messageId, proposal.AiAnalysisId, caseId, proposal.Case!.Version,
            proposal.PaymentPromiseDate!.Value, CancellationToken.None);

        var detail = await app.Get<ReceivableCaseService>().GetDetailAsync(caseId, CancellationToken.None);
        // Accepting sets the case to PaymentPromised and pauses it until the proposed date. The
        // review then reads as Accepted.
        Assert.Equal((ReceivableStatus.PaymentPromised, proposal.PaymentPromiseDate), (detail!.CaseStatus, detail.PausedUntil));
        Assert.Equal(AiReviewStatus.Accepted, (await reviews.GetAsync(messageId, CancellationToken.None))!.Status);
    }

    [Fact]
    public async Task A_proposal_is_rejected_and_a_reply_draft_is_created()
    {
        // A question with no payment promise leads to a ProposeReply proposal instead.
        var (app, caseId, messageId) = await StartWithReplyAsync(AiProviderType.OpenAI, "Haben Sie die Rechnung noch einmal als PDF?");
        using var _ = app;

        await app.Get<CommunicationClassificationService>().ClassifyAsync(messageId, false, CancellationToken.None);
        var reviews = app.Get<AiReviewService>();
        var proposal = (await reviews.GetAsync(messageId, CancellationToken.None))!;
        Assert.Equal(AiReviewAction.ProposeReply, proposal.ProposedAction);
        await reviews.RejectAsync(messageId, proposal.AiAnalysisId, CancellationToken.None);
        Assert.Equal(AiReviewStatus.Rejected, (await reviews.GetAsync(messageId, CancellationToken.None))!.Status);

        // A reply draft can still be created after the proposal is rejected. Its subject is "AW: "
        // plus the original subject, and it stays on the same case.
        var draft = await app.Get<AiReplyDraftService>().CreateAsync(messageId, CancellationToken.None);
        Assert.Equal(AiRunStatus.Completed, draft.Status);
        Assert.Equal((caseId, "AW: Rechnung RE-4711"), (draft.Draft!.ReceivableCaseId, draft.Draft.Subject));
    }
}
