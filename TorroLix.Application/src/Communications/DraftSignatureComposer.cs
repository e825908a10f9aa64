namespace TorroLix.Application.Communications;

/// <summary>
///     Fügt eine Signatur an den Entwurfstext an und ersetzt sie bei einem Wechsel,
///     solange der zuletzt eingefügte Block noch am Ende steht.
/// </summary>
public sealed class DraftSignatureComposer
{
    /// <summary>Trennung zwischen Textteilen — eine leere Zeile.</summary>
    public const string Separator = "\n\n";

    /// <summary>
    /// Trimmed body saved by Start when a paragraph is opened; Apply inserts the blank line only
    /// while the text still equals it.
    /// </summary>
    private string? _openBody;

    /// <summary>Der zuletzt eingefügte Block, sofern noch im Feld.</summary>
    public string? InsertedBlock { get; private set; }

    /// <summary>
    ///     Position direkt vor dem eingefügten Block, an der nach dem geöffneten
    ///     Absatz weitergeschrieben wird. <c>null</c>, wenn kein Absatz geöffnet ist.
    /// </summary>
    public int? OpenLineIndex { get; private set; }

    /// <summary>Vereinheitlicht Windows-Zeilenenden für Aufbau und Suche gleichermaßen.</summary>
    public static string Normalize(string text) =>
        (text ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal)
                              .Replace('\r', '\n');

    /// <summary>
    ///     Beginnt die Arbeit an einem Feld: der vorhandene Text bleibt, der Block
    ///     kommt ans Ende. <paramref name="openParagraph"/> setzt vor den Block eine
    ///     leere Zeile, solange der vorhandene Text unverändert bleibt.
    /// </summary>
    public string Start(string body, string signatureText, bool openParagraph = false)
    {
        // Reset first so Apply treats the body as fresh and never strips a block from an earlier
        // field.
        InsertedBlock = null;
        var normalized = Normalize(body);
        _openBody = openParagraph ? normalized.TrimEnd() : null;
        return Apply(normalized, signatureText);
    }

    /// <summary>
    ///     Berechnet den Feldinhalt mit einer anderen Signatur neu. <c>false</c>, wenn
    ///     der zuletzt eingefügte Block nicht mehr am Ende steht; <paramref name="composed"/>
    ///     ist dann der unveränderte Text.
    /// </summary>
    public bool TryChange(string currentText, string signatureText, out string composed)
    {
        var text = Normalize(currentText);

        if (InsertedBlock is { } inserted)
        {
            // Trailing whitespace is ignored when checking for the block, since Apply itself
            // appends after a trimmed body.
            var withoutTrailing = text.TrimEnd();
            if (!withoutTrailing.EndsWith(inserted, StringComparison.Ordinal))
            {
                composed = text;
                return false;
            }

            // Example: "Hi\n\nSig" with block "\n\nSig" leaves "Hi" before the new signature is
            // applied.
            text = withoutTrailing[..^inserted.Length];
        }

        composed = Apply(text, signatureText);
        return true;
    }

    private string Apply(string body, string signatureText)
    {
        var signature = Normalize(signatureText).Trim();
        var result = body.TrimEnd();

        // The separator already ends result here, so a non-empty signature gets a second
        // blank-line separator in front of it.
        if (_openBody is not null && string.Equals(result, _openBody, StringComparison.Ordinal))
        {
            // Unveränderter Text bei geöffnetem Absatz: eine leere Zeile vor dem Block.
            result += Separator;
            OpenLineIndex = result.Length;
        }
        else
        {
            OpenLineIndex = null;
            if (signature.Length is 0)
            {
                InsertedBlock = null;
                // Returns the original body untrimmed, so clearing the signature keeps the user's
                // trailing whitespace.
                return body;
            }
        }

        if (signature.Length is 0)
        {
            InsertedBlock = null;
            return result;
        }

        // An empty body gets the signature with no leading separator.
        var block = result.Length is 0 ? signature : Separator + signature;
        InsertedBlock = block;
        return result + block;
    }
}
