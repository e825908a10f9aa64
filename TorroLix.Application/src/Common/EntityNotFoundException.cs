/*
 * Sealed exception with only the three standard constructors, so callers can catch it by type; it
 * carries no extra data.
 */
namespace TorroLix.Application.Common;

public sealed class EntityNotFoundException : Exception
{
    public EntityNotFoundException()
    {
    }

    public EntityNotFoundException(string message)
        : base(message)
    {
    }

    public EntityNotFoundException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
