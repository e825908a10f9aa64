using System.Reflection;

namespace TorroLix.Application.Common;

/// <summary>Produktidentität von TorroLix: einziger Ursprung für Produktname, Anzeigename, Version und Impressum-Daten.</summary>
public static class ProductInfo
{
    /// <summary>Produktname; verbindlich für die Organisation des Speicherorts auf dem Datenträger.</summary>
    public const string ProductName = "TorroLix";

    /// <summary>Anzeigename von Fenster, Dialogen und Laufzeitfehlern.</summary>
    public const string DisplayName = "TorroLix Forderungsmanager";

    /// <summary>
    /// Falls back to "0.0.0" when the assembly carries no informational version attribute.
    /// </summary>
    private static readonly string InformationalVersion = typeof(ProductInfo).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0";

    /// <summary>Version dieses Builds ohne Build-Metadaten.</summary>
    public static string Version { get; } = InformationalVersion
        .Split('+', 2)[0];

    /// <summary>Urheberzeile für das Impressum; leer, wenn dem Build kein Copyright mitgegeben wurde.</summary>
    public static string Copyright { get; } = typeof(ProductInfo).Assembly
        .GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? string.Empty;

    /// <summary>Zeilen des Impressums für den Urheber.</summary>
    public static IReadOnlyList<string> OwnerLines { get; } =
    [
        "Privates Projekt von:",
        "Erika Beispiel",
        "Musterweg 1",
        "12345 Beispielstadt",
    ];

    /// <summary>Build-Metadaten der informellen Version (z. B. der Git-Commit); leer, wenn der Build ohne sie erfolgte.</summary>
    public static string BuildMetadata { get; } = InformationalVersion.Split('+', 2) is { Length: 2 } parts
        ? parts[1]
        : string.Empty;
}
