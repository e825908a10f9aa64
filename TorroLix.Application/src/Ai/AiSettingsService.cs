using Microsoft.Extensions.Logging;
using TorroLix.Application.Common.Persistence;
using TorroLix.Application.Common.Time;
using TorroLix.Application.Security;
using TorroLix.Domain.Ai;
using TorroLix.Domain.Audit;

namespace TorroLix.Application.Ai;

/// <summary>
/// Reads and changes the AI settings (feature flags, provider selection, key handling and connection tests), including audit
/// entries. Keys are only ever written to <see cref="ISecretStore"/>; no key or key material is logged.
/// </summary>
public sealed class AiSettingsService
{
    private const string EntityType = "AiConfiguration";

    private readonly IUnitOfWorkFactory _unitOfWorkFactory;
    private readonly ISecretStore _secretStore;
    private readonly AiProviderResolver _providers;
    private readonly IClock _clock;
    private readonly ILogger<AiSettingsService> _logger;

    /// <summary>Creates the service.</summary>
    /// <exception cref="ArgumentNullException">An argument is <c>null</c>.</exception>
    public AiSettingsService(
        IUnitOfWorkFactory unitOfWorkFactory,
        ISecretStore secretStore,
        AiProviderResolver providers,
        IClock clock,
        ILogger<AiSettingsService> logger)
    {
        ArgumentNullException.ThrowIfNull(unitOfWorkFactory);
        ArgumentNullException.ThrowIfNull(secretStore);
        ArgumentNullException.ThrowIfNull(providers);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(logger);

        _unitOfWorkFactory = unitOfWorkFactory;
        _secretStore = secretStore;
        _providers = providers;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>Reads the current settings.</summary>
    public async Task<AiSettingsView> GetAsync(CancellationToken cancellationToken)
    {
        AiConfiguration? configuration;

        await using (var unitOfWork = _unitOfWorkFactory.Create())
        {
            configuration = await unitOfWork.AiConfiguration
                .GetAsync(cancellationToken)
                .ConfigureAwait(false);
        }

        var providerType = configuration?.ProviderType;
        var classificationEnabled = configuration?.ClassificationEnabled ?? false;
        var draftingEnabled = configuration?.DraftingEnabled ?? false;

        var hasOpenAiKey = await _secretStore
            .ExistsAsync(AiSecrets.KeyFor(AiProviderType.OpenAI), cancellationToken)
            .ConfigureAwait(false);

        var hasLocalAiKey = await _secretStore
            .ExistsAsync(AiSecrets.KeyFor(AiProviderType.Anthropic), cancellationToken)
            .ConfigureAwait(false);

        return new AiSettingsView(providerType, classificationEnabled, draftingEnabled, hasLocalAiKey, hasOpenAiKey);
    }

    /// <summary>Saves the provider and feature flags and, when <paramref name="newKey"/> is not <c>null</c>, stores the key.</summary>
    /// <param name="providerType">The selected provider.</param>
    /// <param name="classificationEnabled">Whether automatic classification is enabled.</param>
    /// <param name="draftingEnabled">Whether reply drafting is enabled.</param>
    /// <param name="newKey">The new API key, or <c>null</c> to leave the stored key unchanged.</param>
    /// <param name="cancellationToken">Cancels the operation.</param>
    public async Task SaveAsync(
        AiProviderType providerType,
        bool classificationEnabled,
        bool draftingEnabled,
        string? newKey,
        CancellationToken cancellationToken)
    {
        // An empty string counts as no key, so SaveAsync leaves the stored key alone rather than
        // overwriting it with an empty value.
        var key = string.IsNullOrEmpty(newKey) ? null : AiApiKey.Create(newKey);

        await using (var unitOfWork = _unitOfWorkFactory.Create())
        {
            // The read and the update share one write transaction, so the create-or-update
            // decision is made against the row actually written.
            await unitOfWork.BeginWriteTransactionAsync(cancellationToken).ConfigureAwait(false);

            var now = _clock.UtcNow;
            var current = await unitOfWork.AiConfiguration.GetAsync(cancellationToken).ConfigureAwait(false);
            // A first save always counts as a change, so creating the configuration always
            // produces an audit entry.
            var changed = true;

            if (current is null)
            {
                unitOfWork.AiConfiguration.Add(
                    AiConfiguration.Create(providerType, classificationEnabled, draftingEnabled, now));
            }
            else
            {
                changed = current.Update(providerType, classificationEnabled, draftingEnabled, now);
            }

            // When Update reports no difference, nothing is saved and no audit entry is written,
            // so repeated identical saves leave the log unchanged.
            if (changed)
            {
                unitOfWork.AuditLog.Add(AuditEntry.Create(
                    AuditActionType.AiConfigured,
                    EntityType,
                    providerType.ToString(),
                    $"AI-Einstellungen gespeichert: Anbieter {providerType}, Klassifikation {(classificationEnabled ? "an" : "aus")}, Entwürfe {(draftingEnabled ? "an" : "aus")}.",
                    Domain.Common.ActorType.User,
                    now));

                await unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        // The key is stored only after the settings unit of work is disposed. StoreKeyAsync audits
        // in its own unit of work, so a failure there does not roll back the saved settings.
        if (key is not null)
        {
            await StoreKeyAsync(providerType, key, cancellationToken).ConfigureAwait(false);
        }

        _logger.LogInformation("AI-Einstellungen gespeichert ({Provider}).", providerType);
    }

    /// <summary>Tests the key of <paramref name="providerType"/>: the candidate key when not empty, otherwise the stored key.</summary>
    /// <param name="providerType">The provider to test.</param>
    /// <param name="candidateKey">A candidate key (not persisted by this call), or <c>null</c>/empty to test the stored key.</param>
    /// <param name="cancellationToken">Cancels the operation.</param>
    public async Task<AiKeyTestResult> TestAsync(AiProviderType providerType, string? candidateKey, CancellationToken cancellationToken)
    {
        // When the candidate is null or empty, the stored key is tested instead. A candidate key
        // is never persisted here, and KeyStored is always false.
        var key = string.IsNullOrEmpty(candidateKey)
            ? await LoadKeyAsync(providerType, cancellationToken).ConfigureAwait(false)
            : AiApiKey.Create(candidateKey);

        // Neither a candidate nor a stored key exists, so no provider call is made and Status is
        // null.
        if (key is null)
        {
            return new AiKeyTestResult(false, null, false);
        }

        var status = await TestKeyAsync(providerType, key, cancellationToken).ConfigureAwait(false);
        return new AiKeyTestResult(true, status, false);
    }

    /// <summary>Tests <paramref name="newKey"/> and stores it for <paramref name="providerType"/> only when the test succeeds.</summary>
    /// <param name="providerType">The provider whose key to replace.</param>
    /// <param name="newKey">The key to test and, on success, store.</param>
    /// <param name="cancellationToken">Cancels the operation.</param>
    public async Task<AiKeyTestResult> ReplaceKeyAsync(AiProviderType providerType, string newKey, CancellationToken cancellationToken)
    {
        var key = AiApiKey.Create(newKey);
        var status = await TestKeyAsync(providerType, key, cancellationToken).ConfigureAwait(false);

        // Any status other than Success, including InvalidResponse, keeps the previously stored
        // key in place.
        if (status != AiCallStatus.Success)
        {
            _logger.LogInformation(
                "Neuer AI-Key nicht gespeichert: Test fehlgeschlagen ({Provider}, {Status}).",
                providerType,
                status);

            return new AiKeyTestResult(true, status, false);
        }

        await StoreKeyAsync(providerType, key, cancellationToken).ConfigureAwait(false);
        return new AiKeyTestResult(true, status, true);
    }

    /// <summary>Removes the stored key of <paramref name="providerType"/> and writes an audit entry.</summary>
    /// <param name="cancellationToken">Cancels the operation.</param>
    public async Task<bool> RemoveKeyAsync(AiProviderType providerType, CancellationToken cancellationToken)
    {
        // The audit entry and log line are written only when the store reports that something was
        // removed, so removing a key that is not there leaves no trace.
        var removed = await _secretStore.RemoveAsync(AiSecrets.KeyFor(providerType), cancellationToken).ConfigureAwait(false);

        if (removed)
        {
            await AuditAsync(
                AuditActionType.AiKeyRemoved,
                providerType,
                $"API-Key für {providerType} entfernt.",
                cancellationToken).ConfigureAwait(false);

            _logger.LogInformation("AI-Key entfernt ({Provider}).", providerType);
        }

        return removed;
    }

    private async Task<AiApiKey?> LoadKeyAsync(AiProviderType providerType, CancellationToken cancellationToken)
    {
        var value = await _secretStore.TryGetAsync(AiSecrets.KeyFor(providerType), cancellationToken).ConfigureAwait(false);
        // An empty stored value is treated the same as a missing key.
        return string.IsNullOrEmpty(value) ? null : AiApiKey.Create(value);
    }

    private async Task<AiCallStatus> TestKeyAsync(AiProviderType providerType, AiApiKey key, CancellationToken cancellationToken)
    {
        // A provider type with no registered adapter throws instead of returning a status, so
        // callers of TestAsync and ReplaceKeyAsync see an exception.
        var provider = _providers.Get(providerType) ?? throw new InvalidOperationException(
            "Für den gewählten AI-Anbieter ist kein Adapter registriert.");

        var status = await provider.TestConnectionAsync(key, cancellationToken).ConfigureAwait(false);

        _logger.LogInformation(
            "AI-Verbindungstest: {Provider} → {Status}.",
            providerType,
            status);

        return status;
    }

    private async Task StoreKeyAsync(AiProviderType providerType, AiApiKey key, CancellationToken cancellationToken)
    {
        // The key is written to the secret store before the audit entry is added. If auditing
        // fails, the key stays stored without an entry.
        await _secretStore.SetAsync(AiSecrets.KeyFor(providerType), key.Reveal(), cancellationToken).ConfigureAwait(false);

        // Audit without any key material.
        await AuditAsync(
            AuditActionType.AiKeyStored,
            providerType,
            $"API-Key für {providerType} gespeichert (Wert wird nicht protokolliert).",
            cancellationToken).ConfigureAwait(false);

        _logger.LogInformation("AI-Key gespeichert ({Provider}).", providerType);
    }

    private async Task AuditAsync(AuditActionType action, AiProviderType providerType, string summary, CancellationToken cancellationToken)
    {
        // Each audit entry gets its own unit of work and transaction, independent of any settings
        // change.
        await using var unitOfWork = _unitOfWorkFactory.Create();
        await unitOfWork.BeginWriteTransactionAsync(cancellationToken).ConfigureAwait(false);

        unitOfWork.AuditLog.Add(AuditEntry.Create(
            action,
            EntityType,
            providerType.ToString(),
            summary,
            Domain.Common.ActorType.User,
            _clock.UtcNow));

        await unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }
}
