/*
 * Turns MIME text parts into bounded plain text for stored messages and tidies attachment
 * metadata. Normalize prefers the plain part and falls back to HTML. HtmlToText reduces HTML with
 * MimeKit's HtmlTokenizer. It hides content inside suppressed elements, turns block, list, table
 * and line-break tags into newlines, tabs or "- " markers, and collapses whitespace outside pre.
 * FromText then normalizes the text through MessageText and cuts anything longer than
 * CommunicationMessage.BodyMaxLength, reporting NoText, Complete or Truncated.
 */
using System.Text;
using MimeKit.Text;
using TorroLix.Domain.Communications;
using TorroLix.Application.Email;

namespace TorroLix.Infrastructure.Email;

internal static class MimeTextNormalizer
{
    /// <summary>Normalisiert bevorzugt Plaintext und fällt nur ohne diesen auf sicher entfernten HTML-Text zurück.</summary>
    public static NormalizedContent Normalize(
        MimeKit.TextPart? plain,
        MimeKit.TextPart? html)
    {
        // A present plain part wins even when its text is empty; the HTML part is then not tried,
        // and the result is NoText.
        if (plain is not null) return FromText(plain.Text);
        if (html is not null) return FromHtml(html.Text);
        return new NormalizedContent(null, MessageContentStatus.NoText);
    }

    public static NormalizedContent FromText(string? text)
    {
        var normalized = MessageText.MultiLine(text);
        if (normalized is null)
            return new NormalizedContent(null, MessageContentStatus.NoText);

        // Text of exactly BodyMaxLength characters still counts as Complete.
        return normalized.Length <= CommunicationMessage.BodyMaxLength
            ? new NormalizedContent(normalized, MessageContentStatus.Complete)
            : new NormalizedContent(
                MessageText.Truncate(normalized, CommunicationMessage.BodyMaxLength),
                MessageContentStatus.Truncated);
    }

    public static NormalizedContent FromHtml(string? html)
    {
        if (string.IsNullOrEmpty(html))
            return new NormalizedContent(null, MessageContentStatus.NoText);

        // Übergroße HTML-Eingaben liegen über der Textgrenze. Vor der Tokenisierung abschneiden,
        // damit der Aufwand begrenzt bleibt; ein vollständiges Ergebnis wird danach als Truncated gemeldet.
        var htmlWasTruncated = html.Length > 1_000_000;
        // Example: a 1,500,000-character input is cut to its first 1,000,000 characters before
        // tokenizing.
        var text = HtmlToText(htmlWasTruncated ? html[..1_000_000] : html);
        var normalized = FromText(text);
        // Only Complete is raised to Truncated. A cut input that yields no text still reports
        // NoText, for example when the kept part lies entirely inside a script.
        return htmlWasTruncated && normalized.Status == MessageContentStatus.Complete
            ? normalized with { Status = MessageContentStatus.Truncated }
            : normalized;
    }

    /// <summary>
    /// Entfernt aktiven und passiven Inhalt (Skripte, Stile, eingebettete Objekte) und erzeugt nur
    /// unformatierten Text. Entitäten werden dekodiert; Block- und Listengrenzen werden als
    /// Zeilenumbrüche wiedergegeben.
    /// </summary>
    public static string HtmlToText(string html)
    {
        ArgumentNullException.ThrowIfNull(html);
        using var reader = new StringReader(html);
        var tokenizer = new HtmlTokenizer(reader) { DecodeCharacterReferences = true };
        // The capacity is only an initial size, capped at 64K characters; the builder still grows
        // past it.
        var output = new StringBuilder(Math.Min(html.Length, 64 * 1024));
        // suppressDepth counts open suppressed elements and preDepth counts open pre elements.
        // Both are passed by ref so HandleTag can update them.
        var suppressDepth = 0;
        var preDepth = 0;

        while (tokenizer.ReadNextToken(out var token))
        {
            // Tags are handled before the suppression check so that closing tags of suppressed
            // elements can lower the depth again.
            if (token is HtmlTagToken tag)
            {
                HandleTag(tag, output, ref suppressDepth, ref preDepth);
                continue;
            }

            if (suppressDepth > 0)
                continue;

            // Only Data and CData tokens become text. Comments, doctypes and script data are
            // dropped.
            if (token is HtmlDataToken { Kind: HtmlTokenKind.Data or HtmlTokenKind.CData } data)
                AppendData(output, data.Data, preDepth > 0);
        }

        return CollapseBlankLines(output.ToString());
    }

    /// <summary>
    /// All suppressed names share one counter. For example, &lt;svg&gt;&lt;style&gt;&lt;/svg&gt;
    /// leaves the depth at 1 until another suppressed closing tag arrives.
    /// </summary>
    private static readonly HashSet<string> SuppressedElements = new(
        StringComparer.OrdinalIgnoreCase)
    {
        "script", "style", "head", "title", "noscript", "template", "object", "iframe", "svg",
        "math", "xml"
    };

