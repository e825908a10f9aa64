/*
 * Progress of a mail sync as three counters: total, processed and imported.
 */
namespace TorroLix.Application.Communications;

public sealed record MailSyncProgress(
    int Total,
    int Processed,
    int Imported);
