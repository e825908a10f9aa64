using TorroLix.Domain.Ai;

namespace TorroLix.Application.Ai;

/// <summary>
/// The minimum set of AI-analysis fields a reading surface needs.
///
/// It does NOT embed the domain <c>AiAnalysis</c>; exposing the domain entity would couple
/// the UI to persistence shape and leak fields (the raw envelope id, the payload schema
/// version) that are not for display. The application maps domain → view here. Display-only
/// concerns - <see cref="IsStale"/>, <see cref="RequiresHumanReview"/> - are included
/// precisely because the UI MUST be able to show them (never silent automation).
/// </summary>
public sealed record AiAnalysisView(
    Guid AnalysisId,
    AiProviderType ProviderType,
    string ModelId,
    AiAnalysisOutcome Outcome,
    CommunicationIntent Intent,
    decimal Confidence,
    DateOnly? PaymentPromiseDate,
    string? InvoiceReference,
    string ReasonShort,
    bool RequiresHumanReview,
    DateTimeOffset CreatedAtUtc,
    bool IsStale);
