/*
 * Lists, stages and removes email signatures on the injected context; GetAllAsync reads every
 * signature with tracking, and Add and Remove only mark change-tracker state that takes effect
 * when the context is saved.
 */
using Microsoft.EntityFrameworkCore;
using TorroLix.Application.Communications;
using TorroLix.Domain.Communications;

namespace TorroLix.Infrastructure.Persistence;

internal sealed class EfEmailSignatureRepository(TorroLixDbContext context) : IEmailSignatureRepository
{
    public async Task<IReadOnlyList<EmailSignature>> GetAllAsync(CancellationToken cancellationToken)
    {
        return await context.EmailSignatures.ToListAsync(cancellationToken).ConfigureAwait(false);
    }

    public void Add(EmailSignature signature)
    {
        context.EmailSignatures.Add(signature);
    }

    public void Remove(EmailSignature signature)
    {
        context.EmailSignatures.Remove(signature);
    }
}
