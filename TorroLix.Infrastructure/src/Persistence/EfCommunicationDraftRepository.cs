/*
 * Stages and loads communication drafts through the injected context; Add only registers the draft
 * with EF Core's change tracker, so nothing is written until that context is saved.
 */
using Microsoft.EntityFrameworkCore;
using TorroLix.Application.Communications;
using TorroLix.Domain.Communications;

namespace TorroLix.Infrastructure.Persistence;

internal sealed class EfCommunicationDraftRepository(TorroLixDbContext context) : ICommunicationDraftRepository
{
    public void Add(CommunicationDraft draft)
    {
        context.CommunicationDrafts.Add(draft);
    }

    public Task<CommunicationDraft?> GetByIdAsync(Guid draftId, CancellationToken cancellationToken)
    {
        return context.CommunicationDrafts.SingleOrDefaultAsync(d => d.Id == draftId, cancellationToken);
    }
}
