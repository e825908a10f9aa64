namespace TorroLix.Application.Licensing;

// Kennung einer lizenzierten Funktion, wie sie im Katalog steht.
public sealed record LicensedFeatureId
{
    private LicensedFeatureId(string value)
    {
        Value = value;
    }

    public string Value { get; }

    public static LicensedFeatureId FromCatalog(string value)
    {
        // Null, empty and whitespace-only values are rejected, so every instance holds a real
        // catalog key.
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        return new LicensedFeatureId(value);
    }

    /// <summary>
    /// Returns the raw catalog value, so it can go straight into text and logs.
    /// </summary>
    public override string ToString() => Value;
}
