/*
 * Describes one console colour theme as hex strings and turns them into Avalonia brushes. Each
 * Vista property builds a new brush every time it is read. ColorDe parses a hex string and can
 * override its alpha, Pincel wraps that colour in a solid brush, and Degradado spreads three
 * colours diagonally.
 */
using Avalonia;
using Avalonia.Media;

namespace NorveLor.Servicios;

/// <summary>
/// Paleta de colores de un tema de la consola.
/// </summary>
public sealed class Tema
{
    public required string Id { get; init; }
    public required string Nombre { get; init; }
    public bool Oscuro { get; init; }

    // Barra lateral.
    public required string Menu { get; init; }
    public required string MenuHover { get; init; }
    public required string MenuSel { get; init; }
    public required string MenuEstado { get; init; }
    public required string MenuSub { get; init; }
    public required string Acento { get; init; }
    public required string AcentoHover { get; init; }

    // Fondo y manchas de la zona de trabajo.
    public required string Fondo1 { get; init; }
    public required string Fondo2 { get; init; }
    public required string Fondo3 { get; init; }
    public required string Mancha1 { get; init; }
    public required string Mancha2 { get; init; }
    public required string Mancha3 { get; init; }

    /// <summary>Intensidad de las manchas.</summary>
    public byte AlfaManchas { get; init; } = 112;
    /// <summary>
    /// Read only by VistaTarjeta, and only when Oscuro is true.
    /// </summary>
    public string Superficie { get; init; } = "#FFFFFF";

    public IBrush VistaMenu => Pincel(Menu);
    public IBrush VistaAcento => Pincel(Acento);
    public IBrush VistaFondo => Degradado(Fondo1, Fondo2, Fondo3);

    /// <summary>Tarjetas y paneles: blancas en día, siguen a la superficie en los oscuros.</summary>
    public IBrush VistaTarjeta => Pincel(Oscuro ? Superficie : "#FFFFFF", Oscuro ? (byte)204 : (byte)230);

    /// <summary>
    /// Uses just the first blot colour, at a fixed alpha of 170.
    /// </summary>
    public IBrush VistaMancha => Pincel(Mancha1, 170);

    internal static Color ColorDe(string hex, byte? alfa = null)
    {
        var c = Color.Parse(hex);
        // With an alpha given, the parsed colour's own alpha is replaced; for example, "#FF0000"
        // with 204 gives ARGB (204, 255, 0, 0). Color.Parse throws on text it cannot parse.
        return alfa is { } a ? Color.FromArgb(a, c.R, c.G, c.B) : c;
    }

    internal static SolidColorBrush Pincel(string hex, byte? alfa = null) => new(ColorDe(hex, alfa));

    /// <summary>
    /// Runs from top-left to bottom-right, with the middle colour placed 55% of the way along.
    /// </summary>
    internal static LinearGradientBrush Degradado(string a, string b, string c) =>
        new()
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(ColorDe(a), 0),
                new GradientStop(ColorDe(b), 0.55),
                new GradientStop(ColorDe(c), 1),
            },
        };
}
