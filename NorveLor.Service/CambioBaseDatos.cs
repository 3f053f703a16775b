using NorveLor.Core.Api;
using NorveLor.Data;

namespace NorveLor.Service;

/// <summary>
/// Cambio de base de datos desde el panel: probar conexión, copiar los datos a la nueva y
/// dejarla activa SIN reiniciar. La base anterior no se toca: queda como respaldo.
/// </summary>
public sealed class CambioBaseDatos
{
    private readonly ConexionActual _conexion;
    private readonly AlmacenConfiguracion _almacen;
    private readonly MigradorBaseDatos _migrador;
    private readonly EstadoServicio _estado;
    private readonly ILogger<CambioBaseDatos> _log;

    public CambioBaseDatos(ConexionActual conexion, AlmacenConfiguracion almacen,
                           MigradorBaseDatos migrador, EstadoServicio estado, ILogger<CambioBaseDatos> log)
    {
        _conexion = conexion;
        _almacen = almacen;
        _migrador = migrador;
        _estado = estado;
        _log = log;
    }

    public async Task<ResultadoBaseDatosDto> ProbarAsync(SolicitudBaseDatos s, CancellationToken ct)
    {
        try
        {
            // Invalid request data surfaces as ArgumentException from Desde and is returned as a
            // failed result instead of being thrown.
            return await _migrador.ProbarAsync(ConfiguracionBaseDatos.Desde(s), ct);
        }
        catch (ArgumentException e)
        {
            return new ResultadoBaseDatosDto(false, e.Message);
        }
    }

    public async Task<ResultadoBaseDatosDto> CambiarAsync(SolicitudBaseDatos s, CancellationToken ct)
    {
        ConfiguracionBaseDatos destino;
        try
        {
            destino = ConfiguracionBaseDatos.Desde(s);
        }
        catch (ArgumentException e)
        {
            return new ResultadoBaseDatosDto(false, e.Message);
        }

        // Solo con el trabajo en pausa: nada está leyendo ni escribiendo — ni con la base
        // actual (que dejaría de recibir cambios) ni con la nueva (medio copiada). El trabajo
        // retomará la base nueva en cuanto se libere el candado.
        if (!await _estado.Candado.WaitAsync(TimeSpan.FromMinutes(10), ct))
            return new ResultadoBaseDatosDto(false,
                "El procesamiento en curso no terminó a tiempo. Intenta de nuevo en unos minutos.");
        // Pausado is set only while the lock is held, and it is always cleared in finally.
        _estado.Pausado = true;
        try
        {
            var origen = _conexion.Configuracion;
            _log.LogWarning("Cambio de base: {Origen} → {Destino}", origen.Descripcion, destino.Descripcion);

            var resultado = await _migrador.CopiarAsync(origen, destino, s.CopiarHistorial,
                                                        s.SiDestinoTieneDatos, ct);
            if (!resultado.Ok)
                return resultado; // la copia nunca llega a escribir en el origen

            // Ya está copiada y al día: ahora sí se recuerda el destino y se usa sin reiniciar.
            _almacen.Guardar(destino);
            _conexion.Cambiar(destino);
            _log.LogWarning("Ahora se usa: {Destino}", destino.Descripcion);

            return resultado with
            {
                Mensaje = resultado.Mensaje + " Ahora se usa " + destino.Descripcion
                          + ". La base anterior quedó intacta como respaldo."
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogError(ex, "Falló el cambio de base de datos");
            return new ResultadoBaseDatosDto(false,
                "No se pudo cambiar: " + ex.Message + ". Se sigue usando la base anterior.");
        }
        finally
        {
            _estado.Pausado = false;
            // Release is reached only after a successful WaitAsync, so the semaphore count never
            // exceeds one.
            _estado.Candado.Release();
        }
    }
}
