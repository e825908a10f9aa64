/*
 * Creates unit-of-work instances; the caller owns each returned object and disposes it
 * asynchronously.
 */
namespace TorroLix.Application.Common.Persistence;

public interface IUnitOfWorkFactory
{
    IUnitOfWork Create();
}
