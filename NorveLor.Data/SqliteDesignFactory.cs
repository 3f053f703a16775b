/*
 * Design-time factories let EF Core tools, such as when adding migrations, build each provider's
 * context with a fixed connection string instead of the application's configuration.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace NorveLor.Data;

/// <summary>Cadenas por defecto de las fábricas de diseño.</summary>
public sealed class SqliteDesignFactory : IDesignTimeDbContextFactory<SqliteDravonixDbContext>
{
    public SqliteDravonixDbContext CreateDbContext(string[] args) =>
        new(new DbContextOptionsBuilder<SqliteDravonixDbContext>()
            .UseSqlite("Data Source=diseno.db").Options);
}

/// <summary>
/// Same for SQL Server, using Windows authentication on the local default instance.
/// </summary>
public sealed class SqlServerDesignFactory : IDesignTimeDbContextFactory<SqlServerDravonixDbContext>
{
    public SqlServerDravonixDbContext CreateDbContext(string[] args) =>
        new(new DbContextOptionsBuilder<SqlServerDravonixDbContext>()
            .UseSqlServer("Server=.;Database=NorveLor;Trusted_Connection=True").Options);
}
