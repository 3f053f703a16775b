/*
 * Builds the same MIME message as the SMTP sender, but writes it to disk as an .eml file under
 * CarpetaCorreos instead of sending it. No server is contacted, so only the sender and folder
 * values of SmtpOptions are used here.
 */
using Microsoft.Extensions.Options;
using MimeKit;
using NorveLor.Core.Abstracciones;

namespace NorveLor.Infrastructure.Correo;

/// <summary>Reutiliza las opciones SMTP pero solo guarda el correo como .eml (modo prueba).</summary>
public sealed class CarpetaEmailSender : IEmailSender
{
    private IOptions<SmtpOptions> _opciones;
    /// <summary>
    /// Per-instance sequence number. Interlocked keeps it distinct across concurrent sends, so two
    /// mails written in the same second still get different file names.
    /// </summary>
    private int _contador;

    public CarpetaEmailSender(IOptions<SmtpOptions> opciones) => _opciones = opciones;

    public async Task EnviarAsync(MensajeCorreo m, CancellationToken ct)
    {
        var cfg = _opciones.Value;
        var msg = new MimeMessage();
        msg.From.Add(new MailboxAddress(cfg.NombreRemitente, string.IsNullOrWhiteSpace(cfg.Remitente) ? "norvelor@localhost" : cfg.Remitente));
        foreach (var p in m.Para) msg.To.Add(MailboxAddress.Parse(p));
        foreach (var o in m.CopiaOculta) msg.Bcc.Add(MailboxAddress.Parse(o));
        msg.Subject = m.Asunto;
        var cuerpo = new BodyBuilder { TextBody = m.Cuerpo };
        foreach (var a in m.Adjuntos) await cuerpo.Attachments.AddAsync(a, ct);
        msg.Body = cuerpo.ToMessageBody();

        Directory.CreateDirectory(cfg.CarpetaCorreos);
        var n = Interlocked.Increment(ref _contador);
        var archivo = $"{DateTime.Now:yyyyMMdd_HHmmss}_{n:D5}_{Seguro(m.Para[0])}.eml";
        await msg.WriteToAsync(Path.Combine(cfg.CarpetaCorreos, archivo), ct);
    }

    private static string Seguro(string texto)
    {
        foreach (var c in Path.GetInvalidFileNameChars()) texto = texto.Replace(c, '_');
        return texto.Replace('@', '_');
    }
}
