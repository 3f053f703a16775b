/*
 * Creates the initial schema on SQLite: a recipient directory, processing rules, a log of
 * processed spools and the documents produced from each spool. Up creates the four tables, with
 * Documentos after SpoolsProcesados because of its foreign key, and then the lookup indexes. Down
 * drops them in an order that keeps the foreign key valid. SQLite has few storage types: strings
 * and dates are TEXT, while integers and booleans are INTEGER.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace NorveLor.Data.Migrations.Sqlite
{
    /// <inheritdoc />
    public partial class Inicial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Id is an INTEGER primary key marked AUTOINCREMENT, so SQLite assigns it and never
            // reuses the value of a deleted row.
            migrationBuilder.CreateTable(
                name: "Destinatarios",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Tipo = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Clave = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    Correos = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: false)
                },
                constraints: table =>
                {
                    // The key is the generated Id; the Tipo and Clave pair is kept unique by the
                    // index created below.
                    table.PrimaryKey("PK_Destinatarios", x => x.Id);
                });

            // Rules carry a string Id supplied by the application, not generated by the database.
            migrationBuilder.CreateTable(
                name: "Reglas",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    Nombre = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    Definicion = table.Column<string>(type: "TEXT", nullable: false),
                    Prioridad = table.Column<int>(type: "INTEGER", nullable: false),
                    Activa = table.Column<bool>(type: "INTEGER", nullable: false),
                    ModificadaEn = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Reglas", x => x.Id);
                });

            // One row per processed spool. Dates such as CreadoEnAs400, Inicio and Fin are held as
            // TEXT. Only DatosUsuario, DatosDefinidos, TipoFormulario, Regla, Fin and Error accept
            // null.
            migrationBuilder.CreateTable(
                name: "SpoolsProcesados",
                columns: table => new
                {
                    Huella = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    NumeroSpool = table.Column<int>(type: "INTEGER", nullable: false),
                    Trabajo = table.Column<string>(type: "TEXT", maxLength: 28, nullable: false),
                    NombreSpool = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    Cola = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    BibliotecaCola = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    Usuario = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    DatosUsuario = table.Column<string>(type: "TEXT", maxLength: 10, nullable: true),
                    DatosDefinidos = table.Column<string>(type: "TEXT", maxLength: 255, nullable: true),
                    TipoFormulario = table.Column<string>(type: "TEXT", maxLength: 10, nullable: true),
                    TotalPaginas = table.Column<int>(type: "INTEGER", nullable: false),
                    CreadoEnAs400 = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Regla = table.Column<string>(type: "TEXT", maxLength: 150, nullable: true),
                    Inicio = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Fin = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Error = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Huella is the natural key, so a duplicate Huella is rejected on insert.
                    table.PrimaryKey("PK_SpoolsProcesados", x => x.Huella);
                });

            // Must come after SpoolsProcesados, which its foreign key references.
            migrationBuilder.CreateTable(
                name: "Documentos",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Huella = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    Paginas = table.Column<int>(type: "INTEGER", nullable: false),
                    Clave = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    Destinatarios = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: false),
                    Estado = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Error = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    RutaArchivo = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Documentos", x => x.Id);
                    // Cascade delete removes a spool's documents along with it; SQLite applies
                    // this only when foreign key enforcement is on for the connection.
                    table.ForeignKey(
                        name: "FK_Documentos_SpoolsProcesados_Huella",
                        column: x => x.Huella,
                        principalTable: "SpoolsProcesados",
                        principalColumn: "Huella",
                        onDelete: ReferentialAction.Cascade);
                });

            // Unique pair: a Clave may repeat across different Tipo values but not within one.
            migrationBuilder.CreateIndex(
                name: "IX_Destinatarios_Tipo_Clave",
                table: "Destinatarios",
                columns: new[] { "Tipo", "Clave" },
                unique: true);

            // Speeds up queries that filter documents by Estado.
            migrationBuilder.CreateIndex(
                name: "IX_Documentos_Estado",
                table: "Documentos",
                column: "Estado");

            // Not unique, so repeated Clave values within one Huella are allowed; its leading
            // Huella column also covers lookups by the foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_Documentos_Huella_Clave",
                table: "Documentos",
                columns: new[] { "Huella", "Clave" });

            // Index for reading rules by Prioridad.
            migrationBuilder.CreateIndex(
                name: "IX_Reglas_Prioridad",
                table: "Reglas",
                column: "Prioridad");

            // Index for ordering or filtering processed spools by Inicio.
            migrationBuilder.CreateIndex(
                name: "IX_SpoolsProcesados_Inicio",
                table: "SpoolsProcesados",
                column: "Inicio");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "Destinatarios");

            // Documentos goes before SpoolsProcesados so the foreign key never points at a missing
            // table.
            migrationBuilder.DropTable(
                name: "Documentos");

            migrationBuilder.DropTable(
                name: "Reglas");

            migrationBuilder.DropTable(
                name: "SpoolsProcesados");
        }
    }
}
