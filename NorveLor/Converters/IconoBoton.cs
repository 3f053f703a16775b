/*
 * Maps a name string to a bitmap from the app's Assets/Botones folder, reusing a static cache
 * shared across all instances; only one-way conversion is supported.
 */
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace NorveLor.Converters;

/// <summary>Nombre de un botón → mapa de bits (Assets/Botones/&lt;stem&gt;.png), cacheado.</summary>
public sealed class IconoBoton : IValueConverter
{
    private static readonly Dictionary<string, Bitmap> Cache = new();

    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        var s = value as string;
        if (s is null || string.IsNullOrWhiteSpace(s)) return null;
        // Blank names and failed loads return null; failures are not cached, so later calls retry
        // the load.
        if (Cache.TryGetValue(s, out var bmp)) return bmp;
        try
        {
            bmp = new Bitmap(AssetLoader.Open(new Uri($"avares://NorveLor/Assets/Botones/{s}.png")));
            Cache[s] = bmp;
            return bmp;
        }
        catch { return null; }
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
