/*
 * This EF Core migration extends the CSV import schema. Up renames the batch timestamp, adds
 * result counters, status, source key and failure text to import batches, adds source-tracking
 * columns to invoices and settings plus a source key to import profiles, fills the new keys and
 * status on existing rows with raw SQL, then creates indexes. The SQL must run after the columns
 * exist and before the unique profile index, because until then every existing profile holds the
 * empty default key. Down drops the indexes, then the columns, and finally restores the old
 * timestamp name; data in dropped columns is lost.
 */
namespace TorroLix.Infrastructure.Persistence.Migrations
{
    public partial class Phase2CsvImport : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Renaming keeps the stored timestamps. It has to come first because the backfill SQL
            // reads StartedAtUtc to fill CompletedAtUtc, and an index is later built on this
            // column.
            migrationBuilder.RenameColumn(
                name: "CreatedAtUtc",
                table: "ImportBatches",
                newName: "StartedAtUtc");

            // Existing batches get 0 here, and the backfill does not recalculate it.
            migrationBuilder.AddColumn<int>(
                name: "UpdatedInvoices",
                table: "ImportBatches",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // Nullable, so existing invoices get NULL and need no backfill.
            migrationBuilder.AddColumn<long>(
                name: "MissingFromSourceSinceUtc",
                table: "Invoices",
                type: "INTEGER",
                nullable: true);

            // The bool is stored as INTEGER, and existing invoices get false.
            migrationBuilder.AddColumn<bool>(
                name: "OriginalAmountIsDerived",
                table: "Invoices",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "SourceStatus",
                table: "Invoices",
                type: "TEXT",
                maxLength: 100,
                nullable: true);

            // The empty-string default lets a NOT NULL column be added to a populated table. The
            // backfill does not touch it, so existing profiles keep "" as their settings.
            migrationBuilder.AddColumn<string>(
                name: "Settings",
                table: "ImportProfiles",
                type: "TEXT",
                maxLength: 65536,
                nullable: false,
                defaultValue: "");

            // Empty string is the marker the backfill SQL looks for to give each existing profile
            // a generated key.
            migrationBuilder.AddColumn<string>(
                name: "SourceKey",
                table: "ImportProfiles",
                type: "TEXT",
                maxLength: 64,
                nullable: false,
                defaultValue: "");

            // The default 0 is only temporary for existing batches. The backfill overwrites it
            // with StartedAtUtc on each row it selects.
            migrationBuilder.AddColumn<long>(
                name: "CompletedAtUtc",
                table: "ImportBatches",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            // The counters in this and the following columns start at 0 for existing batches and
            // are not recalculated, so older batches report zero counts.
            migrationBuilder.AddColumn<int>(
                name: "Conflicts",
                table: "ImportBatches",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "DuplicateRows",
                table: "ImportBatches",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<string>(
                name: "FailureSummary",
                table: "ImportBatches",
                type: "TEXT",
                maxLength: 500,
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "InvalidRows",
                table: "ImportBatches",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "InvoicesMarkedPaid",
                table: "ImportBatches",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "MissingFromSnapshot",
                table: "ImportBatches",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "NewCustomers",
                table: "ImportBatches",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "NewInvoices",
                table: "ImportBatches",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "RowsProcessed",
                table: "ImportBatches",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "RowsRead",
                table: "ImportBatches",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // Like the profile key, "" marks rows the backfill must fill. The SQL derives the
            // value from the batch's profile.
            migrationBuilder.AddColumn<string>(
                name: "SourceKey",
                table: "ImportBatches",
                type: "TEXT",
                maxLength: 64,
                nullable: false,
                defaultValue: "");

            // "" is the selector for the backfill. Every batch that existed before this migration
            // has it and is set to 'Completed'.
            migrationBuilder.AddColumn<string>(
                name: "Status",
                table: "ImportBatches",
                type: "TEXT",
                maxLength: 20,
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<int>(
                name: "Unchanged",
                table: "ImportBatches",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "UpdatedCustomers",
                table: "ImportBatches",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // Profiles are updated first, so the batch subquery reads their new keys. A profile
            // whose Id is "9F3A-00C1" gets "csv:legacy-9f3a00c1": hyphens are removed, letters are
            // lowercased and the prefix is added. A batch copies the key of the profile matching
            // its ImportProfileId. If no profile matches, the subquery yields NULL and COALESCE
            // supplies 'legacy:ohne-profil'. Both statements filter on the empty marker, so rows
            // that already have values are left unchanged.
            migrationBuilder.Sql("""
                                 UPDATE "ImportProfiles"
                                     SET "SourceKey" = 'csv:legacy-' || lower(replace("Id", '-', ''))
                                     WHERE "SourceKey" = '';
                                 UPDATE "ImportBatches"
                                     SET "SourceKey" = COALESCE(
                                             (SELECT p."SourceKey" FROM "ImportProfiles" p WHERE p."Id" = "ImportBatches"."ImportProfileId"),
                                             'legacy:ohne-profil'),
                                         "Status" = 'Completed',
                                         "CompletedAtUtc" = "StartedAtUtc"
                                     WHERE "Status" = '';
                                 """);

            // A non-unique index, because many invoices may share a source key. The column itself
            // is not added here.
            migrationBuilder.CreateIndex(
                name: "IX_Invoices_ExternalSourceKey",
                table: "Invoices",
                column: "ExternalSourceKey");

            // Unique, so it can only be created after the backfill has replaced the shared ""
            // default with per-profile keys.
            migrationBuilder.CreateIndex(
                name: "IX_ImportProfiles_SourceKey",
                table: "ImportProfiles",
                column: "SourceKey",
                unique: true);

            // Built on the renamed column, so it depends on the rename at the start of Up.
            migrationBuilder.CreateIndex(
                name: "IX_ImportBatches_StartedAtUtc",
                table: "ImportBatches",
                column: "StartedAtUtc");

            // Non-unique, matching the invoice index on the same kind of key.
            migrationBuilder.CreateIndex(
                name: "IX_Customers_ExternalSourceKey",
                table: "Customers",
                column: "ExternalSourceKey");
        }

        /// <inheritdoc />
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Down removes indexes before the columns they cover. The profile SourceKey index and
            // the StartedAtUtc index must be gone before that column is dropped or renamed.
            migrationBuilder.DropIndex(
                name: "IX_Invoices_ExternalSourceKey",
                table: "Invoices");

            migrationBuilder.DropIndex(
                name: "IX_ImportProfiles_SourceKey",
                table: "ImportProfiles");

            migrationBuilder.DropIndex(
                name: "IX_ImportBatches_StartedAtUtc",
                table: "ImportBatches");

            migrationBuilder.DropIndex(
                name: "IX_Customers_ExternalSourceKey",
                table: "Customers");

            // Dropping discards the stored values. Re-applying Up recreates these columns with
            // defaults and reruns the backfill, so derived keys come back but counters and invoice
            // flags do not.
            migrationBuilder.DropColumn(
                name: "MissingFromSourceSinceUtc",
                table: "Invoices");

            migrationBuilder.DropColumn(
                name: "OriginalAmountIsDerived",
                table: "Invoices");

            migrationBuilder.DropColumn(
                name: "SourceStatus",
                table: "Invoices");

            migrationBuilder.DropColumn(
                name: "Settings",
                table: "ImportProfiles");

            // Dropping this column is allowed only because IX_ImportProfiles_SourceKey was already
            // dropped above.
            migrationBuilder.DropColumn(
                name: "SourceKey",
                table: "ImportProfiles");

            migrationBuilder.DropColumn(
                name: "CompletedAtUtc",
                table: "ImportBatches");

            migrationBuilder.DropColumn(
                name: "Conflicts",
                table: "ImportBatches");

            migrationBuilder.DropColumn(
                name: "DuplicateRows",
                table: "ImportBatches");

            migrationBuilder.DropColumn(
                name: "FailureSummary",
                table: "ImportBatches");

            migrationBuilder.DropColumn(
                name: "InvalidRows",
                table: "ImportBatches");

            migrationBuilder.DropColumn(
                name: "InvoicesMarkedPaid",
                table: "ImportBatches");

            migrationBuilder.DropColumn(
                name: "MissingFromSnapshot",
                table: "ImportBatches");

            migrationBuilder.DropColumn(
                name: "NewCustomers",
                table: "ImportBatches");

            migrationBuilder.DropColumn(
                name: "NewInvoices",
                table: "ImportBatches");

            migrationBuilder.DropColumn(
                name: "RowsProcessed",
                table: "ImportBatches");

            migrationBuilder.DropColumn(
                name: "RowsRead",
                table: "ImportBatches");

            migrationBuilder.DropColumn(
                name: "SourceKey",
                table: "ImportBatches");

            migrationBuilder.DropColumn(
                name: "UpdatedInvoices",
                table: "ImportBatches");

            migrationBuilder.DropColumn(
                name: "Status",
                table: "ImportBatches");

            migrationBuilder.DropColumn(
                name: "Unchanged",
                table: "ImportBatches");

            migrationBuilder.DropColumn(
                name: "UpdatedCustomers",
                table: "ImportBatches");

            // Runs last, after the index on StartedAtUtc is gone, and restores the old column name
            // without changing its values.
            migrationBuilder.RenameColumn(
                name: "StartedAtUtc",
                table: "ImportBatches",
                newName: "CreatedAtUtc");
        }
    }
}
