using Microsoft.Extensions.Options;
using NorveLor.Core.Abstracciones;
using NorveLor.Core.Modelos;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;

namespace NorveLor.Infrastructure.Ibmi;

/// <summary>Lo que está en la sección Directorio de appsettings.json (compartido por todas las reglas).</summary>
public sealed class DirectorioOptions
{
    /// <summary>
    /// Named connection strings, matched case-insensitively; a rule's Conexion picks one of them.
    /// </summary>
    public Dictionary<string, string> Conexiones { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>Resuelve destinatarios por SQL o desde el directorio de correos.</summary>
public sealed class SqlRecipientResolver : IRecipientResolver
{
    private IOptions<DirectorioOptions> _opciones;
    private IOptions<IbmiOptions> _ibmi;
    private IDirectorioCorreos _directorio;
    private const int TamanoBloque = 500;

    public SqlRecipientResolver(IOptions<DirectorioOptions> opciones, IOptions<IbmiOptions> ibmi,
        IDirectorioCorreos directorio)
    { _opciones = opciones; _ibmi = ibmi; _directorio = directorio; }

    /// <summary>
    /// Maps each key to its addresses. The directory methods delegate, BuscarEnTabla runs the rule's query in
    /// blocks, and any other method returns an empty map.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, IReadOnlyList<string>>> ResolverAsync(
        DestinatarioRegla cfg, IReadOnlyCollection<string> claves, CancellationToken ct)
    {
        var d = _opciones.Value;

        switch (cfg.Metodo)
        {
            case MetodoDestinatario.BuscarEnDirectorio:
                return await DesdeDirectorioAsync(TipoDirectorio.Cliente, claves, ct);
            case MetodoDestinatario.UsuarioAs400:
                return await DesdeDirectorioAsync(TipoDirectorio.UsuarioAs400, claves, ct);
            case MetodoDestinatario.PorCola:
                return await DesdeDirectorioAsync(TipoDirectorio.Cola, claves, ct);
            case MetodoDestinatario.BuscarEnTabla:
                break;
            default:
                return new Dictionary<string, IReadOnlyList<string>>();
        }

        // The query must contain @claves (any case) because the quoted key list is spliced into
        // its text.
        if (string.IsNullOrWhiteSpace(cfg.ConsultaSql) || !cfg.ConsultaSql.Contains("@claves", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("La consulta de destinatarios debe incluir @claves.");

        var resultado = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        // A name found in the Directorio section gets a new ODBC connection; a null or unknown name
        // falls back to the IBM i connection.
        await using DbConnection cn = cfg.Conexion != null && d.Conexiones.TryGetValue(cfg.Conexion, out var cs)
            ? new OdbcConnection(cs)
            : await _ibmi.Value.AbrirAsync(ct);

        // The IBM i connection may already be open, so it is opened only when it is not.
        if (cn.State != ConnectionState.Open) await cn.OpenAsync(ct);

        // Keys go in blocks of 500 to bound the list size; 1,200 keys run three queries (500, 500,
        // 200).
        foreach (var bloque in claves.Chunk(TamanoBloque))
        {
            var lista = string.Join(",", bloque.Select(IbmiSpoolSource.Literal));
            await using DbCommand cmd = cn.CreateCommand();
            var sql = cfg.ConsultaSql!.Replace("@claves", lista, StringComparison.OrdinalIgnoreCase);
            // Alias robusto (compatible con más DB2 for i / ODBC, antes de SQL)
            cmd.CommandText = cn is OdbcConnection
                ? sql
                : $"SELECT {_ibmi.Value.Txt("T.C1", 60)}, {_ibmi.Value.Txt("T.C2", 500)} FROM ({sql}) AS T (C1, C2)";

            await using var rd = await cmd.ExecuteReaderAsync(ct);
            while (await rd.ReadAsync(ct))
            {
                // Rows with a null key or a null address column are skipped.
                if (rd.IsDBNull(0) || rd.IsDBNull(1)) continue;
                var clave = Convert.ToString(rd.GetValue(0))!.Trim();
                // One cell can hold several addresses split on ';' or ','; "a@x; b@x," yields two.
                var correos = Convert.ToString(rd.GetValue(1))!
                    .Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

                // Keys are trimmed and compared case-insensitively, so rows from different blocks
                // merge; repeated addresses are kept.
                if (!resultado.TryGetValue(clave, out var correosClave))
                    resultado[clave] = correosClave = [];
                correosClave.AddRange(correos);
            }
        }
        // Keys that returned no rows are absent from the result.
        return resultado.ToDictionary(k => k.Key, v => (IReadOnlyList<string>)v.Value, StringComparer.OrdinalIgnoreCase);
    }

    private Task<IReadOnlyDictionary<string, IReadOnlyList<string>>> DesdeDirectorioAsync(
        TipoDirectorio tipo, IReadOnlyCollection<string> claves, CancellationToken ct)
    {
        return _directorio.BuscarVariosAsync(tipo, claves, ct);
    }

}
