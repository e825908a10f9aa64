using System.Globalization;
using Microsoft.Extensions.Logging;
using TorroLix.Application.Maintenance;
using TorroLix.Infrastructure.Common.Storage;

namespace TorroLix.Infrastructure.Logging;

/// <summary>
/// Das Protokoll des Programms: eine Datei je Tag im Ordner Logs, eine Zeile je Eintrag
/// (Zeitpunkt UTC, Stufe, Komponente, Text, Ausnahmetyp), Tabulator-getrennt.
/// </summary>
public sealed class FileLoggerProvider(ApplicationDataLocations locations) : ILoggerProvider
{
    private readonly object _gate = new();

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose()
    {
    }

    internal static string FileNameFor(DateTime utcDay) => "torrolix-" + utcDay.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log";

    private void Write(string category, LogLevel level, string message, Exception? exception)
    {
        var now = DateTimeOffset.UtcNow;
        var line = string.Join("\t",
            now.ToString("o", CultureInfo.InvariantCulture),
            level.ToString(),
            category,
            message.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '),
            exception?.GetType().Name ?? string.Empty);
        lock (_gate)
        {
            Directory.CreateDirectory(locations.LogsDirectory);
            File.AppendAllText(Path.Combine(locations.LogsDirectory, FileNameFor(now.UtcDateTime)), line + Environment.NewLine);
        }
    }

    private sealed class FileLogger(FileLoggerProvider provider, string category) : ILogger
    {
        public IDisposable BeginScope<TState>(TState state) => NullScope.Instance;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel))
                provider.Write(category, logLevel, formatter(state, exception), exception);
        }
    }

    private sealed class NullScope : IDisposable
    {
        public static NullScope Instance { get; } = new();

        public void Dispose()
        {
        }
    }
}

/// <summary>Zählt Warnungen und Fehler der Protokolldateien je Stufe und Komponente.</summary>
public sealed class LogSummaryReader(ApplicationDataLocations locations) : ILogSummaryReader
{
    public IReadOnlyList<LogProblemCount> ReadProblemCounts(DateTimeOffset sinceUtc)
    {
        if (!Directory.Exists(locations.LogsDirectory))
            return [];

        var firstFile = FileLoggerProvider.FileNameFor(sinceUtc.UtcDateTime);
        return Directory.EnumerateFiles(locations.LogsDirectory, "torrolix-*.log")
            .Where(path => string.CompareOrdinal(Path.GetFileName(path), firstFile) >= 0)
            .SelectMany(File.ReadLines)
            .Select(line => line.Split('\t'))
            .Where(fields => fields.Length >= 3
                             && DateTimeOffset.TryParse(fields[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at)
                             && at >= sinceUtc
                             && fields[1] is nameof(LogLevel.Warning) or nameof(LogLevel.Error) or nameof(LogLevel.Critical))
            .GroupBy(fields => (Level: fields[1], Component: fields[2]))
            .OrderBy(g => g.Key.Level, StringComparer.Ordinal)
            .ThenBy(g => g.Key.Component, StringComparer.Ordinal)
            .Select(g => new LogProblemCount(g.Key.Level, g.Key.Component, g.Count()))
            .ToList();
    }
}
