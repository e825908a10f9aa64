// Stub (platform compatibility): on .NET 5+ HashSet<T> implements IReadOnlySet<T>; on .NET
// Framework 4.8 it does not. This subclass, found by name before the BCL type inside the TorroLix
// namespaces of the Domain project, adds the interface.
namespace TorroLix;

internal class HashSet<T> : System.Collections.Generic.HashSet<T>, IReadOnlySet<T>
{
    public HashSet(IEqualityComparer<T>? comparer)
        : base(comparer)
    {
    }
}
