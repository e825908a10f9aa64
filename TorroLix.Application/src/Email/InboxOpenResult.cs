namespace TorroLix.Application.Email;

/// <summary>
/// Ergebnis beim Öffnen einer Postfach-Sitzung.
/// </summary>
public sealed record InboxOpenResult(
    EmailOperationStatus Status,
    IInboxSession Session);
