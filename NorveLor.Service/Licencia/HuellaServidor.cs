using Microsoft.Win32;
using Dravonix.Licencias.Cliente;

namespace NorveLor.Service.Licencia;

/// <summary>
/// Huella del equipo para la licencia del servidor.
/// En Windows es el GUID de máquina del registro más el sistema
/// operativo. En Linux es <c>/etc/machine-id</c>; si no existe se cae
/// a la huella portable.
/// </summary>
public sealed class HuellaServidor : IMachineFingerprint
{
    public string Compute()
    {
        string? id = null;

        try
        {
            if (OperatingSystem.IsWindows())
            {
                // The 64-bit view makes a 32-bit process read the same key as a 64-bit one and not
                // a redirected copy.
                using var reg = RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                id = reg?.GetValue("MachineGuid") as string;
            }
            else
            {
                // /etc/machine-id y, de respaldo, el identificador de dbus.
                foreach (var ruta in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                {
                    // The first file that exists is used even if empty. An empty id leads to the
                    // portable fingerprint.
                    if (!File.Exists(ruta)) continue;
                    id = File.ReadAllText(ruta).Trim();
                    break;
                }
            }
        }
        catch
        {
            // sin huella de máquina: se usa la portable
        }

        // Any non-Windows system is tagged "linux".
        if (!string.IsNullOrWhiteSpace(id))
            return MachineFingerprint.FromParts(
                "norvelor", id, OperatingSystem.IsWindows() ? "win" : "linux");

        return new PortableMachineFingerprint().Compute();
    }
}

/// <summary>
/// Guarda los secretos de la licencia, cifrados, en un archivo JSON de
/// la carpeta propia del servicio.
/// </summary>
public sealed class SecretosEnArchivo : ILicenseSecretStore
{
    private readonly string _ruta;
    private readonly object _llave = new();

    public SecretosEnArchivo(string ruta) => _ruta = ruta;

    public string? Read(string name)
    {
        // The lock makes each read-modify-write on this instance run one at a time.
        lock (_llave)
            return Leer().TryGetValue(name, out var v)
                ? NorveLor.Data.AlmacenConfiguracion.Descifrar(v)
                : null;
    }

    public void Write(string name, string? value)
    {
        lock (_llave)
        {
            var datos = Leer();
            // A null or empty value deletes the entry.
            if (string.IsNullOrEmpty(value)) datos.Remove(name);
            else datos[name] = NorveLor.Data.AlmacenConfiguracion.Cifrar(value);

            // Writing to a temporary file and then moving it keeps the previous file whole if
            // writing fails. Permissions are set before the move, so the file already has
            // restricted access under its final name.
            var tmp = _ruta + ".tmp";
            File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(datos));
            // Fuera de Windows sólo el propietario puede leerlo y escribirlo.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            File.Move(tmp, _ruta, overwrite: true);
        }
    }

    private Dictionary<string, string> Leer()
    {
        try
        {
            return File.Exists(_ruta)
                ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_ruta)) ?? new()
                : new();
        }
        catch
        {
            // A missing, unreadable or invalid file reads as empty. A later Write then starts from
            // empty and drops the unreadable entries.
            return new();
        }
    }
}

/// <summary>
/// Mantiene la licencia del servidor al día mientras corre el servicio:
/// cada pocas horas revalida con el servidor de licencias si toca.
/// </summary>
public sealed class LicenciaWorker(
    ServicioLicencia licencia,
    ILogger<LicenciaWorker> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        log.LogInformation("Licencia: {Estado}", licencia.Estado.Status);

        // The first check runs as soon as the service starts, then every six hours.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await licencia.RevalidarSiTocaAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                log.LogWarning(ex, "No se pudo revalidar la licencia");
            }

            try
            {
                await Task.Delay(TimeSpan.FromHours(6), ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }
}
