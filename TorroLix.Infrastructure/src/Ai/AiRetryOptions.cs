/*
 * Holds retry settings for AI calls, defaulting to two retries, a one-second base delay and a
 * 20-second MaxRetryAfter, plus a record pairing a call status with an optional body.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorroLix.Application.Ai;

namespace TorroLix.Infrastructure.Ai;

internal sealed record AiRetryOptions(
    int MaxRetries,
    TimeSpan BaseDelay,
    TimeSpan MaxRetryAfter)
{
    public static AiRetryOptions Default { get; } = new(
        MaxRetries: 2,
        BaseDelay: TimeSpan.FromSeconds(1),
        MaxRetryAfter: TimeSpan.FromSeconds(20));
}

internal sealed record AiHttpResponse(AiCallStatus Status, string? Body);
