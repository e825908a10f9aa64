/*
 * Entity Framework Core migration that adds AI-related tracking to the schema: Up adds provenance
 * columns to CommunicationDrafts and AiAnalyses, creates an AiConfigurations table, replaces the
 * single-column AiAnalyses index with a composite one, and links drafts to a source message by
 * foreign key. Down undoes these steps in an order where each dependent object goes before what it
 * depends on. The foreign key is dropped before its index and column, and the original
 * single-column index is restored last.
 */
#nullable disable

namespace TorroLix.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class Phase5Ai : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Replaced below by a composite index led by the same column. Lookups by
            // CommunicationMessageId alone can still use the new index.
            migrationBuilder.DropIndex(
                name: "IX_AiAnalyses_CommunicationMessageId",
                table: "AiAnalyses");

            // Nullable, so existing drafts simply get null here and in the next two AI columns.
            migrationBuilder.AddColumn<string>(
                name: "AiInputFingerprint",
                table: "CommunicationDrafts",
                type: "TEXT",
                maxLength: 64,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "AiModelId",
                table: "CommunicationDrafts",
                type: "TEXT",
                maxLength: 100,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "AiProvider",
                table: "CommunicationDrafts",
                type: "TEXT",
                maxLength: 20,
                nullable: true);

            // A non-nullable column added to a populated table needs a default. Every existing
            // draft therefore becomes "Manual" when this runs.
            migrationBuilder.AddColumn<string>(
                name: "Origin",
                table: "CommunicationDrafts",
                type: "TEXT",
                maxLength: 20,
                nullable: false,
                defaultValue: "Manual");

            // The Guid is stored as TEXT, matching the Id column it will reference through the
            // foreign key added at the end of Up.
            migrationBuilder.AddColumn<System.Guid>(
                name: "SourceMessageId",
                table: "CommunicationDrafts",
                type: "TEXT",
                nullable: true);

            // Existing analysis rows receive an empty string here and in ModelId, since the
            // columns cannot be null.
            migrationBuilder.AddColumn<string>(
                name: "InputFingerprint",
                table: "AiAnalyses",
                type: "TEXT",
                maxLength: 64,
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "ModelId",
                table: "AiAnalyses",
                type: "TEXT",
                maxLength: 100,
                nullable: false,
                defaultValue: "");

            // Together with the TaskType default below, every pre-existing analysis is recorded as
            // Outcome "Valid" and TaskType "Classification".
            migrationBuilder.AddColumn<string>(
                name: "Outcome",
                table: "AiAnalyses",
                type: "TEXT",
                maxLength: 20,
                nullable: false,
                defaultValue: "Valid");

            migrationBuilder.AddColumn<string>(
                name: "TaskType",
                table: "AiAnalyses",
                type: "TEXT",
                maxLength: 30,
                nullable: false,
                defaultValue: "Classification");

            // Booleans are stored as INTEGER 0/1, and the two timestamps as 64-bit integers rather
            // than date types.
            migrationBuilder.CreateTable(
                name: "AiConfigurations",
                columns: table => new
                {
                    Id = table.Column<System.Guid>(type: "TEXT", nullable: false),
                    ProviderType = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    ClassificationEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    DraftingEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: false),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AiConfigurations", x => x.Id);
                });

            // Indexes the new foreign key column. This keeps the lookups done when a referenced
            // message is deleted from scanning the drafts table.
            migrationBuilder.CreateIndex(
                name: "IX_CommunicationDrafts_SourceMessageId",
                table: "CommunicationDrafts",
                column: "SourceMessageId");

            // Ordering by CreatedAtUtc within each message lets queries for a message's analyses
            // in time order be served from the index.
            migrationBuilder.CreateIndex(
                name: "IX_AiAnalyses_CommunicationMessageId_CreatedAtUtc",
                table: "AiAnalyses",
                columns: new[] { "CommunicationMessageId", "CreatedAtUtc" });

            // With Restrict, a message cannot be deleted while any draft names it in
            // SourceMessageId. Drafts with a null SourceMessageId are not constrained.
            migrationBuilder.AddForeignKey(
                name: "FK_CommunicationDrafts_CommunicationMessages_SourceMessageId",
                table: "CommunicationDrafts",
                column: "SourceMessageId",
                principalTable: "CommunicationMessages",
                principalColumn: "Id",
                onDelete: Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Dropped first because the constraint depends on the SourceMessageId column and its
            // index, which are removed further down.
            migrationBuilder.DropForeignKey(
                name: "FK_CommunicationDrafts_CommunicationMessages_SourceMessageId",
                table: "CommunicationDrafts");

            migrationBuilder.DropTable(
                name: "AiConfigurations");

            migrationBuilder.DropIndex(
                name: "IX_CommunicationDrafts_SourceMessageId",
                table: "CommunicationDrafts");

            migrationBuilder.DropIndex(
                name: "IX_AiAnalyses_CommunicationMessageId_CreatedAtUtc",
                table: "AiAnalyses");

            // Dropping these columns discards their data, so rolling back loses any stored AI
            // provenance values.
            migrationBuilder.DropColumn(
                name: "AiInputFingerprint",
                table: "CommunicationDrafts");

            migrationBuilder.DropColumn(
                name: "AiModelId",
                table: "CommunicationDrafts");

            migrationBuilder.DropColumn(
                name: "AiProvider",
                table: "CommunicationDrafts");

            migrationBuilder.DropColumn(
                name: "Origin",
                table: "CommunicationDrafts");

            migrationBuilder.DropColumn(
                name: "SourceMessageId",
                table: "CommunicationDrafts");

            migrationBuilder.DropColumn(
                name: "InputFingerprint",
                table: "AiAnalyses");

            migrationBuilder.DropColumn(
                name: "ModelId",
                table: "AiAnalyses");

            migrationBuilder.DropColumn(
                name: "Outcome",
                table: "AiAnalyses");

            migrationBuilder.DropColumn(
                name: "TaskType",
                table: "AiAnalyses");

            // Recreated only after the composite index is gone, returning AiAnalyses to its prior
            // indexing.
            migrationBuilder.CreateIndex(
                name: "IX_AiAnalyses_CommunicationMessageId",
                table: "AiAnalyses",
                column: "CommunicationMessageId");
        }
    }
}
