/*
 * Sends structured-output completion requests to the OpenAI Responses endpoint and turns each
 * reply into an AiCompletionResult. CompleteAsync looks up the model profile for the task type and
 * serializes the request once with BuildBody. It then passes the shared transport a factory built
 * on CreateRequest, along with the profile's timeout, and checks the returned JSON with
 * ParseResponse. Every failure, from transport or parsing, becomes a failure result that carries
 * only a status. BuildBody and ParseResponse are static and need no HTTP client.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using TorroLix.Application.Ai;
using TorroLix.Domain.Ai;

namespace TorroLix.Infrastructure.Ai;

// OpenAI-Provider ueber die offizielle Responses API (POST /v1/responses).
// Bewusst ohne SDK-Dependency: ein Request, eine
// Response — das SDK bringt gegenueber HttpClient keinen Mehrwert. Structured Outputs via
// text.format json_schema, strict=true.
internal sealed class OpenAiProvider : IAiProvider
{
    /// <summary>
    /// Name of the client fetched from the factory. CreateRequest builds relative URIs, so the
    /// client registered under this name must have a base address to send them.
    /// </summary>
    public const string HttpClientName = "TorroLix.Ai.OpenAI";
    public static readonly Uri BaseAddress = new("https://api.openai.com/");

    /// <summary>
    /// Replaces the text/plain content type that StringContent sets by itself. The charset matches
    /// the Encoding.UTF8 used in CreateRequest.
    /// </summary>
    private static readonly MediaTypeHeaderValue JsonMediaType =
        new("application/json") { CharSet = "utf-8" };

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly AiHttpTransport _transport;
    private readonly ILogger<OpenAiProvider> _logger;

    public OpenAiProvider(
        IHttpClientFactory httpClientFactory,
        AiHttpTransport transport,
        ILogger<OpenAiProvider> logger)
    {
        ArgumentNullException.ThrowIfNull(httpClientFactory);
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(logger);
        _httpClientFactory = httpClientFactory;
        _transport = transport;
        _logger = logger;
    }

    public AiProviderType ProviderType => AiProviderType.OpenAI;

    /// <summary>
    /// Uses the same catalog lookup as CompleteAsync, so the model id reported here is the one sent
    /// in the body.
    /// </summary>
    public string GetModelId(AiTaskType taskType) => AiModelCatalog.Get(ProviderType, taskType).ModelId;

    public Task<AiCallStatus> TestConnectionAsync(AiApiKey apiKey, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(apiKey);
        // Hands this provider and the key to the shared probe, which produces the status.
        return AiConnectionProbe.RunAsync(this, apiKey, cancellationToken);
    }

    public async Task<AiCompletionResult> CompleteAsync(
        AiCompletionRequest request, AiApiKey apiKey, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(apiKey);

        // The profile supplies the model id, the output token cap, the optional reasoning effort
        // and the per-call timeout.
        var profile = AiModelCatalog.Get(ProviderType, request.TaskType);
        // The body string is built once, and the factory lambda reuses it for every request
        // instance it creates.
        var body = BuildBody(request, profile);
        var httpClient = _httpClientFactory.CreateClient(HttpClientName);

        // Frische Request-Instanz je Versuch (Retries sind BCL-side unmoeglich).
        var response = await _transport.SendAsync(
            httpClient,
            () => CreateRequest(HttpMethod.Post, new Uri("v1/responses", UriKind.Relative), apiKey, body),
            AiProviderType.OpenAI,
            request.TaskType.ToString(),
            profile.Timeout,
            cancellationToken).ConfigureAwait(false);

        // Two cases are handled here. A non-success status is passed on unchanged, for example a
        // timeout status stays a timeout. A Success with a null body is changed to
        // InvalidResponse.
        if (response.Status != AiCallStatus.Success || response.Body is null)
        {
            // Auch Transportfehler sind pauschalierte Status — nie Rohtext weiterreichen.
            return AiCompletionResult.Failure(response.Status == AiCallStatus.Success
                ? AiCallStatus.InvalidResponse
                : response.Status);
        }

        var parsed = ParseResponse(response.Body);
        if (!parsed.IsSuccess)
        {
            // Only provider and task are logged, never the response body.
            _logger.LogWarning(
                "AI {Provider} {Task}: Antwort ohne verwertbare strukturierte Ausgabe.",
                ProviderType, request.TaskType);
        }

        return parsed;
    }

    // Message-Content in getrennten Messages; Prompt-Injection-Markierung nur am untrusted Inhalt.
    internal static string BuildBody(AiCompletionRequest request, AiModelProfile profile)
    {
        // Holds one or two parts, in this order: the trusted context only when it is not null or
        // whitespace, then the untrusted content, which is always added, even when empty.
        var contentItems = new JsonArray();
        if (!string.IsNullOrWhiteSpace(request.TrustedContext))
        {
            contentItems.Add(new JsonObject
            {
                ["type"] = "input_text",
                ["text"] = request.TrustedContext,
            });
        }

        contentItems.Add(new JsonObject
        {
            ["type"] = "input_text",
            ["text"] = request.UntrustedContent,
        });

        // JsonNode.Parse throws on a malformed OutputSchemaJson. That exception is not caught here
        // or in CompleteAsync.
        var root = new JsonObject
        {
            ["model"] = profile.ModelId,
            ["instructions"] = request.SystemInstructions,
            ["input"] = new JsonArray(new JsonObject
            {
                ["role"] = "user",
                ["content"] = contentItems,
            }),
            ["text"] = new JsonObject
            {
                ["format"] = new JsonObject
                {
                    ["type"] = "json_schema",
                    ["name"] = request.OutputSchemaName,
                    ["schema"] = JsonNode.Parse(request.OutputSchemaJson),
                    ["strict"] = true,
                },
            },
            ["max_output_tokens"] = profile.MaxOutputTokens,

            // Keine serverseitige Konversationsspeicherung.
            ["store"] = false,
        };

        // The reasoning key appears only when the profile sets an effort; otherwise it is left out
        // entirely.
        if (profile.OpenAiReasoningEffort is not null)
        {
            root["reasoning"] = new JsonObject { ["effort"] = profile.OpenAiReasoningEffort };
        }

        return root.ToJsonString();
    }

    // Never trust response metadata blindly: status muss "completed" sein; wir lesen ausschliesslich
    // output_text-Teile aus message-Outputs.
    internal static AiCompletionResult ParseResponse(string responseBody)
    {
        try
        {
            // Input nested deeper than 32 levels throws JsonException, which the catch below turns
            // into InvalidResponse.
            using var doc = JsonDocument.Parse(responseBody, new JsonDocumentOptions { MaxDepth = 32 });
            var root = doc.RootElement;

            // The envelope must be an object whose status is exactly "completed" and whose output
            // is an array. Any other status, such as "incomplete", fails the call.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("status", out var statusEl) ||
                statusEl.ValueKind != JsonValueKind.String ||
                !string.Equals(statusEl.GetString(), "completed", StringComparison.Ordinal) ||
                !root.TryGetProperty("output", out var outputEl) ||
                outputEl.ValueKind != JsonValueKind.Array)
            {
                return AiCompletionResult.Failure(AiCallStatus.InvalidResponse);
            }

            // Collects the text of all output_text parts across all messages, in document order.
            var text = new StringBuilder();
            foreach (var item in outputEl.EnumerateArray())
            {
                // A single malformed output item fails the whole response; items are never
                // skipped, except reasoning items.
                if (item.ValueKind != JsonValueKind.Object ||
                    !item.TryGetProperty("type", out var typeEl) ||
                    typeEl.ValueKind != JsonValueKind.String)
                {
                    return AiCompletionResult.Failure(AiCallStatus.InvalidResponse);
                }

                var itemType = typeEl.GetString();
                if (string.Equals(itemType, "reasoning", StringComparison.Ordinal))
                {
                    continue;
                }

                // Any item type other than reasoning or message fails the response.
                if (!string.Equals(itemType, "message", StringComparison.Ordinal) ||
                    !item.TryGetProperty("content", out var contentEl) ||
                    contentEl.ValueKind != JsonValueKind.Array)
                {
                    return AiCompletionResult.Failure(AiCallStatus.InvalidResponse);
                }

                foreach (var part in contentEl.EnumerateArray())
                {
                    // The part's type is not checked to be a string. If it is not, GetString
                    // throws InvalidOperationException, which is caught at the end of this method.
                    if (part.ValueKind != JsonValueKind.Object ||
                        !part.TryGetProperty("type", out var partType))
                    {
                        return AiCompletionResult.Failure(AiCallStatus.InvalidResponse);
                    }

                    // Structured-Output-Verstoss bzw. Policy-Ablehnung (Anhang C F3):
                    // kein Fail-Open, kein Rohtext.
                    if (string.Equals(partType.GetString(), "refusal", StringComparison.Ordinal))
                    {
                        return AiCompletionResult.Failure(AiCallStatus.InvalidResponse);
                    }

                    if (!string.Equals(partType.GetString(), "output_text", StringComparison.Ordinal) ||
                        !part.TryGetProperty("text", out var textEl) ||
                        textEl.ValueKind != JsonValueKind.String)
                    {
                        return AiCompletionResult.Failure(AiCallStatus.InvalidResponse);
                    }

                    // An empty string adds nothing here, so a reply whose parts are all empty ends
                    // with length zero and fails.
                    text.Append(textEl.GetString());
                }
            }

            // Text split across parts is joined. For example, the parts {"a": and 1} yield
            // {"a":1}. An output holding only reasoning items yields no text and fails.
            return text.Length == 0
                ? AiCompletionResult.Failure(AiCallStatus.InvalidResponse)
                : AiCompletionResult.Success(text.ToString());
        }
        catch (JsonException)
        {
            // Covers malformed JSON and the exceeded depth limit.
            return AiCompletionResult.Failure(AiCallStatus.InvalidResponse);
        }
        catch (InvalidOperationException)
        {
            return AiCompletionResult.Failure(AiCallStatus.InvalidResponse);
        }
    }

    private static HttpRequestMessage CreateRequest(
        HttpMethod method,
        Uri relativeUri,
        AiApiKey apiKey,
        string? body)
    {
        var request = new HttpRequestMessage(method, relativeUri);
        // The key is revealed only into this header.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey.Reveal());
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // A null body produces a request without content. CompleteAsync always passes a body.
        if (body is not null)
        {
            request.Content = new StringContent(body, Encoding.UTF8);
            request.Content.Headers.ContentType = JsonMediaType;
        }

        return request;
    }
}
