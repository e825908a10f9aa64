/*
 * Enumerations for mail traffic: direction, mailbox connection settings, content state, matching
 * messages to cases, drafts and outbound sending. Every member is numbered from 1, so a value left
 * at 0 fails Enum.IsDefined checks like those in the AI entities.
 */
namespace TorroLix.Domain.Communications;

public enum CommunicationDirection
{
    Inbound = 1,
    Outbound = 2
}

public enum MailAuthenticationMode
{
    /// <summary>
    /// Password is the only defined mode, so any other number is undefined.
    /// </summary>
    Password = 1
}

public enum MailSecurityMode
{
    SslOnConnect = 1,
    StartTls = 2
}

public enum MessageContentStatus
{
    Complete = 1,
    Truncated = 2,
    TooLarge = 3,
    Unreadable = 4,
    NoText = 5
}

public enum MailboxConfigurationChange
{
    /// <summary>Nur Rhythmus, Aufbewahrung usw. — Adresse unverändert.</summary>
    None = 1,

    Settings = 2,

    Identity = 3
}

/// <summary>
/// Reports whether matching found exactly one case, none, or more than one.
/// </summary>
public enum MailCorrelationOutcome
{
    AssignedExact = 1,
    Unassigned = 2,
    Ambiguous = 3
}

public enum CommunicationAssignmentSource
{
    Automatic = 1,
    Manual = 2,
    Outgoing = 3
}

/// <summary>
/// Lists the grounds behind a matching outcome, from a reply to a known message through to manual
/// assignment.
/// </summary>
public enum MailCorrelationReason
{
    ReplyToKnownMessage = 1,
    InvoiceNumberAndSender = 2,
    SenderWithSingleOpenCase = 3,
    AmbiguousThread = 4,
    AmbiguousInvoiceNumber = 5,
    SenderHasMultipleOpenCases = 6,
    SenderMatchesMultipleCustomers = 7,
    UnknownSender = 8,
    NoMatch = 9,
    ManualAssignment = 10,
    ThreadSenderNotVerified = 11
}

/// <summary>
/// The four states a draft can have, with Discarded numbered last.
/// </summary>
public enum DraftStatus
{
    Draft = 1,
    Approved = 2,
    Submitted = 3,
    Discarded = 4
}

public enum DraftKind
{
    General = 1,
    PaymentReminder = 2
}

public enum DraftOrigin
{
    Manual = 1,
    Ai = 2
}

public enum OutboundDeliveryStatus
{
    Sending = 1,
    Sent = 2,
    Failed = 3,
    DeliveryUnknown = 4
}

public enum OutboundFailureReason
{
    ConnectionFailed = 1,
    TlsFailure = 2,
    AuthenticationFailed = 3,
    AuthenticationMethodNotSupported = 4,
    Rejected = 5,
    InvalidConfiguration = 6,
    Timeout = 7,
    ConfirmedNotDelivered = 8
}

/// <summary>
/// Uses some of the same names as CollectionBlockReason but numbers them differently: Disputed is 4
/// here and 3 there. A value therefore cannot be converted between the two by casting.
/// </summary>
public enum OutboundBlockReason
{
    InvoicePaid = 1,
    CaseClosed = 2,
    MissingFromSource = 3,
    Disputed = 4,
    PaymentPromiseActive = 5,
    NotDueForReminder = 6
}
