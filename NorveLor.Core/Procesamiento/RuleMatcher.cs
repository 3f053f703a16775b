using NorveLor.Core.Modelos;

namespace NorveLor.Core.Procesamiento;

/// <summary>Elige la regla que corresponde a un spool.</summary>
public static class RuleMatcher
{
    /// <summary>
    /// The first active rule, in priority order, whose non-blank conditions all match without
    /// regard to case. NombreSpool may end in '*' to match a prefix.
    /// </summary>
    public static Regla? Buscar(SpoolEntry spool, IEnumerable<Regla> reglas) =>
        reglas.Where(r => r.Activa).OrderBy(r => r.Prioridad).FirstOrDefault(r =>
            Igual(r.Condiciones.Cola, spool.OutputQueue)
            && Igual(r.Condiciones.NombreSpool, spool.SpoolName)
            && Igual(r.Condiciones.Usuario, spool.User)
            && Igual(r.Condiciones.DatosUsuario, spool.UserData)
            && Igual(r.Condiciones.TipoFormulario, spool.FormType));

    private static bool Igual(string? condicion, string? valor)
    {
        if (string.IsNullOrWhiteSpace(condicion))
            return true;
        var c = condicion.Trim();
        var v = valor?.Trim() ?? "";
        return c.EndsWith('*')
            ? v.StartsWith(c[..^1], StringComparison.OrdinalIgnoreCase)
            : v.Equals(c, StringComparison.OrdinalIgnoreCase);
    }
}
