/*
 * Builds a receivables source for one CSV file path and its import settings.
 */
namespace TorroLix.Application.Imports.Csv;

public interface ICsvReceivablesSourceFactory
{
    IReceivablesSource Create(string filePath, CsvImportSettings settings);
}
