using TorroLix.Domain.Ai;

namespace TorroLix.Application.Ai;

/// <summary>
/// Result of testing an AI provider API key.
/// </summary>
/// <param name="KeyAvailable">Whether a key was available to test (false when neither a candidate nor a stored key exists).</param>
/// <param name="Status">The test status, or <c>null</c> when no key was available.</param>
/// <param name="KeyStored">Whether the candidate key was stored (only relevant after saving a key).</param>
/// <remarks>Contains no key material and no provider diagnostic details.</remarks>
public sealed record AiKeyTestResult(bool KeyAvailable, AiCallStatus? Status, bool KeyStored);
