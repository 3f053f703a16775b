using Dravonix.Licencias.Cliente;
using NorveLor.Core.Procesamiento;
using NorveLor.Infrastructure.Carpeta;
using NorveLor.Infrastructure.Correo;
using NorveLor.Infrastructure.Ibmi;
using NorveLor.Infrastructure.Reglas;
using NorveLor.Service.Licencia;

namespace NorveLor.Service;

/// <summary>
/// Servicio que vigila las colas de AS400 y entrega cada spool al correo del cliente según
/// las reglas.
///
/// El lazo solo decide cuándo correr y apaga por licencia; el procesamiento real está en
/// SpoolProcessor (Core).
/// </summary>
public sealed class SpoolWorker(
    SpoolProcessor procesador,
    OpcionesProcesamiento opciones,
    EstadoServicio estado,
    ServicioLicencia licencia,
    AjustesServicio ajustes,
    ILogger<SpoolWorker> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // The queues logged here are those at startup. Later panel changes do not show in this
        // line.
        log.LogInformation("NorveLor iniciado. Colas: {Colas}", string.Join(", ", opciones.Colas));

        while (!ct.IsCancellationRequested)
        {
            // En pausa manual, o mientras otra operación tiene el candado, no corre nada:
            // se espera a la vuelta siguiente en vez de estorbar.
            if (estado.PausadoManual || !await estado.Candado.WaitAsync(0, ct))
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(2), ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                continue;
            }

            try
            {
                // Con origen y correo en modo Carpeta (pruebas) no hace falta licencia.
                var modoPrueba = !ajustes.UsarAs400 && !ajustes.EnviarCorreoDeVerdad;
                estado.SinLicencia = !modoPrueba && !licencia.PuedeProcesarAhora();
                if (!estado.SinLicencia)
                {
                    var procesados = await procesador.EjecutarCicloAsync(ct);
                    // The connected flag is set after any cycle that did not throw, including one
                    // in folder mode.
                    estado.As400Conectado = true;
                    estado.UltimoError = null;
                    if (procesados > 0)
                        log.LogInformation("Ciclo terminado: {Cantidad} spool(s) procesados", procesados);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // Sin AS400 o con una cola problemática no se cae el servicio: se anota y
                // se reintenta en el siguiente ciclo.
                estado.As400Conectado = false;
                estado.UltimoError = ex.Message;
                log.LogError(ex, "Error en el ciclo de NorveLor");
            }
            finally
            {
                // Releasing in finally keeps a failing cycle from making a database switch wait
                // its full 10 minutes.
                estado.Candado.Release();
            }

            try
            {
                // The interval is read on every round, so panel changes take effect without a
                // restart. It never drops below 2 seconds.
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(opciones.IntervaloSegundos, 2)), ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }
}
