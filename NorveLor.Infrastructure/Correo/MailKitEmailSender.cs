/*
 * Sends mail through one long-lived MailKit SMTP client that stays connected between calls.
 * EnviarAsync lets one caller in at a time through a one-slot semaphore, waits out the configured
 * per-minute rate and builds the MIME message. It reconnects and logs in only when there is no
 * connection or the options object differs from the one last used, then sends. ProbarAsync is
 * separate: it opens its own short-lived client to check settings and reports the outcome as a
 * tuple instead of throwing. DisposeAsync closes the shared connection.
 */
using Microsoft.Extensions.Options;
using MimeKit;
using NorveLor.Core.Abstracciones;

namespace NorveLor.Infrastructure.Correo;

/// <summary>
/// SMTP real con autenticación. La conexión se mantiene abierta y se limita el ritmo
/// (Office 365 bloquea por abuso si se mandan muchos correos seguidos).
/// </summary>
public sealed class MailKitEmailSender : IEmailSender, IAsyncDisposable
{
    private IOptions<SmtpOptions> _opciones;
    /// <summary>
    /// Held for the whole send, because the shared client, _ultimoEnvio and _conectadoCon have no
    /// other guard.
    /// </summary>
    private readonly SemaphoreSlim _turno = new(1, 1);
    private readonly MailKit.Net.Smtp.SmtpClient _smtp = new();
    private DateTime _ultimoEnvio = DateTime.MinValue;
    /// <summary>
    /// Options instance the open connection logged in with. Null means the connection must not be
    /// reused.
    /// </summary>
    private SmtpOptions? _conectadoCon;

    public MailKitEmailSender(IOptions<SmtpOptions> opciones) => _opciones = opciones;

    private SmtpOptions Opciones => _opciones.Value;

    public async Task EnviarAsync(MensajeCorreo m, CancellationToken ct)
    {
        // Taken before the try, so a cancelled wait throws without releasing a slot it never
        // acquired.
        await _turno.WaitAsync(ct);  // un correo a la vez por las dudas
        try
        {
            // Ritmo: respeta el tope configurado
            if (Opciones.CorreosPorMinuto > 0)
            {
                // Example: 25 per minute gives 2.4 s between sends, so if the last send was 1 s
                // ago the wait is 1.4 s. On the first send _ultimoEnvio is MinValue, so the wait
                // is negative and skipped.
                var minimo = TimeSpan.FromMinutes(1d / Opciones.CorreosPorMinuto);
                var espera = minimo - (DateTime.UtcNow - _ultimoEnvio);
                if (espera > TimeSpan.Zero) await Task.Delay(espera, ct);
            }

            var msg = new MimeMessage();
            msg.From.Add(new MailboxAddress(Opciones.NombreRemitente, Opciones.Remitente));
            foreach (var p in m.Para) msg.To.Add(MailboxAddress.Parse(p));
            foreach (var o in m.CopiaOculta) msg.Bcc.Add(MailboxAddress.Parse(o));
            msg.Subject = m.Asunto;
            var cuerpo = new BodyBuilder { TextBody = m.Cuerpo };
            foreach (var a in m.Adjuntos) await cuerpo.Attachments.AddAsync(a, ct);
            msg.Body = cuerpo.ToMessageBody();

            // Conexión + autenticación. Se reconecta si la configuración cambió.
            var cfg = Opciones;
            // Compared by reference: a different options instance, even with equal values, forces
            // a disconnect and a fresh login.
            if (_smtp.IsConnected && !ReferenceEquals(_conectadoCon, cfg))
                await _smtp.DisconnectAsync(true, ct);

            if (!_smtp.IsConnected)
            {
                // Cleared until authenticated: if the login fails, the next send reconnects and
                // logs in again instead of using an unauthenticated connection.
                _conectadoCon = null;
                await _smtp.ConnectAsync(cfg.Servidor, cfg.Puerto,
                    cfg.StartTls ? MailKit.Security.SecureSocketOptions.StartTls
                                 : MailKit.Security.SecureSocketOptions.Auto, ct);
                // A blank user means the connection is used without logging in.
                if (!string.IsNullOrEmpty(cfg.Usuario))
                    await _smtp.AuthenticateAsync(cfg.Usuario, cfg.Clave, ct);
                _conectadoCon = cfg;
            }

            await _smtp.SendAsync(msg, ct);
            // Set only after a successful send, so a failed attempt does not delay the next one.
            _ultimoEnvio = DateTime.UtcNow;
        }
        finally { _turno.Release(); }
    }

    /// <summary>Prueba la conexión y opcionalmente envía un correo de prueba.</summary>
    public static async Task<(bool Ok, string Mensaje)> ProbarAsync(SmtpOptions cfg, string? para, CancellationToken ct)
    {
        try
        {
            // Timeout is in milliseconds, so each network operation gives up after 20 seconds.
            using var smtp = new MailKit.Net.Smtp.SmtpClient { Timeout = 20_000 };
            await smtp.ConnectAsync(cfg.Servidor, cfg.Puerto,
                cfg.StartTls ? MailKit.Security.SecureSocketOptions.StartTls
                             : MailKit.Security.SecureSocketOptions.Auto, ct);
            if (!string.IsNullOrEmpty(cfg.Usuario))
                await smtp.AuthenticateAsync(cfg.Usuario, cfg.Clave, ct);

            // With no recipient, only the connection and login are checked.
            if (string.IsNullOrWhiteSpace(para))
            {
                await smtp.DisconnectAsync(true, ct);
                return (true, $"Conectado a {cfg.Servidor}:{cfg.Puerto} y autenticado correctamente.");
            }

            var m = new MimeMessage();
            m.From.Add(new MailboxAddress(cfg.NombreRemitente, cfg.Remitente));
            m.To.Add(MailboxAddress.Parse(para));
            m.Subject = "Prueba de NorveLor";
            m.Body = new TextPart("plain")
            { Text = "Si recibes este correo, NorveLor puede enviar documentos con esta configuración." };
            await smtp.SendAsync(m, ct);
            await smtp.DisconnectAsync(true, ct);
            return (true, $"Correo de prueba enviado a {para}.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            var msg = ex switch
            {
                MailKit.Security.AuthenticationException => "El servidor rechazó el usuario o la contraseña: " + ex.Message,
                System.Net.Sockets.SocketException => $"No se pudo llegar a {cfg.Servidor}:{cfg.Puerto}: " + ex.Message,
                _ => "No se pudo enviar: " + ex.Message,
            };
            return (false, msg);
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_smtp.IsConnected) await _smtp.DisconnectAsync(true);
        _smtp.Dispose();
    }
}
