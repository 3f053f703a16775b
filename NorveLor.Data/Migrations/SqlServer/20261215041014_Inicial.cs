/*
 * Creates the initial relational schema on SQL Server: a recipient directory, processing rules, a
 * log of processed spools and the documents produced from each spool. Up creates the four tables
 * and then their lookup indexes. Documentos is created after SpoolsProcesados because its foreign
 * key points there. Down drops the tables again in an order that keeps that foreign key satisfied.
 * Spools are keyed by the string Huella, while directory entries and documents get
 * database-generated bigint identities.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace NorveLor.Data.Migrations.SqlServer
{
    /// <inheritdoc />
    public partial class Inicial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Directory of mail addresses: each row maps a Tipo and Clave pair to a Correos string
            // of up to 1000 characters; Id is an identity column seeded at 1 with step 1, so the
            // database assigns it on insert.
            migrationBuilder.CreateTable(
                name: "Destinatarios",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Tipo = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    Clave = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false),
                    Correos = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: false)
                },
                constraints: table =>
                {
                    // The surrogate Id is the key; uniqueness of the Tipo and Clave pair is
                    // enforced separately by the index created below.
                    table.PrimaryKey("PK_Destinatarios", x => x.Id);
                });

            // Rules use a caller-supplied string Id of at most 40 characters rather than an
            // identity, so the application must fill it before inserting; Definicion is
            // nvarchar(max) and has no length limit.
            migrationBuilder.CreateTable(
                name: "Reglas",
                columns: table => new
                {
                    Id = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                    Nombre = table.Column<string>(type: "nvarchar(150)", maxLength: 150, nullable: false),
                    Definicion = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Prioridad = table.Column<int>(type: "int", nullable: false),
                    Activa = table.Column<bool>(type: "bit", nullable: false),
                    ModificadaEn = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Reglas", x => x.Id);
                });

            // One row per processed spool. Text columns are sized from 10 to 255 characters, and
            // inserting a longer value fails in SQL Server. DatosUsuario, DatosDefinidos,
            // TipoFormulario, Regla, Fin and Error are the only nullable columns.
            migrationBuilder.CreateTable(
                name: "SpoolsProcesados",
                columns: table => new
                {
                    Huella = table.Column<string>(type: "nvarchar(120)", maxLength: 120, nullable: false),
                    NumeroSpool = table.Column<int>(type: "int", nullable: false),
                    Trabajo = table.Column<string>(type: "nvarchar(28)", maxLength: 28, nullable: false),
                    NombreSpool = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: false),
                    Cola = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: false),
                    BibliotecaCola = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: false),
                    Usuario = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: false),
                    DatosUsuario = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: true),
                    DatosDefinidos = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                    TipoFormulario = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: true),
                    TotalPaginas = table.Column<int>(type: "int", nullable: false),
                    CreadoEnAs400 = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Regla = table.Column<string>(type: "nvarchar(150)", maxLength: 150, nullable: true),
                    Inicio = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Fin = table.Column<DateTime>(type: "datetime2", nullable: true),
                    Error = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // Huella is the natural key, so a second row with the same Huella is rejected
                    // by the primary key constraint.
                    table.PrimaryKey("PK_SpoolsProcesados", x => x.Huella);
                });

            // Created after SpoolsProcesados because the foreign key on Huella needs the principal
            // table to exist.
            migrationBuilder.CreateTable(
                name: "Documentos",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Huella = table.Column<string>(type: "nvarchar(120)", maxLength: 120, nullable: false),
                    Paginas = table.Column<int>(type: "int", nullable: false),
                    Clave = table.Column<string>(type: "nvarchar(60)", maxLength: 60, nullable: false),
                    Destinatarios = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: false),
                    Estado = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    Error = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    RutaArchivo = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Documentos", x => x.Id);
                    // With cascade delete, removing a SpoolsProcesados row also removes every
                    // Documentos row that carries its Huella.
                    table.ForeignKey(
                        name: "FK_Documentos_SpoolsProcesados_Huella",
                        column: x => x.Huella,
                        principalTable: "SpoolsProcesados",
                        principalColumn: "Huella",
                        onDelete: ReferentialAction.Cascade);
                });

            // Unique over both columns: the same Clave may appear once per Tipo, and a second row
            // with an existing pair fails on insert.
            migrationBuilder.CreateIndex(
                name: "IX_Destinatarios_Tipo_Clave",
                table: "Destinatarios",
                columns: new[] { "Tipo", "Clave" },
                unique: true);

            // Supports filtering documents by their Estado text.
            migrationBuilder.CreateIndex(
                name: "IX_Documentos_Estado",
                table: "Documentos",
                column: "Estado");

            // Not unique, so one spool may hold several documents with the same Clave; because
            // Huella leads the index, it also serves lookups through the foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_Documentos_Huella_Clave",
                table: "Documentos",
                columns: new[] { "Huella", "Clave" });

            // Supports reading rules ordered or filtered by Prioridad.
            migrationBuilder.CreateIndex(
                name: "IX_Reglas_Prioridad",
                table: "Reglas",
                column: "Prioridad");

            // Supports ordering and filtering processed spools by their Inicio time.
            migrationBuilder.CreateIndex(
                name: "IX_SpoolsProcesados_Inicio",
                table: "SpoolsProcesados",
                column: "Inicio");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Destinatarios has no relations, so its position in the drop order does not matter.
            migrationBuilder.DropTable(
                name: "Destinatarios");

            // Documentos is dropped before SpoolsProcesados; the reverse order would fail while
            // the foreign key still refers to the principal table.
            migrationBuilder.DropTable(
                name: "Documentos");

            migrationBuilder.DropTable(
                name: "Reglas");

            migrationBuilder.DropTable(
                name: "SpoolsProcesados");
        }
    }
}
