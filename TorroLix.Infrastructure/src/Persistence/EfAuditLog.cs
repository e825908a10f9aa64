/*
 * Records audit entries by adding them to the context's audit set, so they are written with the
 * unit of work's next save.
 */
using TorroLix.Application.Audit;
using TorroLix.Domain.Audit;

namespace TorroLix.Infrastructure.Persistence;

internal sealed class EfAuditLog : IAuditLog
{
    private readonly TorroLixDbContext _context;

    public EfAuditLog(TorroLixDbContext context)
    {
        _context = context;
    }

    public void Add(AuditEntry entry)
    {
        _context.AuditEntries.Add(entry);
    }
}
