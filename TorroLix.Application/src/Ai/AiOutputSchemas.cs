namespace TorroLix.Application.Ai;

/// <summary>
/// JSON schemas (JSON Schema subset) for structured provider output.
/// </summary>
public static class AiOutputSchemas
{
    /// <summary>Schema name of the classification result.</summary>
    public const string ClassificationName = "torrolix_classification";

    /// <summary>Schema name of the reply-draft result.</summary>
    public const string DraftReplyName = "torrolix_draft_reply";

    /// <summary>Schema of the classification result.</summary>
    public const string Classification = """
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
        """;

    /// <summary>Schema of the reply-draft result.</summary>
    public const string DraftReply = """
        {
          "type": "object",
          "properties": {
            "subject": { "type": "string" },
            "body": { "type": "string" }
          },
          "required": ["subject", "body"],
          "additionalProperties": false
        }
        """;
}
