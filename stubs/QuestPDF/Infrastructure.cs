// Stands in for QuestPDF (no version may be used here): the value types QuestPdfRenderer uses.
namespace QuestPDF.Infrastructure;

public enum LicenseType { Community }

public enum Unit { Inch }

/// <summary>Page size in points (1/72 in).</summary>
public sealed record PageSize(float Width, float Height)
{
    public PageSize Landscape() => Width >= Height ? this : new PageSize(Height, Width);
}

/// <summary>Text style: family, size in points, and line height as a factor of the font's own line spacing.</summary>
public sealed record TextStyle
{
    internal string Family { get; init; } = "Lato";
    internal float Size { get; init; } = 12;
    internal float Line { get; init; } = 1;

    public TextStyle FontFamily(string family) => this with { Family = family };
    public TextStyle FontSize(float size) => this with { Size = size };
    public TextStyle LineHeight(float factor) => this with { Line = factor };
}

internal static class Unidades
{
    public static float APuntos(float valor, Unit unidad) => unidad switch
    {
        Unit.Inch => valor * 72f,
        _ => throw new ArgumentOutOfRangeException(nameof(unidad)),
    };
}
