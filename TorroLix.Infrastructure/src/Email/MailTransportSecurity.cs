using TorroLix.Domain.Communications;
using MailKit.Security;

namespace TorroLix.Infrastructure.Email;

/// <summary>
/// IMAP/SMTP-Transport-Grundregeln: nur verschlüsselte Verbindungen und OAuth-Mechanismen
/// (XOAUTH2/OAUTHBEARER) vor der Passwort-Anmeldung immer entfernen.
/// </summary>
internal static class MailTransportSecurity
{
    /// <summary>
    /// Compared case-sensitively through HashSet.Remove, so only these exact spellings are removed.
    /// </summary>
    private static readonly string[] OAuthMechanisms = ["XOAUTH2", "OAUTHBEARER"];

    /// <summary>
    /// Übersetzt den domänenseitigen Verschlüsselungsmodus in MailKits Socketoptionen.
    /// Jeder andere Modus wird abgewiesen.
    /// </summary>
    public static SecureSocketOptions ToSocketOptions(MailSecurityMode mode) => mode switch
    {
        MailSecurityMode.SslOnConnect => SecureSocketOptions.SslOnConnect,
        MailSecurityMode.StartTls => SecureSocketOptions.StartTls,
        _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unbekannter Verschlüsselungsmodus."),
    };

    /// <summary>
    /// Entfernt alle OAuth-SASL-Mechanismen aus der vom Server angekündigten Menge und
    /// meldet, ob danach eine Anmeldung mit Passwort möglich ist: entweder per
    /// Klartext-Anmeldung oder über einen verbleibenden SASL-Mechanismus.
    /// </summary>
    public static bool PreparePasswordAuthentication(
        HashSet<string> mechanisms, bool plainLoginAvailable)
    {
        ArgumentNullException.ThrowIfNull(mechanisms);

        foreach (var oauthMechanism in OAuthMechanisms)
        {
            // This changes the caller's set in place; Remove does nothing for names the server did
            // not announce.
            mechanisms.Remove(oauthMechanism);
        }

        // Example: a server announcing only XOAUTH2 without plain login ends with an empty set and
        // returns false.
        return plainLoginAvailable || mechanisms.Count > 0;
    }
}
