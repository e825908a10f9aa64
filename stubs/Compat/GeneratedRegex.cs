// Stub (platform compatibility): [GeneratedRegex] of .NET 7 has no source generator on .NET
// Framework 4.8. The attribute keeps the pattern on the partial method; GeneratedRegexCache builds
// the Regex from it at run time, so the implementing part of each partial method is one line
// (stubs/GeneratedRegex/).
using System.Collections.Concurrent;
using System.Reflection;

namespace System.Text.RegularExpressions;

[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
public sealed class GeneratedRegexAttribute : Attribute
{
    public GeneratedRegexAttribute(string pattern, RegexOptions options = RegexOptions.None, int matchTimeoutMilliseconds = Timeout.Infinite)
    {
        Pattern = pattern;
        Options = options;
        MatchTimeoutMilliseconds = matchTimeoutMilliseconds;
    }

    public string Pattern { get; }

    public RegexOptions Options { get; }

    public int MatchTimeoutMilliseconds { get; }
}

public static class GeneratedRegexCache
{
    private static readonly ConcurrentDictionary<(Type, string), Regex> Cache = new();

    /// <summary>The Regex that the [GeneratedRegex] attribute of the named method describes.</summary>
    public static Regex Get(Type type, string methodName) => Cache.GetOrAdd((type, methodName), key =>
    {
        var attribute = key.Item1.GetMethod(key.Item2, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!
            .GetCustomAttribute<GeneratedRegexAttribute>()!;
        return new Regex(attribute.Pattern, attribute.Options, attribute.MatchTimeoutMilliseconds == Timeout.Infinite
            ? Regex.InfiniteMatchTimeout
            : TimeSpan.FromMilliseconds(attribute.MatchTimeoutMilliseconds));
    });
}
