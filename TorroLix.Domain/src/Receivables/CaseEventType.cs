/*
 * Kinds of entries in a receivable case's history, numbered from 1 to 19. Some names match
 * AuditActionType but the numbers differ: FollowUpRescheduled is 19 here and 43 there.
 */
namespace TorroLix.Domain.Receivables;

public enum CaseEventType
{
    CaseCreated = 1,
    DisputeRecorded = 2,
    PaymentPromiseRecorded = 3,
    Resumed = 4,
    FollowUpCreated = 5,
    FollowUpCompleted = 6,
    MarkedPaid = 7,
    ManualOverride = 8,
    SourceDataUpdated = 9,
    MissingFromSourceSnapshot = 10,
    DisputeResolved = 11,
    PaymentPromiseEnded = 12,
    CommunicationReceived = 13,
    CommunicationAssigned = 14,
    CommunicationUnassigned = 15,
    CommunicationSent = 16,
    CommunicationDeliveryUnknown = 17,
    CommunicationNotSent = 18,
    FollowUpRescheduled = 19
}
