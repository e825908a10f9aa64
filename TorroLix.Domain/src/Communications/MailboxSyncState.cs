using TorroLix.Domain.Common;

namespace TorroLix.Domain.Communications;

/// <summary>
/// One row per (source, folder) pair, holding the highest UID seen under the current UIDVALIDITY so
/// a later pass resumes after it.
/// </summary>
public sealed class MailboxSyncState
{
    /// <summary>
    /// The state is keyed by (source, folder), so further folders can be added alongside INBOX.
    /// </summary>
    public const string InboxFolder = "INBOX";

    public string SourceKey { get; private set; } = string.Empty;
    public string Folder { get; private set; } = string.Empty;
    private MailboxSyncState() { }

    public Guid Id { get; private set; }
    public long UidValidity { get; private set; }
    public long LastUid { get; private set; }
    public DateTimeOffset? LastSuccessfulSyncAtUtc { get; private set; }
    public DateTimeOffset CreatedAtUtc { get; private set; }
    public DateTimeOffset UpdatedAtUtc { get; private set; }

    public static MailboxSyncState Create(SourceKey source, string folder, DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(source);
        Guard.Utc(nowUtc, "Der Zeitpunkt");

        return new MailboxSyncState
        {
            Id = Guard.NewId(nowUtc),
            SourceKey = source.Value,
            Folder = Guard.RequiredText(folder, 100, "Der Ordner"),
            CreatedAtUtc = nowUtc,
            UpdatedAtUtc = nowUtc
        };
    }

    /// <summary>
    /// The checkpoint applies only while UIDVALIDITY is unchanged. A changed validity
    /// restarts the folder from the beginning, which is why idempotent mail registration matters.
    /// </summary>
    public long CheckpointFor(long uidValidity)
        => uidValidity != 0 && uidValidity == UidValidity ? LastUid : 0;

    /// <summary>
    /// Within one validity, progress only moves forward: reporting UID 40 after 55 keeps 55, so
    /// out-of-order batches cannot rewind the checkpoint.
    /// </summary>
    public void RecordProgress(long uidValidity, long lastUid, DateTimeOffset nowUtc)
    {
        Guard.Utc(nowUtc, "Der Zeitpunkt");
        // Zero validity is rejected because CheckpointFor treats zero as "no checkpoint"; storing
        // it would make the row look synced while always restarting.
        if (uidValidity <= 0 || lastUid < 0)
            throw new DomainRuleViolationException("Ungültiger Synchronisationsstand.");

        if (uidValidity == UidValidity) LastUid = Math.Max(LastUid, lastUid);
        else
        {
            // A new validity replaces the old mark outright, even with a lower UID, since UIDs
            // from the previous epoch no longer compare.
            UidValidity = uidValidity;
            LastUid = lastUid;
        }
        UpdatedAtUtc = nowUtc;
    }

    /// <summary>
    /// Records a completed pass. A changed UIDVALIDITY starts the folder anew, so the
    /// checkpoint is reset to zero before the new epoch's high-water mark can rebuild it.
    /// </summary>
    public void RecordCompleted(long uidValidity, DateTimeOffset nowUtc)
    {
        Guard.Utc(nowUtc, "Der Zeitpunkt");
        if (uidValidity <= 0)
            throw new DomainRuleViolationException("Ungültiger Synchronisationsstand.");

        // Same validity leaves LastUid untouched; a completed pass only stamps the success time.
        if (uidValidity != UidValidity)
        {
            UidValidity = uidValidity;
            LastUid = 0;
        }

        LastSuccessfulSyncAtUtc = nowUtc;
        UpdatedAtUtc = nowUtc;
    }
}
