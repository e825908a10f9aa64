/*
 * Signals that a follow-up was changed in the meantime. The parameterless constructor supplies a
 * German user message saying the view will be reloaded; the other constructors take a
 * caller-supplied message and cause.
 */
using TorroLix.Domain.Receivables;
using TorroLix.Domain.Receivables.Workflow;

namespace TorroLix.Application.Receivables;

public sealed record FollowUpReference(Guid ReceivableCaseId, Guid FollowUpId, DateOnly DueDate);

public sealed class FollowUpChangedException : Exception
{
    public FollowUpChangedException()
        : base("Die Wiedervorlage wurde zwischenzeitlich geändert. Die Ansicht wird neu geladen.")
    {
    }

    public FollowUpChangedException(string message)
        : base(message)
    {
    }

    public FollowUpChangedException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
