namespace TorroLix.Domain.Communications;

/// <summary>
/// Welchen Text wir aus fremden Nachrichten <em>aufbewahren</em>.
/// </summary>
public static class MessageText
{
    /// <summary>
    /// Für alles, was in einer Zeile steht: Betreff, Dateiname, Dokumentname.
    /// </summary>
    /// <remarks>
    /// Leerraum und Steuerzeichen werden zu einem einzigen Leerzeichen zusammengefasst. Die
    /// Schleife bricht ab, sobald die Zeile länger als <paramref name="maxLength" /> ist.
    /// </remarks>
    public static string? SingleLine(string? value, int maxLength)
    {
        // Null, empty and whitespace-only input all map to null rather than an empty string.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Capacity is capped at maxLength + 1 because the loop stops as soon as the line exceeds
        // maxLength.
        var line = new System.Text.StringBuilder(Math.Min(value.Length, maxLength + 1));
        var gap = false;

        foreach (var c in value)
        {
            if (char.IsWhiteSpace(c) || char.IsControl(c))
            {
                // A gap at the start is never written, so leading whitespace disappears; runs such
                // as "\r\n\t" become a single space.
                if (!gap && line.Length > 0)
                {
                    line.Append(' ');
                }

                gap = true;
            }
            else
            {
                line.Append(c);
                gap = false;
            }

            // Building one character past the limit lets Truncate see the overflow and add the
            // ellipsis; example maxLength 5, "abcdefgh" stops at "abcdef" and returns "abcd…".
            if (line.Length > maxLength)
            {
                break;
            }
        }

        var trimmed = line.ToString().Trim();

        return trimmed.Length > 0 ? Truncate(trimmed, maxLength) : null;
    }

    /// <summary>
    /// Kürzt auf <paramref name="maxLength" /> Zeichen einschließlich „…“. Ein
    /// Ersatzzeichenpaar wird dabei <strong>nie</strong> getrennt.
    /// </summary>
    public static string Truncate(string value, int maxLength)
    {
        ArgumentNullException.ThrowIfNull(value);

        // Assumes maxLength is at least 1; with 0 the cut becomes negative and AsSpan throws.
        if (value.Length <= maxLength)
        {
            return value;
        }

        // One slot is reserved for the ellipsis, so the result is exactly maxLength characters
        // unless a surrogate pair forces one fewer.
        var cut = maxLength - 1;
        // If the last kept character is a high surrogate, its low half would be cut away, so the
        // whole pair is dropped instead.
        if (cut > 0 && char.IsHighSurrogate(value[cut - 1]))
        {
            cut--;
        }

        return string.Concat(value.AsSpan(0, cut), "…");
    }

    /// <summary>
    /// Für den Rumpf einer Mail — der einzige Ort, an dem Zeilenumbrüche noch etwas
    /// bedeuten.
    /// </summary>
    public static string? MultiLine(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        var text = new System.Text.StringBuilder(value.Length);

        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];

            // CR LF and a lone CR both become one LF; example "a\r\nb\rc" gives "a\nb\nc".
            if (c == '\r')
            {
                text.Append('\n');

                if (i + 1 < value.Length && value[i + 1] == '\n')
                {
                    i++;
                }
            }
            else if (c == '\n' || c == '\t' || !char.IsControl(c))
            {
                text.Append(c);
            }
        }

        var trimmed = text.ToString().Trim();

        return trimmed.Length > 0 ? trimmed : null;
    }
}
