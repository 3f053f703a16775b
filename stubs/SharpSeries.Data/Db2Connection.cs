// Stand-in for the SharpSeries.Data IBM i (DB2 for i) driver, which is not served here. The IBM i
// itself is stood in for by a PostgreSQL database (stubs/ibmi/ibmi.sql, started by
// stubs/ibmi/iniciar.sh), and this Db2Connection hands every call on to Npgsql.
//
// Connection string: the one IbmiOptions builds, "Server=..;User ID=..;Password=..;Naming=SQL;
// CCSID=..;<extra options>". Server -> Host, User ID -> Username (lower case: an IBM i user
// profile is case-insensitive and the service sends it upper-cased), Password -> Password; of the
// extra options only Port and Database are passed on (e.g. "Port=5433;Database=ibmi");
// every other keyword (Naming, CCSID, ...) belongs to the IBM i and is dropped.
//
// Command text is passed on as written except for what PostgreSQL cannot read:
// "CAST(x AS VARCHAR(n) CCSID nnn)" loses the CCSID clause, and "TABLE(f(...))" becomes "f(...)".
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;

namespace SharpSeries.Data;

public sealed class Db2Connection : DbConnection
{
    private static readonly string[] _opcionesPostgres = ["Port", "Database"];
    private readonly NpgsqlConnection _npgsql = new();
    private string _cadena = "";

    public Db2Connection(string connectionString) => ConnectionString = connectionString;

    [AllowNull]
    public override string ConnectionString
    {
        get => _cadena;
        set
        {
            _cadena = value ?? "";
            var ibmi = new DbConnectionStringBuilder { ConnectionString = _cadena };
            var pg = new NpgsqlConnectionStringBuilder();
            if (ibmi.TryGetValue("Server", out var host)) pg.Host = Convert.ToString(host);
            if (ibmi.TryGetValue("User ID", out var usuario)) pg.Username = Convert.ToString(usuario)?.ToLowerInvariant();
            if (ibmi.TryGetValue("Password", out var clave)) pg.Password = Convert.ToString(clave);
            foreach (string clavePg in _opcionesPostgres)
                if (ibmi.TryGetValue(clavePg, out var valor)) pg[clavePg] = valor;
            _npgsql.ConnectionString = pg.ConnectionString;
        }
    }

    public override string Database => _npgsql.Database;
    public override string DataSource => _npgsql.DataSource;
    public override string ServerVersion => _npgsql.ServerVersion;
    public override ConnectionState State => _npgsql.State;

    public override void Open() => _npgsql.Open();
    public override Task OpenAsync(CancellationToken cancellationToken) => _npgsql.OpenAsync(cancellationToken);
    public override void Close() => _npgsql.Close();
    public override void ChangeDatabase(string databaseName) => _npgsql.ChangeDatabase(databaseName);

    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        => _npgsql.BeginTransaction(isolationLevel);

    protected override DbCommand CreateDbCommand() => new Db2Command(this, _npgsql.CreateCommand());

    protected override void Dispose(bool disposing)
    {
        if (disposing) _npgsql.Dispose();
        base.Dispose(disposing);
    }

    public override async ValueTask DisposeAsync()
    {
        await _npgsql.DisposeAsync();
        await base.DisposeAsync();
    }
}

internal sealed partial class Db2Command(Db2Connection connection, NpgsqlCommand npgsql) : DbCommand
{
    private DbConnection? _connection = connection;
    private string _texto = "";

    [AllowNull]
    public override string CommandText
    {
        get => _texto;
        set { _texto = value ?? ""; npgsql.CommandText = ToPostgres(_texto); }
    }

    public override int CommandTimeout { get => npgsql.CommandTimeout; set => npgsql.CommandTimeout = value; }
    public override CommandType CommandType { get => npgsql.CommandType; set => npgsql.CommandType = value; }
    public override bool DesignTimeVisible { get; set; }
    public override UpdateRowSource UpdatedRowSource { get => npgsql.UpdatedRowSource; set => npgsql.UpdatedRowSource = value; }
    protected override DbConnection? DbConnection { get => _connection; set => throw new NotSupportedException(); }
    protected override DbParameterCollection DbParameterCollection => npgsql.Parameters;
    protected override DbTransaction? DbTransaction
    {
        get => npgsql.Transaction;
        set => npgsql.Transaction = (NpgsqlTransaction?)value;
    }

    public override void Cancel() => npgsql.Cancel();
    public override void Prepare() => npgsql.Prepare();
    protected override DbParameter CreateDbParameter() => npgsql.CreateParameter();

    public override int ExecuteNonQuery() => npgsql.ExecuteNonQuery();
    public override object? ExecuteScalar() => npgsql.ExecuteScalar();
    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => npgsql.ExecuteReader(behavior);

    public override Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken)
        => npgsql.ExecuteNonQueryAsync(cancellationToken);
    public override Task<object?> ExecuteScalarAsync(CancellationToken cancellationToken)
        => npgsql.ExecuteScalarAsync(cancellationToken);
    protected override async Task<DbDataReader> ExecuteDbDataReaderAsync(
        CommandBehavior behavior, CancellationToken cancellationToken)
        => await npgsql.ExecuteReaderAsync(behavior, cancellationToken);

    protected override void Dispose(bool disposing)
    {
        if (disposing) npgsql.Dispose();
        base.Dispose(disposing);
    }

    public override async ValueTask DisposeAsync()
    {
        await npgsql.DisposeAsync();
        await base.DisposeAsync();
    }

    // At the current position: a CCSID clause that closes a CAST, or "TABLE(" (not part of a longer name).
    [GeneratedRegex(@"\G(?:\s+CCSID\s+\d+(?=\s*\))|(?<tabla>(?<![\w$#@])TABLE\s*\())", RegexOptions.IgnoreCase)]
    private static partial Regex Pieza();

    /// <summary>
    /// Drops the CCSID clauses and each TABLE( together with its closing parenthesis, outside
    /// quoted literals and names; everything else stays as written.
    /// </summary>
    internal static string ToPostgres(string sql)
    {
        var sb = new StringBuilder(sql.Length);
        var quitarCierre = new Stack<bool>();
        int i = 0;
        while (i < sql.Length)
        {
            char c = sql[i];
            if (c is '\'' or '"')
            {
                int fin = sql.IndexOf(c, i + 1);
                fin = fin < 0 ? sql.Length : fin + 1;
                sb.Append(sql, i, fin - i);
                i = fin;
                continue;
            }
            var m = Pieza().Match(sql, i);
            if (m.Success)
            {
                if (m.Groups["tabla"].Success) quitarCierre.Push(true);
                i += m.Length;
                continue;
            }
            if (c == '(') quitarCierre.Push(false);
            else if (c == ')' && quitarCierre.TryPop(out bool quitar) && quitar) { i++; continue; }
            sb.Append(c);
            i++;
        }
        return sb.ToString();
    }
}
