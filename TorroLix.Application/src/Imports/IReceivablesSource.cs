/*
 * Abstract receivables input: it reports its type and name, reads its data, and produces a
 * fingerprint string for the current source.
 */
namespace TorroLix.Application.Imports;

public interface IReceivablesSource
{
    ReceivablesSourceType SourceType { get; }

    string SourceName { get; }

    Task<ReceivablesReadResult> ReadAsync(CancellationToken cancellationToken);

    /// <summary>
    /// This is a separate call from ReadAsync, so a fingerprint can be taken without a full read.
    /// </summary>
    Task<string> GetCurrentFingerprintAsync(CancellationToken cancellationToken);
}
