/*
 * Reads and changes the mailbox configuration and its password, and runs a connection test. The
 * configuration lives in the unit of work's Mailbox repository and the password lives in
 * ISecretStore under MailboxSecrets.PasswordKey. The two are written separately: SaveAsync commits
 * the configuration first and stores the password afterwards, each with its own audit entry.
 * Password operations write their audit through AuditAsync, which opens its own unit of work and
 * links the entry to the configuration id when one exists. EnsureConfiguredAsync guards password
 * replacement and the connection test by throwing MailboxNotConfiguredException when no
 * configuration exists.
 */
using TorroLix.Application.Audit;
using TorroLix.Application.Common.Persistence;
using TorroLix.Application.Common.Time;
using TorroLix.Application.Email;
using TorroLix.Application.Security;
using TorroLix.Domain.Audit;
using TorroLix.Domain.Common;
using TorroLix.Domain.Communications;
using Microsoft.Extensions.Logging;

namespace TorroLix.Application.Communications;

/// <summary>
/// Ansicht der Postfachkonfiguration für den Verwaltungsdialog — <b>ohne</b> das Passwort (ein
/// Klartextpasswort verlässt den Server grundsätzlich nicht).
/// </summary>
/// <param name="Values">Die in der Datenbank hinterlegten Werte; <c>null</c>, solange das Postfach noch nicht eingerichtet wurde.</param>
/// <param name="HasPassword"><c>true</c>, wenn ein Postfach-Passwort im <see cref="ISecretStore"/> hinterlegt ist.</param>
public sealed record MailboxSettingsView(MailboxSettingsValues? Values, bool HasPassword);

/// <summary>
/// Use cases für das <b>Forderungspostfach</b>: Einrichten/Ändern der Server-/Postfachangaben,
/// Lesen, Passwort setzen/ersetzen/entfernen und Verbindungstest.
/// Konfiguration und Passwort liegen in <b>getrennten</b> Verantwortlichkeiten: die Konfiguration
/// in MailboxConfigurations, das Passwort im ISecretStore. Jede Änderung wird auditiert.
/// </summary>
public sealed class MailboxSettingsService
{
    /// <summary>Längstes akzeptiertes Postfach-Passwort.</summary>
    public const int PasswordMaxLength = 1024;

    /// <summary>
    /// Entity type written into every audit entry from this service.
    /// </summary>
    private const string EntityType = "MailboxConfiguration";

    private readonly IUnitOfWorkFactory _unitOfWorkFactory;
    private readonly ISecretStore _secretStore;
    private readonly IEmailService _emailService;
    private readonly IClock _clock;
    private readonly ILogger<MailboxSettingsService> _logger;

