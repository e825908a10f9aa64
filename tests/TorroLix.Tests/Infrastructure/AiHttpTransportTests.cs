/*
 * Checks AiHttpTransport's retry handling against a scripted HTTP handler, with no network
 * involved. Each test builds a transport allowing two retries, so three attempts at most, and
 * reads back the final call status and how many requests were sent. A reply is either a fixed
 * status code, optionally with a Retry-After header, or a delegate that waits on the attempt's
 * cancellation token.
 */
using System.Net;
using System.Net.Http;
using Microsoft.Extensions.Logging.Abstractions;
using TorroLix.Application.Ai;
using TorroLix.Domain.Ai;
using TorroLix.Infrastructure.Ai;

namespace TorroLix.Tests.Infrastructure;

public class AiHttpTransportTests
{
    /// <summary>
    /// Hands out the replies in order and repeats the last one for every further attempt, so a
    /// single reply scripts an endless run of the same answer.
    /// </summary>
    private sealed class ScriptedHandler(params Func<CancellationToken, Task<HttpResponseMessage>>[] replies) : HttpMessageHandler
    {
        public int Calls { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => replies[Math.Min(Calls++, replies.Length - 1)](cancellationToken);
    }

    private static Func<CancellationToken, Task<HttpResponseMessage>> Reply(HttpStatusCode code, TimeSpan? retryAfter = null) => _ =>
    {
        var response = new HttpResponseMessage(code) { Content = new StringContent("{}") };
        if (retryAfter is { } delay)
            response.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(delay);
        return Task.FromResult(response);
    };

    private static async Task<(AiCallStatus Status, int Calls)> SendAsync(TimeSpan timeout, params Func<CancellationToken, Task<HttpResponseMessage>>[] replies)
    {
        var handler = new ScriptedHandler(replies);
        var transport = new AiHttpTransport(NullLogger<AiHttpTransport>.Instance, new AiRetryOptions(2, TimeSpan.Zero, TimeSpan.FromSeconds(1)));
        // Takes a factory rather than one message, so each attempt can get a fresh request;
        // HttpClient will not send the same request message twice.
        var response = await transport.SendAsync(new HttpClient(handler) { BaseAddress = new Uri("http://127.0.0.1/") },
            () => new HttpRequestMessage(HttpMethod.Post, "v1/responses"), AiProviderType.OpenAI, "test", timeout, CancellationToken.None);
        return (response.Status, handler.Calls);
    }

    [Fact]
    public async Task Transient_failures_are_retried_and_final_ones_are_not()
    {
        // A 503 and a 429 with a zero Retry-After are both retried, and the third attempt
        // succeeds.
        Assert.Equal((AiCallStatus.Success, 3), await SendAsync(TimeSpan.FromSeconds(5),
            Reply(HttpStatusCode.ServiceUnavailable), Reply((HttpStatusCode)429, TimeSpan.Zero), Reply(HttpStatusCode.OK)));
        // Authentication failures and errors that announce a long wait stop after the first
        // attempt.
        Assert.Equal((AiCallStatus.AuthenticationFailed, 1), await SendAsync(TimeSpan.FromSeconds(5), Reply(HttpStatusCode.Unauthorized)));
        // A Retry-After of five minutes is not waited out: the call gives up at once as
        // RateLimited, unlike the zero delay above.
        Assert.Equal((AiCallStatus.RateLimited, 1), await SendAsync(TimeSpan.FromSeconds(5), Reply((HttpStatusCode)429, TimeSpan.FromMinutes(5))));
        // Bad gateway is retried until the attempts run out, and the result then reports the
        // provider as unavailable.
        Assert.Equal((AiCallStatus.ProviderUnavailable, 3), await SendAsync(TimeSpan.FromSeconds(5), Reply(HttpStatusCode.BadGateway)));
    }

    [Fact]
    public async Task Each_attempt_has_its_own_timeout()
    {
        // Every attempt hangs until its token is cancelled, so only the 50 ms timeout can end it.
        var result = await SendAsync(TimeSpan.FromMilliseconds(50), async token =>
        {
            await Task.Delay(Timeout.Infinite, token);
            return new HttpResponseMessage(HttpStatusCode.OK);
        });

        // Three calls mean a timed-out attempt is retried with a new timeout rather than ending
        // the whole send.
        Assert.Equal((AiCallStatus.Timeout, 3), result);
    }
}
