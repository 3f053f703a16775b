namespace NorveLor.Service.Licencia;

public static class ServicioLicenciaExt
{
    /// <summary>
    /// ¿Se puede procesar ahora mismo? Recalcula el estado (los días
    /// restantes cambian con el tiempo) antes de mirarlo.
    /// </summary>
    public static bool PuedeProcesarAhora(this ServicioLicencia licencia)
    {
        // Refresh first so a licence that expired since the last check blocks processing.
        licencia.Refrescar();
        return licencia.PuedeProcesar;
    }
}
