/*
 * Describes one AI call. The request keeps instructions, trusted context and untrusted content
 * apart and names the expected output schema, and the result pairs a call status with the model's
 * output text.
 */
using TorroLix.Domain.Ai;

namespace TorroLix.Application.Ai;

public sealed record AiCompletionRequest
{
    public required AiTaskType TaskType { get; init; }

    public required string SystemInstructions { get; init; }

    /// <summary>
    /// Optional; when left unset it is empty rather than null.
    /// </summary>
    public string TrustedContext { get; init; } = string.Empty;

    public required string UntrustedContent { get; init; }

    public required string OutputSchemaName { get; init; }

    public required string OutputSchemaJson { get; init; }
}

public sealed record AiCompletionResult
{
    private AiCompletionResult(AiCallStatus status, string? outputText)
    {
        Status = status;
        OutputText = outputText;
    }

    public AiCallStatus Status { get; }

    public string? OutputText { get; }

    public bool IsSuccess => Status == AiCallStatus.Success;

    public static AiCompletionResult Success(string outputText)
    {
        ArgumentNullException.ThrowIfNull(outputText);

        return new AiCompletionResult(AiCallStatus.Success, outputText);
    }

    public static AiCompletionResult Failure(AiCallStatus status)
    {
        // Refuses Success and undefined enum values, so, together with the private constructor, a
        // result reports IsSuccess exactly when it carries non-null output text.
        if (status == AiCallStatus.Success || !Enum.IsDefined(status))
        {
            throw new ArgumentOutOfRangeException(nameof(status), status, "Ein Fehlerergebnis benötigt einen Fehlerstatus.");
        }

        return new AiCompletionResult(status, null);
    }
}
