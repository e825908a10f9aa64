/*
 * Moves the uniqueness of external references on customers, invoices and communication messages
 * from the external id alone to the pair of a source key and that id, and makes case events and
 * follow-ups block deletion of their receivable case instead of being deleted with it. Up drops
 * the affected foreign keys and indexes, adds a nullable ExternalSourceKey column to the three
 * tables, backfills it for rows that already have an external id, builds the composite filtered
 * unique indexes and re-adds the foreign keys with Restrict. Down runs the same steps in reverse
 * and restores the single-column indexes and cascading deletes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace TorroLix.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// External source identity + restricted case-event/follow-up FKs.
    /// </summary>
    public partial class Phase1ReviewSourceIdentity : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Both case foreign keys are dropped here so they can be re-added at the end of Up
            // with a different delete rule.
            migrationBuilder.DropForeignKey(
                name: "FK_CaseEvents_ReceivableCases_ReceivableCaseId",
                table: "CaseEvents");

            migrationBuilder.DropForeignKey(
                name: "FK_FollowUps_ReceivableCases_ReceivableCaseId",
                table: "FollowUps");

            // This index was unique. It is rebuilt below without the unique flag, so after Up one
            // customer may hold two invoices with the same number.
            migrationBuilder.DropIndex(
                name: "IX_Invoices_CustomerId_InvoiceNumber",
                table: "Invoices");

            // The old unique indexes here and below cover only the external id, so equal ids from
            // two different sources would collide. They are replaced by the composite
            // ExternalReference indexes.
            migrationBuilder.DropIndex(
                name: "IX_Invoices_ExternalInvoiceId",
                table: "Invoices");

            migrationBuilder.DropIndex(
                name: "IX_Customers_ExternalCustomerId",
                table: "Customers");

            migrationBuilder.DropIndex(
                name: "IX_CommunicationMessages_ExternalMessageId",
                table: "CommunicationMessages");

            // The column is nullable, so existing rows need no default value. Each of the three
            // tables gets the same 64-character key.
            migrationBuilder.AddColumn<string>(
                name: "ExternalSourceKey",
                table: "Invoices",
                type: "TEXT",
                maxLength: 64,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ExternalSourceKey",
                table: "Customers",
                type: "TEXT",
                maxLength: 64,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ExternalSourceKey",
                table: "CommunicationMessages",
                type: "TEXT",
                maxLength: 64,
                nullable: true);

            // The backfill runs before the new unique indexes are built, so old rows are indexed
            // under a key. A customer with ExternalCustomerId 'C-17' becomes ('legacy', 'C-17').
            // The old index kept external ids unique, so these pairs cannot clash. Rows without an
            // external id keep a NULL key.
            migrationBuilder.Sql("UPDATE \"Customers\" SET \"ExternalSourceKey\" = 'legacy' WHERE \"ExternalCustomerId\" IS NOT NULL;");
            migrationBuilder.Sql("UPDATE \"Invoices\" SET \"ExternalSourceKey\" = 'legacy' WHERE \"ExternalInvoiceId\" IS NOT NULL;");
            migrationBuilder.Sql("UPDATE \"CommunicationMessages\" SET \"ExternalSourceKey\" = 'legacy' WHERE \"ExternalMessageId\" IS NOT NULL;");

            migrationBuilder.CreateIndex(
                name: "IX_Invoices_CustomerId_InvoiceNumber",
                table: "Invoices",
                columns: new[] { "CustomerId", "InvoiceNumber" });

            // Because of the filter, rows where either column is NULL stay out of the index, and
            // any number of such rows may exist.
            migrationBuilder.CreateIndex(
                name: "IX_Invoices_ExternalReference",
                table: "Invoices",
                columns: new[] { "ExternalSourceKey", "ExternalInvoiceId" },
                unique: true,
                filter: "\"ExternalSourceKey\" IS NOT NULL AND \"ExternalInvoiceId\" IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_Customers_ExternalReference",
                table: "Customers",
                columns: new[] { "ExternalSourceKey", "ExternalCustomerId" },
                unique: true,
                filter: "\"ExternalSourceKey\" IS NOT NULL AND \"ExternalCustomerId\" IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_CommunicationMessages_ExternalReference",
                table: "CommunicationMessages",
                columns: new[] { "ExternalSourceKey", "ExternalMessageId" },
                unique: true,
                filter: "\"ExternalSourceKey\" IS NOT NULL AND \"ExternalMessageId\" IS NOT NULL");

            // With Restrict, deleting a ReceivableCase that still has events fails instead of
            // removing those events. The follow-up key below works the same way.
            migrationBuilder.AddForeignKey(
                name: "FK_CaseEvents_ReceivableCases_ReceivableCaseId",
                table: "CaseEvents",
                column: "ReceivableCaseId",
                principalTable: "ReceivableCases",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_FollowUps_ReceivableCases_ReceivableCaseId",
                table: "FollowUps",
                column: "ReceivableCaseId",
                principalTable: "ReceivableCases",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down first drops the foreign keys and the new indexes. The ExternalSourceKey columns
            // cannot be removed while these indexes reference them.
            migrationBuilder.DropForeignKey(
                name: "FK_CaseEvents_ReceivableCases_ReceivableCaseId",
                table: "CaseEvents");

            migrationBuilder.DropForeignKey(
                name: "FK_FollowUps_ReceivableCases_ReceivableCaseId",
                table: "FollowUps");

            migrationBuilder.DropIndex(
                name: "IX_Invoices_CustomerId_InvoiceNumber",
                table: "Invoices");

            migrationBuilder.DropIndex(
                name: "IX_Invoices_ExternalReference",
                table: "Invoices");

            migrationBuilder.DropIndex(
                name: "IX_Customers_ExternalReference",
                table: "Customers");

            migrationBuilder.DropIndex(
                name: "IX_CommunicationMessages_ExternalReference",
                table: "CommunicationMessages");

            // Dropping the columns discards the stored source keys. If two rows share an external
            // id under different keys, creating the single-column unique indexes below fails.
            migrationBuilder.DropColumn(name: "ExternalSourceKey", table: "Invoices");
            migrationBuilder.DropColumn(name: "ExternalSourceKey", table: "Customers");
            migrationBuilder.DropColumn(name: "ExternalSourceKey", table: "CommunicationMessages");

            // This index is unique again. It cannot be built if, since Up, a customer has gained
            // two invoices with the same number.
            migrationBuilder.CreateIndex(
                name: "IX_Invoices_CustomerId_InvoiceNumber",
                table: "Invoices",
                columns: new[] { "CustomerId", "InvoiceNumber" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Invoices_ExternalInvoiceId",
                table: "Invoices",
                column: "ExternalInvoiceId",
                unique: true,
                filter: "\"ExternalInvoiceId\" IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_Customers_ExternalCustomerId",
                table: "Customers",
                column: "ExternalCustomerId",
                unique: true,
                filter: "\"ExternalCustomerId\" IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_CommunicationMessages_ExternalMessageId",
                table: "CommunicationMessages",
                column: "ExternalMessageId",
                unique: true,
                filter: "\"ExternalMessageId\" IS NOT NULL");

            // Cascade comes back, so deleting a case also deletes its events and, through the next
            // key, its follow-ups.
            migrationBuilder.AddForeignKey(
                name: "FK_CaseEvents_ReceivableCases_ReceivableCaseId",
                table: "CaseEvents",
                column: "ReceivableCaseId",
                principalTable: "ReceivableCases",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_FollowUps_ReceivableCases_ReceivableCaseId",
                table: "FollowUps",
                column: "ReceivableCaseId",
                principalTable: "ReceivableCases",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
