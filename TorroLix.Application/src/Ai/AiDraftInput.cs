/*
 * Recomputes the prompt fingerprint that a reply draft would carry for one inbound message in its
 * current case state, by building the same draft-reply prompt that AiReplyDraftService sends.
 */
using TorroLix.Application.Common.Persistence;
using TorroLix.Domain.Ai;
using TorroLix.Domain.Communications;

namespace TorroLix.Application.Ai;

/// <summary>
/// Ermittelt den Fingerabdruck, den ein Antwortentwurf für die aktuelle
/// Nachricht und den aktuellen Vorgangsstand hätte.
/// </summary>
internal static class AiDraftInput {
    /// <summary>
    /// A null result means no fingerprint can be formed for these inputs.
    /// </summary>
    public static async Task<string?> CurrentFingerprintAsync(IUnitOfWork unitOfWork,
        Guid receivableCaseId, Guid sourceMessageId, AiProviderType providerType,
        string modelId, DateOnly today, CancellationToken cancellationToken) {
        var message = await unitOfWork.Communications.GetByIdAsync(sourceMessageId, cancellationToken)
                                      .ConfigureAwait(false);
        // Returns null if the message is missing or outbound, or if its case id does not equal
        // receivableCaseId; a message with no case id also fails this check.
        if (message is not { Direction: CommunicationDirection.Inbound }
            || message.ReceivableCaseId != receivableCaseId)
            return null;

        var context = await AiCaseContextLoader.LoadAsync(unitOfWork, receivableCaseId,
                                                          includeCustomer: true,
                                                          cancellationToken).ConfigureAwait(false);
        // The message input is built exactly as in AiReplyDraftService, because any difference
        // would change the fingerprint.
        return context is null
            ? null
            : AiPromptBuilder.DraftReply(
                new AiMessageInput(message.Id, message.Subject, message.NormalizedBody),
                context, today, new AiRoute(providerType, modelId)).Fingerprint;
    }
}
