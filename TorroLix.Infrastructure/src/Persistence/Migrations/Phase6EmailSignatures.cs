/*
 * Creates the EmailSignatures table with its two unique indexes when the migration is applied, and
 * drops it on rollback. Timestamps are stored as INTEGER longs and the Guid key as TEXT.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace TorroLix.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class Phase6EmailSignatures : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // DefaultMarker is the only nullable column. Name, NameKey and BodyText are capped at
            // 80, 80 and 2000 characters.
            migrationBuilder.CreateTable(
                name: "EmailSignatures",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    NameKey = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    BodyText = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false),
                    Revision = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: false),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: false),
                    DefaultMarker = table.Column<bool>(type: "INTEGER", nullable: true)
                },
                constraints: table => table.PrimaryKey("PK_EmailSignatures", x => x.Id));

            // NULLs do not collide in a SQLite unique index, so any number of rows may leave
            // DefaultMarker null. At most one row may hold true, and at most one may hold false.
            migrationBuilder.CreateIndex(
                name: "IX_EmailSignatures_DefaultMarker",
                table: "EmailSignatures",
                column: "DefaultMarker",
                unique: true);

            // Uniqueness is enforced on NameKey, not Name.
            migrationBuilder.CreateIndex(
                name: "IX_EmailSignatures_NameKey",
                table: "EmailSignatures",
                column: "NameKey",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes both indexes, so they need no separate DropIndex
            // calls.
            migrationBuilder.DropTable(
                name: "EmailSignatures");
        }
    }
}
