// Stub (platform compatibility): EF Core 6's pre-convention model configuration
// (ModelConfigurationBuilder.Properties<T>().HaveConversion<TConverter>().HaveMaxLength(n)), which
// EF Core 3.1 lacks. Collected here and applied to every mapped property of that type once the
// model's entity configurations have run (ApplyTo).
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Microsoft.EntityFrameworkCore;

/// <summary>
/// Unlike EF Core 6, where pre-convention settings are only defaults that a property's own
/// configuration overrides, ApplyTo here runs after the entity configurations, so its max length
/// replaces any length they gave.
/// </summary>
public sealed class ModelConfigurationBuilder
{
    private readonly List<PropertiesConfigurationBuilder> _properties = [];

    public PropertiesConfigurationBuilder Properties<TProperty>()
    {
        var builder = new PropertiesConfigurationBuilder(typeof(TProperty));
        _properties.Add(builder);
        return builder;
    }

    public void ApplyTo(ModelBuilder modelBuilder)
    {
        foreach (var property in modelBuilder.Model.GetEntityTypes().SelectMany(e => e.GetDeclaredProperties()))
        {
            var type = Nullable.GetUnderlyingType(property.ClrType) ?? property.ClrType;
            foreach (var configuration in _properties.Where(p => p.PropertyType == type))
            {
                if (configuration.ConverterType is { } converter && property.GetValueConverter() is null)
                    property.SetValueConverter((ValueConverter)Activator.CreateInstance(converter)!);
                if (configuration.MaxLength is { } maxLength)
                    property.SetMaxLength(maxLength);
            }
        }
    }
}

public sealed class PropertiesConfigurationBuilder
{
    internal PropertiesConfigurationBuilder(Type propertyType) => PropertyType = propertyType;

    internal Type PropertyType { get; }

    internal Type? ConverterType { get; private set; }

    internal int? MaxLength { get; private set; }

    public PropertiesConfigurationBuilder HaveConversion<TConverter>()
        where TConverter : ValueConverter, new()
    {
        ConverterType = typeof(TConverter);
        return this;
    }

    public PropertiesConfigurationBuilder HaveMaxLength(int maxLength)
    {
        MaxLength = maxLength;
        return this;
    }
}
