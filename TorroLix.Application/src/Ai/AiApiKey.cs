/*
 * Holds a cloud AI API key that is validated once in Create; the value can be read only through
 * Reveal, while ToString prints a mask.
 */
using System.Linq;
using TorroLix.Domain.Common;

namespace TorroLix.Application.Ai;

/// <summary>
/// Nutzergeheimnis für Cloud-KI-Anbieter.
/// </summary>
public sealed class AiApiKey
{
    public const int MaxLength = 512;

    private readonly string _value;

    private AiApiKey(string value)
    {
        _value = value;
    }

    public static AiApiKey Create(string? value)
    {
        var normalized = value?.Trim();
        if (string.IsNullOrEmpty(normalized))
        {
            throw new DomainRuleViolationException("Bitte einen API-Key eingeben.");
        }

        // After trimming, only printable ASCII from '!' to '~' is allowed, so an inner space, a
        // tab or a letter like 'ä' is rejected.
        if (normalized.Length > MaxLength || normalized.Any(c => c is < '!' or > '~'))
        {
            throw new DomainRuleViolationException("Der API-Key ist ungültig (zu lang oder mit Leer-, Steuer- bzw. Sonderzeichen).");
        }

        return new AiApiKey(normalized);
    }

    public string Reveal()
        => _value;

    public override string ToString()
        => "***";
}
