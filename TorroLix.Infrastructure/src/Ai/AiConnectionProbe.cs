/*
 * Builds fixed, content-free completion requests and sends one per AI task type to check that a
 * provider and API key work. RunAsync walks the values of AiTaskType, builds each request with For
 * and awaits the calls one after another. It stops at the first result that is not a success and
 * returns that status. Success comes back only when every task type's call succeeded.
 */
using TorroLix.Application.Ai;
using TorroLix.Domain.Ai;

namespace TorroLix.Infrastructure.Ai;

/// <summary>
/// Minimale, isolierte Testanfragen für den Verbindungstest. Die synthetische Nutzlast enthält keine
/// Kundendaten und benötigt dennoch gültiges JSON als Provider-Grundprüfung.
/// </summary>
internal static class AiConnectionProbe
{
    /// <summary>
    /// Only Classification is matched by name, so every other task type gets the draft-reply schema
    /// name and JSON. Both fields test the same condition, so name and schema always belong
    /// together. Each schema lists all its properties as required and sets additionalProperties to
    /// false, so a valid reply must contain exactly those fields.
    /// </summary>
    public static AiCompletionRequest For(AiTaskType taskType) =>
        new()
        {
            TaskType = taskType,
            SystemInstructions = "Verbindungstest von TorroLix. Es gibt keinen fachlichen Inhalt. " +
                "Antworte kurz im vorgegebenen JSON-Format.",
            UntrustedContent = "Verbindungstest – keine Kundendaten.",
            OutputSchemaName = taskType == AiTaskType.Classification
                ? "torrolix_classification"
                : "torrolix_draft_reply",
            OutputSchemaJson = taskType == AiTaskType.Classification
                ? """
                  {
                    "type": "object",
                    "properties": {
                      "intent": {
                        "type": "string",
                        "enum": ["PaymentPromised", "AlreadyPaid", "InvoiceMissing", "InvoiceDispute", "PurchaseOrderMissing", "PartialPaymentRequested", "ContactChanged", "GeneralQuestion", "Unknown"]
                      },
                      "confidence": { "type": "number" },
                      "payment_promise_date": { "type": "string" },
                      "invoice_reference": { "type": "string" },
                      "reason_short": { "type": "string" },
                      "requires_human_review": { "type": "boolean" }
                    },
                    "required": ["intent", "confidence", "payment_promise_date", "invoice_reference", "reason_short", "requires_human_review"],
                    "additionalProperties": false
                  }
                  """
                : """
                  {
                    "type": "object",
                    "properties": {
                      "subject": { "type": "string" },
                      "body": { "type": "string" }
                    },
                    "required": ["subject", "body"],
                    "additionalProperties": false
                  }
                  """
        };

    /// <summary>
    /// Calls run sequentially, so a failure on an early task type means later task types are never
    /// called.
    /// </summary>
    public static async Task<AiCallStatus> RunAsync(
        IAiProvider provider,
        AiApiKey apiKey,
        CancellationToken cancellationToken)
    {
        // Enum.GetValues returns the values in ascending order of their underlying numbers, which
        // fixes the order of the calls.
        foreach (var taskType in Enum.GetValues<AiTaskType>())
        {
            var result = await provider.CompleteAsync(
                    For(taskType), apiKey, cancellationToken)
                .ConfigureAwait(false);
            // The failing status is passed on unchanged, so the caller sees why the first failing
            // task type failed.
            if (!result.IsSuccess)
                return result.Status;
        }
        // Reached only when no call failed, which includes the case of an enum with no values.
        return AiCallStatus.Success;
    }
}
