/*
 * Drives the CSV import through the profile and import services. Profiles use the shared settings
 * extended by an Id column mapped to ExternalInvoiceId. Each file is written to a fresh temp path
 * under Header, and each import is a preview followed by an apply of that preview. The tests cover
 * profile name uniqueness and the in-use deletion guard, file inspection with mapping suggestions,
 * and row classification across incremental and snapshot imports.
 */
using System.Text;
using TorroLix.Application.Imports;
using TorroLix.Application.Imports.Csv;
using TorroLix.Application.Receivables;
using TorroLix.Domain.Imports;
using TorroLix.Tests.Infrastructure;
using TorroLix.Tests.Support;

namespace TorroLix.Tests.Jobs;

/// <summary>The CSV import jobs through ImportProfileService and ReceivablesImportService as the program joins them.</summary>
public class ImportJobsTests
{
    /// <summary>
    /// Six columns, with Id last to match the mapping appended in Settings.
    /// </summary>
    private const string Header = "Kunde;KdNr;Rechnung;Faellig;Offen;Id\n";

    /// <summary>
    /// Copies the shared settings and replaces ColumnMappings with the five base mappings plus Id.
    /// Each Settings() call builds a new object, so the shared one is not changed.
    /// </summary>
    private static readonly CsvImportSettings Settings = SecretAndCsvTests.Settings() with
    {
        ColumnMappings = [.. SecretAndCsvTests.Settings().ColumnMappings, new("Id", ImportField.ExternalInvoiceId)]
    };

    /// <summary>
    /// A new GUID name per call keeps files of one test from overwriting each other. UTF-8 is
    /// written without a BOM, matching the UTF-8 default of the settings.
    /// </summary>
    private static string WriteCsv(string rows)
    {
        var path = Path.Combine(Path.GetTempPath(), "op-" + Guid.NewGuid().ToString("N") + ".csv");
        File.WriteAllText(path, Header + rows, new UTF8Encoding(false));
        return path;
    }

    private static async Task<ImportResult> ImportAsync(TestApp app, Guid profileId, string path, ImportMode mode)
    {
        var service = app.Get<ReceivablesImportService>();
        var preview = await service.CreatePreviewAsync(profileId, path, mode, null, CancellationToken.None);
        return await service.ApplyAsync(preview, null, CancellationToken.None);
    }

    [Fact]
    public async Task Profiles_are_created_renamed_and_a_profile_in_use_is_not_deleted()
    {
        using var app = await TestApp.StartAsync();
        var profiles = app.Get<ImportProfileService>();

        // The second create with the same name throws ImportProfileValidationException. Renaming
        // keeps a single profile, now under the new name.
        var first = await profiles.CreateProfileAsync("Lexware OP-Liste", Settings, CancellationToken.None);
        await Assert.ThrowsAsync<ImportProfileValidationException>(
            () => profiles.CreateProfileAsync("Lexware OP-Liste", Settings, CancellationToken.None));
        await profiles.RenameProfileAsync(first.Id, "OP-Liste", CancellationToken.None);
        Assert.Equal("OP-Liste", Assert.Single(await profiles.GetProfilesAsync(CancellationToken.None)).Name);

        await ImportAsync(app, first.Id, WriteCsv("Müller GmbH;K1;RE-1;15.01.2027;100,00;X-RE-1\n"), ImportMode.IncrementalImport);
        // Once an import has used the profile, deleting it throws ImportProfileInUseException. A
        // profile never used is deleted, leaving one.
        await Assert.ThrowsAsync<ImportProfileInUseException>(() => profiles.DeleteProfileAsync(first.Id, CancellationToken.None));

        var unused = await profiles.CreateProfileAsync("Leer", Settings, CancellationToken.None);
        await profiles.DeleteProfileAsync(unused.Id, CancellationToken.None);
        Assert.Single(await profiles.GetProfilesAsync(CancellationToken.None));
    }

