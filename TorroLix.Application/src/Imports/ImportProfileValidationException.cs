namespace TorroLix.Application.Imports;

/// <summary>Ein Importprofil (Name oder Einstellungen) ist ungültig; die Anwenderbotschaften liegen in <see cref="Errors"/>.</summary>
public sealed class ImportProfileValidationException : Exception
{
    /// <summary>Erstellt eine Ausnahme ohne einzelne Anwenderbotschaften.</summary>
    public ImportProfileValidationException()
        : this(Array.Empty<string>())
    {
    }

    /// <summary>Erstellt eine Ausnahme mit einer einzelnen Anwenderbotschaft.</summary>
    /// <param name="message">Anwenderbotschaft.</param>
    public ImportProfileValidationException(string message)
        : this(new[] { message })
    {
    }

    /// <summary>Erstellt eine Ausnahme mit einer Anwenderbotschaft und einer technischen Innenausnahme.</summary>
    /// <param name="message">Anwenderbotschaft.</param>
    /// <param name="innerException">Technische Ursache (z. B. der UNIQUE-Verstoß beim Speichern — Profilname oder Quellschlüssel schon vergeben).</param>
    public ImportProfileValidationException(string message, Exception innerException)
        : this(new[] { message }, innerException)
    {
    }

    /// <summary>
    /// Erstellt eine Ausnahme. <paramref name="errors"/> sind Anwenderbotschaften, die zeilenweise die Ausnahmemeldung bilden;
    /// <paramref name="innerException"/> ist die optionale technische Ursache.
    /// </summary>
    public ImportProfileValidationException(IReadOnlyList<string> errors, Exception? innerException = null)
        : base(BuildMessage(errors), innerException)
    {
        // Errors keeps the list as passed in; with an empty list, Message falls back to the
        // generic text.
        Errors = errors;
    }

    /// <summary>Die einzelnen Anwenderbotschaften.</summary>
    public IReadOnlyList<string> Errors { get; }

    private static string BuildMessage(IReadOnlyList<string>? errors)
        => errors is { Count: > 0 } ? string.Join(Environment.NewLine, errors) : "Das Importprofil ist ungültig.";
}
