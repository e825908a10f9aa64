// Stub (platform compatibility): string, StringBuilder and Path members of .NET Core 2.0+ / .NET 6+ that
// .NET Framework 4.8 lacks. Only the call forms the TorroLix sources use are present.
using System.Globalization;
using System.Text;

namespace System;

public static class StringCompat
{
    extension(string)
    {
        /// <summary>string.Concat(ReadOnlySpan&lt;char&gt;, ReadOnlySpan&lt;char&gt;) of .NET Core 3.0.</summary>
        public static string Concat(ReadOnlySpan<char> first, ReadOnlySpan<char> second)
            => first.ToString() + second.ToString();

        /// <summary>string.Create(IFormatProvider, interpolated string) of .NET 6.</summary>
        public static string Create(IFormatProvider? provider, FormattableString text)
            => text.ToString(provider ?? CultureInfo.CurrentCulture);
    }

    /// <summary>string.Replace(string, string, StringComparison) of .NET Core 2.0.</summary>
    public static string Replace(this string value, string oldValue, string? newValue, StringComparison comparison)
    {
        var result = new StringBuilder(value.Length);
        var start = 0;
        int index;
        while ((index = value.IndexOf(oldValue, start, comparison)) >= 0)
        {
            result.Append(value, start, index - start).Append(newValue);
            start = index + oldValue.Length;
        }

        return result.Append(value, start, value.Length - start).ToString();
    }

    /// <summary>StringBuilder.Append(IFormatProvider, interpolated string) of .NET 6.</summary>
    public static StringBuilder Append(this StringBuilder builder, IFormatProvider? provider, FormattableString text)
        => builder.Append(text.ToString(provider ?? CultureInfo.CurrentCulture));

    /// <summary>StringBuilder.AppendLine(IFormatProvider, interpolated string) of .NET 6.</summary>
    public static StringBuilder AppendLine(this StringBuilder builder, IFormatProvider? provider, FormattableString text)
        => builder.AppendLine(text.ToString(provider ?? CultureInfo.CurrentCulture));
}

public static class PathCompat
{
    extension(System.IO.Path)
    {
        /// <summary>Path.IsPathFullyQualified of .NET Core 2.1: rooted, and on Windows with a drive or UNC prefix.</summary>
        public static bool IsPathFullyQualified(string path)
            => System.IO.Path.DirectorySeparatorChar == '/'
                ? path.StartsWith("/", StringComparison.Ordinal)
                : path.Length >= 3 && path[1] == ':' && (path[2] == '\\' || path[2] == '/')
                  || path.StartsWith(@"\\", StringComparison.Ordinal);
    }
}
