namespace TorroLix.Domain.Ai;

/// <summary>
/// Members have explicit numbers, so reordering them does not change the stored values. Zero is not
/// a member of most of these enums, so a default value fails Enum.IsDefined.
/// </summary>
public enum AiProviderType
{
    Anthropic = 1,
    OpenAI = 2
}

public enum AiTaskType
{
    Classification = 1,
    DraftReply = 2
}

public enum CommunicationIntent
{
    /// <summary>
    /// Unknown is 0, so a default value reads as Unknown. In AiAnalysis it always forces human
    /// review.
    /// </summary>
    Unknown = 0,
    PaymentPromised = 1,
    AlreadyPaid = 2,
    InvoiceMissing = 3,
    InvoiceDispute = 4,
    PurchaseOrderMissing = 5,
    PartialPaymentRequested = 6,
    ContactChanged = 7,
    GeneralQuestion = 8
}

public enum AiReviewAction
{
    ReviewOnly = 1,
    ProposeReply = 2,
    ProposeReview = 3,
    ProposePaymentPromise = 4,
    ProposeDispute = 5,
    ProposePaymentVerification = 6
}

/// <summary>Wurde das KI-Ergebnis geprüft und in die Domäne übernommen?</summary>
public enum AiReviewDecisionType
{
    Accepted = 1,
    /// <summary>Dauerhaft verworfen.</summary>
    Rejected = 2,
    /// <summary>Zur Kenntnis genommen.</summary>
    Acknowledged = 3
}

/// <summary>Welche Domänenaktion tatsächlich ausgelöst wurde.</summary>
public enum AiAppliedAction
{
    None = 1,
    PaymentPromiseRecorded = 2,
    DisputeRecorded = 3
}

public enum AiAnalysisOutcome
{
    Valid = 1,
    /// <summary>Die Antwort passte nicht zum Vertrag; kein KI-Vorschlag entstanden.</summary>
    InvalidOutput = 2
}
