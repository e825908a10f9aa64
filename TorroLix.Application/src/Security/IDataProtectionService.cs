/*
 * Protects and unprotects bytes under a purpose string, taking spans as input and returning new
 * arrays.
 */
namespace TorroLix.Application.Security;

public interface IDataProtectionService
{
    byte[] Protect(ReadOnlySpan<byte> plaintext, string purpose);

    byte[] Unprotect(ReadOnlySpan<byte> protectedData, string purpose);
}
