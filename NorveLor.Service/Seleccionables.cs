using Microsoft.Extensions.Options;
using NorveLor.Core.Abstracciones;
using NorveLor.Core.Modelos;
using NorveLor.Infrastructure.Carpeta;
using NorveLor.Infrastructure.Correo;
using NorveLor.Infrastructure.Ibmi;

namespace NorveLor.Service;

/// <summary>Opciones que se vuelven a leer en cada acceso, para seguir los cambios del panel.</summary>
public sealed class OpcionesVivas<T> : IOptions<T> where T : class
{
    private readonly Func<T> _valor;

    public OpcionesVivas(Func<T> valor)
    {
        _valor = valor;
    }

    /// <summary>
    /// Value calls the delegate on every access, so a caller that keeps the result stops seeing
    /// later panel changes.
    /// </summary>
    public T Value => _valor();
}

/// <summary>Origen de spools que usa el AS400 o la carpeta de prueba según los ajustes actuales.</summary>
public sealed class OrigenSeleccionable : ISpoolSource
{
    private readonly AjustesServicio _ajustes;
    private readonly IbmiSpoolSource _ibmi;
    private readonly CarpetaSpoolSource _carpeta;

    public OrigenSeleccionable(AjustesServicio ajustes, IbmiSpoolSource ibmi, CarpetaSpoolSource carpeta)
    {
        _ajustes = ajustes;
        _ibmi = ibmi;
        _carpeta = carpeta;
    }

    /// <summary>
    /// The source is chosen on every call, so a change in the panel affects the very next operation
    /// without a restart.
    /// </summary>
    private ISpoolSource Actual => _ajustes.UsarAs400 ? _ibmi : _carpeta;

    public Task<IReadOnlyList<SpoolEntry>> ListarListosAsync(IEnumerable<string> colas, CancellationToken ct) =>
        Actual.ListarListosAsync(colas, ct);

    public Task<IReadOnlyList<string>> LeerLineasAsync(SpoolEntry s, CancellationToken ct) =>
        Actual.LeerLineasAsync(s, ct);

    public Task RetenerAsync(SpoolEntry s, CancellationToken ct) => Actual.RetenerAsync(s, ct);

    public Task LiberarAsync(SpoolEntry s, CancellationToken ct) => Actual.LiberarAsync(s, ct);

    public Task BorrarAsync(SpoolEntry s, CancellationToken ct) => Actual.BorrarAsync(s, ct);

    public Task MoverAsync(SpoolEntry s, string cola, CancellationToken ct) => Actual.MoverAsync(s, cola, ct);
}

/// <summary>Envío de correo real (SMTP) o a carpeta según el modo elegido en los ajustes.</summary>
public sealed class CorreoSeleccionable : IEmailSender
{
    private readonly AjustesServicio _ajustes;
    private readonly MailKitEmailSender _smtp;
    private readonly CarpetaEmailSender _carpeta;

    public CorreoSeleccionable(AjustesServicio ajustes, MailKitEmailSender smtp, CarpetaEmailSender carpeta)
    {
        _ajustes = ajustes;
        _smtp = smtp;
        _carpeta = carpeta;
    }

    /// <summary>
    /// The mode is read for each message, so switching between SMTP and folder applies to the next
    /// send.
    /// </summary>
    public Task EnviarAsync(MensajeCorreo m, CancellationToken ct) =>
        _ajustes.EnviarCorreoDeVerdad ? _smtp.EnviarAsync(m, ct) : _carpeta.EnviarAsync(m, ct);
}
