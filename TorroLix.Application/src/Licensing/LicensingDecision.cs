namespace TorroLix.Application.Licensing;

// Ergebnis einer Lizenzprüfung: erlaubt, oder abgelehnt mit einer Meldung für den Nutzer.
public sealed record LicensingDecision
{
    private LicensingDecision(bool isAllowed, string? userMessage)
    {
        IsAllowed = isAllowed;
        UserMessage = userMessage;
    }

    public bool IsAllowed { get; }

    // Der entscheidende Grund in Nutzersprache. Bei einer erteilten Entscheidung gibt es keinen.
    public string? UserMessage { get; }

    /// <summary>
    /// An allowed decision never carries a message.
    /// </summary>
    public static LicensingDecision Allowed() => new(true, null);

    /// <summary>
    /// A denied decision always carries the message that explains the denial to the user.
    /// </summary>
    public static LicensingDecision Denied(string userMessage) => new(false, userMessage);
}