    [Fact]
    public async Task A_file_is_inspected_and_its_columns_suggest_a_mapping()
    {
        using var app = await TestApp.StartAsync();
        var path = WriteCsv("Müller GmbH;K1;RE-1;15.01.2027;100,00;X-RE-1\n");
        // WriteCsv only supplies a unique path here. The content is replaced by five long German
        // headers with no Id column.
        File.WriteAllText(path, "Kundenname;Kundennummer;Rechnungsnummer;Fälligkeitsdatum;Offener Betrag\nMüller GmbH;K1;RE-1;15.01.2027;100,00\n", new UTF8Encoding(false));

        var inspection = await app.Get<ReceivablesImportService>().InspectFileAsync(path, null!, CancellationToken.None);

        // Every field of the inspection must be certain: UTF-8 encoding, semicolon delimiter, and
        // one data row below the header.
        Assert.Equal((CsvTextEncoding.Utf8, true, CsvDelimiter.Semicolon, true), (inspection.Encoding, inspection.EncodingIsCertain, inspection.Delimiter, inspection.DelimiterIsCertain));
        Assert.Equal(1, inspection.DataRowCount);
        // Suggest matches the longer German header names to fields, for example the due-date
        // column to DueDate.
        var suggested = ImportMappingSuggestions.Suggest(inspection.Columns.Select(c => c.Name));
        Assert.Contains(suggested, m => m.Field == ImportField.DueDate && m.ColumnName == "Fälligkeitsdatum");
        Assert.Contains(suggested, m => m.Field == ImportField.OpenAmount && m.ColumnName == "Offener Betrag");
    }

    [Fact]
    public async Task Preview_classifies_rows_and_a_second_import_updates_and_snapshot_marks_missing()
    {
        using var app = await TestApp.StartAsync();
        var profile = await app.Get<ImportProfileService>().CreateProfileAsync("OP", Settings, CancellationToken.None);
        var service = app.Get<ReceivablesImportService>();

        // Four rows. The first two are new invoices. The third repeats the second and is marked
        // DuplicateRow. The fourth has text in the date column and is marked Invalid. Only the two
        // new ones are counted on apply.
        var first = await service.CreatePreviewAsync(profile.Id, WriteCsv("Müller GmbH;K1;RE-1;15.01.2027;100,00;X-RE-1\nMüller GmbH;K1;RE-2;15.02.2027;50,00;X-RE-2\nMüller GmbH;K1;RE-2;15.02.2027;50,00;X-RE-2\nSchmidt;K2;RE-3;kein Datum;10,00;X-RE-3\n"),
            ImportMode.IncrementalImport, null, CancellationToken.None);
        Assert.Equal([ImportRowAction.NewInvoice, ImportRowAction.NewInvoice, ImportRowAction.DuplicateRow, ImportRowAction.Invalid],
            first.Rows.Select(r => r.Action));
        Assert.Equal(2, (await service.ApplyAsync(first, null, CancellationToken.None)).Counts.NewInvoices);

        var unchanged = await ImportAsync(app, profile.Id, WriteCsv("Müller GmbH;K1;RE-1;15.01.2027;100,00;X-RE-1\nMüller GmbH;K1;RE-2;15.02.2027;50,00;X-RE-2\n"), ImportMode.IncrementalImport);
        // The same two rows again change nothing: 0 new, 0 updated, 2 unchanged.
        Assert.Equal((0, 0, 2), (unchanged.Counts.NewInvoices, unchanged.Counts.UpdatedInvoices, unchanged.Counts.Unchanged));

        // The snapshot holds only RE-1, with 100,00 lowered to 80,00. RE-1 counts as updated, and
        // RE-2, absent from the snapshot, counts as missing.
        var snapshot = await ImportAsync(app, profile.Id, WriteCsv("Müller GmbH;K1;RE-1;15.01.2027;80,00;X-RE-1\n"), ImportMode.CompleteOpenItemsSnapshot);
        Assert.Equal((1, 1), (snapshot.Counts.UpdatedInvoices, snapshot.Counts.MissingFromSnapshot));

        var queue = await app.Get<ReceivableWorkQueueService>().GetWorkQueueAsync(WorkQueueFilter.All, CancellationToken.None);
        Assert.Equal(80m, queue.Items.Single(i => i.InvoiceNumber == "RE-1").OpenAmount.Amount);
        // RE-2 stays in the queue but carries a review flag, and RE-1 shows the new amount of 80.
        Assert.True(queue.Items.Single(i => i.InvoiceNumber == "RE-2").HasReviewFlag);
        // All three applied imports are listed, well within the limit of 10.
        Assert.Equal(3, (await service.GetRecentImportsAsync(10, CancellationToken.None)).Count);
    }
}
