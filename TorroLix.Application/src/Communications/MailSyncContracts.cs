/*
 * Plain data types that report on a mail sync run: a final status, an optional email error and
 * message counts, plus running totals for progress updates.
 */
namespace TorroLix.Application.Communications;

public enum MailSyncStatus
{
    Completed,
    ConfigurationMissing,
    InvalidCredentials,
    ConnectionFailed
}

public sealed record MailSyncResult(
    MailSyncStatus Status,
    Email.EmailOperationStatus? Error,
    int Found,
    int Imported,
    int AutoAssigned,
    int Skipped,
    int Problems,
    bool Resynchronized);

public sealed record MailSyncProgress(
    int Total,
    int Processed,
    int Imported);
