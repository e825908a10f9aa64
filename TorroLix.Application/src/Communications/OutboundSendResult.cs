/*
 * Immutable outcome of one outbound send; FailureReason is nullable, unlike the delivery status.
 */
using TorroLix.Domain.Communications;

namespace TorroLix.Application.Communications;

public sealed record OutboundSendResult(
    Guid MessageId,
    OutboundDeliveryStatus Status,
    OutboundFailureReason? FailureReason,
    bool ResultRecorded);
