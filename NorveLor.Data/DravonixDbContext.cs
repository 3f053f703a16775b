/*
 * Defines one Entity Framework Core model of four tables (rules, processed spools, their documents
 * and recipient lists) and two sealed contexts, one per database provider, that share it. Both
 * subclasses inherit the same OnModelCreating, so key lengths and indexes match on SQLite and SQL
 * Server and rows can be copied between them table by table. Giving each provider its own context
 * type lets design-time tools build and keep migrations separately for each.
 */
using Microsoft.EntityFrameworkCore;

namespace NorveLor.Data;

/// <summary>
/// Modelo común a SQLite y SQL Server.
/// </summary>
public abstract class DravonixDbContext : DbContext
{
    /// <summary>
    /// Takes untyped options so each subclass can pass its own typed DbContextOptions through to
    /// DbContext.
    /// </summary>
    protected DravonixDbContext(DbContextOptions options) : base(options) { }

    public DbSet<ReglaFila> Reglas => Set<ReglaFila>();
    public DbSet<SpoolProcesadoFila> SpoolsProcesados => Set<SpoolProcesadoFila>();
    public DbSet<DocumentoFila> Documentos => Set<DocumentoFila>();
    public DbSet<DestinatarioFila> Destinatarios => Set<DestinatarioFila>();

    protected override void OnModelCreating(ModelBuilder mb)
    {
        mb.Entity<ReglaFila>(e =>
        {
            e.ToTable("Reglas");
            e.HasKey(x => x.Id);
            // The copy in MigradorBaseDatos keeps this key unchanged, unlike the numeric Id of
            // Documentos and Destinatarios.
            e.Property(x => x.Id).HasMaxLength(40);
            e.Property(x => x.Nombre).HasMaxLength(150).IsRequired();
            e.Property(x => x.Definicion).IsRequired();
            e.HasIndex(x => x.Prioridad);
        });

        mb.Entity<SpoolProcesadoFila>(e =>
        {
            e.ToTable("SpoolsProcesados");
            // The spool's Huella string is its primary key and also the value its documents point
            // to, so the copy keeps it unchanged.
            e.HasKey(x => x.Huella);
            e.Property(x => x.Huella).HasMaxLength(120);
            e.Property(x => x.Trabajo).HasMaxLength(28);
            e.Property(x => x.NombreSpool).HasMaxLength(10);
            e.Property(x => x.Cola).HasMaxLength(10);
            e.Property(x => x.BibliotecaCola).HasMaxLength(10);
            e.Property(x => x.Usuario).HasMaxLength(10);
            e.Property(x => x.DatosUsuario).HasMaxLength(10);
            e.Property(x => x.DatosDefinidos).HasMaxLength(255);
            e.Property(x => x.TipoFormulario).HasMaxLength(10);
            e.Property(x => x.Regla).HasMaxLength(150);
            e.HasIndex(x => x.Inicio);
            // Deleting a spool row deletes its documents too; Documentos has no navigation back,
            // only the Huella foreign key.
            e.HasMany(x => x.Documentos).WithOne().HasForeignKey(d => d.Huella)
             .OnDelete(DeleteBehavior.Cascade);
        });

        mb.Entity<DocumentoFila>(e =>
        {
            e.ToTable("Documentos");
            e.HasKey(x => x.Id);
            e.Property(x => x.Huella).HasMaxLength(120);
            e.Property(x => x.Clave).HasMaxLength(60);
            e.Property(x => x.Destinatarios).HasMaxLength(1000);
            e.Property(x => x.Estado).HasMaxLength(20);
            e.Property(x => x.Error).HasMaxLength(1000);
            e.Property(x => x.RutaArchivo).HasMaxLength(500);
            // Not unique, so the database does not stop several documents of one spool from
            // sharing a Clave.
            e.HasIndex(x => new { x.Huella, x.Clave });
            e.HasIndex(x => x.Estado);
        });

        mb.Entity<DestinatarioFila>(e =>
        {
            e.ToTable("Destinatarios");
            e.HasKey(x => x.Id);
            e.Property(x => x.Tipo).HasMaxLength(20);
            e.Property(x => x.Clave).HasMaxLength(30);
            e.Property(x => x.Correos).HasMaxLength(1000);
            // Each (Tipo, Clave) pair may appear only once; inserting a duplicate fails in the
            // database.
            e.HasIndex(x => new { x.Tipo, x.Clave }).IsUnique();
        });
    }
}

/// <summary>Base de datos SQLite (archivo local, esquema SQLite).</summary>
public sealed class SqliteDravonixDbContext : DravonixDbContext
{
    public SqliteDravonixDbContext(DbContextOptions<SqliteDravonixDbContext> options) : base(options) { }
}

/// <summary>Base de datos SQL Server (esquema SQL Server).</summary>
public sealed class SqlServerDravonixDbContext : DravonixDbContext
{
    public SqlServerDravonixDbContext(DbContextOptions<SqlServerDravonixDbContext> options) : base(options) { }
}
