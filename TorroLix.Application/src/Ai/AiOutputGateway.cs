/*
 * Turns JSON text returned by an AI model into typed classification and draft records, and returns
 * null whenever any part falls outside the expected shape. Both parsers first call TryReadObject,
 * which accepts only a JSON object whose property names are exactly the expected set. It hands the
 * parsed document to the caller, which disposes it with using. Each field is then checked for
 * type, range and length, and text goes through MessageText before the record is built.
 * Classification also forces human review under conservative rules.
 */
using System.Text.Json;
using TorroLix.Domain.Ai;
using TorroLix.Domain.Communications;

namespace TorroLix.Application.Ai;

public sealed record ValidatedClassification(
    CommunicationIntent Intent, decimal Confidence, DateOnly? PaymentPromiseDate,
    string? InvoiceReference, string? ReasonShort, bool RequiresHumanReview);

public sealed record ValidatedDraft(string Subject, string Body);

public static class AiOutputParsers
{
    /// <summary>
    /// These six names must be the exact property set, so a missing or extra key rejects the input.
    /// </summary>
    static readonly string[] ClassificationFields = ["intent", "confidence", "payment_promise_date", "invoice_reference", "reason_short", "requires_human_review"];
    static readonly string[] DraftFields = ["subject", "body"];
    /// <summary>
    /// Nesting deeper than four levels, trailing commas or comments make Parse throw JsonException,
    /// which TryReadObject turns into false.
    /// </summary>
    static readonly JsonDocumentOptions Options = new() { MaxDepth = 4, AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow };

    public static ValidatedClassification? ParseClassification(string? json, DateOnly today)
    {
        if (!TryReadObject(json, ClassificationFields, out var document)) return null;
        // TryReadObject gives ownership of the document to this method, so this using disposes it
        // on every early null return too.
        using var ownedDocument = document;
        var root = document.RootElement;
        // GetProperty cannot throw here because TryReadObject has already confirmed every field
        // exists. Confidence must be a JSON number from 0 to 1 inclusive, so 1.2 or the string
        // "0.9" returns null.
        if (!TryIntent(root.GetProperty("intent"), out var intent)
            || root.GetProperty("confidence") is not { ValueKind: JsonValueKind.Number } confidenceElement
            || !confidenceElement.TryGetDecimal(out var confidence) || confidence < 0 || confidence > 1)
            return null;
        // Empty values must still arrive as JSON strings, so a JSON null is rejected. The review
        // flag must be a literal boolean.
        if (!TryString(root, "payment_promise_date", out var dateText)
            || !TryString(root, "invoice_reference", out var reference)
            || !TryString(root, "reason_short", out var reasonRaw)
            || root.GetProperty("requires_human_review").ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            return null;

        DateOnly? promise = null;
        if (dateText.Trim().Length > 0)
        {
            // nur ISO-Datum
            DateOnly parsed;
            // Accepts dates from one year before today to three years after, with both bounds
            // inclusive.
            if (!DateOnly.TryParseExact(dateText.Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsed) || parsed < today.AddYears(-1) || parsed > today.AddYears(3))
                return null;
            promise = parsed;
        }
        var trimmedReference = reference.Trim();
        // An empty reference is allowed here and becomes null in the record.
        if (trimmedReference.Length > 100 || trimmedReference.Any(char.IsControl))
            return null;
        // The raw reason is capped at 1000 characters before it is shortened to
        // MaxReasonCharacters. A null result from SingleLine rejects the whole classification.
        if (reasonRaw.Length > 1000 || MessageText.SingleLine(reasonRaw, AiPolicy.MaxReasonCharacters) is not { } reason)
            return null;

        // Conservative floor: low confidence, unclear intent or any promise date routes to human review
        var review = root.GetProperty("requires_human_review").GetBoolean()
            || confidence < AiPolicy.ReviewConfidenceThreshold
            || intent == CommunicationIntent.Unknown
            || promise is not null;
        return new ValidatedClassification(intent, confidence, promise, trimmedReference.Length == 0 ? null : trimmedReference, reason, review);
    }

    public static ValidatedDraft? ParseDraft(string? json)
    {
        if (!TryReadObject(json, DraftFields, out var document)) return null;
        using var ownedDocument = document;
        var root = document.RootElement;
        if (!TryString(root, "subject", out var subject) || !TryString(root, "body", out var body)) return null;
        // A subject that SingleLine turns into null becomes an empty string, but a null body
        // rejects the draft.
        if (subject.Length > 400 || body.Length > AiPolicy.MaxDraftBodyCharacters) return null;
        var cleanBody = MessageText.MultiLine(body);
        if (cleanBody is null) return null;
        return new ValidatedDraft(MessageText.SingleLine(subject, AiPolicy.MaxDraftSubjectCharacters) ?? string.Empty, cleanBody);
    }

    static bool TryReadObject(string? json, string[] expectedFields, out JsonDocument document)
    {
        document = default!;
        if (string.IsNullOrWhiteSpace(json) || json.Length > 65_536) return false;
        try
        {
            var parsed = JsonDocument.Parse(json, Options);
            var root = parsed.RootElement;
            // Each rejection disposes the document here, because the caller never receives it.
            if (root.ValueKind != JsonValueKind.Object) { parsed.Dispose(); return false; }
            var names = root.EnumerateObject().Select(p => p.Name).ToList();
            // Equal counts, distinct names and containment together mean the names match the
            // expected set exactly. A duplicate key such as "intent" appearing twice fails the
            // distinct check.
            if (names.Count != expectedFields.Length || names.Distinct(StringComparer.Ordinal).Count() != names.Count || !expectedFields.All(f => names.Contains(f, StringComparer.Ordinal)))
            { parsed.Dispose(); return false; }
            document = parsed;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    static bool TryString(JsonElement element, string name, out string value)
    {
        var field = element.GetProperty(name);
        // A non-string value yields an empty string and false.
        value = field.ValueKind == JsonValueKind.String ? field.GetString() ?? string.Empty : string.Empty;
        return field.ValueKind == JsonValueKind.String;
    }

    static bool TryIntent(JsonElement element, out CommunicationIntent intent)
    {
        intent = default;
        // Plain letters only — no underscores, digits or whitespace ("Payment_Promise", "0x..", " payment_promise ")
        return element.ValueKind == JsonValueKind.String
            && element.GetString() is { Length: > 0 } text
            && text.All(char.IsAsciiLetter)
            && Enum.TryParse<CommunicationIntent>(text, ignoreCase: true, out intent)
            && Enum.IsDefined(intent);
    }
}
