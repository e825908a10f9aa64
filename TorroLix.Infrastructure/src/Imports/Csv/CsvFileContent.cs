/*
 * Reads a CSV file into memory once, rejects files above the size limit, and keeps the bytes
 * together with a lowercase hex SHA-256 fingerprint. Decode turns those bytes into text in a
 * chosen encoding, strictly and with any BOM dropped. A file that is missing, unreadable,
 * oversized or wrongly encoded surfaces as ReceivablesSourceException naming the file.
 */
using System.Security.Cryptography;
using System.Text;
using TorroLix.Application.Imports;
using TorroLix.Application.Imports.Csv;

namespace TorroLix.Infrastructure.Imports.Csv;

/// <summary>
/// Der Inhalt einer CSV-Datei, einmal gelesen: die Bytes, ihr Fingerabdruck (SHA-256) und die
/// Dekodierung in der gewählten Zeichenkodierung.
/// </summary>
internal sealed class CsvFileContent
{
    private readonly byte[] _bytes;

    private CsvFileContent(string fileName, byte[] bytes)
    {
        FileName = fileName;
        _bytes = bytes;
        using var sha = SHA256.Create();
        // The 32 hash bytes, written as two hex digits each, give a 64-character string; identical
        // bytes always yield the same fingerprint.
        Fingerprint = string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture)));
    }

    public string FileName { get; }

    public string Fingerprint { get; }

    internal IReadOnlyList<byte> Bytes => _bytes;

    /// <exception cref="ReceivablesSourceException">Die Datei fehlt, ist zu groß oder nicht lesbar.</exception>
    public static async Task<CsvFileContent> ReadAsync(string path, CancellationToken cancellationToken)
    {
        // Only the file name, not the directory, appears in error messages.
        var fileName = Path.GetFileName(path);
        try
        {
            // FileShare.Read lets others read the file in the meantime but not write to it.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
            // The size is checked before the buffer is allocated, and the message shows whole
            // megabytes by integer division.
            if (stream.Length > CsvLimits.MaxFileBytes)
            {
                throw new ReceivablesSourceException(
                    $"Die Datei „{fileName}“ ist größer als {CsvLimits.MaxFileBytes / (1024 * 1024)} MB und wird nicht eingelesen.");
            }

            var bytes = new byte[stream.Length];
            var read = 0;
            // A single ReadAsync may return fewer bytes than requested. A count of zero means the
            // file ended early, and the buffer is then cut to the bytes actually read.
            while (read < bytes.Length)
            {
                var count = await stream.ReadAsync(bytes, read, bytes.Length - read, cancellationToken).ConfigureAwait(false);
                if (count == 0)
                {
                    break;
                }

                read += count;
            }

            return new CsvFileContent(fileName, read == bytes.Length ? bytes : bytes.Take(read).ToArray());
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            // This filter must stay before the IOException filter, since both not-found exceptions
            // derive from IOException.
            throw new ReceivablesSourceException($"Die Datei „{fileName}“ wurde nicht gefunden.", exception);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new ReceivablesSourceException($"Die Datei „{fileName}“ kann nicht gelesen werden.", exception);
        }
    }

    /// <summary>Dekodiert streng: ungültige Bytes sind ein Fehler, kein Ersatzzeichen. Ein BOM wird entfernt.</summary>
    public string Decode(CsvTextEncoding encoding)
    {
        var (decoder, preamble) = encoding switch
        {
            CsvTextEncoding.Utf8 => ((Encoding)new UTF8Encoding(false, true), new byte[] { 0xEF, 0xBB, 0xBF }),
            CsvTextEncoding.Utf16LittleEndian => (new UnicodeEncoding(false, false, true), new byte[] { 0xFF, 0xFE }),
            CsvTextEncoding.Windows1252 => (Encoding.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback), []),
            _ => throw new ArgumentOutOfRangeException(nameof(encoding), encoding, "Unbekannte Zeichenkodierung.")
        };

        // Example: a 10-byte UTF-8 file starting with the BOM decodes its last 7 bytes.
        // Windows-1252 has an empty preamble, so StartsWith is false and decoding starts at byte
        // 0.
        var start = StartsWith(preamble) ? preamble.Length : 0;
        try
        {
            return decoder.GetString(_bytes, start, _bytes.Length - start);
        }
        catch (DecoderFallbackException exception)
        {
            throw new ReceivablesSourceException(
                $"Die Datei „{FileName}“ passt nicht zur gewählten Zeichenkodierung; bitte eine andere wählen.", exception);
        }
    }

    /// <summary>
    /// Returns false for an empty prefix or for a file shorter than the prefix; otherwise it
    /// compares byte by byte from the start.
    /// </summary>
    internal bool StartsWith(byte[] prefix)
        => prefix.Length > 0 && _bytes.Length >= prefix.Length && prefix.Select((b, i) => _bytes[i] == b).All(x => x);
}
