/*
 * Defines two exceptions for AI review decisions: one for a proposal that no longer matches
 * current data, and one for an analysis that has already been decided. Each parameterless
 * constructor carries a fixed German user message stating that nothing was changed or re-run.
 */
namespace TorroLix.Application.Ai;

public sealed class AiReviewOutdatedException : Exception {
    public AiReviewOutdatedException()
        : base("Der AI-Vorschlag ist nicht mehr aktuell. Es wurde nichts geändert; bitte neu laden bzw. neu analysieren.") {
    }

    /// <summary>
    /// A custom message replaces the default text entirely.
    /// </summary>
    public AiReviewOutdatedException(string message) : base(message) {
    }

    public AiReviewOutdatedException(string message, Exception innerException)
        : base(message, innerException) {
    }
}

public sealed class AiReviewAlreadyDecidedException : Exception {
    public AiReviewAlreadyDecidedException()
        : base("Zu dieser AI-Analyse wurde bereits entschieden. Es wurde nichts erneut ausgeführt; die Ansicht wird neu geladen.") {
    }

    /// <summary>
    /// A custom message replaces the default text entirely.
    /// </summary>
    public AiReviewAlreadyDecidedException(string message) : base(message) {
    }

    public AiReviewAlreadyDecidedException(string message, Exception innerException)
        : base(message, innerException) {
    }
}
