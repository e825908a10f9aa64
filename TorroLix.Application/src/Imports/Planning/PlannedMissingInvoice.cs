namespace TorroLix.Application.Imports.Planning;

/// <summary>A book invoice this import finds nowhere in the file. Unversioned: mirroring never writes to one.</summary>
internal sealed record PlannedMissingInvoice(Guid InvoiceId, bool AlreadyMarked);
