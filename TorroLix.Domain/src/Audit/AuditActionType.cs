/*
 * Lists the kinds of audit entries, each given an explicit number from 1 to 43.
 */
namespace TorroLix.Domain.Audit;

public enum AuditActionType
{
    /// <summary>
    /// Numbers are explicit, so reordering members leaves each value unchanged. Changing a number
    /// changes the meaning of any value already stored as that number, and a new member needs an
    /// unused one.
    /// </summary>
    CaseOpened = 1,
    DisputeRecorded = 2,
    PaymentPromiseRecorded = 3,
    CaseResumed = 4,
    FollowUpScheduled = 5,
    FollowUpCompleted = 6,
    InvoiceMarkedPaid = 7,
    ManualStatusOverride = 8,
    DevelopmentDataSeeded = 9,
    CustomerCreated = 10,
    CustomerUpdated = 11,
    InvoiceCreated = 12,
    InvoiceUpdated = 13,
    InvoiceMissingFromSnapshot = 14,
    ImportCompleted = 15,
    ImportFailed = 16,
    DisputeResolved = 17,
    PaymentPromiseEnded = 18,
    MailboxConfigured = 19,
    MailboxCredentialsReplaced = 20,
    MailboxCredentialsRemoved = 21,
    CommunicationAssigned = 22,
    CommunicationReassigned = 23,
    CommunicationUnassigned = 24,
    DraftApproved = 25,
    MailSendStarted = 26,
    MailSent = 27,
    MailSendFailed = 28,
    MailDeliveryUnknown = 29,
    MailDeliveryConfirmed = 30,
    MailDeliveryRejected = 31,
    AiConfigured = 32,
    AiKeyStored = 33,
    AiKeyRemoved = 34,
    AiDraftCreated = 35,
    AiReviewAccepted = 36,
    AiReviewRejected = 37,
    AiReviewAcknowledged = 38,
    EmailSignatureCreated = 39,
    EmailSignatureUpdated = 40,
    EmailSignatureDeleted = 41,
    EmailSignatureDefaultChanged = 42,
    FollowUpRescheduled = 43
}
