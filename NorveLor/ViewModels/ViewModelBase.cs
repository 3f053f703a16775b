using CommunityToolkit.Mvvm.ComponentModel;
using NorveLor.Servicios;

namespace NorveLor.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}

/// <summary>
/// Página con el patrón «cargar al mostrar». La vista llama a <see cref="AlMostrarAsync"/>
/// cada vez que se navega hasta ella.
/// </summary>
public abstract partial class PaginaBase : ViewModelBase
{
    /// <summary>Texto del mensaje que se muestra al operador (informativo o de error).</summary>
    [ObservableProperty] public partial string? Mensaje { get; set; } = "";

    /// <summary>Si el mensaje es un error.</summary>
    [ObservableProperty] public partial bool MensajeEsError { get; set; }

    /// <summary>Si el mensaje es informativo.</summary>
    [ObservableProperty] public partial bool MostrarInfo { get; set; }

    /// <summary>Hay una operación en curso.</summary>
    [ObservableProperty] public partial bool Ocupado { get; set; }

    /// <summary>Dirección del servicio, usada al explicar los errores.</summary>
    public static string DireccionServicio { get; set; } = "";

    /// <summary>El «code-behind» llama a esto al mostrar la página.</summary>
    public virtual Task AlMostrarAsync() => Task.CompletedTask;

    public virtual void AlOcultar()
    {
    }

    /// <summary>
    /// Null or empty text clears both flags, which hides the message.
    /// </summary>
    protected void Mostrar(string? texto, bool error = false)
    {
        Mensaje = texto;
        MensajeEsError = error && !string.IsNullOrEmpty(texto);
        MostrarInfo = !error && !string.IsNullOrEmpty(texto);
    }

    /// <summary>Ejecuta una operación mostrando el «ocupado» y los errores humanos.</summary>
    protected async Task EjecutarAsync(Func<Task> accion, string? exito = null)
    {
        // Reset in finally, so a failed operation never leaves the page busy.
        Ocupado = true;
        try
        {
            await accion();
            // The success text only appears once the action finishes without throwing.
            if (exito is not null) Mostrar(exito);
        }
        catch (Exception ex)
        {
            // Every exception becomes an error message and is not rethrown, so fire-and-forget
            // callers never see an unobserved fault.
            Mostrar(Errores.Explicar(ex, DireccionServicio), error: true);
        }
        finally
        {
            Ocupado = false;
        }
    }
}
