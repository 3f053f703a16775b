using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NorveLor.Tests.Servicio;

/// <summary>
/// Servidor SMTP mínimo en 127.0.0.1 (sin TLS ni autenticación) que guarda cada mensaje que
/// recibe: remitente, destinatarios y el texto de DATA.
/// </summary>
public sealed class ServidorSmtpPrueba : IDisposable
{
    private readonly TcpListener _escucha = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _fin = new();

    public ServidorSmtpPrueba()
    {
        _escucha.Start();
        _ = AceptarAsync();
    }

    public int Puerto => ((IPEndPoint)_escucha.LocalEndpoint).Port;

    public ConcurrentQueue<(string De, string[] Para, string Datos)> Recibidos { get; } = new();

    private async Task AceptarAsync()
    {
        try
        {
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
        using var escritor = new StreamWriter(flujo, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
        string de = "";
        var para = new List<string>();
        try
        {
            await escritor.WriteLineAsync("220 localhost");
            while (await lector.ReadLineAsync(_fin.Token) is { } linea)
            {
                var orden = linea.Split(' ', ':')[0].ToUpperInvariant();
                if (orden == "QUIT")
                {
                    await escritor.WriteLineAsync("221 adios");
                    return;
                }
                if (orden == "DATA")
                {
                    await escritor.WriteLineAsync("354 termine con un punto");
                    var datos = new StringBuilder();
                    while (await lector.ReadLineAsync(_fin.Token) is { } l && l != ".")
                        datos.AppendLine(l);
                    Recibidos.Enqueue((de, [.. para], datos.ToString()));
                    para.Clear();
                }
                else if (orden == "MAIL")
                    de = Direccion(linea);
                else if (orden == "RCPT")
                    para.Add(Direccion(linea));
                await escritor.WriteLineAsync("250 ok");
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException) { }
    }

    private static string Direccion(string linea) => linea[(linea.IndexOf('<') + 1)..linea.IndexOf('>')];

    public void Dispose()
    {
        _fin.Cancel();
        _escucha.Stop();
    }
}
