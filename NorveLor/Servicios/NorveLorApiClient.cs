/*
 * Wraps the service's HTTP API in typed async methods. Each public method builds a relative route,
 * escaping any text placed in the query, and hands it to a private helper or posts directly. The
 * helpers send on one of two HttpClient instances that share the address and key but differ in
 * timeout. Every response passes through Verificar before any JSON is read with the shared
 * enum-as-text options. Only GetAsync uses the 10-second client; every other call, including
 * streamed downloads, uses the 30-minute one.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorveLor.Core.Api;
using NorveLor.Core.Modelos;

namespace NorveLor.Servicios;

/// <summary>
/// Cliente HTTP de la API del servicio. La dirección del servicio y la clave se dan en el
/// constructor o en <see cref="Configurar"/>.
/// </summary>
public sealed class NorveLorApiClient
{
    /// <summary>Opciones para deserializar las respuestas: los enum llegan como texto.</summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Short-timeout client (10 s), used only by GetAsync for plain reads.
    /// </summary>
    private HttpClient _http;
    /// <summary>
    /// Con márgenes holgados, para las operaciones largas, como probar conexiones o bajar un ZIP
    /// completo.
    /// </summary>
    private HttpClient _lento;

    /// <summary>
    /// Builds both clients through Configurar, so construction and later reconfiguration follow one
    /// path.
    /// </summary>
    public NorveLorApiClient(string urlServicio, string? claveApi = null)
    {
        Configurar(urlServicio, claveApi);
    }

    /// <summary>Dirección en uso.</summary>
    public string UrlServicio => _http.BaseAddress!.ToString();

    /// <summary>Cambia la dirección del servicio y la clave usados a partir de ahora.</summary>
    public void Configurar(string url, string? claveApi)
    {
        // Both clients are rebuilt together so they never disagree on address or key. A call
        // already running keeps the instance it read from the field.
        _http = Crear(url, claveApi, TimeSpan.FromSeconds(10));
        _lento = Crear(url, claveApi, TimeSpan.FromMinutes(30));
    }

    // ------------------------------------------------------------------ estado

    public Task<EstadoServicioDto> EstadoAsync(CancellationToken ct = default)
        => GetAsync<EstadoServicioDto>("api/estado", ct);

    /// <summary>
    /// Pause and resume are POSTs with no body; they finish once Verificar accepts the status.
    /// </summary>
    public Task PausarAsync() => PostAsync("api/servicio/pausar");
    public Task ReanudarAsync() => PostAsync("api/servicio/reanudar");

    // ---------------------------------------------------------------- control

    public async Task<IReadOnlyList<SpoolResumenDto>> SpoolsAsync(CancellationToken ct = default)
        => await GetAsync<List<SpoolResumenDto>>("api/spools", ct) ?? [];

    /// <summary>
    /// The fingerprint is escaped because it travels in the query string; a value containing
    /// '&amp;' or spaces would otherwise split or corrupt the parameter.
    /// </summary>
    public Task<SpoolDetalleDto> DetalleAsync(string huella)
        => GetAsync<SpoolDetalleDto>($"api/spools/detalle?huella={Uri.EscapeDataString(huella)}");

    public Task ReprocesarAsync(string huella)
        => PostAsync($"api/spools/reprocesar?huella={Uri.EscapeDataString(huella)}");

    /// <summary>Descarga los PDF pendientes de un origen como ZIP; el llamador lo guarda donde quiera.</summary>
    public Task<Stream> PendientesZipAsync(string huella)
        => StreamAsync($"api/spools/pendientes.zip?huella={Uri.EscapeDataString(huella)}");

    /// <summary>Descarga el PDF de un documento, para bajarlo o reenviarlo.</summary>
    public Task<Stream> ArchivoDocumentoAsync(long id)
        => StreamAsync($"api/documentos/archivo?id={id}");

    /// <summary>Reenvía el PDF ya generado a otros correos.</summary>
    public Task ReenviarAsync(long id, string correos)
        => PostAsync($"api/documentos/reenviar?id={id}", new ReenvioDto(correos));

    // ------------------------------------------------------------ búsqueda en archivo

    public async Task<IReadOnlyList<ArchivoItemDto>> ArchivoAsync(
        string texto, DateTime? desde, DateTime? hasta)
    {
        // A null search text becomes an empty texto parameter, so the query always carries it.
        var ruta = $"api/archivo?texto={Uri.EscapeDataString(texto ?? "")}";
        // Each date bound is appended only when set, formatted as year-month-day with the time
        // dropped.
        if (desde.HasValue) ruta += $"&desde={desde:yyyy-MM-dd}";
        if (hasta.HasValue) ruta += $"&hasta={hasta:yyyy-MM-dd}";
        // A body that is the JSON literal null gives an empty list instead of null.
        return await GetAsync<List<ArchivoItemDto>>(ruta) ?? [];
    }

    // ----------------------------------------------------------------- reglas

    public async Task<IReadOnlyList<Regla>> ReglasAsync()
        => await GetAsync<List<Regla>>("api/reglas") ?? [];

    /// <summary>
    /// Rules are saved with PUT carrying the whole rule, and deleted with DELETE by escaped id on
    /// the same route.
    /// </summary>
    public Task GuardarReglaAsync(Regla r) => SendAsync(HttpMethod.Put, "api/reglas", r);

    public Task EliminarReglaAsync(string id)
        => SendAsync(HttpMethod.Delete, $"api/reglas?id={Uri.EscapeDataString(id)}");

    /// <summary>
    /// Posts the rule together with the sample text on the long-timeout client, then reads the
    /// preview with the shared options.
    /// </summary>
    public async Task<VistaPreviaDto> VistaPreviaAsync(Regla r, string texto)
    {
        var resp = await _lento.PostAsJsonAsync("api/reglas/vista-previa",
            new SolicitudVistaPrevia(r, texto), Json);
        await Verificar(resp);
        return (await resp.Content.ReadFromJsonAsync<VistaPreviaDto>(Json))!;
    }

    // ---------------------------------------------------------- destinatarios

    public async Task<IReadOnlyList<DestinatarioDto>> DestinatariosAsync(string tipo, string texto)
        => await GetAsync<List<DestinatarioDto>>($"api/destinatarios?tipo={Uri.EscapeDataString(tipo ?? "")}&texto={Uri.EscapeDataString(texto ?? "")}") ?? [];

    public Task GuardarDestinatarioAsync(DestinatarioDto d) => SendAsync(HttpMethod.Put, "api/destinatarios", d);

    public Task EliminarDestinatarioAsync(long id) => SendAsync(HttpMethod.Delete, $"api/destinatarios?id={id}");

    public async Task<string> ImportarClientesAsync(string csv)
    {
        // The CSV is sent as plain StringContent (text/plain, UTF-8), not as JSON.
        var resp = await _lento.PostAsync("api/destinatarios/importar", new StringContent(csv));
        await Verificar(resp);
        var r = await resp.Content.ReadFromJsonAsync<JsonElement>();
        // GetProperty is case-sensitive, so the reply must use exactly importados and ignorados; a
        // missing one throws KeyNotFoundException. For example, {"importados":12,"ignorados":3}
        // becomes "Importados: 12 · ignorados: 3".
        return $"Importados: {r.GetProperty("importados").GetInt32()} · ignorados: {r.GetProperty("ignorados").GetInt32()}";
    }

    // ----------------------------------------------------------- configuración

    public Task<ConfigAs400Dto> ConfigAs400Async() => GetAsync<ConfigAs400Dto>("api/configuracion/as400");

    public Task GuardarAs400Async(ConfigAs400Dto d) => SendAsync(HttpMethod.Put, "api/configuracion/as400", d);

    /// <summary>
    /// Test calls send the settings in the body and return a test result, so settings can be
    /// checked before GuardarAs400Async stores them.
    /// </summary>
    public Task<ResultadoPruebaDto> ProbarAs400Async(ConfigAs400Dto d)
        => PostLeerAsync<ResultadoPruebaDto>("api/configuracion/as400/probar", d);

    public Task<ConfigCorreoDto> ConfigCorreoAsync() => GetAsync<ConfigCorreoDto>("api/configuracion/correo");

    public Task GuardarCorreoAsync(ConfigCorreoDto d) => SendAsync(HttpMethod.Put, "api/configuracion/correo", d);

    /// <summary>
    /// The mail test packs the settings and the recipient address into one PruebaCorreoDto.
    /// </summary>
    public Task<ResultadoPruebaDto> ProbarCorreoAsync(ConfigCorreoDto d, string para)
        => PostLeerAsync<ResultadoPruebaDto>("api/configuracion/correo/probar", new PruebaCorreoDto(d, para));

    // ------------------------------------------------------ base de datos SQL

    public Task<BaseDatosActualDto> BaseDatosAsync(CancellationToken ct = default)
        => GetAsync<BaseDatosActualDto>("api/basedatos", ct);

    /// <summary>Verifica los parámetros sin tocar nada; prueba antes que el guardado.</summary>
    public async Task<ResultadoBaseDatosDto> ProbarBaseDatosAsync(SolicitudBaseDatos s)
        => (await PostLeerAsync<ResultadoBaseDatosDto>("api/basedatos/probar", s))!;

    /// <summary>Guarda los parámetros de la base de datos.</summary>
    public async Task<ResultadoBaseDatosDto> CambiarBaseDatosAsync(SolicitudBaseDatos s)
        => (await PostLeerAsync<ResultadoBaseDatosDto>("api/basedatos/cambiar", s))!;

    // ---------------------------------------------------------------- licencia

    public Task<LicenciaDto> LicenciaAsync()
        => GetAsync<LicenciaDto>("api/licencia");

    public Task<LicenciaDto> IniciarPruebaAsync(LicenciaPruebaDto d)
        => PostLeerAsync<LicenciaDto>("api/licencia/prueba", d)!;

    public Task<LicenciaDto> ActivarLicenciaAsync(LicenciaActivarDto d)
        => PostLeerAsync<LicenciaDto>("api/licencia/activar", d)!;

    /// <summary>
    /// Revalidate and release post an empty object, so the request still carries the JSON body
    /// "{}".
    /// </summary>
    public Task<LicenciaDto> RevalidarLicenciaAsync()
        => PostLeerAsync<LicenciaDto>("api/licencia/revalidar", new { })!;

    public Task<LicenciaDto> LiberarLicenciaAsync()
        => PostLeerAsync<LicenciaDto>("api/licencia/liberar", new { })!;

    // --------------------------------------------------------------- internos

    private async Task<T?> GetAsync<T>(string ruta, CancellationToken ct = default)
    {
        // The token is passed to both the request and the body read, so cancelling also stops a
        // slow read.
        var resp = await _http.GetAsync(ruta, ct);
        await Verificar(resp);
        return await resp.Content.ReadFromJsonAsync<T>(Json, ct);
    }

    private Task PostAsync(string ruta, object? cuerpo = null) => SendAsync(HttpMethod.Post, ruta, cuerpo);

    private async Task SendAsync(HttpMethod metodo, string ruta, object? cuerpo = null)
    {
        // The request message is disposed when the method ends. The body is serialized as its
        // runtime type, so anonymous or derived objects keep all their properties.
        using var req = new HttpRequestMessage(metodo, ruta);
        if (cuerpo is not null)
            req.Content = JsonContent.Create(cuerpo, cuerpo.GetType(), options: Json);
        var resp = await _lento.SendAsync(req);
        await Verificar(resp);
    }

    private async Task<T?> PostLeerAsync<T>(string ruta, object cuerpo)
    {
        var resp = await _lento.PostAsync(ruta, JsonContent.Create(cuerpo, cuerpo.GetType(), options: Json));
        await Verificar(resp);
        return await resp.Content.ReadFromJsonAsync<T>(Json);
    }

    private async Task<Stream> StreamAsync(string ruta)
    {
        // ResponseHeadersRead returns once the headers arrive, so a large ZIP streams to the
        // caller instead of being buffered. The caller disposes the returned stream.
        var resp = await _lento.GetAsync(ruta, HttpCompletionOption.ResponseHeadersRead);
        await Verificar(resp);
        return await resp.Content.ReadAsStreamAsync();
    }

    /// <summary>
    /// Turns any non-success status into an InvalidOperationException. A 401 gets a fixed hint
    /// about the key. Otherwise the message is the body's detail property if present, else the raw
    /// body, else "Error &lt;code&gt;".
    /// </summary>
    private static async Task Verificar(HttpResponseMessage resp)
    {
        if (resp.IsSuccessStatusCode)
            return;

        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            throw new InvalidOperationException("Clave de API incorrecta. Revísala en Configuración.");

        var cuerpo = await resp.Content.ReadAsStringAsync();
        try
        {
            // A body that is not JSON, or not a JSON object, makes this throw, and the empty catch
            // keeps the raw text. For example, a 500 with {"detail":"x"} throws with message x,
            // and a 404 with an empty body throws "Error 404".
            if (JsonSerializer.Deserialize<JsonElement>(cuerpo).TryGetProperty("detail", out var d))
                cuerpo = d.GetString() ?? cuerpo;
        }
        catch { }

        throw new InvalidOperationException(string.IsNullOrWhiteSpace(cuerpo) ? $"Error {(int)resp.StatusCode}" : cuerpo);
    }

    private static HttpClient Crear(string url, string? clave, TimeSpan limite)
    {
        var http = new HttpClient { BaseAddress = new Uri(url.EndsWith('/') ? url : url + "/"), Timeout = limite };
        // The key header is left out when the key is null or blank.
        if (!string.IsNullOrWhiteSpace(clave))
            http.DefaultRequestHeaders.Add("X-Api-Key", clave);
        return http;
    }
}
