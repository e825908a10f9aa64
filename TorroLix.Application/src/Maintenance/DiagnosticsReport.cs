using System.Globalization;
using System.Text;

namespace TorroLix.Application.Maintenance;

/// <summary>Ein Eintrag des Diagnoseberichts.</summary>
public sealed record DiagnosticsEntry(string Label, string Value);

/// <summary>Der Diagnosebericht für die Fehlersuche am Arbeitsplatz.</summary>
/// <remarks>Nur technische Fakten — nie Zugangsdaten, nie Kunden- oder Rechnungsdaten, nie
/// Inhalte eingelesener CSV-Dateien, nie AI-Prompts, -Antworten oder Signaturtexte, nie Server-
/// namen, nie E-Mail-Adressen. Der Pfad des Datenordners enthält jedoch den Windows-Benutzer-
/// namen; der Bericht wird weitergegeben, nicht automatisch übertragen.</remarks>
public sealed record DiagnosticsReport(
    DateTimeOffset CreatedAtUtc,
    IReadOnlyList<DiagnosticsEntry> Entries,
    IReadOnlyList<LogProblemCount> Problems,
    int ProblemWindowDays)
{
    /// <summary>Der Hinweis auf den Berichten beiliegenden Datenschutz.</summary>
    public const string PrivacyNote =
        "Dieser Bericht enthält keine API-Keys, Passwörter, E-Mail-Adressen oder -Inhalte, Servernamen, " +
        "Signaturtexte, AI-Prompts oder -Antworten, CSV-Inhalte, Kunden- oder Rechnungsdaten. Er enthält " +
        "den Pfad des Datenordners (mit dem Windows-Benutzernamen). Er wird nicht automatisch übertragen.";

    /// <summary>Erstellt den Bericht als Text.</summary>
    public string ToText()
    {
        // Invariant culture keeps dates and counts identical whatever the workstation's regional
        // settings are.
        var invariant = CultureInfo.InvariantCulture;
        var builder = new StringBuilder();
        builder.AppendLine("TorroLix – Diagnosebericht");
        // The timestamp has seconds but no offset, so the heading line states UTC.
        builder.Append("Erstellt (UTC): ").AppendLine(CreatedAtUtc.ToString("yyyy-MM-dd HH:mm:ss", invariant));
        builder.AppendLine();

        foreach (var entry in Entries)
        {
            // Entries are written in the given order, unescaped; labels and values must already be
            // free of personal data.
            builder.Append(entry.Label).Append(": ").AppendLine(entry.Value);
        }

        builder.AppendLine();
        builder.Append("Warnungen und Fehler (letzte ").Append(ProblemWindowDays.ToString(invariant))
            .AppendLine(" Tage):");
        // An empty problem list prints "keine" so the section is never blank; the loop below then
        // adds nothing.
        if (Problems.Count == 0)
        {
            builder.AppendLine("  keine");
        }

        foreach (var problem in Problems)
        {
            // Each line reads as level, component and count, e.g. "  Warning Import: 3".
            builder.Append("  ").Append(problem.Level).Append(' ').Append(problem.Component).Append(": ")
                .AppendLine(problem.Count.ToString(invariant));
        }

        builder.AppendLine();
        // The privacy note always closes the report, so every shared copy carries it.
        builder.AppendLine(PrivacyNote);
        return builder.ToString();
    }
}
