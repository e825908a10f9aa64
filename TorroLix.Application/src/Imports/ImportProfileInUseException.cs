/*
 * Exception that blocks deleting an import profile; without arguments it carries a fixed German
 * message saying the profile was already used for imports.
 */
namespace TorroLix.Application.Imports;

public sealed class ImportProfileInUseException : Exception
{
    public ImportProfileInUseException()
        : base("Das Importprofil wurde bereits für Importe verwendet und kann nicht gelöscht werden.")
    {
    }

    public ImportProfileInUseException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Keeps the underlying failure attached as InnerException.
    /// </summary>
    public ImportProfileInUseException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
