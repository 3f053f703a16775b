/*
 * Holds the settings for an IBM i connection and opens it. The `Controlador` setting chooses
 * between an ODBC connection and a SharpSeries `Db2Connection`, and the connection string is built
 * to match that choice. A non-blank `ConnectionString` replaces the generated one, and
 * `OpcionesAdicionales` is appended verbatim after a trailing semicolon. `Txt` wraps a column in a
 * CCSID-aware cast only on the Db2 path.
 */
using System.Data.Common;
using System.Data.Odbc;
using System.Text.Json.Serialization;
using SharpSeries.Data;

namespace NorveLor.Infrastructure.Ibmi;

public sealed class IbmiOptions
{
    public string Nombre { get; set; } = "AS400-PROD";
    public string Sistema { get; set; } = "";
    public int Puerto { get; set; } = 8471;
    public string Usuario { get; set; } = "";
    public string Clave { get; set; } = "";
    public string Controlador { get; set; } = "Integrado";
    public int Ccsid { get; set; } = 37;
    public string Driver { get; set; } = "IBM i Access ODBC Driver";
    public string OpcionesAdicionales { get; set; } = "";
    /// <summary>Cadena completa; si viene, ignora Sistema/Usuario/Clave/Controlador.</summary>
    public string ConnectionString { get; set; } = "";
    /// <summary>Función de lectura del spool sin parsear.</summary>
    public string FuncionDatosSpool { get; set; } = "SYSTOOLS.SPOOLED_FILE_DATA";

    /// <summary>
    /// The comparison ignores case, and any value other than "Odbc" selects the Db2 client.
    /// </summary>
    [JsonIgnore] public bool UsaOdbc => Controlador.Equals("Odbc", StringComparison.OrdinalIgnoreCase);

    [JsonIgnore]
    public string CadenaEfectiva => !string.IsNullOrWhiteSpace(ConnectionString) ? ConnectionString
        : UsaOdbc
            ? $"Driver={{{Driver}}};System={Sistema};Uid={Usuario};Pwd={Clave};NAM=1;{OpcionesAdicionales}"
            : $"Server={Sistema};User ID={Usuario};Password={Clave};Naming=SQL;CCSID={Ccsid};{OpcionesAdicionales}";

    /// <summary>CHAR→varchar usando el CCSID configurado.</summary>
    public string Txt(string columna, int largo)
        => UsaOdbc ? columna : $"CAST({columna} AS VARCHAR({largo}) CCSID {Ccsid})";

    public async Task<DbConnection> AbrirAsync(CancellationToken ct)
    {
        DbConnection cn = UsaOdbc ? new OdbcConnection(CadenaEfectiva) : new Db2Connection(CadenaEfectiva);
        // If opening fails, the connection is disposed before rethrowing, so the caller receives
        // only an open connection, which it must dispose.
        try { await cn.OpenAsync(ct); return cn; }
        catch { await cn.DisposeAsync(); throw; }
    }
}
