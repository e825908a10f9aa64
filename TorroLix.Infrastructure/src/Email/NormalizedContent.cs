using TorroLix.Domain.Communications;

namespace TorroLix.Infrastructure.Email;

/// <summary>
/// Das Ergebnis der Aufbereitung eingehender Nachrichten auf den gespeicherten Text:
/// reiner Text plus der zugehörige Inhaltsstatus.
/// </summary>
internal sealed record NormalizedContent(string? Text, MessageContentStatus Status);
