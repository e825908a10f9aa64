/*
 * Outcomes of a mail sync run; numbering starts at 1, so the default 0 names no status.
 */
namespace TorroLix.Application.Communications;

public enum MailSyncStatus
{
    Completed = 1,
    NotConfigured,
    MissingCredentials,
    Failed,
    AlreadyRunning
}
