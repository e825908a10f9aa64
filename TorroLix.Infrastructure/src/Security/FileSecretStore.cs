using System.Security.Cryptography;
using System.Text;
using TorroLix.Application.Security;
using TorroLix.Infrastructure.Common.Storage;

namespace TorroLix.Infrastructure.Security;

/// <summary>
/// Ein Geheimnis je Datei unter Settings/Secrets, nur geschützt gespeichert (<see cref="IDataProtectionService"/>);
/// nie in der Datenbank.
/// </summary>
internal sealed class FileSecretStore(ApplicationDataLocations locations, IDataProtectionService protection) : ISecretStore
{
    /// <summary>
    /// This reports only that the file exists. A file that cannot be unprotected still counts, even
    /// though TryGetAsync returns null for it.
    /// </summary>
    public Task<bool> ExistsAsync(SecretKey key, CancellationToken cancellationToken)
        => Task.FromResult(File.Exists(PathOf(key)));

    public Task<string?> TryGetAsync(SecretKey key, CancellationToken cancellationToken)
    {
        var path = PathOf(key);
        if (!File.Exists(path))
            return Task.FromResult<string?>(null);

        try
        {
            // The purpose includes the key name, so a file copied under another key's name fails
            // to unprotect and reads as null.
            return Task.FromResult<string?>(Encoding.UTF8.GetString(protection.Unprotect(File.ReadAllBytes(path), Purpose(key))));
        }
        catch (CryptographicException)
        {
            // Von einem anderen Benutzer oder Rechner geschützt: wie nicht gespeichert behandeln.
            return Task.FromResult<string?>(null);
        }
    }

    public Task SetAsync(SecretKey key, string secret, CancellationToken cancellationToken)
    {
        // Null or empty secrets are rejected, so RemoveAsync is the only way to clear a key.
        ArgumentException.ThrowIfNullOrEmpty(secret);
        Directory.CreateDirectory(locations.SecretsDirectory);
        var path = PathOf(key);
        var temporary = path + ".tmp";
        File.WriteAllBytes(temporary, protection.Protect(Encoding.UTF8.GetBytes(secret), Purpose(key)));
        // The temporary file sits in the same folder as the target. File.Replace requires the
        // target to exist, hence the branch, and a null backup name keeps no copy of the old file.
        if (File.Exists(path))
            File.Replace(temporary, path, null);
        else
            File.Move(temporary, path);
        return Task.CompletedTask;
    }

    public Task<bool> RemoveAsync(SecretKey key, CancellationToken cancellationToken)
    {
        var path = PathOf(key);
        if (!File.Exists(path))
            return Task.FromResult(false);
        File.Delete(path);
        return Task.FromResult(true);
    }

    /// <summary>
    /// key.Name is used as the file name as it stands.
    /// </summary>
    private string PathOf(SecretKey key) => Path.Combine(locations.SecretsDirectory, key.Name + ".secret");

    private static string Purpose(SecretKey key) => "TorroLix.Secret." + key.Name;
}

/// <summary>Schutz an das Benutzerkonto gebunden (Windows DPAPI; unter Mono dessen Nachbildung).</summary>
internal sealed class ProtectedDataService : IDataProtectionService
{
    /// <summary>
    /// With CurrentUser scope, only the same user account can unprotect the data. The purpose bytes
    /// serve as additional entropy and must match on Unprotect.
    /// </summary>
    public byte[] Protect(ReadOnlySpan<byte> plaintext, string purpose)
        => ProtectedData.Protect(plaintext.ToArray(), Encoding.UTF8.GetBytes(purpose), DataProtectionScope.CurrentUser);

    public byte[] Unprotect(ReadOnlySpan<byte> protectedData, string purpose)
        => ProtectedData.Unprotect(protectedData.ToArray(), Encoding.UTF8.GetBytes(purpose), DataProtectionScope.CurrentUser);
}
