using TorroLix.Application.Security;

namespace TorroLix.Application.Communications;

/// <summary>Das Passwort des Postfachs liegt nur im Geheimnisspeicher, nie in der Datenbank.</summary>
public static class MailboxSecrets
{
    public static SecretKey PasswordKey { get; } = SecretKey.Create("mailbox.password");
}
