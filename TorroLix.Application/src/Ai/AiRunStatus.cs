namespace TorroLix.Application.Ai;

/// <summary>Result status of an AI classification run.</summary>
public enum AiRunStatus
{
    /// <summary>A new analysis was executed and stored.</summary>
    Completed = 1,

    /// <summary>A current result for the same input fingerprint already existed; it was reused without a provider call.</summary>
    Reused = 2,

    /// <summary>The global AI classification switch is turned off.</summary>
    Disabled = 3,

    /// <summary>No AI provider is configured.</summary>
    NotConfigured = 4,

    /// <summary>The configured AI provider has no API key.</summary>
    MissingKey = 5,

    /// <summary>The message is not eligible (not inbound, or the receivable is already decided) and was rejected.</summary>
    NotAllowed = 6,

    /// <summary>A classification for the same message is still running.</summary>
    AlreadyRunning = 7,

    /// <summary>The provider failed (authentication, timeout, network, rate limit, …); nothing was stored.</summary>
    ProviderError = 8,

    /// <summary>The result is outdated.</summary>
    Outdated = 9,
}
