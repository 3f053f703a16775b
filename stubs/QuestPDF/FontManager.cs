// Stands in for QuestPDF (no version may be used here): FontManager, plus the PdfSharpCore font
// resolver that finds .ttf files in the Linux font folders and in fonts registered here.
using System.Text;
using PdfSharpCore.Fonts;

namespace QuestPDF.Drawing;

public static class FontManager
{
    private static readonly Lock _cerrojo = new();
    private static readonly Dictionary<string, (string Sub, Func<byte[]> Datos)> _registradas = new(StringComparer.OrdinalIgnoreCase);
    private static Dictionary<string, (string Sub, Func<byte[]> Datos)>? _sistema;

    private static readonly string[] _carpetas =
    [
        "/usr/share/fonts", "/usr/local/share/fonts",
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fonts"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local/share/fonts"),
    ];

    /// <summary>Registra una fuente TrueType; se usa antes que una instalada del mismo nombre.</summary>
    public static void RegisterFontFromStream(Stream stream)
    {
        byte[] datos;
        using (stream)
        using (var copia = new MemoryStream())
        {
            stream.CopyTo(copia);
            datos = copia.ToArray();
        }
        var (familia, sub) = Nombres(new MemoryStream(datos)) ?? throw new ArgumentException("No es una fuente TrueType legible.", nameof(stream));
        lock (_cerrojo) Agregar(_registradas, familia, sub, () => datos);
    }

    internal static void InstalarResolvedor()
    {
        lock (_cerrojo)
            if (GlobalFontSettings.FontResolver is not Resolvedor)
                GlobalFontSettings.FontResolver = new Resolvedor();
    }

    /// <summary>La familia pedida si está registrada o instalada; si no, una monoespaciada instalada.</summary>
    private static string Resolver(string familia)
    {
        lock (_cerrojo)
        {
            var sistema = Sistema();
            if (_registradas.ContainsKey(familia) || sistema.ContainsKey(familia)) return familia;
            if (sistema.ContainsKey("DejaVu Sans Mono")) return "DejaVu Sans Mono";
            return sistema.Keys.Concat(_registradas.Keys).OrderBy(k => k, StringComparer.Ordinal)
                       .FirstOrDefault(k => k.Contains("Mono", StringComparison.OrdinalIgnoreCase))
                   ?? throw new InvalidOperationException($"No está la fuente '{familia}' ni ninguna monoespaciada (apt-get install fonts-dejavu-core).");
        }
    }

    private static byte[] Datos(string familia)
    {
        lock (_cerrojo)
            return (_registradas.TryGetValue(familia, out var f) || Sistema().TryGetValue(familia, out f))
                ? f.Datos()
                : throw new InvalidOperationException($"Fuente '{familia}' no encontrada.");
    }

    private static Dictionary<string, (string Sub, Func<byte[]> Datos)> Sistema()
    {
        if (_sistema is not null) return _sistema;
        _sistema = new(StringComparer.OrdinalIgnoreCase);
        var opciones = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, MatchCasing = MatchCasing.CaseInsensitive };
        foreach (var carpeta in _carpetas.Where(Directory.Exists))
            foreach (var archivo in Directory.EnumerateFiles(carpeta, "*.ttf", opciones))
            {
                using var s = File.OpenRead(archivo);
                if (Nombres(s) is var (familia, sub))
                    Agregar(_sistema, familia, sub, () => File.ReadAllBytes(archivo));
            }
        return _sistema;
    }

    // Dentro de una familia se queda la cara normal, o la primera que aparezca.
    private static void Agregar(Dictionary<string, (string Sub, Func<byte[]> Datos)> d, string familia, string sub, Func<byte[]> datos)
    {
        // Only one face is kept per family, the regular one when there is one, so a bold or italic
        // stream registered for a family that already has a regular face is dropped; QuestPDF
        // keeps every registered face and picks among them by weight and style.
        if (!d.TryGetValue(familia, out var previa) || (!EsNormal(previa.Sub) && EsNormal(sub)))
            d[familia] = (sub, datos);
    }

    private static bool EsNormal(string sub) => sub is "Regular" or "Book" or "Normal" or "Roman";

    /// <summary>Familia (nombre 1) y subfamilia (nombre 2) de la tabla 'name' de un TrueType.</summary>
    private static (string Familia, string Sub)? Nombres(Stream s)
    {
        try
        {
            var cabecera = Leer(s, 0, 12);
            var directorio = Leer(s, 12, 16 * U16(cabecera, 4));
            for (var e = 0; e < directorio.Length; e += 16)
            {
                if (Encoding.ASCII.GetString(directorio, e, 4) != "name") continue;
                var t = Leer(s, U32(directorio, e + 8), U32(directorio, e + 12));
                var cadenas = U16(t, 4);
                string? familia = null, sub = null;
                for (int r = 0, o = 6; r < U16(t, 2); r++, o += 12)
                {
                    int plataforma = U16(t, o), idioma = U16(t, o + 4), id = U16(t, o + 6);
                    if (id is not (1 or 2) || plataforma > 3) continue;
                    var texto = plataforma == 1
                        ? Encoding.Latin1.GetString(t, cadenas + U16(t, o + 10), U16(t, o + 8))
                        : Encoding.BigEndianUnicode.GetString(t, cadenas + U16(t, o + 10), U16(t, o + 8));
                    var preferido = plataforma == 3 && idioma == 0x409;
                    if (id == 1 && (familia is null || preferido)) familia = texto;
                    if (id == 2 && (sub is null || preferido)) sub = texto;
                }
                return familia is null ? null : (familia, sub ?? "Regular");
            }
            return null;
        }
        catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException or OverflowException or IOException)
        {
            return null;
        }
    }

    private static byte[] Leer(Stream s, long desde, int cuantos)
    {
        var b = new byte[cuantos];
        s.Position = desde;
        s.ReadExactly(b);
        return b;
    }

    private static int U16(byte[] b, int o) => b[o] << 8 | b[o + 1];

    private static int U32(byte[] b, int o) => U16(b, o) << 16 | U16(b, o + 2);

    private sealed class Resolvedor : IFontResolver
    {
        public string DefaultFontName => Resolver("DejaVu Sans Mono");

        /// <summary>
        /// The bold and italic flags are ignored, and the single face kept for the family is
        /// returned for every request.
        /// </summary>
        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) => new(Resolver(familyName));

        public byte[] GetFont(string faceName) => Datos(faceName);
    }
}
