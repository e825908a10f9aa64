namespace TorroLix.Application.Receivables;

/// <summary>
/// Das Lese-Ergebnis einer Queue-Anfrage. <see cref="Today"/> ist der
/// Stichtag, an dem die Zeilen gemessen wurden; <see cref="TotalCount"/>
/// zählt alle Vorgänge vor dem Filter.
/// </summary>
public sealed record WorkQueueResult(
    DateOnly Today,
    IReadOnlyList<ReceivableWorkItem> Items,
    int TotalCount);
