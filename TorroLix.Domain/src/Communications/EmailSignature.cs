/*
 * Holds a named signature text, validated and normalized in SetContent both on creation and on
 * Change. Change compares the stored values before and after normalization and raises Revision and
 * UpdatedAtUtc only if something really differs. The default flag is only ever true or null.
 * SetDefault works on a collection the caller passes in: it first clears every other default
 * there, then marks the target, so the one-default rule holds only within that collection.
 */
using TorroLix.Domain.Common;

namespace TorroLix.Domain.Communications;

/// <summary>
/// Eine bedientechnische Vorlage für neue ausgehende Mail. Sie speichert nur Name und Text.
/// </summary>
public sealed class EmailSignature
{
    public const int NameMaxLength = 80;
    public const int TextMaxLength = 2000;

    private EmailSignature()
    {
        // Persistenz-Formular
    }

    public Guid Id { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public string NameKey { get; private set; } = string.Empty;
    public string BodyText { get; private set; } = string.Empty;
    private bool? _defaultMarker;

    /// <summary>Höchstens eine Signatur pro Tenant trägt diese Zuständigkeit.</summary>
    public bool IsDefault => _defaultMarker == true;

    public int Revision { get; private set; }
    public DateTimeOffset CreatedAtUtc { get; private set; }
    public DateTimeOffset UpdatedAtUtc { get; private set; }

    public static EmailSignature Create(string name, string bodyText, DateTimeOffset nowUtc)
    {
        Guard.Utc(nowUtc, "Der Zeitpunkt");

        var signature = new EmailSignature
        {
            Id = Guard.NewId(nowUtc),
            Revision = 1,
            CreatedAtUtc = nowUtc,
            UpdatedAtUtc = nowUtc
        };
        signature.SetContent(name, bodyText);
        return signature;
    }

    /// <summary>Normalisiert einen Wert vorab, ohne automatischen kreativen Zusatz zu erzeugen.</summary>
    public static string NormalizeText(string? bodyText)
    {
        // CRLF is replaced first so that it becomes a single newline rather than two. Any lone CR
        // left is then turned into a newline, so "a\r\nb\rc" becomes "a\nb\nc". Trim then removes
        // surrounding blank lines and spaces.
        var text = (bodyText ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n').Trim();

        if (text.Length == 0)
        {
            throw new DomainRuleViolationException("Der Signaturtext darf nicht leer sein.");
        }

        // The length is checked after normalizing and trimming, so each CRLF counts as one
        // character toward the 2000.
        if (text.Length > TextMaxLength)
        {
            throw new DomainRuleViolationException(
                $"Der Signaturtext darf höchstens {TextMaxLength} Zeichen lang sein.");
        }

        // No CR can remain at this point. Only newline and tab pass; any other control character
        // is rejected.
        if (text.Any(c => char.IsControl(c) && c != '\n' && c != '\t'))
        {
            throw new DomainRuleViolationException("Der Signaturtext enthält unzulässige Steuerzeichen.");
        }

        return text;
    }

    public static string KeyOf(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // Yields the case-insensitive comparison key stored as NameKey, e.g. " Büro " becomes
        // "BÜRO". Uniqueness is not checked here.
        return name.Trim().ToUpperInvariant();
    }

    public static void SetDefault(
        IReadOnlyCollection<EmailSignature> signatures,
        Guid signatureId,
        DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(signatures);
        Guard.Utc(nowUtc, "Der Zeitpunkt");

        // An unknown id throws before any signature is changed, so the collection stays untouched.
        var target = signatures.FirstOrDefault(s => s.Id == signatureId)
            ?? throw new DomainRuleViolationException("Die Signatur wurde nicht gefunden.");
        foreach (var other in signatures.Where(s => s.IsDefault && s.Id != signatureId))
        {
            other.ClearDefault(nowUtc);
        }

        // Choosing the signature that is already default leaves its UpdatedAtUtc unchanged.
        if (!target.IsDefault)
        {
            target._defaultMarker = true;
            target.UpdatedAtUtc = nowUtc;
        }
    }

    /// <summary>Meldet, ob wirklich ein Neustand entstand. Ein identischer Speicherauftrag erzeugt keine Historie.</summary>
    public bool Change(string name, string bodyText, DateTimeOffset nowUtc)
    {
        Guard.Utc(nowUtc, "Der Zeitpunkt");

        var oldName = Name;
        var oldBody = BodyText;
        // The comparison uses the normalized values, so "Name " and "Name" count as equal and
        // return false without a new revision.
        SetContent(name, bodyText);

        if (string.Equals(oldName, Name, StringComparison.Ordinal)
            && string.Equals(oldBody, BodyText, StringComparison.Ordinal))
        {
            return false;
        }

        Revision++;
        UpdatedAtUtc = nowUtc;
        return true;
    }

    public void ClearDefault(DateTimeOffset nowUtc)
    {
        Guard.Utc(nowUtc, "Der Zeitpunkt");
        if (IsDefault)
        {
            _defaultMarker = null;
            UpdatedAtUtc = nowUtc;
        }
    }

    private void SetContent(string name, string bodyText)
    {
        var trimmed = Guard.RequiredText(name, NameMaxLength, "Der Name der Signatur");
        // Unlike the body text, the name rejects every control character, including newline and
        // tab.
        if (trimmed.Any(char.IsControl))
        {
            throw new DomainRuleViolationException(
                "Der Name der Signatur darf keine Zeilenumbrüche oder Steuerzeichen enthalten.");
        }

        // Every check runs before any property is assigned, so an exception leaves the previous
        // content intact.
        var text = NormalizeText(bodyText);
        Name = trimmed;
        NameKey = KeyOf(trimmed);
        BodyText = text;
    }
}
