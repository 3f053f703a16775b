/*
 * Turns a failed call to the service into one line of guidance for the operator. It decides mainly
 * by the innermost exception and puts the service address in the message.
 */
using System.Net.Sockets;

namespace NorveLor.Servicios;

/// <summary>
/// Traduce un error en bruto de la red a una línea que guía al operador.
/// </summary>
public static class Errores
{
    public static string Explicar(Exception ex, string urlServicio)
    {
        // Walks down to the innermost exception, because HttpClient wraps socket failures inside
        // an HttpRequestException. Every socket check below looks at this one.
        var inner = ex;
        while (inner.InnerException is not null)
            inner = inner.InnerException;

        // Conexión rechazada: el servicio todavía no escucha.
        if (inner is SocketException { SocketErrorCode: SocketError.ConnectionRefused })
            return $"El servicio NorveLor no responde en {urlServicio}. Si acabas de abrir la " +
                "consola, espera unos segundos: la consola lo está arrancando. Si sigue así, revisa " +
                "en Servicios de Windows que \"NorveLor\" esté iniciado.";

        if (inner is SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.TryAgain })
            return $"No se encontró el servidor de {urlServicio}. Revisa la dirección en Configuración.";

        // Timeouts are also checked on the outer exception, because HttpClient reports its own
        // Timeout as a TaskCanceledException.
        if (ex is TaskCanceledException or TimeoutException || inner is SocketException { SocketErrorCode: SocketError.TimedOut })
            return $"El servicio en {urlServicio} no respondió a tiempo. Revisa que el equipo esté " +
                "encendido y que el firewall permita el puerto.";

        // Comes after the socket cases so that the more specific messages win.
        if (ex is HttpRequestException)
            return $"No se pudo conectar con el servicio en {urlServicio}: {inner.Message}";

        // Anything else keeps its own message. That includes the InvalidOperationException that
        // Verificar throws for bad HTTP statuses.
        return ex.Message;
    }
}