    private static readonly HashSet<string> BlockElements = new(StringComparer.OrdinalIgnoreCase)
    {
        "p", "div", "table", "tr", "ul", "ol", "dl", "dt", "dd", "blockquote", "h1", "h2", "h3",
        "h4", "h5", "h6", "section", "article", "header", "footer", "address", "hr", "pre",
        "tbody", "thead", "tfoot", "form", "fieldset"
    };

    private static void HandleTag(
        HtmlTagToken tag,
        StringBuilder output,
        ref int suppressDepth,
        ref int preDepth)
    {
        var name = tag.Name;
        if (SuppressedElements.Contains(name))
        {
            // Auch ein als StartTag mit Slash deklarierter leerer Bereich startet keine
            // passive Sperre, da kein schließendes Element zu erwarten ist.
            if (!tag.IsEmptyElement)
            {
                // Math.Max keeps a stray closing tag from pushing the depth below zero, so a lone
                // </script> leaves it at 0.
                suppressDepth = tag.IsEndTag
                    ? Math.Max(0, suppressDepth - 1)
                    : suppressDepth + 1;
            }
            return;
        }

        // Tags inside a suppressed region have no effect, so a <br> inside <head> adds nothing.
        if (suppressDepth > 0)
            return;

        // Ein geschlossenes Pre-Element stellt den normalen Zeilenfluss bei zuvor verschachtelten
        // Eingaben wieder her.
        if (string.Equals(name, "pre", StringComparison.OrdinalIgnoreCase) && !tag.IsEmptyElement)
            preDepth = tag.IsEndTag ? Math.Max(0, preDepth - 1) : preDepth + 1;

        if (string.Equals(name, "br", StringComparison.OrdinalIgnoreCase))
        {
            // Each br adds a newline, even when several follow each other. CollapseBlankLines
            // later limits the resulting blank lines.
            output.Append('\n');
            return;
        }
        if (string.Equals(name, "li", StringComparison.OrdinalIgnoreCase))
        {
            // Both <li> and </li> end the current line, but only the opening tag adds the marker.
            // For example, <ul><li>A</li><li>B</li></ul> becomes "- A\n- B".
            EnsureLineBreak(output);
            if (!tag.IsEndTag) output.Append("- ");
            return;
        }
        if (name.Equals("td", StringComparison.OrdinalIgnoreCase)
            || name.Equals("th", StringComparison.OrdinalIgnoreCase))
        {
            // A tab goes only after existing text, so the first cell of a row gets none. For
            // example, <tr><td>A</td><td>B</td></tr> becomes "A\tB".
            if (!tag.IsEndTag && output.Length > 0
                && output[^1] is not '\t' and not '\n' and not ' ')
            {
                output.Append('\t');
            }
            return;
        }
        if (BlockElements.Contains(name))
        {
            EnsureLineBreak(output);
            // An opening p adds a second newline to leave a blank line between paragraphs, but
            // never at the very start of the output.
            if (!tag.IsEndTag && name.Equals("p", StringComparison.OrdinalIgnoreCase)
                && output.Length > 0)
            {
                output.Append('\n');
            }
        }
    }

    private static void AppendData(StringBuilder output, string data, bool preformatted)
    {
        if (preformatted)
        {
            // Inside pre, text is kept verbatim, including runs of spaces and newlines.
            output.Append(data);
            return;
        }
        foreach (var character in data)
        {
            // A run of whitespace becomes one space, and none is added at the start or after a
            // tab, newline or space. For example, "  a \n b" at the start becomes "a b".
            if (char.IsWhiteSpace(character))
            {
                if (output.Length > 0
                    && output[^1] is not '\t' and not '\n' and not ' ')
                {
                    output.Append(' ');
                }
                continue;
            }
            output.Append(character);
        }
    }

    private static void EnsureLineBreak(StringBuilder output)
    {
        // Trailing spaces are removed first, so lines never end in a space before the break.
        while (output.Length > 0 && output[^1] == ' ')
            output.Length--;
        if (output.Length > 0 && output[^1] != '\n')
            output.Append('\n');
    }

    private static string CollapseBlankLines(string text)
    {
        // Each line loses trailing whitespace, runs of blank lines shrink to one, and the final
        // Trim drops leading and trailing whitespace. For example, "a\n\n\n\nb" becomes "a\n\nb".
        var lines = text.Split('\n').Select(static line => line.TrimEnd());
        var result = new StringBuilder(text.Length);
        var blanks = 0;
        foreach (var line in lines)
        {
            if (line.Length == 0)
            {
                blanks++;
                if (blanks > 1) continue;
            }
            else blanks = 0;
            result.Append(line).Append('\n');
        }
        return result.ToString().Trim();
    }

    /// <summary>
    /// The file name and MIME type are passed through MessageText.SingleLine with their length
    /// limits. A null or negative size becomes null, while a size of 0 is kept.
    /// </summary>
    public static EmailAttachmentInfo Attachment(string? fileName, string? mimeType, long? sizeBytes) =>
        new EmailAttachmentInfo(
            MessageText.SingleLine(fileName, CommunicationAttachment.FileNameMaxLength),
            MessageText.SingleLine(mimeType, CommunicationAttachment.ContentTypeMaxLength),
            sizeBytes is >= 0 ? sizeBytes : null);
}