    /// <summary>Initialisiert den Dienst.</summary>
    public MailboxSettingsService(IUnitOfWorkFactory unitOfWorkFactory, ISecretStore secretStore, IEmailService emailService, IClock clock, ILogger<MailboxSettingsService> logger)
    {
        ArgumentNullException.ThrowIfNull(unitOfWorkFactory);
        ArgumentNullException.ThrowIfNull(secretStore);
        ArgumentNullException.ThrowIfNull(emailService);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(logger);
        _unitOfWorkFactory = unitOfWorkFactory;
        _secretStore = secretStore;
        _emailService = emailService;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>Liest die Konfiguration (ohne Passwort) und ob ein Passwort hinterlegt ist.</summary>
    public async Task<MailboxSettingsView> GetAsync(CancellationToken cancellationToken)
    {
        MailboxSettingsValues? values;
        // The unit of work covers only the configuration read; the secret-store check runs after
        // it has been disposed.
        await using (var unitOfWork = _unitOfWorkFactory.Create())
        {
            MailboxConfiguration? configuration = await unitOfWork.Mailbox.GetConfigurationAsync(cancellationToken).ConfigureAwait(false);
            // Stays null until the mailbox has been set up.
            values = configuration?.Values;
        }

        bool hasPassword = await _secretStore.ExistsAsync(MailboxSecrets.PasswordKey, cancellationToken).ConfigureAwait(false);
        return new MailboxSettingsView(values, hasPassword);
    }

    /// <summary>
    /// Richtet das Postfach ein oder ändert die Konfiguration. Ein neu eingegebenes Passwort wird (falls
    /// angegeben) ersetzt; ein leeres/weggelassenes Passwort lässt das bestehende unverändert.
    /// </summary>
    /// <returns>Was sich an der Konfiguration geändert hat.</returns>
    public async Task<MailboxConfigurationChange> SaveAsync(MailboxSettingsValues values, string? newPassword, CancellationToken cancellationToken)
    {
        // Both validations run before any unit of work is opened, so bad input, including an
        // invalid new password, changes nothing; a null or empty password becomes null and keeps
        // the stored one.
        MailboxSettingsValues valid = MailboxConfiguration.Validate(values);
        string? password = string.IsNullOrEmpty(newPassword) ? null : ValidatePassword(newPassword);

        MailboxConfigurationChange change;
        await using (var unitOfWork = _unitOfWorkFactory.Create())
        {
            await unitOfWork.BeginWriteTransactionAsync(cancellationToken).ConfigureAwait(false);
            DateTimeOffset now = _clock.UtcNow;

            MailboxConfiguration? configuration = await unitOfWork.Mailbox.GetConfigurationAsync(cancellationToken).ConfigureAwait(false);
            string summary;
            if (configuration is null)
            {
                configuration = MailboxConfiguration.Create(valid, now);
                unitOfWork.Mailbox.Add(configuration);
                // A first setup is reported as an Identity change, the same value used when an
                // existing mailbox gets a new identity.
                change = MailboxConfigurationChange.Identity;
                summary = "Forderungspostfach eingerichtet.";
            }
            else
            {
                // Update returns what changed; None means the values matched the stored ones.
                change = configuration.Update(valid, now);
                summary = change == MailboxConfigurationChange.Identity
                    ? "Postfachkonfiguration geändert (neue Postfachidentität; der bisherige Synchronisationsstand wird nicht weiterverwendet)."
                    : "Postfachkonfiguration geändert.";
            }

            // With no change, no audit entry is written and nothing is saved, though a new
            // password may still be stored below.
            if (change != MailboxConfigurationChange.None)
            {
                unitOfWork.AuditLog.Add(AuditEntry.Create(
                    actionType: AuditActionType.MailboxConfigured,
                    entityType: EntityType,
                    entityId: configuration.Id.ToString(),
                    summary: summary,
                    actor: ActorType.User,
                    nowUtc: now));
                await unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        // Runs after the configuration transaction is finished; if storing the secret fails, the
        // configuration change remains saved.
        if (password is not null)
        {
            await StorePasswordAsync(password, cancellationToken).ConfigureAwait(false);
        }

        _logger.LogInformation("Postfachkonfiguration gespeichert ({Change}).", change);
        return change;
    }

    /// <summary>Ersetzt das hinterlegte Postfach-Passwort. Der Wert verlässt den Dienst nie.</summary>
    /// <exception cref="MailboxNotConfiguredException">Das Postfach ist noch nicht eingerichtet.</exception>
    public async Task ReplacePasswordAsync(string password, CancellationToken cancellationToken)
    {
        // The configuration check comes first, so an unconfigured mailbox throws before the
        // password is validated.
        await EnsureConfiguredAsync(cancellationToken).ConfigureAwait(false);
        await StorePasswordAsync(ValidatePassword(password), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Entfernt das Postfach-Passwort.</summary>
    public async Task<bool> RemovePasswordAsync(CancellationToken cancellationToken)
    {
        // Does not require a configuration; an audit entry is only written when the store actually
        // removed something, and the caller learns whether it did.
        bool removed = await _secretStore.RemoveAsync(MailboxSecrets.PasswordKey, cancellationToken).ConfigureAwait(false);
        if (removed)
        {
            await AuditAsync(AuditActionType.MailboxCredentialsRemoved, "Postfach-Passwort entfernt.", cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Postfach-Passwort entfernt.");
        }

        return removed;
    }

    /// <summary>Prüft Postfachverbindung und SMTP-Versandfähigkeit. Nichts wird gesendet oder verändert.</summary>
    /// <exception cref="MailboxNotConfiguredException">Das Postfach ist noch nicht eingerichtet.</exception>
    public async Task<MailboxConnectionTestResult> TestConnectionAsync(CancellationToken cancellationToken)
    {
        MailboxConfiguration configuration = await EnsureConfiguredAsync(cancellationToken).ConfigureAwait(false);
        // Without a stored password both IMAP and SMTP are reported as MissingCredentials and the
        // email service is not called.
        if (!await _secretStore.ExistsAsync(MailboxSecrets.PasswordKey, cancellationToken).ConfigureAwait(false))
        {
            return new MailboxConnectionTestResult(EmailOperationStatus.MissingCredentials, EmailOperationStatus.MissingCredentials);
        }

        MailboxConnectionTestResult result = await _emailService.TestConnectionAsync(MailboxConnection.From(configuration), cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Verbindungstest: IMAP {Imap}, SMTP {Smtp}.", result.Imap, result.Smtp);
        return result;
    }

    private static string ValidatePassword(string password)
    {
        // Rules: not null or empty, at most PasswordMaxLength characters and no NUL character;
        // e.g. 1025 characters are rejected, while 1024 are accepted and returned unchanged.
        if (string.IsNullOrEmpty(password))
        {
            throw new DomainRuleViolationException("Das Passwort darf nicht leer sein.");
        }

        if (password.Length > PasswordMaxLength || password.Contains('\0'))
        {
            throw new DomainRuleViolationException("Das Passwort ist ungültig.");
        }

        return password;
    }

    private async Task<MailboxConfiguration> EnsureConfiguredAsync(CancellationToken cancellationToken)
    {
        // Uses a short-lived unit of work just for this read; the returned entity outlives it.
        await using var unitOfWork = _unitOfWorkFactory.Create();
        MailboxConfiguration? configuration = await unitOfWork.Mailbox.GetConfigurationAsync(cancellationToken).ConfigureAwait(false);
        return configuration ?? throw new MailboxNotConfiguredException();
    }

    private async Task StorePasswordAsync(string password, CancellationToken cancellationToken)
    {
        // The secret is written before the audit, and the audit uses a separate unit of work, so a
        // failing audit save leaves the new password stored.
        await _secretStore.SetAsync(MailboxSecrets.PasswordKey, password, cancellationToken).ConfigureAwait(false);
        await AuditAsync(AuditActionType.MailboxCredentialsReplaced, "Postfach-Passwort hinterlegt bzw. ersetzt.", cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Postfach-Passwort hinterlegt.");
    }

    private async Task AuditAsync(AuditActionType action, string summary, CancellationToken cancellationToken)
    {
        await using var unitOfWork = _unitOfWorkFactory.Create();
        // Loaded only to link the entry; the entity id is null when no configuration exists, e.g.
        // when removing a password before setup.
        MailboxConfiguration? configuration = await unitOfWork.Mailbox.GetConfigurationAsync(cancellationToken).ConfigureAwait(false);
        unitOfWork.AuditLog.Add(AuditEntry.Create(
            actionType: action,
            entityType: EntityType,
            entityId: configuration?.Id.ToString(),
            summary: summary,
            actor: ActorType.User,
            nowUtc: _clock.UtcNow));
        // Saved without a write transaction, on its own, separate from any configuration change.
        await unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }
}
