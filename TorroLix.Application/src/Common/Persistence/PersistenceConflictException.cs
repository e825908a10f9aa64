/*
 * Sealed exception that adds nothing to Exception but its type, so callers can catch it
 * specifically through any of the three standard constructors.
 */
namespace TorroLix.Application.Common.Persistence;

public sealed class PersistenceConflictException : Exception
{
    public PersistenceConflictException()
    {
    }

    public PersistenceConflictException(string message)
        : base(message)
    {
    }

    public PersistenceConflictException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
