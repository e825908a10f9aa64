using System.Globalization;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using TorroLix.Domain.Common;

namespace TorroLix.Infrastructure.Persistence.Converters;

/// <summary>Zeitpunkte werden als UTC-Ticks gespeichert, damit SQLite sie als Zahlen vergleicht und sortiert.</summary>
public sealed class UtcDateTimeOffsetConverter : ValueConverter<DateTimeOffset, long>
{
    public UtcDateTimeOffsetConverter()
        : base(value => value.UtcTicks, ticks => new DateTimeOffset(ticks, TimeSpan.Zero))
    {
    }
}

/// <summary>Die Währung als dreistelliger ISO-Code.</summary>
public sealed class CurrencyCodeConverter : ValueConverter<CurrencyCode, string>
{
    public CurrencyCodeConverter()
        : base(value => value.Value, code => CurrencyCode.From(code))
    {
    }
}

/// <summary>Ein Kalenderdatum als Text „yyyy-MM-dd“, wie SQLite es in Datumsfunktionen erwartet.</summary>
public sealed class DateOnlyConverter : ValueConverter<DateOnly, string>
{
    public DateOnlyConverter()
        : base(
            value => value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            text => DateOnly.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture))
    {
    }
}

/// <summary>Der Quellschlüssel als sein Text.</summary>
public sealed class SourceKeyConverter : ValueConverter<SourceKey, string>
{
    public SourceKeyConverter()
        : base(value => value.Value, text => SourceKey.Create(text))
    {
    }
}
