/*
 * Holds a fixed catalogue of color themes and pushes a chosen one into the application's resource
 * dictionary. Buscar resolves an id to a theme. Aplicar sets the light or dark variant, then
 * overwrites the system accent keys and a fixed set of Dravonix.* keys, building radial blotch
 * brushes and diagonal card gradients through the two private helpers. Controls bound to these
 * keys as dynamic resources pick up the new values, so Aplicar can be called again at runtime to
 * switch themes. Aplicar does nothing until an Application exists.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;

namespace NorveLor.Servicios;

/// <summary>
/// Temas de color. Cada tema define los colores del menú lateral, el fondo de la aplicación
/// (con manchas de color difuminadas) y los acentos que reaccionan al elegido por el usuario.
/// </summary>
public static class Temas
{
    /// <summary>
    /// Radial brush whose center is the given color at alfa opacity and whose edge is the same
    /// color fully transparent, so it reads as a soft blurred blotch.
    /// </summary>
    private static RadialGradientBrush Mancha(string hex, byte alfa)
    {
        var g = new RadialGradientBrush();
        g.GradientStops.Add(new GradientStop(Tema.ColorDe(hex, alfa), 0));
        g.GradientStops.Add(new GradientStop(Tema.ColorDe(hex, 0), 1));
        return g;
    }

    /// <summary>
    /// Two-stop linear gradient running from the top-left corner to the bottom-right corner of the
    /// painted area, in relative coordinates.
    /// </summary>
    private static LinearGradientBrush Diagonal(Color a, Color b)
    {
        var g = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative) };
        g.GradientStops.Add(new GradientStop(a, 0));
        g.GradientStops.Add(new GradientStop(b, 1));
        return g;
    }

    /// <summary>
    /// Unknown ids fall back to the first entry of Lista, so the result is never null.
    /// </summary>
    public static Tema Buscar(string id) => Lista.FirstOrDefault(t => t.Id == id) ?? Lista[0];

    /// <summary>Aplica el tema reemplazando los recursos DynamicResource de la interfaz.</summary>
    public static void Aplicar(Tema t)
    {
        var app = Application.Current;
        // Without a running Application there are no resources to replace, so the call is silently
        // ignored.
        if (app is null) return;
        var r = app.Resources;

        // Setting the variant switches the built-in control styles between light and dark; the
        // keys below then override the accent and custom colors on top of it.
        app.RequestedThemeVariant = t.Oscuro ? ThemeVariant.Dark : ThemeVariant.Light;

        // All three Dark accent shades use AcentoHover and all three Light shades use Acento, so
        // the whole system accent ramp collapses to two colors.
        r["SystemAccentColor"] = Tema.ColorDe(t.Acento, null);
        r["SystemAccentColorDark1"] = Tema.ColorDe(t.AcentoHover, null);
        r["SystemAccentColorDark2"] = Tema.ColorDe(t.AcentoHover, null);
        r["SystemAccentColorDark3"] = Tema.ColorDe(t.AcentoHover, null);
        r["SystemAccentColorLight1"] = Tema.ColorDe(t.Acento, null);
        r["SystemAccentColorLight2"] = Tema.ColorDe(t.Acento, null);
        r["SystemAccentColorLight3"] = Tema.ColorDe(t.Acento, null);

        // Custom keys hold brushes built by Tema.Pincel, whereas the System* keys above hold Color
        // values from Tema.ColorDe.
        r["Dravonix.Acento"] = Tema.Pincel(t.Acento, null);
        r["Dravonix.AcentoHover"] = Tema.Pincel(t.AcentoHover, null);

        r["Dravonix.Menu"] = Tema.Pincel(t.Menu, null);
        r["Dravonix.MenuHover"] = Tema.Pincel(t.MenuHover, null);
        r["Dravonix.MenuSel"] = Tema.Pincel(t.MenuSel, null);
        r["Dravonix.MenuEstado"] = Tema.Pincel(t.MenuEstado, null);
        r["Dravonix.MenuSub"] = Tema.Pincel(t.MenuSub, null);

        // FondoBase is a solid Fondo1, while Fondo is a gradient through Fondo1, Fondo2 and Fondo3
        // built by Tema.Degradado.
        r["Dravonix.FondoBase"] = Tema.Pincel(t.Fondo1, null);
        r["Dravonix.Fondo"] = Tema.Degradado(t.Fondo1, t.Fondo2, t.Fondo3);
        // Each further blotch is fainter: with AlfaManchas 128 the alphas are 128, 108 (128 × 0.85
        // = 108.8, truncated by the byte cast) and 96; with 85 they are 85, 72 and 63.
        r["Dravonix.Mancha1"] = Mancha(t.Mancha1, t.AlfaManchas);
        r["Dravonix.Mancha2"] = Mancha(t.Mancha2, (byte)(t.AlfaManchas * 0.85));
        r["Dravonix.Mancha3"] = Mancha(t.Mancha3, (byte)(t.AlfaManchas * 0.75));

        // Both branches write the same fourteen keys, so switching between a light and a dark
        // theme fully replaces the previous values instead of leaving stale ones.
        if (!t.Oscuro)
        {
            // Tema claro: texto oscuro para leerse sobre fondos muy claros.
            r["Dravonix.Texto"] = Tema.Pincel("#0F172A", null);
            r["Dravonix.TextoSec"] = Tema.Pincel("#5B6778", null);
            r["Dravonix.Etiqueta"] = Tema.Pincel("#334155", null);
            // Las tarjetas se distinguen por un borde claro y una sombra suave.
            r["Dravonix.TarjetaFondo"] = Diagonal(Tema.ColorDe("#FFFFFF", 199), Tema.ColorDe("#FFFFFF", 107));
            r["Dravonix.TarjetaBorde"] = Diagonal(Tema.ColorDe("#FFFFFF", null), Tema.ColorDe("#C9D6EA", 128));
            // Card shadows are parsed from CSS-like strings: an inset one-pixel top highlight plus
            // two offset drop shadows; the hover variant uses larger offsets and blur for a lifted
            // look.
            r["Dravonix.TarjetaSombra"] = BoxShadows.Parse("inset 0 1 0 0 #FFFFFFFF, 0 2 4 0 #0F1E3A5F, 0 12 28 -4 #2E1E3A5F");
            r["Dravonix.TarjetaSombraHover"] = BoxShadows.Parse("inset 0 1 0 0 #FFFFFFFF, 0 4 8 0 #141E3A5F, 0 20 40 -6 #401E3A5F");
            // Info panels get the accent at alpha 26 here and at 48 in the dark branch, a faint
            // tint of the theme color.
            r["Dravonix.InfoFondo"] = Tema.Pincel(t.Acento, 26);
            r["Dravonix.InfoTexto"] = Tema.Pincel(t.AcentoHover, null);
            r["Dravonix.ErrorFondo"] = Tema.Pincel("#FDE4E4", null);
            r["Dravonix.ErrorTexto"] = Tema.Pincel("#A61B1B", null);
            r["Dravonix.AvisoFondo"] = Tema.Pincel("#FFF8E6", null);
            r["Dravonix.AvisoBorde"] = Tema.Pincel("#F1D9A0", null);
            r["Dravonix.AlertaBorde"] = Tema.Pincel("#F1B5B5", 179);
        }
        else
        {
            // Tema oscuro estilo glassmorphism: texto claro, fondos translúcidos y sombras tenues.
            r["Dravonix.Texto"] = Tema.Pincel("#E8EDF4", null);
            r["Dravonix.TextoSec"] = Tema.Pincel("#9AA7B6", null);
            r["Dravonix.Etiqueta"] = Tema.Pincel("#C3CEDB", null);
            // Dark cards are tinted with the theme's Superficie color; only the dark entries in
            // Lista set Superficie, and only this branch reads it.
            r["Dravonix.TarjetaFondo"] = Diagonal(Tema.ColorDe(t.Superficie, 184), Tema.ColorDe(t.Superficie, 112));
            r["Dravonix.TarjetaBorde"] = Diagonal(Tema.ColorDe("#FFFFFF", 64), Tema.ColorDe("#FFFFFF", 18));
            r["Dravonix.TarjetaSombra"] = BoxShadows.Parse("inset 0 1 0 0 #24FFFFFF, 0 2 4 0 #40000000, 0 12 28 -4 #73000000");
            r["Dravonix.TarjetaSombraHover"] = BoxShadows.Parse("inset 0 1 0 0 #30FFFFFF, 0 4 8 0 #4D000000, 0 20 40 -6 #8C000000");
            r["Dravonix.InfoFondo"] = Tema.Pincel(t.Acento, 48);
            // In dark themes the info text is a fixed pale color rather than AcentoHover, which
            // the light branch uses.
            r["Dravonix.InfoTexto"] = Tema.Pincel("#DCE8F7", null);
            r["Dravonix.ErrorFondo"] = Tema.Pincel("#4A1D22", null);
            r["Dravonix.ErrorTexto"] = Tema.Pincel("#FF9A9A", null);
            r["Dravonix.AvisoFondo"] = Tema.Pincel("#3A3020", null);
            r["Dravonix.AvisoBorde"] = Tema.Pincel("#6B5A2E", null);
            r["Dravonix.AlertaBorde"] = Tema.Pincel("#F85149", 128);
        }
    }

    /// <summary>
    /// Order matters, because the first entry is Buscar's fallback. Light themes leave Oscuro and
    /// Superficie unset. The three dark ones set Oscuro, Superficie and AlfaManchas 128, and
    /// Grafito lowers AlfaManchas to 85 for subtler blotches.
    /// </summary>
    public static IReadOnlyList<Tema> Lista { get; } = new[]
    {
        new Tema { Id = "dravonix", Nombre = "Dravonix", Menu = "#0F1B2D", MenuHover = "#1B2E48", MenuSel = "#24466F", MenuEstado = "#16263D", MenuSub = "#A9B7CA",
                   Acento = "#0F5FA6", AcentoHover = "#0B4F8C",
                   Fondo1 = "#E9EFFB", Fondo2 = "#F2EFFA", Fondo3 = "#E7F4F2",
                   Mancha1 = "#5B8DEF", Mancha2 = "#B57BEE", Mancha3 = "#34C3A8" },

        new Tema { Id = "oceano", Nombre = "Océano", Menu = "#06283D", MenuHover = "#0B3A57", MenuSel = "#12577A", MenuEstado = "#0A3550", MenuSub = "#8FB8CC",
                   Acento = "#0E7C86", AcentoHover = "#0A646C",
                   Fondo1 = "#E3F4F7", Fondo2 = "#EAF2FB", Fondo3 = "#E6F7F1",
                   Mancha1 = "#2BB3C0", Mancha2 = "#3A7BD5", Mancha3 = "#5ED3A6" },

        new Tema { Id = "esmeralda", Nombre = "Esmeralda", Menu = "#0E2A1F", MenuHover = "#173D2E", MenuSel = "#1F5A41", MenuEstado = "#143426", MenuSub = "#94B9A6",
                   Acento = "#1E8A4C", AcentoHover = "#176E3C",
                   Fondo1 = "#E8F5EC", Fondo2 = "#F1F7E9", Fondo3 = "#E6F3F4",
                   Mancha1 = "#3CC47C", Mancha2 = "#A6D86B", Mancha3 = "#3BB4B0" },

        new Tema { Id = "atardecer", Nombre = "Atardecer", Menu = "#2B1530", MenuHover = "#3D1E44", MenuSel = "#5A2A5E", MenuEstado = "#351A3B", MenuSub = "#C3A3C7",
                   Acento = "#D9592B", AcentoHover = "#BC4A22",
                   Fondo1 = "#FDEEE6", Fondo2 = "#FBEAF0", Fondo3 = "#FFF5E6",
                   Mancha1 = "#FF9A62", Mancha2 = "#F06C9B", Mancha3 = "#FFC857" },

        new Tema { Id = "lavanda", Nombre = "Lavanda", Menu = "#241A3D", MenuHover = "#33265A", MenuSel = "#483680", MenuEstado = "#2C2049", MenuSub = "#B4A8D6",
                   Acento = "#6C4BD8", AcentoHover = "#583BB8",
                   Fondo1 = "#EFEBFB", Fondo2 = "#F6EEFA", Fondo3 = "#EAF0FB",
                   Mancha1 = "#8E6CF0", Mancha2 = "#D58BEA", Mancha3 = "#6FA8F0" },

        new Tema { Id = "grafito", Nombre = "Grafito", Menu = "#1F2328", MenuHover = "#2D333B", MenuSel = "#3D4550", MenuEstado = "#262C33", MenuSub = "#A0A8B2",
                   Acento = "#3D5A80", AcentoHover = "#304868",
                   Fondo1 = "#EEF0F2", Fondo2 = "#F4F4F5", Fondo3 = "#ECEFF1",
                   Mancha1 = "#9AA5B1", Mancha2 = "#B8C2CC", Mancha3 = "#8FA3B8", AlfaManchas = 85 },

        new Tema { Id = "rubi", Nombre = "Rubí", Menu = "#2A0E14", MenuHover = "#3E1520", MenuSel = "#5E1F2E", MenuEstado = "#34121A", MenuSub = "#C9A0A8",
                   Acento = "#B3243B", AcentoHover = "#951D31",
                   Fondo1 = "#FBECEE", Fondo2 = "#F8EEF4", Fondo3 = "#FDF3EC",
                   Mancha1 = "#E8506A", Mancha2 = "#C25BA0", Mancha3 = "#F59E7A" },

        // Temas oscuros: el fondo es negro/azul noche con manchas tenues, estilo glassmorphism.
        new Tema { Id = "medianoche", Nombre = "Medianoche", Oscuro = true, Menu = "#070D18", MenuHover = "#122036", MenuSel = "#1C3558", MenuEstado = "#0E1828", MenuSub = "#8696AD",
                   Acento = "#2F74E0", AcentoHover = "#2860BC",
                   Superficie = "#1E293B",
                   Fondo1 = "#0B1322", Fondo2 = "#111A2E", Fondo3 = "#0D1A26",
                   Mancha1 = "#2D5BD8", Mancha2 = "#6B3FC9", Mancha3 = "#147A8C", AlfaManchas = 128 },

        new Tema { Id = "carbon", Nombre = "Carbón", Oscuro = true, Menu = "#0C0C0D", MenuHover = "#1D1D20", MenuSel = "#352C1C", MenuEstado = "#161618", MenuSub = "#9A958C",
                   Acento = "#C27C0E", AcentoHover = "#A5690B",
                   Superficie = "#26262A",
                   Fondo1 = "#141416", Fondo2 = "#19181A", Fondo3 = "#151513",
                   Mancha1 = "#8A5A12", Mancha2 = "#5A4630", Mancha3 = "#3A3A40", AlfaManchas = 128 },

        new Tema { Id = "aurora", Nombre = "Aurora", Oscuro = true, Menu = "#05141A", MenuHover = "#0D2730", MenuSel = "#134050", MenuEstado = "#0A1E25", MenuSub = "#7FA9B3",
                   Acento = "#0F9AA6", AcentoHover = "#0C808A",
                   Superficie = "#152A33",
                   Fondo1 = "#07161D", Fondo2 = "#0E1626", Fondo3 = "#0A1B1A",
                   Mancha1 = "#18C29C", Mancha2 = "#8B4CE0", Mancha3 = "#1E90D8", AlfaManchas = 128 }
    };
}
