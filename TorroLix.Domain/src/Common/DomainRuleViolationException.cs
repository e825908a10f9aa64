namespace TorroLix.Domain.Common;

/// <summary>
/// Eine Geschäftsregel wurde verletzt (fehlender Pflichtwert, unzulässiger
/// Zustandsübergang usw.).
/// </summary>
public sealed class DomainRuleViolationException : Exception
{
    /// <summary>
    /// All constructors exist only to pass message and inner exception through to Exception.
    /// </summary>
    public DomainRuleViolationException()
    {
    }

    public DomainRuleViolationException(string message)
        : base(message)
    {
    }

    public DomainRuleViolationException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
