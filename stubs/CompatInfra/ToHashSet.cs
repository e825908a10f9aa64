// Stub (platform compatibility): on .NET 5+ HashSet<T> implements IReadOnlySet<T>; on .NET
// Framework 4.8 it does not. Inside the Infrastructure namespaces ToHashSet is found before
// System.Linq's and returns a HashSet that implements the interface.
namespace TorroLix.Infrastructure;

internal sealed class ReadOnlySetHashSet<T> : HashSet<T>, IReadOnlySet<T>
{
    public ReadOnlySetHashSet(IEnumerable<T> collection, IEqualityComparer<T>? comparer)
        : base(collection, comparer)
    {
    }
}

internal static class HashSetCompatExtensions
{
    public static ReadOnlySetHashSet<T> ToHashSet<T>(this IEnumerable<T> source, IEqualityComparer<T>? comparer)
        => new(source, comparer);
}
