// Stub (platform compatibility): the implementing parts of the [GeneratedRegex] partial methods of
// the Infrastructure project, which a .NET 7+ source generator would write.
using System.Text.RegularExpressions;

namespace TorroLix.Infrastructure.Imports.Csv
{
    internal static partial class CsvValueParser
    {
        private static partial Regex GermanAmount() => GeneratedRegexCache.Get(typeof(CsvValueParser), nameof(GermanAmount));

        private static partial Regex InvariantAmount() => GeneratedRegexCache.Get(typeof(CsvValueParser), nameof(InvariantAmount));
    }
}

namespace TorroLix.Infrastructure.Persistence
{
    internal static partial class SqliteBackup
    {
        private static partial Regex AutomaticBackupName() => GeneratedRegexCache.Get(typeof(SqliteBackup), nameof(AutomaticBackupName));

        private static partial Regex ManualBackupName() => GeneratedRegexCache.Get(typeof(SqliteBackup), nameof(ManualBackupName));

        private static partial Regex PartialFileName() => GeneratedRegexCache.Get(typeof(SqliteBackup), nameof(PartialFileName));
    }
}
