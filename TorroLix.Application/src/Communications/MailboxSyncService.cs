/*
 * Imports new INBOX mail into the store, letting only one synchronization run at a time on this
 * instance. SyncAsync takes a one-slot semaphore and hands off to SyncCoreAsync. SyncCoreAsync
 * reads the configuration and sync state, checks that the password secret exists, opens the inbox,
 * lists UIDs above the checkpoint and fetches them in batches of 50. PersistBatchAsync writes each
 * batch in its own transaction: it drops known external IDs (and, during a resync, Message-ID
 * duplicates), runs CorrelateAsync and advances the checkpoint. CompleteAsync runs only after
 * every batch succeeded, and one Counters object collects the totals across batches.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using TorroLix.Application.Common.Persistence;
using TorroLix.Application.Common.Time;
using TorroLix.Application.Email;
using TorroLix.Application.Security;
using TorroLix.Domain.Communications;
using TorroLix.Domain.Common;
using TorroLix.Domain.Receivables;

namespace TorroLix.Application.Communications;

/// <summary>Result of a mailbox synchronization.</summary>
public sealed record MailSyncResult(
    MailSyncStatus Status,
    EmailOperationStatus? Error,
    int Found,
    int Imported,
    int AutoAssigned,
    int Skipped,
    int Problems,
    bool ResyncPerformed);

/// <summary>
/// Imports new mail from the configured mailbox. Only one synchronization runs at a time.
/// Metadata and body text are transferred into the store; attachments are recorded as metadata only.
/// </summary>
public sealed class MailboxSyncService : IDisposable
{
    private readonly IUnitOfWorkFactory _unitOfWorkFactory;
    private readonly IEmailService _emailService;
    private readonly ISecretStore _secretStore;
    private readonly IClock _clock;
    private readonly ILogger<MailboxSyncService> _logger;
    /// <summary>
    /// One slot, acquired with a zero timeout, so a second caller gets AlreadyRunning at once
    /// instead of queueing behind the running sync.
    /// </summary>
    private readonly SemaphoreSlim _running = new(1, 1);

    public MailboxSyncService(
        IUnitOfWorkFactory unitOfWorkFactory,
        IEmailService emailService,
        ISecretStore secretStore,
        IClock clock,
        ILogger<MailboxSyncService> logger)
    {
        ArgumentNullException.ThrowIfNull(unitOfWorkFactory);
        ArgumentNullException.ThrowIfNull(emailService);
        ArgumentNullException.ThrowIfNull(secretStore);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(logger);
        _unitOfWorkFactory = unitOfWorkFactory;
        _emailService = emailService;
        _secretStore = secretStore;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// Performs a synchronization. Already-transferred messages are skipped via their deterministic
    /// external ID (UIDVALIDITY + UID); the per-folder checkpoint only limits listing work and moves
    /// after each fully transferred batch, so an interrupted sync is completed by the next run.
    /// </summary>
    public async Task<MailSyncResult> SyncAsync(
        IProgress<MailSyncProgress>? progress,
        CancellationToken cancellationToken)
    {
        // WaitAsync(0) returns false immediately when the slot is taken; a token that is already
        // cancelled makes it throw instead.
        if (!await _running.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            return Result(MailSyncStatus.AlreadyRunning);
        }

        try
        {
            return await SyncCoreAsync(progress, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Reached only after the slot was acquired, so cancellation or any exception from the
            // sync still frees it.
            _running.Release();
        }
    }

    public void Dispose() => _running.Dispose();

    /// <summary>
    /// Early exits happen before any listing, so every count is zero and ResyncPerformed is false.
    /// </summary>
    private static MailSyncResult Result(MailSyncStatus status, EmailOperationStatus? error = null)
        => new(status, error, 0, 0, 0, 0, 0, false);

    private async Task<MailSyncResult> SyncCoreAsync(
        IProgress<MailSyncProgress>? progress,
        CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        MailboxConfiguration? configuration;
        MailboxSyncState? state;
        // This read scope is disposed before the mailbox is opened; each batch and the completion
        // step later open their own unit of work.
        await using (var unitOfWork = _unitOfWorkFactory.Create())
        {
            configuration = await unitOfWork.Mailbox.GetConfigurationAsync(cancellationToken)
                .ConfigureAwait(false);
            // Sync state is keyed by the configured source and the INBOX folder, and is only
            // looked up when a configuration exists.
            state = configuration is null
                ? null
                : await unitOfWork.Mailbox.GetSyncStateAsync(
                    configuration.SourceKey,
                    "INBOX",
                    cancellationToken).ConfigureAwait(false);
        }

        if (configuration is null)
        {
            return Result(MailSyncStatus.NotConfigured);
        }

        // Only the presence of the password secret is checked here; this class never reads the
        // secret itself.
        if (!await _secretStore.ExistsAsync(MailboxSecrets.PasswordKey, cancellationToken)
                .ConfigureAwait(false))
        {
            return Result(MailSyncStatus.MissingCredentials);
        }

        _logger.LogInformation("Postfach-Synchronisation gestartet.");
        var opened = await _emailService.OpenInboxAsync(
            MailboxConnection.From(configuration),
            cancellationToken).ConfigureAwait(false);
        // A missing session is treated as a failure even when the status reports success.
        if (opened.Status != EmailOperationStatus.Success || opened.Session is null)
        {
            _logger.LogWarning("Postfach-Synchronisation: INBOX nicht verfügbar ({Status}).", opened.Status);
            return Result(MailSyncStatus.Failed, opened.Status);
        }

        var session = opened.Session;
        // Disposes the session when the method leaves, including the early return from the
        // transport-error handler.
        await using var sessionScope = session.ConfigureAwait(false);
        var uidValidity = session.UidValidity;
        // UIDs are unsigned 32-bit (RFC 3501); the checkpoint is stored as a long, so convert it
        // back explicitly and clamped rather than through a direct cast.
        var checkpoint = (uint)Math.Clamp(state?.CheckpointFor(uidValidity) ?? 0L, 0L, uint.MaxValue);
        // A checkpoint of 0, e.g. with no stored state, lists every UID in the folder and switches
        // PersistBatchAsync to the extra Message-ID duplicate check.
        var resync = checkpoint == 0;
        // This branch only logs; which checkpoint is used was already decided by CheckpointFor
        // above.
        if (state is not null && state.UidValidity != 0 && state.UidValidity != uidValidity)
        {
            _logger.LogWarning(
                "UIDVALIDITY der INBOX hat sich geändert; der alte Checkpoint wird nicht verwendet (konservative Resynchronisation).");
        }

        var counters = new Counters();
        try
        {
            // The filter drops any returned UID at or below the checkpoint. Sorting ascending
            // makes batch[^1] the highest UID of each batch, so the checkpoint only moves forward.
            var uids = (await session.GetUidsAfterAsync(checkpoint, cancellationToken)
                    .ConfigureAwait(false))
                .Where(uid => uid > checkpoint)
                .Distinct()
                .Order()
                .ToList();
            counters.Found = uids.Count;
            progress?.Report(new MailSyncProgress(uids.Count, 0, 0));
            _logger.LogInformation("Postfach-Synchronisation: {Count} neue Nachrichten gefunden.", uids.Count);

            const int batchSize = 50;
            // For example, 120 UIDs give batches at offsets 0, 50 and 100 holding 50, 50 and 20
            // UIDs.
            for (var offset = 0; offset < uids.Count; offset += batchSize)
            {
                // Cancellation is honoured only between batches. The resulting exception is not
                // caught here, and batches already committed keep their checkpoint.
                cancellationToken.ThrowIfCancellationRequested();
                var batch = uids.Skip(offset).Take(batchSize).ToList();
                var messages = await session.FetchAsync(batch, cancellationToken).ConfigureAwait(false);
                // A batch is never empty inside this loop, so batch[^1] always exists.
                await PersistBatchAsync(
                        configuration.Source,
                        uidValidity,
                        batch[^1],
                        messages,
                        resync,
                        counters)
                    .ConfigureAwait(false);
                // Reports UIDs processed so far, not messages imported; for the second of three
                // batches that is 100 processed.
                progress?.Report(new MailSyncProgress(uids.Count, offset + batch.Count, counters.Imported));
            }

            // Reached only when every batch was persisted, so an interrupted run never records
            // completion.
            await CompleteAsync(configuration.Source, uidValidity).ConfigureAwait(false);
        }
        catch (EmailTransportException exception)
        {
            // Only transport errors are turned into a Failed result; any other exception
            // propagates to the caller of SyncAsync.
            _logger.LogWarning(
                "Postfach-Synchronisation abgebrochen ({Status}) nach {Imported} neuen Nachrichten, Dauer {Duration} ms.",
                exception.Status,
                counters.Imported,
                stopwatch.ElapsedMilliseconds);
            // Counts cover the batches committed before the error, and the next run resumes from
            // their checkpoint.
            return counters.ToResult(MailSyncStatus.Failed, exception.Status, resync);
        }

        _logger.LogInformation(
            "Postfach-Synchronisation beendet: {Found} gefunden, {Imported} neu, {Assigned} zugeordnet, {Skipped} vorhanden, {Problems} mit Prüfhinweis, Dauer {Duration} ms.",
            counters.Found,
            counters.Imported,
            counters.AutoAssigned,
            counters.Skipped,
            counters.Problems,
            stopwatch.ElapsedMilliseconds);
        return counters.ToResult(MailSyncStatus.Completed, null, resync);
    }

    /// <summary>
    /// Transfers one batch and advances the checkpoint in the same transaction, so already-transferred
    /// messages (found again through the checkpoint overlap or a resync) are skipped when the external
    /// message ID already exists.
    /// </summary>
    private async Task PersistBatchAsync(
        SourceKey source,
        uint uidValidity,
        uint lastUidOfBatch,
        IReadOnlyList<InboundEmailMessage> messages,
        bool resync,
        Counters counters)
    {
        // One message per server UID, identified by folder, UIDVALIDITY and UID.
        var identities = messages
            .GroupBy(m => m.Uid)
            .Select(g => (Message: g.First(), ExternalId: CommunicationKeys.ImapMessageId("INBOX", uidValidity, g.Key)))
            .ToList();

        // A fresh unit of work per batch keeps each batch's inserts and checkpoint update in one
        // transaction.
        await using var unitOfWork = _unitOfWorkFactory.Create();
        // Persistence ignores the caller's token, so a fetched batch is either written completely
        // with its checkpoint or not at all.
        var cancellationToken = CancellationToken.None;
        await unitOfWork.BeginWriteTransactionAsync(cancellationToken).ConfigureAwait(false);
        // One timestamp is shared by every message, correlation and state change in this batch.
        var now = _clock.UtcNow;

        var existing = await unitOfWork.Communications.GetExistingExternalIdsAsync(
                source.Value,
                identities.Select(i => i.ExternalId).ToList(),
                cancellationToken)
            .ConfigureAwait(false);
        // For example, 50 identities with 12 already stored leave 38 fresh messages and add 12 to
        // Skipped.
        var fresh = identities.Where(i => !existing.Contains(i.ExternalId)).ToList();
        counters.Skipped += identities.Count - fresh.Count;

        var created = fresh
            .Select(item => CommunicationMessage.CreateInbound(
                ToData(source, item.ExternalId, item.Message, now),
                now))
            .ToList();

        // Only for resyncs: messages with a new external ID can still duplicate stored ones by
        // Message-ID, e.g. after UIDVALIDITY changed.
        if (resync)
        {
            // During a resync, also drop messages that duplicate an already stored message
            // with the same Message-ID.
            var messageIds = created.Select(m => m.InternetMessageId)
                .OfType<string>()
                .Distinct(StringComparer.Ordinal)
                .ToList();
            // OfType<string> drops messages without a Message-ID, and the query is skipped
            // entirely when none remain.
            var known = messageIds.Count == 0
                ? Array.Empty<ResyncCandidate>()
                : await unitOfWork.Communications.GetResyncCandidatesAsync(messageIds, cancellationToken)
                    .ConfigureAwait(false);
            var before = created.Count;
            // Every created message is compared against every candidate through IsResyncDuplicate.
            created = created
                .Where(m => !known.Any(k => CommunicationKeys.IsResyncDuplicate(m, k)))
                .ToList();
            counters.Skipped += before - created.Count;
        }

        // Correlation runs before the messages are added, so assignments are stored together with
        // the messages in the same save.
        if (created.Count > 0)
        {
            await CorrelateAsync(unitOfWork, created, now, counters, cancellationToken)
                .ConfigureAwait(false);
        }

        // Problems counts imported messages whose content status is anything other than Complete
        // or NoText; they are still imported.
        foreach (var message in created)
        {
            unitOfWork.Communications.Add(message);
            counters.Imported++;
            if (message.ContentStatus is not MessageContentStatus.Complete
                and not MessageContentStatus.NoText)
            {
                counters.Problems++;
            }
        }

        // The state is read again inside this write transaction, and created for the folder if it
        // does not exist yet.
        var state = await unitOfWork.Mailbox.GetSyncStateAsync(
                source.Value,
                "INBOX",
                cancellationToken)
            .ConfigureAwait(false);
        if (state is null)
        {
            state = MailboxSyncState.Create(source, "INBOX", now);
            unitOfWork.Mailbox.Add(state);
        }

        // Saved together with the messages, so the checkpoint never moves past a batch whose
        // messages were not committed.
        state.RecordProgress(uidValidity, lastUidOfBatch, now);
        await unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// ReceivedAtUtc uses the server receive time, then the header date, then the batch time, each
    /// converted to UTC. Attachments keep only file name, type and size.
    /// </summary>
    private static InboundMessageData ToData(
        SourceKey source,
        string externalId,
        InboundEmailMessage message,
        DateTimeOffset now)
        => new()
        {
            Source = ExternalReference.Create(source, externalId),
            InternetMessageId = message.InternetMessageId,
            InReplyTo = message.InReplyTo,
            References = message.References,
            SenderAddress = message.From,
            Recipients = message.To,
            Subject = message.Subject,
            ReceivedAtUtc = (message.ServerReceivedAtUtc ?? message.HeaderDateUtc ?? now).ToUniversalTime(),
            HeaderDateUtc = message.HeaderDateUtc?.ToUniversalTime(),
            Body = message.PlainTextBody,
            ContentStatus = message.ContentStatus,
            AttachmentCount = message.AttachmentCount,
            Attachments = message.Attachments
                .Select(a => new AttachmentMetadata(a.FileName, a.ContentType, a.SizeBytes))
                .ToList(),
        };

    /// <summary>
    /// Correlates newly imported messages with customers and cases; automatically assigned messages
    /// are recorded as incoming communication on their receivable case.
    /// </summary>
    private static async Task CorrelateAsync(
        IUnitOfWork unitOfWork,
        IReadOnlyList<CommunicationMessage> messages,
        DateTimeOffset now,
        Counters counters,
        CancellationToken cancellationToken)
    {
        // Referenced IDs from the whole batch are merged into one ordinal-distinct list, and the
        // lookup of outgoing-message cases is skipped when it is empty.
        var unique = messages.SelectMany(m => m.ReferencedMessageIds)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        var outgoing = unique.Count == 0
            ? new Dictionary<string, Guid>()
            : await unitOfWork.Communications.GetOutgoingMessageCasesAsync(unique, cancellationToken)
                .ConfigureAwait(false);

        // Customer and case data are loaded once per batch and shared by every message through one
        // directory.
        var (customers, cases) = await unitOfWork.Communications.GetCorrelationDataAsync(cancellationToken)
            .ConfigureAwait(false);
        var directory = new MailCorrelationDirectory(customers, cases, outgoing);

        var assigned = new List<CommunicationMessage>();
        foreach (var message in messages)
        {
            // The placeholder sender "(unbekannter Absender)" is passed as null so it cannot match
            // a customer address.
            var result = MailCorrelator.Correlate(
                new MailCorrelationInput(
                    message.Sender == "(unbekannter Absender)" ? null : message.Sender,
                    message.ReferencedMessageIds,
                    message.Subject,
                    message.NormalizedBody),
                directory);
            // ApplyCorrelation returning true marks an automatic assignment; other results are
            // recorded on the message without touching a case.
            if (message.ApplyCorrelation(result, now))
            {
                assigned.Add(message);
            }
        }

        if (assigned.Count == 0)
        {
            return;
        }

        // Assigned messages are expected to carry a case ID; several messages for one case load
        // that case once.
        var caseIds = assigned.Select(m => m.ReceivableCaseId!.Value).Distinct().ToList();
        var loaded = await unitOfWork.Receivables.GetByIdsAsync(caseIds, cancellationToken).ConfigureAwait(false);
        // A case ID that GetByIdsAsync does not return makes the lookup below throw, which fails
        // the whole batch transaction.
        var byId = loaded.ToDictionary(c => c.Id);
        // Ordering by time and then by external ID records incoming communications on each case in
        // a chronological and repeatable order.
        foreach (var message in assigned.OrderBy(m => m.ReceivedOrSentAtUtc).ThenBy(m => m.ExternalMessageId, StringComparer.Ordinal))
        {
            byId[message.ReceivableCaseId!.Value].RecordIncomingCommunication(
                message.Subject,
                true,
                ActorType.System,
                now);
            counters.AutoAssigned++;
        }
    }

    /// <summary>
    /// Runs in its own write transaction after all batches, again ignoring cancellation, and
    /// creates the state if no batch created it.
    /// </summary>
    private async Task CompleteAsync(SourceKey source, uint uidValidity)
    {
        var cancellationToken = CancellationToken.None;
        await using var unitOfWork = _unitOfWorkFactory.Create();
        await unitOfWork.BeginWriteTransactionAsync(cancellationToken).ConfigureAwait(false);
        var now = _clock.UtcNow;
        var state = await unitOfWork.Mailbox.GetSyncStateAsync(source.Value, "INBOX", cancellationToken)
            .ConfigureAwait(false);
        if (state is null)
        {
            state = MailboxSyncState.Create(source, "INBOX", now);
            unitOfWork.Mailbox.Add(state);
        }

        state.RecordCompleted(uidValidity, now);
        await unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// One instance is shared by every batch of a run and mutated in place, so totals include
    /// batches committed before a failure.
    /// </summary>
    private sealed class Counters
    {
        public int Found { get; set; }
        public int Imported { get; set; }
        public int AutoAssigned { get; set; }
        public int Skipped { get; set; }
        public int Problems { get; set; }

        public MailSyncResult ToResult(MailSyncStatus status, EmailOperationStatus? error, bool resync)
            => new(status, error, Found, Imported, AutoAssigned, Skipped, Problems, resync);
    }
}
