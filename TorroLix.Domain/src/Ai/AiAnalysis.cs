/*
 * Records one classification result for a communication message, and can only be built through
 * Create, since the constructor is private and every setter is private. Create first checks that
 * the clock value is UTC, that the enum values are defined, that the confidence is in range and
 * that the fingerprint is well formed. It then normalises an InvalidOutput result: the intent
 * becomes Unknown, the confidence 0, and the payment date and invoice reference are dropped. A
 * result is always flagged for human review when it is invalid or its intent is Unknown, whatever
 * the caller passed.
 */
using TorroLix.Domain.Common;

namespace TorroLix.Domain.Ai;

public sealed class AiAnalysis
{
    public const int ReasonShortMaxLength = 500;
    public const int InvoiceReferenceMaxLength = 100;
    public const int ModelIdMaxLength = 100;
    /// <summary>
    /// Create accepts only strings of exactly this many lowercase hex characters, which encode 32
    /// bytes.
    /// </summary>
    public const int FingerprintLength = 64;

    private AiAnalysis() { }

    public Guid Id { get; private set; }
    public Guid CommunicationMessageId { get; private set; }
    public AiProviderType ProviderType { get; private set; }
    public AiTaskType TaskType { get; private set; }
    public string ModelId { get; private set; } = string.Empty;
    public string InputFingerprint { get; private set; } = string.Empty;
    public AiAnalysisOutcome Outcome { get; private set; }
    public CommunicationIntent Intent { get; private set; }
    public decimal Confidence { get; private set; }
    public DateOnly? PaymentPromiseDate { get; private set; }
    public string? InvoiceReference { get; private set; }
    public string ReasonShort { get; private set; } = string.Empty;
    public bool RequiresHumanReview { get; private set; }
    public DateTimeOffset CreatedAtUtc { get; private set; }

    public static AiAnalysis Create(
        Guid communicationMessageId,
        AiProviderType providerType,
        string modelId,
        string inputFingerprint,
        AiAnalysisOutcome outcome,
        CommunicationIntent intent,
        decimal confidence,
        DateOnly? paymentPromiseDate,
        string? invoiceReference,
        string reasonShort,
        bool requiresHumanReview,
        DateTimeOffset nowUtc)
    {
        Guard.Utc(nowUtc);
        // Undefined values are rejected together with one message, including a cast number such as
        // (AiProviderType)3.
        if (!Enum.IsDefined(providerType) ||
            !Enum.IsDefined(intent) ||
            !Enum.IsDefined(outcome))
            throw new DomainRuleViolationException(
                "Anbieter, Absicht oder Ergebnisart der Analyse ist unbekannt.");
        // The range is inclusive, so 0 and 1 pass and 1.01 throws. The check runs before
        // normalisation, so an InvalidOutput call with confidence 1.5 still throws instead of
        // being reset to 0.
        if (confidence is < 0m or > 1m)
            throw new DomainRuleViolationException(
                "Die Konfidenz muss zwischen 0 und 1 liegen.");
        // The property pattern also rejects null. Uppercase digits fail, so a 64-character value
        // containing "A" throws.
        if (inputFingerprint is not { Length: FingerprintLength } ||
            !inputFingerprint.All(char.IsAsciiHexDigitLower))
            throw new DomainRuleViolationException(
                "Der Fingerprint des analysierten Inputs ist ungültig.");

        // Only the outcome decides normalisation, and ReasonShort stays required even for invalid
        // results. The review flag tests the caller's original intent, but because an invalid
        // result forces the flag anyway, the outcome is the same.
        var invalid = outcome == AiAnalysisOutcome.InvalidOutput;
        return new AiAnalysis
        {
            Id = Guard.NewId(nowUtc),
            CommunicationMessageId = Guard.RequiredId(
                communicationMessageId, "Die analysierte Nachricht"),
            ProviderType = providerType,
            TaskType = AiTaskType.Classification,
            ModelId = Guard.RequiredText(modelId, ModelIdMaxLength, "Die Modellkennung"),
            InputFingerprint = inputFingerprint,
            Outcome = outcome,
            Intent = invalid ? CommunicationIntent.Unknown : intent,
            Confidence = invalid ? 0m : confidence,
            PaymentPromiseDate = invalid ? null : paymentPromiseDate,
            InvoiceReference = invalid ? null : Guard.OptionalText(
                invoiceReference, InvoiceReferenceMaxLength, "Die Rechnungsreferenz"),
            ReasonShort = Guard.RequiredText(
                reasonShort, ReasonShortMaxLength, "Die Kurzbegründung"),
            RequiresHumanReview = requiresHumanReview || invalid ||
                intent == CommunicationIntent.Unknown,
            CreatedAtUtc = nowUtc
        };
    }
}
