/*
 * Vocabulary for mail operations: EmailOperationStatus lists nine failure kinds besides Success,
 * and EmailSendOutcome has Sent and NotSent plus a third value, Unknown.
 */
namespace TorroLix.Application.Email;

public enum EmailOperationStatus
{
    Success = 1,
    AuthenticationFailed,
    TlsFailure,
    ConnectionFailed,
    Timeout,
    ServerRejected,
    InvalidConfiguration,
    AuthenticationMethodNotSupported,
    MissingCredentials,
    ProtocolError
}

public enum EmailSendOutcome
{
    Sent = 1,
    NotSent,
    Unknown
}
