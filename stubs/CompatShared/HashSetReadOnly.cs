// Stub (platform compatibility): on .NET 5+ HashSet<T> implements IReadOnlySet<T>; on .NET
// Framework 4.8 it does not. This subclass, found by name before the BCL type inside the TorroLix
// namespaces, adds the interface; ToHashSet returns it. Compiled into the projects that need it.
namespace TorroLix;

internal class HashSet<T> : System.Collections.Generic.HashSet<T>, IReadOnlySet<T>
{
    public HashSet()
    {
    }

    public HashSet(IEqualityComparer<T>? comparer)
        : base(comparer)
    {
    }

    public HashSet(IEnumerable<T> collection, IEqualityComparer<T>? comparer = null)
        : base(collection, comparer)
    {
    }
}

internal static class HashSetCompatExtensions
{
    public static HashSet<T> ToHashSet<T>(this IEnumerable<T> source, IEqualityComparer<T>? comparer = null)
        => new(source, comparer);
}
