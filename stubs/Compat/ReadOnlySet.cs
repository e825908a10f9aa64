// Stub (platform compatibility): System.Collections.Generic.IReadOnlySet<T> of .NET 5+,
// which .NET Framework 4.8 lacks. Only the member the TorroLix sources call is present.
namespace System.Collections.Generic;

public interface IReadOnlySet<T> : IReadOnlyCollection<T>
{
    bool Contains(T item);
}
