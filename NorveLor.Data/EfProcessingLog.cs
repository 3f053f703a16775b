/*
 * Records each processed spool, keyed by its fingerprint, together with its documents, and reads
 * those records back for listing, lookup, editing and search. Every method opens its own context
 * from the shared connection and disposes it before returning, so no tracked state survives
 * between calls. RegistrarAsync replaces any earlier record with the same fingerprint.
 * RecientesAsync rebuilds model objects from the stored rows, while the other methods return or
 * change the rows directly.
 */
using Microsoft.EntityFrameworkCore;
using NorveLor.Core.Abstracciones;
using NorveLor.Core.Modelos;

namespace NorveLor.Data;

/// <summary>Registro de los spools procesados y de sus documentos en la base.</summary>
public sealed class EfProcessingLog : IProcessingLog
{
    private ConexionActual _conexion;

    public EfProcessingLog(ConexionActual conexion)
    {
        _conexion = conexion;
    }

    public async Task<bool> YaProcesadoAsync(string huella, CancellationToken ct)
    {
        await using var db = _conexion.CrearContexto();
        return await db.SpoolsProcesados.AnyAsync(s => s.Huella == huella, ct);
    }

    public async Task RegistrarAsync(ResultadoSpool r, CancellationToken ct)
    {
        await using var db = _conexion.CrearContexto();

        // Si el spool ya estaba, se limpia antes (los documentos suyos caen por la cascada).
        var previo = await db.SpoolsProcesados
            .Include(s => s.Documentos)
            .FirstOrDefaultAsync(s => s.Huella == r.Spool.Huella, ct);
        if (previo is not null)
        {
            db.SpoolsProcesados.Remove(previo);
            await db.SaveChangesAsync(ct);
            // Detaches the deleted entities so that the new row added next with the same
            // fingerprint starts from an empty change tracker.
            db.ChangeTracker.Clear();
        }

        var s = r.Spool;
        // Documents are stored flattened: only the page count is kept, and recipients are joined
        // with ';'. The spool error is cut to 4000 characters and each document's recipients and
        // error to 1000, so a 4005-character error keeps its first 4000.
        db.SpoolsProcesados.Add(new SpoolProcesadoFila
        {
            Huella = s.Huella,
            Trabajo = s.JobName,
            NombreSpool = s.SpoolName,
            NumeroSpool = s.FileNumber,
            Cola = s.OutputQueue,
            BibliotecaCola = s.OutputQueueLibrary,
            Usuario = s.User,
            DatosUsuario = s.UserData,
            DatosDefinidos = s.UserDefinedData,
            TipoFormulario = s.FormType,
            TotalPaginas = s.TotalPages,
            CreadoEnAs400 = s.CreatedAt,
            Regla = r.Regla,
            Inicio = r.Inicio,
            Fin = r.Fin,
            Error = Recortar(r.Error, 4000),
            Documentos = r.Documentos.Select(d => new DocumentoFila
            {
                Clave = d.Clave,
                Paginas = d.Paginas.Count,
                Destinatarios = Recortar(string.Join(";", d.Destinatarios), 1000),
                Estado = d.Estado.ToString(),
                Error = Recortar(d.Error, 1000),
                RutaArchivo = d.RutaArchivo
            }).ToList()
        });

        await db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<ResultadoSpool>> RecientesAsync(int cantidad, CancellationToken ct)
    {
        await using var db = _conexion.CrearContexto();
        // Returns the newest spools first by start time, at most cantidad of them. AsSplitQuery
        // loads the documents in a separate query instead of one joined result.
        var filas = await db.SpoolsProcesados
            .AsNoTracking()
            .Include(s => s.Documentos)
            .OrderByDescending(s => s.Inicio)
            .Take(cantidad)
            .AsSplitQuery()
            .ToListAsync(ct);

        return filas.Select(f =>
        {
            var entry = new SpoolEntry(f.Trabajo, f.NombreSpool, f.NumeroSpool, f.Cola, f.BibliotecaCola,
                f.Usuario, f.DatosUsuario, f.DatosDefinidos, f.TipoFormulario, f.TotalPaginas,
                f.CreadoEnAs400, "");
            var r = new ResultadoSpool
            {
                Spool = entry,
                Regla = f.Regla,
                Inicio = f.Inicio,
                Fin = f.Fin,
                Error = f.Error
            };
            foreach (var d in f.Documentos)
            {
                // Pages were saved only as a count, so rebuilt documents carry an empty page list.
                var doc = new SpoolDocument(d.Clave, Array.Empty<SpoolPage>()) { Error = d.Error, RutaArchivo = d.RutaArchivo };
                // A stored state that matches no EstadoDocumento name falls back to the enum's
                // default value instead of throwing.
                doc.Estado = Enum.TryParse<EstadoDocumento>(d.Estado, out var e) ? e : default;
                // Empty entries are dropped, so an empty column yields no recipients and "a;b"
                // yields two.
                doc.Destinatarios.AddRange(d.Destinatarios.Split(';', StringSplitOptions.RemoveEmptyEntries));
                r.Documentos.Add(doc);
            }
            return r;
        }).ToList();
    }

    public async Task<SpoolProcesadoFila?> SpoolAsync(string huella, CancellationToken ct)
    {
        await using var db = _conexion.CrearContexto();
        return await db.SpoolsProcesados.AsNoTracking().Include(s => s.Documentos)
            .FirstOrDefaultAsync(s => s.Huella == huella, ct);
    }

    public async Task<DocumentoFila?> DocumentoAsync(long id, CancellationToken ct)
    {
        await using var db = _conexion.CrearContexto();
        return await db.Documentos.AsNoTracking().FirstOrDefaultAsync(d => d.Id == id, ct);
    }

    public async Task ActualizarDocumentoAsync(long id, string estado, string? error, string? destinatarios, CancellationToken ct)
    {
        await using var db = _conexion.CrearContexto();
        // FirstAsync throws when no document has this id. The error is always overwritten, so
        // passing null clears it, while recipients change only when given.
        var fila = await db.Documentos.FirstAsync(x => x.Id == id, ct);
        fila.Estado = estado;
        fila.Error = Recortar(error, 1000);
        if (destinatarios is not null) fila.Destinatarios = Recortar(destinatarios, 1000)!;
        await db.SaveChangesAsync(ct);
    }

    public async Task EliminarAsync(string huella, CancellationToken ct)
    {
        await using var db = _conexion.CrearContexto();
        // Both deletes run straight in the database without loading rows. Documents go first so
        // that none are left referring to the spool being removed.
        await db.Documentos.Where(d => d.Huella == huella).ExecuteDeleteAsync(ct);
        await db.SpoolsProcesados.Where(s => s.Huella == huella).ExecuteDeleteAsync(ct);
    }

    public async Task<IReadOnlyList<(DocumentoFila Documento, string NombreSpool, DateTime Inicio)>> BuscarAsync(
        string? texto, DateTime? desde, DateTime? hasta, CancellationToken ct)
    {
        await using var db = _conexion.CrearContexto();
        var q = from d in db.Documentos.AsNoTracking()
                join s in db.SpoolsProcesados.AsNoTracking() on d.Huella equals s.Huella
                select new { d, s.NombreSpool, s.Inicio };

        if (desde.HasValue) q = q.Where(x => x.Inicio >= desde.Value);
        // The upper bound covers the whole day of hasta: any time on that day becomes midnight of
        // the next day, compared with '<'.
        if (hasta.HasValue) q = q.Where(x => x.Inicio < hasta.Value.Date.AddDays(1));
        if (!string.IsNullOrWhiteSpace(texto))
        {
            var t = texto.Trim();
            // The trimmed text is matched as typed against the document key and recipients, and in
            // upper case against the spool name.
            q = q.Where(x => x.d.Clave.Contains(t) || x.d.Destinatarios.Contains(t) || x.NombreSpool.Contains(t.ToUpper()));
        }
        // Only the 500 most recent matches are returned.
        var filas = await q.OrderByDescending(x => x.Inicio).Take(500).ToListAsync(ct);
        return filas.Select(x => (x.d, x.NombreSpool, x.Inicio)).ToList();
    }

    /// <summary>
    /// Null stays null, and only strings longer than max are cut to their first max characters.
    /// </summary>
    private static string? Recortar(string? texto, int max) =>
        texto is not null && texto.Length > max ? texto[..max] : texto;
}
