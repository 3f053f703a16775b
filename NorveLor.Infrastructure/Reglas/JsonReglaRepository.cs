/*
 * Reads rules from a JSON file using web defaults and string-named enums. The full list is sorted
 * by `Prioridad`, and the active subset is filtered from it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using NorveLor.Core.Abstracciones;
using NorveLor.Core.Modelos;

namespace NorveLor.Infrastructure.Reglas;

public sealed class JsonReglaRepository : IReglaRepository
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _ruta;

    public JsonReglaRepository(string ruta) => _ruta = ruta;

    public async Task<IReadOnlyList<Regla>> ObtenerActivasAsync(CancellationToken ct)
        => (await ObtenerTodasAsync(ct)).Where(r => r.Activa).ToList();

    public async Task<IReadOnlyList<Regla>> ObtenerTodasAsync(CancellationToken ct)
    {
        // A missing file yields an empty list instead of an error. The file is reread on every
        // call.
        if (!File.Exists(_ruta)) return [];
        await using var archivo = File.OpenRead(_ruta);
        // A JSON null document becomes an empty list.
        var lista = await JsonSerializer.DeserializeAsync<List<Regla>>(archivo, Json, ct) ?? [];
        // `OrderBy` is stable, so rules with equal priority keep their file order.
        return lista.OrderBy(r => r.Prioridad).ToList();
    }
}
