/*
 * Turns a completion request into one Anthropic Messages API call, sends it through the shared
 * transport with its retries, and maps the reply to an AiCompletionResult. Model, token limit and
 * timeout come from the catalog. The body is serialized once, and a fresh HTTP message is built
 * from it for every attempt. Transport failures keep their status, while a reply without the
 * forced tool's input becomes InvalidResponse.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using TorroLix.Application.Ai;
using TorroLix.Domain.Ai;

namespace TorroLix.Infrastructure.Ai;

// Anthropic-Provider über die Messages API (POST /v1/messages), im selben Muster wie der
// OpenAI-Provider: ohne SDK, strukturierte Ausgabe über ein erzwungenes Werkzeug, dessen
// input_schema das Ausgabeschema ist; die Antwort ist dessen Eingabe als JSON.
internal sealed class AnthropicProvider : IAiProvider
{
    /// <summary>
    /// This is the name of the factory client. CreateRequest sends a relative path, which resolves
    /// correctly against BaseAddress only because that address ends in a slash.
    /// </summary>
    public const string HttpClientName = "TorroLix.Ai.Anthropic";
    /// <summary>
    /// Sent as the anthropic-version header on every request.
    /// </summary>
    public const string ApiVersion = "2023-06-01";
    public static readonly Uri BaseAddress = new("https://api.anthropic.com/");

    /// <summary>
    /// Replaces the text/plain type that StringContent sets by default, so the body is declared as
    /// UTF-8 JSON.
    /// </summary>
    private static readonly MediaTypeHeaderValue JsonMediaType =
        new("application/json") { CharSet = "utf-8" };

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly AiHttpTransport _transport;
    private readonly ILogger<AnthropicProvider> _logger;

    public AnthropicProvider(
        IHttpClientFactory httpClientFactory,
        AiHttpTransport transport,
        ILogger<AnthropicProvider> logger)
    {
        ArgumentNullException.ThrowIfNull(httpClientFactory);
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(logger);
        _httpClientFactory = httpClientFactory;
        _transport = transport;
        _logger = logger;
    }

    public AiProviderType ProviderType => AiProviderType.Anthropic;

    public string GetModelId(AiTaskType taskType) => AiModelCatalog.Get(ProviderType, taskType).ModelId;

    public Task<AiCallStatus> TestConnectionAsync(AiApiKey apiKey, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(apiKey);
        return AiConnectionProbe.RunAsync(this, apiKey, cancellationToken);
    }

    public async Task<AiCompletionResult> CompleteAsync(
        AiCompletionRequest request, AiApiKey apiKey, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(apiKey);

        var profile = AiModelCatalog.Get(ProviderType, request.TaskType);
        var body = BuildBody(request, profile);
        var httpClient = _httpClientFactory.CreateClient(HttpClientName);

        // The lambda captures the prebuilt body, so every retry resends identical JSON; the task
        // name serves as the operation label in the transport's log lines.
        var response = await _transport.SendAsync(
            httpClient,
            () => CreateRequest(apiKey, body),
            AiProviderType.Anthropic,
            request.TaskType.ToString(),
            profile.Timeout,
            cancellationToken).ConfigureAwait(false);

        // A Success without a body is reported as InvalidResponse, so a failed result never
        // carries the Success status.
        if (response.Status != AiCallStatus.Success || response.Body is null)
        {
            return AiCompletionResult.Failure(response.Status == AiCallStatus.Success
                ? AiCallStatus.InvalidResponse
                : response.Status);
        }

        var parsed = ParseResponse(response.Body, request.OutputSchemaName);
        if (!parsed.IsSuccess)
        {
            // Only provider and task are logged; the reply text stays out of the log.
            _logger.LogWarning(
                "AI {Provider} {Task}: Antwort ohne verwertbare strukturierte Ausgabe.",
                ProviderType, request.TaskType);
        }

        return parsed;
    }

    // Anweisungen als system; vertrauenswürdiger Kontext und Kundeninhalt als getrennte Textteile.
    internal static string BuildBody(AiCompletionRequest request, AiModelProfile profile)
    {
        // Trusted context is left out when it is null or whitespace, so the user message holds one
        // or two text blocks, with the untrusted content always last.
        var content = new JsonArray();
        if (!string.IsNullOrWhiteSpace(request.TrustedContext))
        {
            content.Add(new JsonObject { ["type"] = "text", ["text"] = request.TrustedContext });
        }

        content.Add(new JsonObject { ["type"] = "text", ["text"] = request.UntrustedContent });

        // tool_choice forces a call to the single tool, whose input_schema is the caller's schema.
        // JsonNode.Parse throws JsonException on invalid schema text, and nothing in this class
        // catches it.
        return new JsonObject
        {
            ["model"] = profile.ModelId,
            ["max_tokens"] = profile.MaxOutputTokens,
            ["system"] = request.SystemInstructions,
            ["messages"] = new JsonArray(new JsonObject { ["role"] = "user", ["content"] = content }),
            ["tools"] = new JsonArray(new JsonObject
            {
                ["name"] = request.OutputSchemaName,
                ["description"] = "Gibt das Ergebnis im vorgegebenen Schema zurück.",
                ["input_schema"] = JsonNode.Parse(request.OutputSchemaJson),
            }),
            ["tool_choice"] = new JsonObject { ["type"] = "tool", ["name"] = request.OutputSchemaName },
        }.ToJsonString();
    }

    // Nur die Eingabe des erzwungenen Werkzeugs zählt; ein anderer Abschluss gilt als unbrauchbar.
    internal static AiCompletionResult ParseResponse(string responseBody, string toolName)
    {
        try
        {
            // Nesting deeper than 32 levels raises JsonException. That exception, and the
            // InvalidOperationException that GetString throws on a non-string stop_reason or type,
            // both end in InvalidResponse.
            using var doc = JsonDocument.Parse(responseBody, new JsonDocumentOptions { MaxDepth = 32 });
            var root = doc.RootElement;
            // A stop_reason other than tool_use, such as max_tokens when the output was cut off,
            // makes the reply unusable even if a tool block is present.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("stop_reason", out var stop)
                || !string.Equals(stop.GetString(), "tool_use", StringComparison.Ordinal)
                || !root.TryGetProperty("content", out var contentEl)
                || contentEl.ValueKind != JsonValueKind.Array)
            {
                return AiCompletionResult.Failure(AiCallStatus.InvalidResponse);
            }

            // The first tool_use block with the expected name and an object input wins, and its
            // raw JSON text becomes the result.
            foreach (var block in contentEl.EnumerateArray())
            {
                if (block.ValueKind == JsonValueKind.Object
                    && block.TryGetProperty("type", out var type) && type.GetString() == "tool_use"
                    && block.TryGetProperty("name", out var name) && name.GetString() == toolName
                    && block.TryGetProperty("input", out var input) && input.ValueKind == JsonValueKind.Object)
                {
                    return AiCompletionResult.Success(input.GetRawText());
                }
            }

            return AiCompletionResult.Failure(AiCallStatus.InvalidResponse);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            return AiCompletionResult.Failure(AiCallStatus.InvalidResponse);
        }
    }

    private static HttpRequestMessage CreateRequest(AiApiKey apiKey, string body)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, new Uri("v1/messages", UriKind.Relative));
        // Each attempt gets its own message carrying the revealed key, and the transport disposes
        // it after that attempt.
        request.Headers.Add("x-api-key", apiKey.Reveal());
        request.Headers.Add("anthropic-version", ApiVersion);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Content = new StringContent(body, Encoding.UTF8);
        request.Content.Headers.ContentType = JsonMediaType;
        return request;
    }
}
