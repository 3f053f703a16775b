namespace NorveLor.Data;

using Microsoft.EntityFrameworkCore;
using NorveLor.Core.Abstracciones;

/// <summary>Directorio de correos por tipo y clave, guardado en la base (EF).</summary>
public sealed class EfDirectorioCorreos : IDirectorioCorreos
{
    private readonly ConexionActual _conexion;

    public EfDirectorioCorreos(ConexionActual conexion) => _conexion = conexion;

    /// <summary>Correos de una clave; vacío si no está en el directorio.</summary>
    public async Task<IReadOnlyList<string>> BuscarAsync(
            TipoDirectorio tipo, string clave, CancellationToken ct)
    {
        await using DravonixDbContext db = _conexion.CrearContexto();
        string t = tipo.ToString();
        // Keys are stored trimmed and upper-cased by GuardarAsync, so lookups must normalize the
        // same way or nothing matches.
        string c = clave.Trim().ToUpper();
        DestinatarioFila? fila = await db.Destinatarios.AsNoTracking()
            .FirstOrDefaultAsync(d => d.Tipo == t && d.Clave == c, ct);
        // A missing row yields an empty list. "a@x; ;b@x" gives two addresses.
        return fila is null ? []
            : fila.Correos.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>Busca muchas claves a la vez, una consulta por bloque: las claves de un spool entero
    /// no pueden costar una consulta por documento.</summary>
    public async Task<IReadOnlyDictionary<string, IReadOnlyList<string>>> BuscarVariosAsync(
        TipoDirectorio tipo, IReadOnlyCollection<string> claves, CancellationToken ct)
    {
        Dictionary<string, IReadOnlyList<string>> res = [];
        if (claves.Count == 0)
            return res;
        await using DravonixDbContext db = _conexion.CrearContexto();
        string t = tipo.ToString();
        string[] mayus = [.. claves.Select(c => c.Trim().ToUpper())];
        // SQL IN, de a 500 claves por consulta.
        for (int i = 0; i < mayus.Length; i += 500)
        {
            // Each batch of up to 500 keys is its own query, so 1200 keys take three round trips.
            string[] lote = [.. mayus.Skip(i).Take(500)];
            List<DestinatarioFila> filas = await db.Destinatarios.AsNoTracking()
                .Where(d => d.Tipo == t && lote.Contains(d.Clave)).ToListAsync(ct);
            // Keys come back as stored, trimmed and upper-cased, and keys with no row are simply
            // absent.
            foreach (DestinatarioFila f in filas)
                res[f.Clave] = f.Correos.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
        return res;
    }

    /// <summary>Entradas del directorio, filtradas por tipo y por texto en la clave o los correos.</summary>
    public async Task<IReadOnlyList<DestinatarioFila>> ListarAsync(string? tipo, string? texto, CancellationToken ct)
    {
        await using DravonixDbContext db = _conexion.CrearContexto();
        IQueryable<DestinatarioFila> q = db.Destinatarios.AsNoTracking();
        if (!string.IsNullOrWhiteSpace(tipo))
            q = q.Where(d => d.Tipo == tipo);
        if (!string.IsNullOrWhiteSpace(texto))
            q = q.Where(d => d.Clave.Contains(texto.ToUpper()) || d.Correos.Contains(texto));
        return await q.OrderBy(d => d.Tipo).ThenBy(d => d.Clave).Take(2000).ToListAsync(ct);
    }

    /// <summary>Borra una entrada por su id.</summary>
    public async Task EliminarAsync(long id, CancellationToken ct)
    {
        await using DravonixDbContext db = _conexion.CrearContexto();
        await db.Destinatarios.Where(d => d.Id == id).ExecuteDeleteAsync(ct);
    }

    /// <summary>Alta o modificación de una entrada por tipo y clave.</summary>
    public async Task GuardarAsync(TipoDirectorio tipo, string clave, string correos, CancellationToken ct)
    {
        await using DravonixDbContext db = _conexion.CrearContexto();
        string t = tipo.ToString();
        string c = clave.Trim().ToUpper();
        // Tracked query, unlike the lookups, so that setting Correos on an existing row is saved
        // as an update.
        DestinatarioFila? existente = await db.Destinatarios.FirstOrDefaultAsync(d => d.Tipo == t && d.Clave == c, ct);
        if (existente is null)
            db.Destinatarios.Add(existente = new DestinatarioFila { Tipo = t, Clave = c });
        // Replaces the whole stored list; the string is saved unsplit.
        existente.Correos = correos;
        await db.SaveChangesAsync(ct);
    }
}
