/*
 * Inspects the CSV file at a path using the given format options and returns the inspection
 * asynchronously.
 */
namespace TorroLix.Application.Imports.Csv;

public interface ICsvFileInspector
{
    Task<CsvFileInspection> InspectAsync(
        string filePath,
        CsvFormatOptions format,
        CancellationToken cancellationToken);
}
