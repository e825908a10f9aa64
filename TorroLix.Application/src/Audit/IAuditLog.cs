/*
 * Audit sink whose contract offers only Add, with no read or removal.
 */
using TorroLix.Domain.Audit;

namespace TorroLix.Application.Audit;

public interface IAuditLog
{
    void Add(AuditEntry entry);
}
