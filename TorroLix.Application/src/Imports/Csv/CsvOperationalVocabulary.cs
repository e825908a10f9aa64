/*
 * CSV format choices for imports: delimiter, number style and text encoding, each numbered from 1,
 * so the default 0 names nothing.
 */
namespace TorroLix.Application.Imports.Csv;

public enum CsvDelimiter
{
    Semicolon = 1,
    Comma = 2,
    Tab = 3
}

public enum CsvNumberFormat
{
    German = 1,
    Invariant = 2
}

public enum CsvTextEncoding
{
    Utf8 = 1,
    Windows1252 = 2,
    Utf16LittleEndian = 3
}
