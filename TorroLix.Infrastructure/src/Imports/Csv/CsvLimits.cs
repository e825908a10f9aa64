namespace TorroLix.Infrastructure.Imports.Csv;

// Hard limits applied before and while parsing an untrusted CSV. Keeping them in one place makes
// the security expectations testable and prevents accidental relaxation per call site.
internal static class CsvLimits
{
    /// <summary>
    /// 20 MiB, i.e. 20 * 1024 * 1024 = 20,971,520 bytes; long avoids overflow when compared with
    /// file sizes.
    /// </summary>
    public const long MaxFileBytes = 20 * 1024 * 1024;

    public const int MaxRecords = 100_000;

    public const int MaxColumns = 100;

    public const int MaxFieldLength = 4_000;

    /// <summary>
    /// These two limits bound the preview, at most 3 values of 40 characters per column.
    /// </summary>
    public const int SampleValuesPerColumn = 3;

    public const int SampleValueMaxLength = 40;
}
