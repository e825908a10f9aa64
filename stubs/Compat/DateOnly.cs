// Stub (platform compatibility): System.DateOnly and System.TimeOnly as .NET 6+ define them,
// which .NET Framework 4.8 lacks. Only the members the TorroLix sources call are present.
using System.Globalization;

namespace System;

/// <summary>A calendar date without time of day, stored as the day number since 0001-01-01.</summary>
public readonly struct DateOnly : IComparable<DateOnly>, IEquatable<DateOnly>, IComparable, IFormattable
{
    private readonly int _dayNumber;

    private DateOnly(int dayNumber) => _dayNumber = dayNumber;

    public DateOnly(int year, int month, int day)
        : this((int)(new DateTime(year, month, day).Ticks / TimeSpan.TicksPerDay))
    {
    }

    public int DayNumber => _dayNumber;

    private DateTime Date => new(_dayNumber * TimeSpan.TicksPerDay);

    public int Year => Date.Year;

    public static DateOnly FromDateTime(DateTime dateTime) => new((int)(dateTime.Ticks / TimeSpan.TicksPerDay));

    /// <summary>
    /// This stub throws only on int overflow, as OverflowException, and otherwise accepts any day
    /// number; System.DateOnly instead throws ArgumentOutOfRangeException for a result outside its
    /// supported range.
    /// </summary>
    public DateOnly AddDays(int value) => new(checked(_dayNumber + value));

    public DateOnly AddYears(int value) => FromDateTime(Date.AddYears(value));

    public DateTime ToDateTime(TimeOnly time) => ToDateTime(time, DateTimeKind.Unspecified);

    public DateTime ToDateTime(TimeOnly time, DateTimeKind kind) => new(Date.Ticks + time.Ticks, kind);

    public static DateOnly ParseExact(string s, string format, IFormatProvider? provider)
        => FromDateTime(DateTime.ParseExact(s, format, provider));

    public static bool TryParseExact(string? s, string? format, IFormatProvider? provider, DateTimeStyles style, out DateOnly result)
    {
        var ok = DateTime.TryParseExact(s, format, provider, style, out var parsed) && parsed.TimeOfDay == TimeSpan.Zero;
        result = ok ? FromDateTime(parsed) : default;
        return ok;
    }

    public static bool TryParseExact(string? s, string[] formats, IFormatProvider? provider, DateTimeStyles style, out DateOnly result)
    {
        var ok = DateTime.TryParseExact(s, formats, provider, style, out var parsed) && parsed.TimeOfDay == TimeSpan.Zero;
        result = ok ? FromDateTime(parsed) : default;
        return ok;
    }

    public int CompareTo(DateOnly other) => _dayNumber.CompareTo(other._dayNumber);

    /// <summary>
    /// In this stub any object that is not a DateOnly gives 1; System.DateOnly also gives 1 for
    /// null but throws ArgumentException for an object of another type.
    /// </summary>
    public int CompareTo(object? obj) => obj is DateOnly other ? CompareTo(other) : 1;

    public bool Equals(DateOnly other) => _dayNumber == other._dayNumber;

    public override bool Equals(object? obj) => obj is DateOnly other && Equals(other);

    public override int GetHashCode() => _dayNumber;

    public override string ToString() => ToString("d", CultureInfo.CurrentCulture);

    public string ToString(string? format) => ToString(format, CultureInfo.CurrentCulture);

    public string ToString(IFormatProvider? provider) => ToString("d", provider);

    public string ToString(string? format, IFormatProvider? formatProvider)
        => Date.ToString(string.IsNullOrEmpty(format) ? "d" : format, formatProvider);

    public static bool operator ==(DateOnly left, DateOnly right) => left._dayNumber == right._dayNumber;

    public static bool operator !=(DateOnly left, DateOnly right) => left._dayNumber != right._dayNumber;

    public static bool operator <(DateOnly left, DateOnly right) => left._dayNumber < right._dayNumber;

    public static bool operator <=(DateOnly left, DateOnly right) => left._dayNumber <= right._dayNumber;

    public static bool operator >(DateOnly left, DateOnly right) => left._dayNumber > right._dayNumber;

    public static bool operator >=(DateOnly left, DateOnly right) => left._dayNumber >= right._dayNumber;
}

/// <summary>A time of day; only midnight is used by the sources.</summary>
public readonly struct TimeOnly
{
    private TimeOnly(long ticks) => Ticks = ticks;

    public static TimeOnly MinValue => new(0);

    public long Ticks { get; }
}
