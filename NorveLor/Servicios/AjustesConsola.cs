using System.IO;
using System.Text.Json;

namespace NorveLor.Servicios;

/// <summary>
/// Ajustes de la consola guardados en disco (dirección del servicio, clave de API y estado del
/// menú).
/// </summary>
public sealed class AjustesConsola
{
    /// <summary>Dirección del servicio.</summary>
    public string UrlServicio { get; set; } = "http://localhost:5480";

    public string? ClaveApi { get; set; }
    public bool MenuAbierto { get; set; } = true;

    /// <summary>Identificador del tema de color de la consola.</summary>
    public string Tema { get; set; } = "dravonix";

    /// <summary>Archivo de ajustes propio de la consola, en la ruta del usuario.</summary>
    private static string Ruta => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "NorveLor", "consola.json");

    /// <summary>Carga los ajustes guardados; si no hay, devuelve los de fábrica.</summary>
    public static AjustesConsola Cargar()
    {
        // Any read or parse failure, such as a locked file or malformed JSON, falls back to
        // defaults, so a damaged settings file never stops the console from opening.
        try
        {
            // A file holding just the JSON literal null deserializes to null, and the ?? turns
            // that into defaults too.
            return File.Exists(Ruta)
                ? JsonSerializer.Deserialize<AjustesConsola>(File.ReadAllText(Ruta)) ?? new()
                : new();
        }
        catch
        {
            return new();
        }
    }

    /// <summary>Guarda los ajustes en la ruta del usuario.</summary>
    public void Guardar()
    {
        // Needed on the first save, when the folder does not exist yet. Errors here are not caught
        // and reach the caller.
        Directory.CreateDirectory(Path.GetDirectoryName(Ruta)!);
        File.WriteAllText(Ruta, JsonSerializer.Serialize(this));
    }
}
