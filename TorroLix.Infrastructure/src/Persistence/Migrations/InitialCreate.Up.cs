using Microsoft.EntityFrameworkCore.Migrations;

namespace TorroLix.Infrastructure.Persistence.Migrations
{
    public partial class InitialCreate
    {
        /// <summary>
        /// Creates the twelve base tables as the target model of this migration describes them;
        /// principal tables first, so each foreign key points at a table that already exists.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Ids are stored as TEXT and instants such as CreatedAtUtc as INTEGER, so instants
            // compare and sort numerically in SQL. Email allows 320 characters: a 64-character
            // local part, '@' and a 255-character domain.
            migrationBuilder.CreateTable(
                name: "Customers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Email = table.Column<string>(type: "TEXT", maxLength: 320, nullable: true),
                    ExternalCustomerId = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: false),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table => table.PrimaryKey("PK_Customers", x => x.Id));

            migrationBuilder.CreateTable(
                name: "CompanyProfiles",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    DefaultCurrency = table.Column<string>(type: "TEXT", maxLength: 3, nullable: false),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: false),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table => table.PrimaryKey("PK_CompanyProfiles", x => x.Id));

            migrationBuilder.CreateTable(
                name: "ImportProfiles",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: false),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table => table.PrimaryKey("PK_ImportProfiles", x => x.Id));

            // AuditEntries has no foreign keys. EntityId is free text, so entries outlive the rows
            // they describe and can refer to any entity type.
            migrationBuilder.CreateTable(
                name: "AuditEntries",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    TimestampUtc = table.Column<long>(type: "INTEGER", nullable: false),
                    ActionType = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    EntityType = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    EntityId = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    Summary = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                    ActorType = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false)
                },
                constraints: table => table.PrimaryKey("PK_AuditEntries", x => x.Id));

            // Amounts are decimals kept as TEXT, so any SQL comparison or sort on them would
            // compare strings. InvoiceDate and DueDate are TEXT as well, unlike the INTEGER
            // instants.
            migrationBuilder.CreateTable(
                name: "Invoices",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CustomerId = table.Column<Guid>(type: "TEXT", nullable: false),
                    InvoiceNumber = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    ExternalInvoiceId = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    InvoiceDate = table.Column<string>(type: "TEXT", nullable: true),
                    DueDate = table.Column<string>(type: "TEXT", nullable: false),
                    OriginalAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    OpenAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    Currency = table.Column<string>(type: "TEXT", maxLength: 3, nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: false),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Invoices", x => x.Id);
                    // Restrict means a customer that still has invoices cannot be deleted.
                    table.ForeignKey("FK_Invoices_Customers_CustomerId", x => x.CustomerId, "Customers", "Id", onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "ImportBatches",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SourceFileName = table.Column<string>(type: "TEXT", maxLength: 260, nullable: false),
                    Mode = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    ImportProfileId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ImportBatches", x => x.Id);
                    // ImportProfileId is nullable, so a batch may have no profile. A profile still
                    // referenced by a batch cannot be deleted.
                    table.ForeignKey("FK_ImportBatches_ImportProfiles_ImportProfileId", x => x.ImportProfileId, "ImportProfiles", "Id", onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "ReceivableCases",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    InvoiceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    PausedUntil = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: false),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ReceivableCases", x => x.Id);
                    // Restrict keeps an invoice from being deleted while a case points at it.
                    table.ForeignKey("FK_ReceivableCases_Invoices_InvoiceId", x => x.InvoiceId, "Invoices", "Id", onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "CaseEvents",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ReceivableCaseId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Type = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    Summary = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                    ActorType = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    OccurredAtUtc = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CaseEvents", x => x.Id);
                    // Cascade means deleting a case removes its events, unlike messages and drafts
                    // further down, which block the delete.
                    table.ForeignKey("FK_CaseEvents_ReceivableCases_ReceivableCaseId", x => x.ReceivableCaseId, "ReceivableCases", "Id", onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "FollowUps",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ReceivableCaseId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Reason = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    DueAtUtc = table.Column<long>(type: "INTEGER", nullable: false),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: false),
                    CompletedAtUtc = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FollowUps", x => x.Id);
                    table.ForeignKey("FK_FollowUps_ReceivableCases_ReceivableCaseId", x => x.ReceivableCaseId, "ReceivableCases", "Id", onDelete: ReferentialAction.Cascade);
                });

            // ReceivableCaseId is nullable, so a message can be stored before it is linked to any
            // case.
            migrationBuilder.CreateTable(
                name: "CommunicationMessages",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ReceivableCaseId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ExternalMessageId = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    Direction = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Subject = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                    Sender = table.Column<string>(type: "TEXT", maxLength: 320, nullable: false),
                    NormalizedBody = table.Column<string>(type: "TEXT", nullable: true),
                    ReceivedOrSentAtUtc = table.Column<long>(type: "INTEGER", nullable: false),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CommunicationMessages", x => x.Id);
                    // Restrict means a case that still has linked messages cannot be deleted, so
                    // the cascade to its events and follow-ups never starts.
                    table.ForeignKey("FK_CommunicationMessages_ReceivableCases_ReceivableCaseId", x => x.ReceivableCaseId, "ReceivableCases", "Id", onDelete: ReferentialAction.Restrict);
                });

            // A draft needs a case, since ReceivableCaseId is not nullable here, unlike on
            // messages. ApprovedAtUtc and SentAtUtc stay null until they are set.
            migrationBuilder.CreateTable(
                name: "CommunicationDrafts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ReceivableCaseId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Subject = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                    Body = table.Column<string>(type: "TEXT", nullable: false),
                    ApprovedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    SentAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CommunicationDrafts", x => x.Id);
                    table.ForeignKey("FK_CommunicationDrafts_ReceivableCases_ReceivableCaseId", x => x.ReceivableCaseId, "ReceivableCases", "Id", onDelete: ReferentialAction.Restrict);
                });

            // Confidence is a decimal stored as TEXT. RequiresHumanReview is a bool held as
            // INTEGER 0 or 1.
            migrationBuilder.CreateTable(
                name: "AiAnalyses",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CommunicationMessageId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProviderType = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Intent = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    Confidence = table.Column<decimal>(type: "TEXT", nullable: false),
                    PaymentPromiseDate = table.Column<string>(type: "TEXT", nullable: true),
                    InvoiceReference = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    ReasonShort = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                    RequiresHumanReview = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AiAnalyses", x => x.Id);
                    // Restrict means a message with analyses cannot be deleted. The non-unique
                    // index below allows several analyses per message.
                    table.ForeignKey("FK_AiAnalyses_CommunicationMessages_CommunicationMessageId", x => x.CommunicationMessageId, "CommunicationMessages", "Id", onDelete: ReferentialAction.Restrict);
                });

            // Indexes are created only after every table exists. The filter lets any number of
            // customers lack an ExternalCustomerId while each non-null value stays unique.
            migrationBuilder.CreateIndex("IX_Customers_ExternalCustomerId", "Customers", "ExternalCustomerId", unique: true, filter: "\"ExternalCustomerId\" IS NOT NULL");
            migrationBuilder.CreateIndex("IX_ImportProfiles_Name", "ImportProfiles", "Name", unique: true);
            migrationBuilder.CreateIndex("IX_AuditEntries_TimestampUtc", "AuditEntries", "TimestampUtc");
            // Serves lookups of the audit trail for one entity, with EntityType first and then
            // EntityId.
            migrationBuilder.CreateIndex("IX_AuditEntries_EntityType_EntityId", "AuditEntries", new[] { "EntityType", "EntityId" });
            migrationBuilder.CreateIndex("IX_Invoices_ExternalInvoiceId", "Invoices", "ExternalInvoiceId", unique: true, filter: "\"ExternalInvoiceId\" IS NOT NULL");
            // This index is non-unique because the same invoice number may occur under different
            // customers, as the composite index below permits.
            migrationBuilder.CreateIndex("IX_Invoices_InvoiceNumber", "Invoices", "InvoiceNumber");
            // An invoice number is unique within one customer. Example: customers A and B may both
            // have invoice 1001, but A cannot have it twice.
            migrationBuilder.CreateIndex("IX_Invoices_CustomerId_InvoiceNumber", "Invoices", new[] { "CustomerId", "InvoiceNumber" }, unique: true);
            migrationBuilder.CreateIndex("IX_ImportBatches_ImportProfileId", "ImportBatches", "ImportProfileId");
            // At most one case exists per invoice, so a join from invoice to case never fans out.
            migrationBuilder.CreateIndex("IX_ReceivableCases_InvoiceId", "ReceivableCases", "InvoiceId", unique: true);
            // Keeps a case's events in time order within the index, for timelines read per case.
            migrationBuilder.CreateIndex("IX_CaseEvents_ReceivableCaseId_OccurredAtUtc", "CaseEvents", new[] { "ReceivableCaseId", "OccurredAtUtc" });
            // Status leads, so listing follow-ups of one status by due time can use this index.
            migrationBuilder.CreateIndex("IX_FollowUps_Status_DueAtUtc", "FollowUps", new[] { "Status", "DueAtUtc" });
            // At most one Open follow-up is allowed per case and reason, while closed ones may
            // repeat freely. The filter matches the stored text 'Open', so it depends on Status
            // being written as that exact string.
            migrationBuilder.CreateIndex("IX_FollowUps_OpenPerCaseAndReason", "FollowUps", new[] { "ReceivableCaseId", "Reason" }, unique: true, filter: "\"Status\" = 'Open'");
            migrationBuilder.CreateIndex("IX_CommunicationMessages_ReceivableCaseId", "CommunicationMessages", "ReceivableCaseId");
            // Uniqueness applies across the whole table, and rows without an ExternalMessageId are
            // exempt.
            migrationBuilder.CreateIndex("IX_CommunicationMessages_ExternalMessageId", "CommunicationMessages", "ExternalMessageId", unique: true, filter: "\"ExternalMessageId\" IS NOT NULL");
            migrationBuilder.CreateIndex("IX_CommunicationDrafts_ReceivableCaseId", "CommunicationDrafts", "ReceivableCaseId");
            migrationBuilder.CreateIndex("IX_AiAnalyses_CommunicationMessageId", "AiAnalyses", "CommunicationMessageId");
        }
    }
}
