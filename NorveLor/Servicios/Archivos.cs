using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace NorveLor.Servicios;

/// <summary>
/// Diálogos de <c>Guardar como</c> para que el usuario escoja dónde bajar un documento y con qué
/// nombre. Hace falta la ventana principal, asignada en arranque.
/// </summary>
public static class Archivos
{
    /// <summary>Ventana principal; se asigna al arrancar la aplicación.</summary>
    public static TopLevel? Ventana { get; set; }

    /// <summary>
    /// Pide una ruta y escribe ahí lo que entregue <paramref name="contenido"/>. Delegar la
    /// obtención del flujo permite pedir la ruta antes de bajarlo, para no traer archivos que el
    /// usuario no guardará. Devuelve el nombre del archivo guardado, o <c>null</c> si canceló.
    /// </summary>
    public static async Task<string?> GuardarAsync(
        string nombreSugerido, Func<Task<Stream>> contenido)
    {
        // Without a main window there is no storage provider, so this behaves like a cancel and
        // returns null.
        if (Ventana is null)
            return null;

        var destino = await Ventana.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = nombreSugerido,
            ShowOverwritePrompt = true,
        });
        // Returning before calling contenido means nothing is downloaded when the user cancels.
        if (destino is null)
            return null;

        // The stream is requested only after a destination was chosen. Both streams are disposed
        // even if the copy throws.
        await using var origen = await contenido();
        await using var salida = await destino.OpenWriteAsync();
        await origen.CopyToAsync(salida);

        return destino.Name;
    }

    /// <summary>Abre un selector y devuelve el texto del archivo elegido; <c>null</c> si canceló.</summary>
    public static async Task<string?> LeerTextoAsync(string titulo)
    {
        if (Ventana is null)
            return null;

        var archivos = await Ventana.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = titulo,
            AllowMultiple = false,
        });
        // An empty list means the picker was cancelled.
        if (archivos.Count == 0)
            return null;

        await using var s = await archivos[0].OpenReadAsync();
        using var r = new StreamReader(s);
        return await r.ReadToEndAsync();
    }
}
