/*
 * Adds communication drafts and loads a single draft by id, which may be null.
 */
using TorroLix.Domain.Communications;

namespace TorroLix.Application.Communications;

public interface ICommunicationDraftRepository
{
    void Add(CommunicationDraft draft);

    Task<CommunicationDraft?> GetByIdAsync(Guid draftId, CancellationToken cancellationToken);
}
