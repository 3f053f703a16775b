/*
 * A loopback SMTP stub for tests: the constructor starts listening on a port the OS chooses and
 * launches an accept loop that serves each connection in its own unawaited task. Each session
 * reads command lines and answers with fixed status codes. It tracks the sender, the recipients
 * and whether AUTH succeeded. On DATA it collects lines until a lone dot, then queues the message
 * in Recibidos. Dispose cancels the shared token and stops the listener, which ends the accept
 * loop and any pending reads.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NorveLor.Tests.Servicio;

/// <summary>
/// Servidor SMTP mínimo en 127.0.0.1 (sin TLS; autenticación AUTH PLAIN si se pide) que guarda
/// cada mensaje que recibe: remitente, destinatarios y el texto de DATA.
/// </summary>
public sealed class ServidorSmtpPrueba : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS pick a free port, and Puerto reads the real one once Start has run.
    /// </summary>
    private readonly TcpListener _escucha = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _fin = new();

    public ServidorSmtpPrueba()
    {
        _escucha.Start();
        // The loop is not awaited, and it swallows its own cancellation and socket errors.
        _ = AceptarAsync();
    }

    public int Puerto => ((IPEndPoint)_escucha.LocalEndpoint).Port;

    /// <summary>Pide autenticarse (AUTH PLAIN, con cualquier clave) antes de aceptar un correo.</summary>
    public bool PideClave { get; init; }

    /// <summary>Cuántos de los próximos intentos de autenticación rechaza.</summary>
    public int RechazarClaves { get; set; }

    /// <summary>Corta la conexión después de cada correo, como un servidor que cierra las inactivas.</summary>
    public bool CortaTrasCadaCorreo { get; init; }

    /// <summary>
    /// A concurrent queue, because several session tasks may enqueue while the test reads.
    /// </summary>
    public ConcurrentQueue<(string De, string[] Para, string Datos)> Recibidos { get; } = new();

    private async Task AceptarAsync()
    {
        try
        {
            // Each client is served without awaiting, so a slow session never blocks the next
            // accept.
            while (true)
                _ = AtenderAsync(await _escucha.AcceptTcpClientAsync(_fin.Token));
        }
        catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException) { }
    }

    private async Task AtenderAsync(TcpClient cliente)
    {
        using var _ = cliente;
        var flujo = cliente.GetStream();
        using var lector = new StreamReader(flujo, Encoding.UTF8);
        // UTF8Encoding(false) writes no BOM before the greeting, CRLF matches SMTP line ends, and
        // AutoFlush sends each reply at once.
        using var escritor = new StreamWriter(flujo, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
        string de = "";
        var para = new List<string>();
        var autenticado = false;
        try
        {
            await escritor.WriteLineAsync("220 localhost");
            while (await lector.ReadLineAsync(_fin.Token) is { } linea)
            {
                // Splitting on space and colon turns "MAIL FROM:<a@b>" into "MAIL".
                var orden = linea.Split(' ', ':')[0].ToUpperInvariant();
                if (orden == "QUIT")
                {
                    await escritor.WriteLineAsync("221 adios");
                    return;
                }
                if (PideClave && orden == "EHLO")
                {
                    // A two-line EHLO reply; without PideClave, EHLO falls through to the plain
                    // "250 ok" and advertises no AUTH.
                    await escritor.WriteLineAsync("250-localhost\r\n250 AUTH PLAIN");
                    continue;
                }
                if (orden == "AUTH")
                {
                    // Post-decrement: with RechazarClaves = 2, the first two AUTH get 535 (2→1,
                    // 1→0) and the third gets 235 (0 ≤ 0). The credentials themselves are never
                    // checked.
                    autenticado = RechazarClaves-- <= 0;
                    await escritor.WriteLineAsync(autenticado ? "235 dentro" : "535 clave rechazada");
                    continue;
                }
                if (PideClave && !autenticado && orden == "MAIL")
                {
                    await escritor.WriteLineAsync("530 falta autenticarse");
                    continue;
                }
                if (orden == "DATA")
                {
                    await escritor.WriteLineAsync("354 termine con un punto");
                    var datos = new StringBuilder();
                    // Lines are stored as read, each ending with AppendLine's newline, and the
                    // terminating dot is not stored.
                    while (await lector.ReadLineAsync(_fin.Token) is { } l && l != ".")
                        datos.AppendLine(l);
                    // Recipients are copied so clearing the list leaves the queued entry intact;
                    // the sender carries over to the next message.
                    Recibidos.Enqueue((de, [.. para], datos.ToString()));
                    para.Clear();
                    if (CortaTrasCadaCorreo)
                    {
                        await escritor.WriteLineAsync("250 ok");
                        return;
                    }
                }
                else if (orden == "MAIL")
                    de = Direccion(linea);
                else if (orden == "RCPT")
                    para.Add(Direccion(linea));
                // DATA also falls through to here, giving the final 250 after the message;
                // unrecognised commands get 250 too.
                await escritor.WriteLineAsync("250 ok");
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException) { }
    }

    /// <summary>
    /// Takes the text between the first '&lt;' and the first '&gt;' of the line.
    /// </summary>
    private static string Direccion(string linea) => linea[(linea.IndexOf('<') + 1)..linea.IndexOf('>')];

    public void Dispose()
    {
        // Cancelling first ends the pending accept and reads before the listener closes.
        _fin.Cancel();
        _escucha.Stop();
    }
}
