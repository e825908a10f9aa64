namespace TorroLix.Application.Communications;

/// <summary>Die eindeutige Bezeichnung ist vergeben.</summary>
public sealed class EmailSignatureNameTakenException : Exception
{
    /// <summary>
    /// Default message is user-facing German text telling the user to pick another name.
    /// </summary>
    public EmailSignatureNameTakenException()
        : base("Es gibt bereits eine Signatur mit diesem Namen. Bitte einen anderen Namen wählen.")
    {
    }

    public EmailSignatureNameTakenException(string message) : base(message)
    {
    }

    public EmailSignatureNameTakenException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

/// <summary>
///     Die Signatur hat sich seit dem Laden geändert oder wurde gelöscht; es wurde
///     nichts gespeichert.
/// </summary>
public sealed class EmailSignatureChangedException : Exception
{
    /// <summary>
    /// Default message states that nothing was saved and the list is reloaded, so callers should
    /// refresh rather than retry with the old data.
    /// </summary>
    public EmailSignatureChangedException()
        : base("Die Signatur wurde zwischenzeitlich geändert oder gelöscht. Es wurde nichts gespeichert; "
               + "die Liste wird neu geladen.")
    {
    }

    public EmailSignatureChangedException(string message) : base(message)
    {
    }

    public EmailSignatureChangedException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

/// <summary>
///     Anzeige einer Mail-Signatur in den Auswahllisten. <see cref="IsDefault"/> kennzeichnet
///     die Standardsignatur, <see cref="Revision"/> den gespeicherten Stand.
/// </summary>
public sealed record EmailSignatureView(Guid Id, string Name, string Text, bool IsDefault, int Revision);
