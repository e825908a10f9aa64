/*
 * Loads every e-mail signature at once and adds or removes single ones; the contract has no lookup
 * by id.
 */
using TorroLix.Domain.Communications;

namespace TorroLix.Application.Communications;

public interface IEmailSignatureRepository
{
    Task<IReadOnlyList<EmailSignature>> GetAllAsync(CancellationToken cancellationToken);

    void Add(EmailSignature signature);

    void Remove(EmailSignature signature);
}
