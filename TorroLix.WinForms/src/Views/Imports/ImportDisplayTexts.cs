/*
 * Turns import data into German display values for WinForms lists and dropdowns.
 * ImportPreviewRowView and ImportHistoryRowView each wrap one preview row or batch summary in
 * read-only properties. These are filled once through a private constructor reached only by From.
 * ImportDisplayTexts supplies the labels for row actions, import modes, stages and batch counts.
 * Choice<T> and FieldChoice pair a value with its text.
 */
using System.Globalization;
using TorroLix.Application.Imports;
using TorroLix.Domain.Imports;

namespace TorroLix.WinForms.Views.Imports;

/// <summary>Immutable dropdown entry that keeps its value independent from display text.</summary>
internal sealed record Choice<T>(T Value, string Text)
{
    /// <summary>
    /// A ComboBox without a DisplayMember shows items through ToString, so the entry displays Text
    /// while Value stays available to code.
    /// </summary>
    public override string ToString() => Text;
}

/// <summary>
/// Unlike Choice&lt;T&gt;, this keeps the record's generated ToString, which prints both members.
/// </summary>
internal sealed record FieldChoice(int Value, string Text);

/// <summary>
/// A strongly typed projection of one preview row. The original row is retained alongside the display values.
/// </summary>
internal sealed class ImportPreviewRowView
{
    private ImportPreviewRowView(ImportPreviewRow row)
    {
        Row = row;
        LineNumber = row.LineNumber;
        CustomerName = row.CustomerName;
        InvoiceNumber = row.InvoiceNumber;
        // A missing due date stays null; a present one becomes midnight of that day.
        DueDate = row.DueDate?.ToDateTime(TimeOnly.MinValue);
        OpenAmount = row.OpenAmount;
        // Empty when the row has no currency. A currency taken from the profile default is marked,
        // so EUR becomes "EUR (Standard)".
        Currency = row.Currency is null
            ? string.Empty
            : row.CurrencyIsProfileDefault ? $"{row.Currency} (Standard)" : row.Currency;
        ActionText = ImportDisplayTexts.For(row.Action, row.CustomerAction);
        Message = row.Message;
    }

    public ImportPreviewRow Row { get; }
    public int? LineNumber { get; }
    public string? CustomerName { get; }
    public string? InvoiceNumber { get; }
    public DateTime? DueDate { get; }
    public decimal? OpenAmount { get; }
    public string Currency { get; }
    public string ActionText { get; }
    public string? Message { get; }

    public static ImportPreviewRowView From(ImportPreviewRow row) => new(row);
}

internal sealed class ImportHistoryRowView
{
    private ImportHistoryRowView(ImportBatchSummary batch)
    {
        // StartedAtUtc is shifted into the machine's local time zone, then the offset is dropped
        // to leave a plain DateTime for display.
        StartedLocal = batch.StartedAtUtc.ToLocalTime().DateTime;
        FileName = batch.SourceFileName;
        ModeText = ImportDisplayTexts.For(batch.Mode);
        // Any status value other than Completed is shown as failed.
        StatusText = batch.Status == ImportBatchStatus.Completed ? "Abgeschlossen" : "Fehlgeschlagen";
        RowsRead = batch.Counts.RowsRead;
        NewInvoices = batch.Counts.NewInvoices;
        UpdatedInvoices = batch.Counts.UpdatedInvoices;
        InvoicesMarkedPaid = batch.Counts.InvoicesMarkedPaid;
        Conflicts = batch.Counts.Conflicts;
        InvalidRows = batch.Counts.InvalidRows;
        MissingFromSnapshot = batch.Counts.MissingFromSnapshot;
    }

    public DateTime StartedLocal { get; }
    public string FileName { get; }
    public string ModeText { get; }
    public string StatusText { get; }
    public int RowsRead { get; }
    public int NewInvoices { get; }
    public int UpdatedInvoices { get; }
    public int InvoicesMarkedPaid { get; }
    public int Conflicts { get; }
    public int InvalidRows { get; }
    public int MissingFromSnapshot { get; }

    public static ImportHistoryRowView From(ImportBatchSummary batch) => new(batch);
}

internal static class ImportDisplayTexts
{
    /// <summary>
    /// Appends a customer note to the action label. NewInvoice with NewCustomer gives "Neue
    /// Rechnung · neuer Kunde", while any other customer action leaves the label alone. An unlisted
    /// action shows its enum name.
    /// </summary>
    public static string For(ImportRowAction action, ImportCustomerAction customerAction)
    {
        var actionText = action switch
        {
            ImportRowAction.NewInvoice => "Neue Rechnung",
            ImportRowAction.UpdatedInvoice => "Aktualisiert",
            ImportRowAction.MarkPaid => "Wird bezahlt",
            ImportRowAction.Unchanged => "Unverändert",
            ImportRowAction.DuplicateRow => "Duplikat",
            ImportRowAction.Invalid => "Fehler",
            ImportRowAction.Conflict => "Konflikt",
            ImportRowAction.MissingFromSnapshot => "Fehlt im OP-Bestand",
            _ => action.ToString()
        };

        return customerAction switch
        {
            ImportCustomerAction.NewCustomer => $"{actionText} · neuer Kunde",
            ImportCustomerAction.UpdatedCustomer => $"{actionText} · Kunde geändert",
            _ => actionText
        };
    }

    /// <summary>
    /// Unlisted modes, like unlisted stages below, show their enum name instead of throwing.
    /// </summary>
    public static string For(ImportMode mode) => mode switch
    {
        ImportMode.IncrementalImport => "Inkrementell",
        ImportMode.CompleteOpenItemsSnapshot => "Vollständiger OP-Bestand",
        _ => mode.ToString()
    };

    public static string For(ImportStage stage) => stage switch
    {
        ImportStage.ReadingFile => "Datei wird gelesen …",
        ImportStage.Validating => "Daten werden geprüft und zugeordnet …",
        ImportStage.BuildingPreview => "Vorschau wird erstellt …",
        ImportStage.Applying => "Import wird ausgeführt …",
        ImportStage.Completed => "Abgeschlossen.",
        _ => stage.ToString()
    };

    /// <summary>
    /// Builds a single line of counts joined by middle dots, each formatted with the current
    /// culture through N. A RowsRead of 10 starts it with "Zeilen gelesen: 10". The
    /// missing-from-snapshot count is appended only when includeMissing is true.
    /// </summary>
    public static string Counts(ImportBatchCounts counts, bool includeMissing)
    {
        string N(int value) => value.ToString(CultureInfo.CurrentCulture);
        var text =
            $"Zeilen gelesen: {N(counts.RowsRead)} · verarbeitet: {N(counts.RowsProcessed)} · neue Kunden: {N(counts.NewCustomers)} · " +
            $"geänderte Kunden: {N(counts.UpdatedCustomers)} · neue Rechnungen: {N(counts.NewInvoices)} · " +
            $"aktualisiert: {N(counts.UpdatedInvoices)} · bezahlt: {N(counts.InvoicesMarkedPaid)} · unverändert: {N(counts.Unchanged)} · " +
            $"Duplikate: {N(counts.DuplicateRows)} · Konflikte: {N(counts.Conflicts)} · Fehler: {N(counts.InvalidRows)}";
        return includeMissing ? $"{text} · fehlend im OP-Bestand: {N(counts.MissingFromSnapshot)}" : text;
    }
}
