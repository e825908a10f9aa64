/*
 * Holds the limits and thresholds the AI parsers apply, and a rule that settles paid or closed
 * receivables before any AI call.
 */
using TorroLix.Domain.Receivables;

namespace TorroLix.Application.Ai;

public static class AiPolicy
{
    public const int MaxMessageCharacters = 8000;
    public const decimal ReviewConfidenceThreshold = 0.80m;
    public const int MaxReasonCharacters = 300;
    public const int MaxDraftSubjectCharacters = 200;
    public const int MaxDraftBodyCharacters = 8000;
    public const string DeterministicallyDecidedText = "Die Rechnung ist bezahlt bzw. der Vorgang abgeschlossen – keine AI-Analyse erforderlich (feste Regel vor AI).";

    /// <summary>
    /// A null context returns false. An open amount of zero or less counts as decided.
    /// </summary>
    public static bool IsDecidedDeterministically(AiCaseContext context) =>
        context is not null && (context.OpenAmount <= 0m || context.Status == ReceivableStatus.Closed);
}
