namespace TorroLix.Application.Receivables;

/// <summary>Offene und überfällige Beträge und Anzahlen einer Währung; Währungen werden nicht verrechnet.</summary>
public sealed record CurrencyTotals(
    string Currency,
    decimal OpenAmount,
    decimal OverdueAmount,
    int OpenCount,
    int OverdueCount);
