using System.Globalization;
using TorroLix.Domain.Common;

namespace TorroLix.Domain.Receivables.Workflow;

/// <summary>
/// Die beiden konfigurierbaren Werte der Mahnfolge: Kulanz und Schwellwert „stark überfällig“.
/// Value Object ohne Identität; die Wertebereiche (Kulanz 0..60, stark überfällig 1..365,
/// stark überfällig größer als die Kulanz) sichert die Fabrik <see cref="Create"/>.
/// </summary>
public sealed record WorkflowSettings
{
    public const int DefaultGraceDays = 7;

    public const int MinGraceDays = 0;
    public const int MaxGraceDays = 60;

    public const int DefaultStronglyOverdueDays = 30;
    public const int MinStronglyOverdueDays = 1;
    public const int MaxStronglyOverdueDays = 365;

    /// <summary>
    /// Standardwerte: Kulanz 7 Tage, „stark überfällig“ ab 30 Tagen.
    /// </summary>
    public static WorkflowSettings Default { get; } = new(DefaultGraceDays, DefaultStronglyOverdueDays);

    /// <summary>
    /// Private so every instance outside Default passes through Create and its range checks;
    /// Default uses 7 and 30, which satisfy them.
    /// </summary>
    private WorkflowSettings(int graceDays, int stronglyOverdueDays)
    {
        GraceDays = graceDays;
        StronglyOverdueDays = stronglyOverdueDays;
    }

    /// <summary>Kulanz: Tage nach dem Fälligkeitsdatum, in denen die erste Erinnerung noch ruht.</summary>
    public int GraceDays { get; }

    /// <summary>Schwellwert: Überfälligkeitstage, ab denen eine Rechnung als „stark überfällig“ gilt.</summary>
    public int StronglyOverdueDays { get; }

    /// <summary>
    /// Einzige Fabrik für Einstellungen: prüft beide Wertebereiche und dass
    /// „stark überfällig“ größer als die Kulanz ist.
    /// </summary>
    public static WorkflowSettings Create(int graceDays, int stronglyOverdueDays)
    {
        if (graceDays is < MinGraceDays or > MaxGraceDays)
            throw new DomainRuleViolationException($"Die Kulanz (GraceDays) muss zwischen {Number(MinGraceDays)} und {Number(MaxGraceDays)} Tagen liegen.");
        if (stronglyOverdueDays is < MinStronglyOverdueDays or > MaxStronglyOverdueDays)
            throw new DomainRuleViolationException($"„Stark überfällig“ (StronglyOverdueDays) muss zwischen {Number(MinStronglyOverdueDays)} und {Number(MaxStronglyOverdueDays)} Tagen liegen.");
        // Checked after both range checks, so this rule only ever compares values already in
        // range; together they force grace at most 60 and the threshold at least 1, e.g. grace 7
        // with threshold 7 is rejected but 7 with 8 passes.
        if (stronglyOverdueDays <= graceDays)
            throw new DomainRuleViolationException("„Stark überfällig“ (StronglyOverdueDays) muss größer als die Kulanz (GraceDays) sein.");
        return new WorkflowSettings(graceDays, stronglyOverdueDays);
    }

    /// <summary>
    /// Invariant culture keeps the range numbers in the messages free of locale-specific digit
    /// grouping or symbols.
    /// </summary>
    private static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);
}
