/*
 * Stores classification rules as rows whose name, priority and active flag sit in columns, while
 * the whole rule is also serialized as JSON. Reads order the rows by priority, rebuild each rule
 * from its JSON, then overwrite the column-backed fields from the columns. Saving inserts or
 * updates by the rule's Id.
 */
using Microsoft.EntityFrameworkCore;
using NorveLor.Core.Abstracciones;
using NorveLor.Core.Modelos;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorveLor.Data;

/// <summary>Reglas de clasificación guardadas en la base, con su definición serializada en JSON.</summary>
public sealed class EfReglaRepository : IReglaRepository
{
    /// <summary>
    /// Web defaults (camelCase names, case-insensitive reading) plus enums written as their names.
    /// These options are used both to write and to read Definicion.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() }
    };

    private ConexionActual _conexion;

    public EfReglaRepository(ConexionActual conexion)
    {
        _conexion = conexion;
    }

    /// <summary>
    /// Loads every rule and filters in memory, keeping the priority order from ObtenerTodasAsync.
    /// </summary>
    public async Task<IReadOnlyList<Regla>> ObtenerActivasAsync(CancellationToken ct) =>
        (await ObtenerTodasAsync(ct)).Where(r => r.Activa).ToList();

    public async Task<IReadOnlyList<Regla>> ObtenerTodasAsync(CancellationToken ct)
    {
        await using var db = _conexion.CrearContexto();
        var filas = await db.Reglas.AsNoTracking().OrderBy(r => r.Prioridad).ToListAsync(ct);
        return filas.Select(AModelo).ToList();
    }

    public async Task GuardarAsync(Regla regla, CancellationToken ct)
    {
        await using var db = _conexion.CrearContexto();
        // FindAsync looks up by primary key. An unknown Id creates a new row; otherwise the
        // existing row is updated in place.
        var fila = await db.Reglas.FindAsync(new object[] { regla.Id }, ct);
        if (fila is null)
        {
            fila = new ReglaFila { Id = regla.Id };
            db.Reglas.Add(fila);
        }
        fila.Nombre = regla.Nombre;
        fila.Prioridad = regla.Prioridad;
        fila.Activa = regla.Activa;
        fila.Definicion = JsonSerializer.Serialize(regla, Json);
        // Local time, not UTC.
        fila.ModificadaEn = DateTime.Now;
        await db.SaveChangesAsync(ct);
    }

    public async Task EliminarAsync(string id, CancellationToken ct)
    {
        await using var db = _conexion.CrearContexto();
        await db.Reglas.Where(r => r.Id == id).ExecuteDeleteAsync(ct);
    }

    public async Task<bool> HayReglasAsync(CancellationToken ct)
    {
        await using var db = _conexion.CrearContexto();
        return await db.Reglas.AnyAsync(ct);
    }

    private static Regla AModelo(ReglaFila f)
    {
        // La definición lleva Id/Nombre/Prioridad/Activa dentro del mismo JSON; se reponen de las columnas.
        var r = JsonSerializer.Deserialize<Regla>(f.Definicion, Json) ?? new Regla();
        r.Id = f.Id;
        r.Nombre = f.Nombre;
        r.Prioridad = f.Prioridad;
        r.Activa = f.Activa;
        return r;
    }
}
