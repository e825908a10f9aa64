/*
 * Provides offline maintenance operations: a manual database backup, raw database facts, and a
 * diagnostics report. The report is a list of label/value entries built in a fixed order: version,
 * operating system, runtime, culture and time zone; then database, mailbox and AI sections; then a
 * telemetry line; then problem counts read from the logs for the last seven days. Each section
 * helper catches its own failures except cancellation, logs only the exception type name, and adds
 * a "nicht ermittelbar" entry, so one unreadable source does not abort the whole report. Stored
 * credentials appear only as yes/no presence flags.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using TorroLix.Application.Ai;
using TorroLix.Application.Common;
using TorroLix.Application.Common.Time;
using TorroLix.Application.Communications;

namespace TorroLix.Application.Maintenance;

// Betrieb: Sichern, Datenbankangaben, Diagnose. Alles Offline.
public sealed class MaintenanceService
{
    // Zeitfenster der Problem-Zählung im Diagnosebericht (ein verbindlicher Wert).
    public const int ProblemWindowDays = 7;

    /// <summary>
    /// Shared value for any section whose data could not be read: database, mailbox, AI and logs.
    /// </summary>
    private const string Unavailable = "nicht ermittelbar";

    private readonly IDatabaseMaintenance _database;
    private readonly ILogSummaryReader _logs;
    private readonly MailboxSettingsService _mailbox;
    private readonly AiSettingsService _ai;
    private readonly IClock _clock;
    private readonly ILogger<MaintenanceService> _logger;

    /// <summary>
    /// All six dependencies are required; a null argument throws ArgumentNullException before any
    /// field is set.
    /// </summary>
    public MaintenanceService(
        IDatabaseMaintenance database,
        ILogSummaryReader logs,
        MailboxSettingsService mailbox,
        AiSettingsService ai,
        IClock clock,
        ILogger<MaintenanceService> logger)
    {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(logs);
        ArgumentNullException.ThrowIfNull(mailbox);
        ArgumentNullException.ThrowIfNull(ai);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(logger);
        _database = database;
        _logs = logs;
        _mailbox = mailbox;
        _ai = ai;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// Unlike the diagnostics path, errors from the backup are not caught here and reach the
    /// caller; only the byte size is logged.
    /// </summary>
    public async Task<DatabaseBackupInfo> CreateBackupAsync(CancellationToken cancellationToken)
    {
        DatabaseBackupInfo info = await _database.CreateManualBackupAsync(cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Manuelle Datensicherung erstellt und geprüft ({SizeBytes} Bytes).", info.SizeBytes);
        return info;
    }

    /// <summary>
    /// Plain pass-through with no fallback, whereas AddDatabaseAsync turns the same call's failures
    /// into a placeholder entry.
    /// </summary>
    public Task<DatabaseFacts> GetFactsAsync(CancellationToken cancellationToken)
        => _database.GetFactsAsync(cancellationToken);

    // Nur Betriebsfakten, keine Benutzerdaten: kein Name, keine Adresse, keine E-Mail-Betreffe,
    // keine Rechnungs- oder Kundendaten. Passwörter und API-Schlüssel kommen nicht einmal in
    // die Bibliothek – der Status wird hier auf Vorhandensein reduziert.
    public async Task<DiagnosticsReport> CreateDiagnosticsAsync(CancellationToken cancellationToken)
    {
        // Read once, so the report timestamp and the start of the log window refer to the same
        // instant.
        DateTimeOffset now = _clock.UtcNow;

        var entries = new List<DiagnosticsEntry>
        {
            new("Version", string.IsNullOrEmpty(ProductInfo.BuildMetadata)
                ? ProductInfo.Version
                : $"{ProductInfo.Version} (Build {ProductInfo.BuildMetadata})"),
            new("Windows", $"{RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})"),
            new(".NET", $"{RuntimeInformation.FrameworkDescription} ({RuntimeInformation.ProcessArchitecture})"),
            new("Sprache / Zeitzone", CultureInfo.CurrentCulture.Name + " / " + _clock.LocalTimeZone.Id),
        };

        // The helpers run one after another and append in this order. Because each swallows
        // everything except OperationCanceledException, cancellation is the only way these awaits
        // end the report early.
        await AddDatabaseAsync(entries, cancellationToken).ConfigureAwait(false);
        await AddMailboxAsync(entries, cancellationToken).ConfigureAwait(false);
        await AddAiAsync(entries, cancellationToken).ConfigureAwait(false);

        // Datenschutzmodus: keine Informationen oder Telemetrie.
        entries.Add(new DiagnosticsEntry("Telemetrie", "keine"));

        IReadOnlyList<LogProblemCount> problemCounts;
        try
        {
            // A report made at noon counts problems from noon seven days earlier.
            problemCounts = _logs.ReadProblemCounts(now.AddDays(-ProblemWindowDays));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Der Bericht darf an einem nicht lesbaren Protokoll nicht scheitern.
            _logger.LogWarning("Diagnose: Logs nicht lesbar ({ExceptionType}).", exception.GetType().Name);
            // An empty list would look like zero problems, so the separate "Logs" entry marks that
            // reading failed. Only I/O and access errors are caught; any other exception from the
            // reader propagates.
            problemCounts = Array.Empty<LogProblemCount>();
            entries.Add(new DiagnosticsEntry("Logs", Unavailable));
        }

        // The window length is passed along so the consumer can label the counts.
        return new DiagnosticsReport(now, entries, problemCounts, ProblemWindowDays);
    }

    private static string YesNo(bool value) => value ? "ja" : "nein";

    /// <summary>
    /// Below 1 MiB the size is shown in KB, otherwise in MB, always with one decimal and a dot:
    /// 1536 bytes gives "1.5 KB", 5242880 gives "5.0 MB". There is no larger unit.
    /// </summary>
    private static string FormatSize(long bytes)
        => bytes < 1024L * 1024L
            ? (bytes / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " KB"
            : (bytes / 1024.0 / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";

    /// <summary>
    /// On success this adds four entries. GetFactsAsync fails before any of them is added, so that
    /// failure leaves a single "Datenbank" entry instead.
    /// </summary>
    private async Task AddDatabaseAsync(List<DiagnosticsEntry> entries, CancellationToken cancellationToken)
    {
        try
        {
            DatabaseFacts facts = await _database.GetFactsAsync(cancellationToken).ConfigureAwait(false);
            // With no migration recorded the counts are left out; otherwise the value reads like
            // "Name (3 von 5 angewendet)".
            entries.Add(new DiagnosticsEntry("Letzte Migration", facts.LastMigration is null
                ? "keine"
                : $"{facts.LastMigration} ({facts.AppliedMigrationCount.ToString(CultureInfo.InvariantCulture)} von " +
                  $"{facts.KnownMigrationCount.ToString(CultureInfo.InvariantCulture)} angewendet)"));
            entries.Add(new DiagnosticsEntry("Datenbankgröße", FormatSize(facts.DatabaseSizeBytes)));
            entries.Add(new DiagnosticsEntry("Datenordner", facts.DataDirectory));
            entries.Add(new DiagnosticsEntry("Sicherungen",
                $"automatisch {facts.AutomaticBackupCount.ToString(CultureInfo.InvariantCulture)}, " +
                $"manuell {facts.ManualBackupCount.ToString(CultureInfo.InvariantCulture)}"));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning("Diagnose: Datenbankangaben nicht ermittelbar ({ExceptionType}).", exception.GetType().Name);
            entries.Add(new DiagnosticsEntry("Datenbank", Unavailable));
        }
    }

    private async Task AddMailboxAsync(List<DiagnosticsEntry> entries, CancellationToken cancellationToken)
    {
        try
        {
            MailboxSettingsView view = await _mailbox.GetAsync(cancellationToken).ConfigureAwait(false);
            // The mailbox counts as set up when Values is non-null; the password is reported only
            // as present or absent.
            entries.Add(new DiagnosticsEntry("E-Mail eingerichtet",
                YesNo(view.Values is not null) + " (Passwort hinterlegt: " + YesNo(view.HasPassword) + ")"));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning("Diagnose: Postfachstatus nicht ermittelbar ({ExceptionType}).", exception.GetType().Name);
            entries.Add(new DiagnosticsEntry("E-Mail eingerichtet", Unavailable));
        }
    }

    /// <summary>
    /// On failure only the "AI-Anbieter" entry is added, and "AI aktiv" is left out.
    /// </summary>
    private async Task AddAiAsync(List<DiagnosticsEntry> entries, CancellationToken cancellationToken)
    {
        try
        {
            // Die Bibliothek schützt den hinterlegten Schlüssel – für die Diagnose wird er nie entschlüsselt.
            AiSettingsView view = await _ai.GetAsync(cancellationToken).ConfigureAwait(false);
            // Without a configured provider a single entry is added and the method returns, so the
            // activity line is skipped.
            if (view.ProviderType is not { } provider)
            {
                entries.Add(new DiagnosticsEntry("AI-Anbieter", "nicht eingerichtet"));
                return;
            }

            // The key presence is checked only for the selected provider.
            entries.Add(new DiagnosticsEntry("AI-Anbieter",
                $"{provider} (Key hinterlegt: {YesNo(view.HasKey(provider))})"));
            entries.Add(new DiagnosticsEntry("AI aktiv",
                $"Klassifikation {YesNo(view.ClassificationEnabled)}, Antwortentwürfe {YesNo(view.DraftingEnabled)}"));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning("Diagnose: AI-Status nicht ermittelbar ({ExceptionType}).", exception.GetType().Name);
            entries.Add(new DiagnosticsEntry("AI-Anbieter", Unavailable));
        }
    }
}

/// <summary>
/// One aggregated log problem count for a level and component, as returned by the log reader for
/// the report window.
/// </summary>
public sealed record LogProblemCount(string Level, string Component, int Count);
