namespace TorroLix.Application.Ai;

/// <summary>Result status of a call to an AI provider.</summary>
public enum AiCallStatus
{
    /// <summary>The call succeeded.</summary>
    Success = 1,

    /// <summary>The provider rejected the API key.</summary>
    AuthenticationFailed = 2,

    /// <summary>The provider limited the request rate.</summary>
    RateLimited = 3,

    /// <summary>The call timed out.</summary>
    Timeout = 4,

    /// <summary>The provider was not available.</summary>
    ProviderUnavailable = 5,

    /// <summary>The provider rejected the request.</summary>
    InvalidRequest = 6,

    /// <summary>The provider's response was invalid.</summary>
    InvalidResponse = 7,

    /// <summary>A network error occurred.</summary>
    NetworkError = 8,

    /// <summary>The configuration is not supported by the provider.</summary>
    UnsupportedConfiguration = 9,
}
