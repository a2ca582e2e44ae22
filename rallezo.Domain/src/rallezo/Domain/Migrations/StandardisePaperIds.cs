/*
 * Reshapes the schema for built-in paper keys and for tracking data migrations. Up swaps the
 * single-column SectionID and PaperID indexes for unique composite ones, adds a nullable
 * BuiltInKey column to Papers with its own unique index, and creates the AppliedDataMigrations
 * table. Down undoes these steps in roughly reverse order and restores the plain non-unique
 * indexes.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace rallezo.Domain.Migrations
{
    /// <inheritdoc />
    public partial class StandardisePaperIds : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The composite indexes created below lead with the same column, so lookups on
            // SectionID or PaperID alone can still use them.
            migrationBuilder.DropIndex(
                name: "IX_SectionPrintDefaults_SectionID",
                table: "SectionPrintDefaults");

            migrationBuilder.DropIndex(
                name: "IX_PrintConfigurations_PaperID",
                table: "PrintConfigurations");

            // Nullable, so existing papers get no value. A unique index in SQLite lets any number
            // of rows hold null here.
            migrationBuilder.AddColumn<string>(
                name: "BuiltInKey",
                table: "Papers",
                type: "TEXT",
                maxLength: 100,
                nullable: true);

            migrationBuilder.CreateTable(
                name: "AppliedDataMigrations",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    AppliedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ApplicationVersion = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AppliedDataMigrations", x => x.Id);
                });

            // This step fails if any section already has two print defaults with the same Name.
            // The PaperID and PrintType index below fails the same way on duplicate pairs.
            migrationBuilder.CreateIndex(
                name: "IX_SectionPrintDefaults_SectionID_Name",
                table: "SectionPrintDefaults",
                columns: new[] { "SectionID", "Name" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_PrintConfigurations_PaperID_PrintType",
                table: "PrintConfigurations",
                columns: new[] { "PaperID", "PrintType" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Papers_BuiltInKey",
                table: "Papers",
                column: "BuiltInKey",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "AppliedDataMigrations");

            migrationBuilder.DropIndex(
                name: "IX_SectionPrintDefaults_SectionID_Name",
                table: "SectionPrintDefaults");

            migrationBuilder.DropIndex(
                name: "IX_PrintConfigurations_PaperID_PrintType",
                table: "PrintConfigurations");

            // The index on BuiltInKey is dropped before the column it covers is removed.
            migrationBuilder.DropIndex(
                name: "IX_Papers_BuiltInKey",
                table: "Papers");

            migrationBuilder.DropColumn(
                name: "BuiltInKey",
                table: "Papers");

            migrationBuilder.CreateIndex(
                name: "IX_SectionPrintDefaults_SectionID",
                table: "SectionPrintDefaults",
                column: "SectionID");

            migrationBuilder.CreateIndex(
                name: "IX_PrintConfigurations_PaperID",
                table: "PrintConfigurations",
                column: "PaperID");
        }
    }
}
