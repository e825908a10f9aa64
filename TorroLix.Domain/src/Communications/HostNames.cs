/*
 * Checks a host name label by label: at most 253 characters in total, and each dot-separated label
 * 1 to 63 ASCII letters, digits or hyphens, not starting or ending with a hyphen.
 */
namespace TorroLix.Domain.Communications;

/// <summary>
/// Prüft Konfigurations-Hostnamen strikt genug für echte SMTP-/IMAP-Ziele.
/// </summary>
public static class HostNames
{
    public const int MaxLength = 253;

    public static bool IsValid(string? host)
    {
        if (string.IsNullOrEmpty(host) || host.Length > MaxLength)
        {
            return false;
        }

        // Split keeps empty labels, so "a..b", ".a" and a trailing dot as in "a.b." fail on the
        // zero-length label.
        foreach (var label in host.Split('.'))
        {
            if (label.Length is 0 or > 63 || label[0] == '-' || label[^1] == '-')
            {
                return false;
            }

            if (!label.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'))
            {
                return false;
            }
        }

        return true;
    }
}
