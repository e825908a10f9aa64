using Microsoft.Extensions.Logging;

namespace TorroLix.Application.Startup;

/// <summary>
/// Bereitet beim Programmstart die lokale Datenbank vor und legt, wenn der Start es verlangt,
/// fiktive Demodaten in einer leeren Datenbank an.
/// </summary>
public sealed class ApplicationStartupService
{
    private readonly IDatabaseInitializer _databaseInitializer;
    private readonly IDevelopmentDataSeeder? _developmentDataSeeder;
    private readonly ILogger<ApplicationStartupService> _logger;

    /// <param name="developmentDataSeeder">Nur registriert, wenn der Start Demodaten verlangt.</param>
    public ApplicationStartupService(
        IDatabaseInitializer databaseInitializer,
        ILogger<ApplicationStartupService> logger,
        IDevelopmentDataSeeder? developmentDataSeeder = null)
    {
        ArgumentNullException.ThrowIfNull(databaseInitializer);
        ArgumentNullException.ThrowIfNull(logger);
        _databaseInitializer = databaseInitializer;
        _developmentDataSeeder = developmentDataSeeder;
        _logger = logger;
    }

    /// <exception cref="DatabaseInitializationException">Die Datenbank kann nicht vorbereitet werden.</exception>
    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        await _databaseInitializer.InitializeAsync(cancellationToken).ConfigureAwait(false);

        if (_developmentDataSeeder is not null
            && await _developmentDataSeeder.SeedIfEmptyAsync(cancellationToken).ConfigureAwait(false))
        {
            _logger.LogInformation("Demodaten in die leere Datenbank geschrieben.");
        }
    }
}

/// <summary>Die lokale Datenbank konnte nicht vorbereitet werden; <see cref="Failure"/> sagt, warum.</summary>
public sealed class DatabaseInitializationException : Exception
{
    public DatabaseInitializationException(DatabaseInitializationFailure failure, string message, Exception? innerException)
        : base(message, innerException)
    {
        Failure = failure;
    }

    public DatabaseInitializationFailure Failure { get; }
}
