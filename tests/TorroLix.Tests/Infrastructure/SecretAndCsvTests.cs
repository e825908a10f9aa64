/*
 * Checks two pieces of the started test app: the secret store and the CSV reader. A secret must be
 * written in protected form to the secrets directory, read back, and then removed. CSV rows must
 * be read with the configured encoding and number format, bad rows must come back as errors, and
 * malformed files must be refused. The Settings helper builds the German-format import profile
 * that the import and mail tests extend.
 */
using System.Text;
using TorroLix.Application.Imports;
using TorroLix.Application.Imports.Csv;
using TorroLix.Application.Security;
using TorroLix.Tests.Support;

namespace TorroLix.Tests.Infrastructure;

public class SecretAndCsvTests
{
    [Fact]
    public async Task Secrets_are_stored_protected_and_read_back()
    {
        using var app = await TestApp.StartAsync();
        var store = app.Get<ISecretStore>();
        var key = SecretKey.Create("test.password");

        await store.SetAsync(key, "geheim-123", CancellationToken.None);

        // Assert.Single needs exactly one file in the secrets directory, so any secret stored
        // earlier would fail the test. Its raw bytes, decoded as UTF-8, must not contain the plain
        // value.
        var file = Assert.Single(Directory.GetFiles(app.Locations.SecretsDirectory));
        Assert.DoesNotContain("geheim-123", Encoding.UTF8.GetString(File.ReadAllBytes(file)));
        Assert.Equal("geheim-123", await store.TryGetAsync(key, CancellationToken.None));
        Assert.True(await store.RemoveAsync(key, CancellationToken.None));
        // After RemoveAsync returns true, TryGetAsync for the same key yields null, not an empty
        // string.
        Assert.Null(await store.TryGetAsync(key, CancellationToken.None));
    }

    /// <summary>
    /// Maps five German header names to import fields, with EUR as the default currency. German
    /// number format and UTF-8 are the defaults. Callers extend ColumnMappings with a `with` copy,
    /// and each call returns a new instance.
    /// </summary>
    internal static CsvImportSettings Settings(CsvNumberFormat numberFormat = CsvNumberFormat.German, CsvTextEncoding encoding = CsvTextEncoding.Utf8) => new()
    {
        Encoding = encoding,
        NumberFormat = numberFormat,
        DefaultCurrency = "EUR",
        ColumnMappings =
        [
            new("Kunde", ImportField.CustomerName),
            new("KdNr", ImportField.ExternalCustomerId),
            new("Rechnung", ImportField.InvoiceNumber),
            new("Faellig", ImportField.DueDate),
            new("Offen", ImportField.OpenAmount),
        ]
    };

    [Fact]
    public async Task Csv_rows_are_read_with_their_number_format_and_bad_rows_become_errors()
    {
        var path = Path.GetTempFileName();
        // The file is written in code page 1252, so the reader is told Windows1252. Otherwise the
        // umlaut in the first row would not decode.
        File.WriteAllText(path, "Kunde;KdNr;Rechnung;Faellig;Offen\nMüller GmbH;K1;RE-1;15.01.2027;1.234,50\nSchmidt;K2;RE-2;32.01.2027;10,00\n", Encoding.GetEncoding(1252));
        using var app = await TestApp.StartAsync();

        var result = await app.Get<ICsvReceivablesSourceFactory>()
            .Create(path, Settings(encoding: CsvTextEncoding.Windows1252)).ReadAsync(CancellationToken.None);

        var item = Assert.Single(result.Items);
        Assert.Equal("Müller GmbH", item.CustomerName);
        Assert.Equal(1234.50m, item.OpenAmount);
        Assert.Equal(new DateOnly(2027, 1, 15), item.DueDate);
        Assert.Equal(3, Assert.Single(result.Errors).SourceLineNumber);
        Assert.NotNull(result.SourceFingerprint);
    }

    [Fact]
    public async Task A_malformed_or_wrongly_encoded_file_is_refused_with_its_message()
    {
        var path = Path.GetTempFileName();
        using var app = await TestApp.StartAsync();
        var factory = app.Get<ICsvReceivablesSourceFactory>();

        // The opening quote is never closed, so the whole file is refused rather than one row.
        File.WriteAllText(path, "Kunde;KdNr;Rechnung;Faellig;Offen\n\"Müller;K1;RE-1;15.01.2027;10,00\n");
        var unclosed = await Assert.ThrowsAsync<ReceivablesSourceException>(() => factory.Create(path, Settings()).ReadAsync(CancellationToken.None));
        Assert.Contains("kein gültiges CSV", unclosed.Message);

        // These bytes are code page 1252, but Settings() defaults to UTF-8. The umlaut byte is not
        // valid UTF-8, so reading must throw.
        File.WriteAllBytes(path, Encoding.GetEncoding(1252).GetBytes("Kunde;KdNr;Rechnung;Faellig;Offen\nMüller;K1;RE-1;15.01.2027;10,00\n"));
        await Assert.ThrowsAsync<ReceivablesSourceException>(() => factory.Create(path, Settings()).ReadAsync(CancellationToken.None));
    }
}
