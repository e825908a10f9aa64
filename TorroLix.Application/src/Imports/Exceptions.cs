namespace TorroLix.Application.Imports;

/// <summary>
/// Die Vorschau passt nicht mehr zum aktuellen Stand und muss neu erstellt werden.
/// </summary>
public sealed class ImportPreviewOutdatedException : Exception
{
    /// <summary>
    /// The default message tells the user to rebuild the preview.
    /// </summary>
    public ImportPreviewOutdatedException() : base(
        "Die Vorschau ist veraltet. Bitte die Vorschau neu erstellen.")
    {
    }

    public ImportPreviewOutdatedException(string message) : base(message)
    {
    }

    public ImportPreviewOutdatedException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>Die Speicherung des Imports ist fehlgeschlagen.</summary>
public sealed class ImportApplyException : Exception
{
    /// <summary>
    /// The default message promises that nothing was changed; callers using it should only throw
    /// when the save left no partial changes.
    /// </summary>
    public ImportApplyException() : base(
        "Der Import konnte nicht gespeichert werden. Es wurden keine Daten geändert.")
    {
    }

    public ImportApplyException(string message) : base(message)
    {
    }

    public ImportApplyException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
