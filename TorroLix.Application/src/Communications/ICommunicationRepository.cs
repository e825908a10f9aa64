/*
 * Stores communication messages and answers batch questions keyed by message-id strings. Callers
 * pass collections of external or internet message ids and get back a set, a list, or an
 * id-to-Guid map, so one call covers a whole batch instead of one query per message.
 */
using TorroLix.Domain.Communications;

namespace TorroLix.Application.Communications;

public interface ICommunicationRepository
{
    void Add(CommunicationMessage message);

    Task<CommunicationMessage?> GetByIdAsync(Guid messageId, CancellationToken cancellationToken);

    /// <summary>
    /// The query is scoped by sourceKey, and the result is a set of strings that new ids can be
    /// checked against.
    /// </summary>
    Task<IReadOnlySet<string>> GetExistingExternalIdsAsync(
        string sourceKey,
        IReadOnlyCollection<string> externalMessageIds,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<ResyncCandidate>> GetResyncCandidatesAsync(
        IReadOnlyCollection<string> internetMessageIds,
        CancellationToken cancellationToken);

    /// <summary>
    /// Takes a UTC cutoff instant and returns full message entities, not ids.
    /// </summary>
    Task<IReadOnlyList<CommunicationMessage>> GetSendingStartedBeforeAsync(
        DateTimeOffset startedBeforeUtc,
        CancellationToken cancellationToken);

    /// <summary>
    /// Maps each internet message id string to a Guid.
    /// </summary>
    Task<IReadOnlyDictionary<string, Guid>> GetOutgoingMessageCasesAsync(
        IReadOnlyCollection<string> internetMessageIds,
        CancellationToken cancellationToken);

    /// <summary>
    /// Returns customer contacts and case contacts together as one named tuple, and takes no filter
    /// argument.
    /// </summary>
    Task<(IReadOnlyList<CorrelationCustomer> CustomerContacts,
        IReadOnlyList<CorrelationCase> CaseContacts)> GetCorrelationDataAsync(
        CancellationToken cancellationToken);
}
