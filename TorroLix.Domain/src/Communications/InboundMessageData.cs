using TorroLix.Domain.Common;

namespace TorroLix.Domain.Communications;

/// <summary>An inbound message with the content fetched through the public IMAP contract (ports).</summary>
public sealed record InboundMessageData
{
    public required ExternalReference Source { get; init; }

    public string? InternetMessageId { get; init; }

    public string? InReplyTo { get; init; }

    public IReadOnlyList<string> References { get; init; } = [];

    public string? SenderAddress { get; init; }

    public IReadOnlyList<string> Recipients { get; init; } = [];

    public string? Subject { get; init; }

    public required DateTimeOffset ReceivedAtUtc { get; init; }

    public DateTimeOffset? HeaderDateUtc { get; init; }

    public string? Body { get; init; }

    public MessageContentStatus ContentStatus { get; init; } = MessageContentStatus.Complete;

    public int AttachmentCount { get; init; }

    public IReadOnlyList<AttachmentMetadata> Attachments { get; init; } = [];
}

/// <summary>An attachment reference without its payload.</summary>
public sealed record AttachmentMetadata(string FileName, string ContentType, long? SizeBytes);

/// <summary>Normalizes Internet Message IDs for threading (case-sensitive, without angle brackets).</summary>
public static class InternetMessageIds
{
    /// <summary>Maximum length of a normalized message ID.</summary>
    public const int MaxLength = 995;

    /// <summary>
    /// Returns the ID without angle brackets and surrounding whitespace, or null if nothing usable
    /// remains. For example, " &lt;Abc@x&gt; " becomes "Abc@x", while "&lt;a b@x&gt;" and
    /// "&lt;&gt;" become null. Case is kept, so IDs differing only in case stay distinct.
    /// </summary>
    public static string? TryNormalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        string normalized = value.Trim();

        // Dot-atom-text and no-fold-literal message IDs cannot contain whitespace or control
        // characters; embedded whitespace would split a message ID across references headers.
        if (normalized.StartsWith('<'))
        {
            // Only one bracket is stripped on each side. "<<a@x>>" leaves "<a@x>", which the
            // bracket check below rejects.
            normalized = normalized[1..];
        }

        if (normalized.EndsWith('>'))
        {
            normalized = normalized[..^1];
        }

        // The second trim covers whitespace inside the brackets, as in "< a@x >".
        normalized = normalized.Trim();

        if (normalized.Length is 0 or > MaxLength
            || normalized.Any(c => char.IsWhiteSpace(c) || char.IsControl(c) || c is '<' or '>'))
        {
            return null;
        }

        return normalized;
    }

    /// <summary>
    /// Input order is kept and the first occurrence wins. Invalid entries and ordinal duplicates
    /// are skipped and do not count toward maxCount. Because the limit is tested with == after
    /// adding, a maxCount of zero or less never stops the loop.
    /// </summary>
    public static IReadOnlyList<string> NormalizeList(IEnumerable<string> values, int maxCount)
    {
        ArgumentNullException.ThrowIfNull(values);

        var result = new List<string>();

        foreach (string value in values)
        {
            string? normalized = TryNormalize(value);
            if (normalized is null || result.Contains(normalized, StringComparer.Ordinal))
            {
                continue;
            }

            result.Add(normalized);
            if (result.Count == maxCount)
            {
                break;
            }
        }

        return result;
    }
}

/// <summary>Invoice number tokens of a document text (information extraction).</summary>
public static class InvoiceNumberTokens
{
    /// <summary>Minimum length of an invoice number.</summary>
    public const int MinInvoiceNumberLength = 4;

    /// <summary>Document text scanned for tokens at most (memory bound).</summary>
    public const int MaxScannedCharacters = 100_000;

    /// <summary>Uppercase tokens: letters, digits and -/._ as long as
    /// they occur internally.</summary>
    public static IReadOnlySet<string> Extract(string? text)
    {
        var tokens = new HashSet<string>(StringComparer.Ordinal);

        if (string.IsNullOrEmpty(text))
        {
            return tokens;
        }

        // Text beyond MaxScannedCharacters is ignored. A token that crosses the limit is cut off
        // at it.
        int length = Math.Min(text.Length, MaxScannedCharacters);
        int tokenStart = -1;

        // Running to index == length gives one extra pass with no token character, which flushes a
        // token that reaches the end of the scanned text.
        for (int index = 0; index <= length; index++)
        {
            bool isTokenCharacter = index < length && IsTokenCharacter(text[index]);

            if (isTokenCharacter && tokenStart < 0)
            {
                tokenStart = index;
                continue;
            }

            if (!isTokenCharacter && tokenStart >= 0)
            {
                // Separators are dropped only at the token's ends. "INV-2024/17." yields
                // "INV-2024/17", and a run of separators alone, such as "--", trims to empty and
                // is discarded.
                string token = text[tokenStart..index].Trim('-', '/', '_', '.');
                if (token.Length > 0)
                {
                    // Uppercasing before adding to the ordinal set makes "inv-1" and "INV-1" a
                    // single entry.
                    tokens.Add(token.ToUpperInvariant());
                }

                tokenStart = -1;
            }
        }

        return tokens;
    }

    /// <summary>Normalized key of an invoice number: exactly one token spanning the whole
    /// trimmed text, at least <see cref="MinInvoiceNumberLength"/> characters, containing a
    /// digit. Otherwise <c>null</c>.</summary>
    public static string? KeyOf(string? invoiceNumber)
    {
        if (string.IsNullOrWhiteSpace(invoiceNumber))
        {
            return null;
        }

        string trimmed = invoiceNumber.Trim();
        // For example, "re-4711" gives "RE-4711", "Nr. 4711" gives two tokens and so null, and
        // "ABCD" has no digit and gives null.
        IReadOnlySet<string> tokens = Extract(trimmed);

        if (tokens.Count is not 1)
        {
            return null;
        }

        string key = tokens.First();

        // Comparing with the whole trimmed text rejects inputs whose separators were trimmed off
        // or that contain other characters. "4711." extracts "4711", which does not match, so the
        // result is null.
        return key.Length >= MinInvoiceNumberLength
            && string.Equals(key, trimmed.ToUpperInvariant(), StringComparison.Ordinal)
            && key.Any(char.IsAsciiDigit)
                ? key
                : null;
    }

    private static bool IsTokenCharacter(char character)
        => char.IsLetterOrDigit(character) || character is '-' or '/' or '_' or '.';
}
