/*
 * Two immutable records: a drafted message for a receivable case, and AI reply input tied to a
 * source message, expected case version and recipient.
 */
using TorroLix.Application.Receivables;
using TorroLix.Domain.Communications;

namespace TorroLix.Application.Communications;

/// <summary>
/// Record equality compares Signatures by list reference, not by its items.
/// </summary>
public sealed record DraftProposal(
    Guid ReceivableCaseId,
    DraftKind Kind,
    string FromAddress,
    string Recipient,
    string Subject,
    string Body,
    OutboundBlockReason? BlockReason,
    ReceivableCaseVersion CaseVersion,
    OutboundBlockReason? ReminderBlockReason,
    IReadOnlyList<EmailSignatureView> Signatures);

public sealed record AiReplyDraftInput(
    Guid ReceivableCaseId,
    ReceivableCaseVersion ExpectedVersion,
    string ExpectedRecipient,
    Guid SourceMessageId,
    string Subject,
    string Body,
    TorroLix.Domain.Ai.AiProviderType ProviderType,
    string ModelId,
    string InputFingerprint);
