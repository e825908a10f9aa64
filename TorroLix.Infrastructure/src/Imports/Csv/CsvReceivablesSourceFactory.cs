using TorroLix.Application.Imports;
using TorroLix.Application.Imports.Csv;

namespace TorroLix.Infrastructure.Imports.Csv;

/// <summary>Stellt die CSV-Quelle je Arbeitsgang mit dem Profil bereit.</summary>
internal sealed class CsvReceivablesSourceFactory : ICsvReceivablesSourceFactory
{
    /// <summary>
    /// Each call returns a new source bound to the given file and profile.
    /// </summary>
    public IReceivablesSource Create(string filePath, CsvImportSettings settings)
    {
        return new CsvReceivablesSource(filePath, settings);
    }
}
