/*
 * Runs one AI call as a loop of attempts. Each attempt has its own timeout linked to the caller's
 * token, and the outcome becomes an AiHttpResponse that holds a status and, only on success, the
 * body. An attempt with a retryable status waits and tries again until the retry options stop it;
 * any other status ends the call at once. Only provider, operation, status, attempt count and
 * delay are logged.
 */
using System.Net;
using Microsoft.Extensions.Logging;
using TorroLix.Application.Ai;
using TorroLix.Domain.Ai;

namespace TorroLix.Infrastructure.Ai;

/// <summary>
/// Sendet eine Anfrage an einen AI-Anbieter mit Zeitlimit je Versuch und wiederholt nur, was eine
/// Wiederholung lohnt (Ratenlimit, Anbieter nicht erreichbar, Netzwerkfehler, Zeitüberschreitung).
/// Ergebnis ist ein pauschaler Status; Antworttexte von Fehlern werden weder geloggt noch weitergegeben.
/// </summary>
internal sealed class AiHttpTransport
{
    private readonly ILogger<AiHttpTransport> _logger;
    private readonly AiRetryOptions _retry;

    public AiHttpTransport(ILogger<AiHttpTransport> logger)
        : this(logger, AiRetryOptions.Default)
    {
    }

    internal AiHttpTransport(ILogger<AiHttpTransport> logger, AiRetryOptions retry)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(retry);
        _logger = logger;
        _retry = retry;
    }

    public async Task<AiHttpResponse> SendAsync(
        HttpClient httpClient,
        Func<HttpRequestMessage> requestFactory,
        AiProviderType provider,
        string operation,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(requestFactory);

        // The loop ends only by a return or an exception; with MaxRetries 2 there are at most
        // three attempts.
        for (var attempt = 0; ; attempt++)
        {
            AiCallStatus status;
            TimeSpan? retryAfter = null;
            using (var attemptTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                attemptTimeout.CancelAfter(timeout);
                try
                {
                    // A new message is built for each attempt because HttpClient refuses to send
                    // the same request message twice.
                    using var request = requestFactory();
                    using var response = await httpClient.SendAsync(request, attemptTimeout.Token).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        return new AiHttpResponse(AiCallStatus.Success, body);
                    }

                    status = StatusOf(response.StatusCode);
                    // Only the delta form of Retry-After is used; a date form leaves retryAfter
                    // null, so the exponential delay applies.
                    retryAfter = response.Headers.RetryAfter?.Delta;
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // This is reached only when the per-attempt timer fired; a cancellation by the
                    // caller is not caught and leaves the method.
                    status = AiCallStatus.Timeout;
                }
                catch (HttpRequestException)
                {
                    status = AiCallStatus.NetworkError;
                }
            }

            // A 408 reply is retried too, because StatusOf maps it to Timeout. A null retryAfter
            // never exceeds the limit, since the lifted comparison is false.
            var retryable = status is AiCallStatus.RateLimited or AiCallStatus.ProviderUnavailable
                or AiCallStatus.NetworkError or AiCallStatus.Timeout;
            // A Retry-After hint beyond the limit is not waited for.
            if (!retryable || attempt >= _retry.MaxRetries || retryAfter > _retry.MaxRetryAfter)
            {
                _logger.LogWarning("AI {Provider} {Operation}: Aufruf fehlgeschlagen ({Status}) nach {Attempts} Versuch(en).",
                    provider, operation, status, attempt + 1);
                return new AiHttpResponse(status, null);
            }

            // Without a hint the delay doubles with each attempt: with a BaseDelay of 1 s,
            // attempts 0, 1 and 2 wait 1, 2 and 4 s. The wait honours the caller's token.
            var delay = retryAfter ?? TimeSpan.FromTicks(_retry.BaseDelay.Ticks * (1L << attempt));
            _logger.LogInformation("AI {Provider} {Operation}: {Status}, neuer Versuch in {Delay}.", provider, operation, status, delay);
            await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Only non-success codes arrive here; redirects and any 4xx code not listed, such as 400 or
    /// 404, count as InvalidRequest.
    /// </summary>
    private static AiCallStatus StatusOf(HttpStatusCode code) => (int)code switch
    {
        401 or 403 => AiCallStatus.AuthenticationFailed,
        429 => AiCallStatus.RateLimited,
        408 => AiCallStatus.Timeout,
        >= 500 => AiCallStatus.ProviderUnavailable,
        _ => AiCallStatus.InvalidRequest
    };
}
