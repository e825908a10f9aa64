using TorroLix.Domain.Customers;
using TorroLix.Domain.Imports;
using TorroLix.Domain.Invoices;
using TorroLix.Domain.Receivables;

namespace TorroLix.Application.Imports.Planning;

/// <summary>Neuer Debitor in der Planung — Referenz über einen temporären Schlüssel (vor dem Insert).</summary>
internal sealed record PlannedNewCustomer(string Key, string Name, string? ExternalCustomerId, string? Email);

/// <summary>Geplante Änderungen an einem bestehenden Debitor.</summary>
internal sealed record PlannedCustomerUpdate(Guid CustomerId, string? NewName, string? EmailToAssign, IReadOnlyList<string> Changes);
