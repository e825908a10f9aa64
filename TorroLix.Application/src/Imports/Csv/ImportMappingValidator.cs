/*
 * Checks CSV import settings before any rows are read and collects every problem as a German
 * message instead of stopping at the first one. It covers the enum settings, each mapping's column
 * name and field, fields or columns used more than once, unmapped required fields, the currency
 * source and, when the file's header is given, whether each mapped column exists.
 */
using System.Linq;
using TorroLix.Domain.Common;

namespace TorroLix.Application.Imports.Csv;

/// <summary>
/// Prüft eine Spaltenzuordnung auf Vollständigkeit und Eindeutigkeit – vor dem
/// Einlesen.
/// </summary>
public static class ImportMappingValidator
{
    /// <summary>
    /// Liefert alle Verstöße; leer heißt nutzbar. Jedes Zielfeld darf höchstens
    /// einmal, jedes Pflichtfeld muss genau einmal belegt sein. Wird <paramref name="availableColumns"/>
    /// übergeben, zusätzlich, dass jede zugeordnete Spalte in der Datei existiert.
    /// </summary>
    public static IReadOnlyList<string> Validate(
        CsvImportSettings settings,
        IReadOnlyCollection<string>? availableColumns = null)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var problems = new List<string>();

        // Enum.IsDefined catches values cast from integers outside the declared members, which the
        // enum type alone does not prevent.
        if (!Enum.IsDefined(settings.Encoding)
            || !Enum.IsDefined(settings.Delimiter)
            || !Enum.IsDefined(settings.NumberFormat))
        {
            problems.Add("Kodierung, Trennzeichen oder Zahlenformat ist ungültig.");
        }

        // A null mapping list is treated as empty. That reports every required field as missing
        // and, without a default currency, the currency problem.
        var mappings = settings.ColumnMappings ?? [];

        foreach (var mapping in mappings)
        {
            if (string.IsNullOrWhiteSpace(mapping.ColumnName))
            {
                problems.Add("Eine Zuordnung hat keinen Spaltennamen.");
            }
            if (!Enum.IsDefined(mapping.Field))
            {
                problems.Add("Eine Zuordnung hat ein unbekanntes Zielfeld.");
            }
        }

        // Undefined fields are skipped because they were already reported above. Each duplicated
        // field gets one message listing all of its columns.
        foreach (var ambiguous in mappings
                     .Where(m => Enum.IsDefined(m.Field))
                     .GroupBy(m => m.Field)
                     .Where(g => g.Count() > 1))
        {
            problems.Add(
                $"Das Zielfeld „{ImportFieldInfo.DisplayName(ambiguous.Key)}" +
                $"“ ist mehreren Spalten zugeordnet ({string.Join(", ", ambiguous.Select(m => m.ColumnName))}).");
        }

        // Dieselbe Spalte darf höchstens ein Zielfeld füllen.
        foreach (var shared in mappings
                     .GroupBy(m => m.ColumnName, StringComparer.Ordinal)
                     .Where(g => g.Count() > 1))
        {
            // The ordinal comparison treats "Betrag" and "betrag" as different columns, so only
            // exact repeats are reported.
            problems.Add($"Die Spalte „{shared.Key}" + "“ ist mehreren Zielfeldern zugeordnet.");
        }

        foreach (var missing in ImportFieldInfo.Required
                     .Where(f => mappings.All(m => m.Field != f)))
        {
            problems.Add(
                $"Pflichtfeld „{ImportFieldInfo.DisplayName(missing)}" + "“ ist keiner Spalte zugeordnet.");
        }

        // Entweder eine Spalte Währung oder eine ausdrücklich gewählte Standardwährung.
        var hasCurrencyColumn = mappings.Any(m => m.Field == ImportField.Currency);
        // A set default currency is validated even when a currency column also exists.
        // CurrencyCode.From is called only to see whether it throws, and its result is discarded.
        var defaultCurrency = settings.DefaultCurrency;
        if (defaultCurrency is not null)
        {
            try
            {
                CurrencyCode.From(defaultCurrency);
            }
            catch (DomainRuleViolationException)
            {
                problems.Add("Die Standardwährung ist kein gültiger ISO-4217-Code (z. B. EUR).");
            }
        }
        else if (!hasCurrencyColumn)
        {
            problems.Add(
                "Währung: Bitte eine Währungsspalte zuordnen oder ausdrücklich eine Standardwährung wählen.");
        }

        if (availableColumns is not null)
        {
            // Contains uses the given collection's own comparison, so case sensitivity depends on
            // what the caller passes. Each missing mapping gets its own message naming its field.
            foreach (var mapping in mappings.Where(m => !availableColumns.Contains(m.ColumnName)))
            {
                problems.Add(
                    $"Die zugeordnete Spalte „{mapping.ColumnName}" +
                    $"“ ({ImportFieldInfo.DisplayName(mapping.Field)}) fehlt in der Datei.");
            }
        }

        return problems;
    }
}
