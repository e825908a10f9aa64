/*
 * Describes the database schema that the TorroLix context expects once this migration has run, and
 * gives the Down step that removes its twelve tables. BuildTargetModel declares each entity's
 * columns, keys and indexes first, then the foreign-key relationships between them, then the
 * collection navigations on ReceivableCase. EF Core compares this model with the next migration's
 * model to work out what changed, so it has to match the mapping the context uses. Down drops
 * dependent tables before the tables they reference.
 */
using Microsoft.EntityFrameworkCore;

namespace TorroLix.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(TorroLixDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.MigrationAttribute("20261006172928_InitialCreate")]
    public partial class InitialCreate : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // The drop order follows the foreign keys declared below: AiAnalyses goes before
            // CommunicationMessages, drafts, events, follow-ups and messages go before
            // ReceivableCases, and ImportBatches goes before ImportProfiles. Dropping a referenced
            // table first can fail on a database that enforces those keys.
            migrationBuilder.DropTable(
                name: "AiAnalyses");

            migrationBuilder.DropTable(
                name: "AuditEntries");

            migrationBuilder.DropTable(
                name: "CaseEvents");

            migrationBuilder.DropTable(
                name: "CommunicationDrafts");

            migrationBuilder.DropTable(
                name: "CompanyProfiles");

            migrationBuilder.DropTable(
                name: "FollowUps");

            migrationBuilder.DropTable(
                name: "ImportBatches");

            migrationBuilder.DropTable(
                name: "CommunicationMessages");

            migrationBuilder.DropTable(
                name: "ImportProfiles");

            // ReceivableCases holds the InvoiceId foreign key, so it has to be dropped before
            // Invoices.
            migrationBuilder.DropTable(
                name: "ReceivableCases");

            migrationBuilder.DropTable(
                name: "Invoices");

            // Customers is dropped last because Invoices references it through CustomerId with a
            // required, restricting key.
            migrationBuilder.DropTable(
                name: "Customers");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder)
        {
            // This annotation records the EF Core version that built the model, and EF Core reads
            // it when it compares snapshots; it creates no column.
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.12");

            // Entities are named by the full type-name string, so a renamed or moved domain class
            // must keep this string in line with its new name.
            modelBuilder.Entity("TorroLix.Domain.Ai.AiAnalysis", b =>
                {
                    // Guid keys are stored as TEXT, so any raw SQL that filters by Id has to
                    // compare against the text form of the Guid.
                    b.Property<System.Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("CommunicationMessageId")
                        .HasColumnType("TEXT");

                    // Decimals are stored as TEXT; comparisons or sorting done in SQL on this
                    // column work on the text, not on the numeric value.
                    b.Property<decimal>("Confidence")
                        .HasColumnType("TEXT");

                    // Timestamps are stored as 64-bit integers in INTEGER columns instead of date
                    // types; the same pattern holds for every …AtUtc column in this model.
                    b.Property<long>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Intent")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("InvoiceReference")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    // Optional, so an analysis can exist with no payment promise; DateOnly values
                    // are stored as TEXT.
                    b.Property<System.DateOnly?>("PaymentPromiseDate")
                        .HasColumnType("TEXT");

                    b.Property<string>("ProviderType")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("ReasonShort")
                        .IsRequired()
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<bool>("RequiresHumanReview")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Not unique, so one communication message can have several analyses.
                    b.HasIndex("CommunicationMessageId");

                    // A null schema puts the table in the database's default schema; every table
                    // in this model uses this form.
                    b.ToTable("AiAnalyses", (string)null);
                });

            modelBuilder.Entity("TorroLix.Domain.Audit.AuditEntry", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<string>("ActionType")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("ActorType")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    // EntityId is a free-form string of up to 100 characters and may be null. No
                    // foreign key backs it, so an audit row can point at any entity type and can
                    // outlive that entity.
                    b.Property<string>("EntityId")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("EntityType")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("Summary")
                        .IsRequired()
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<long>("TimestampUtc")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("TimestampUtc");

                    // The composite index serves lookups by entity type alone, or by type and id
                    // together, but not by EntityId alone.
                    b.HasIndex("EntityType", "EntityId");

                    b.ToTable("AuditEntries", (string)null);
                });

            modelBuilder.Entity("TorroLix.Domain.Communications.CommunicationDraft", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("TEXT");

                    // ApprovedAtUtc and SentAtUtc are nullable, so a draft can exist before
                    // approval and before sending.
                    b.Property<System.Nullable<long>>("ApprovedAtUtc")
                        .HasColumnType("INTEGER");

                    // Body has no maximum length, unlike Subject, which is capped at 500
                    // characters.
                    b.Property<string>("Body")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("ReceivableCaseId")
                        .HasColumnType("TEXT");

                    b.Property<System.Nullable<long>>("SentAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Subject")
                        .IsRequired()
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ReceivableCaseId");

                    b.ToTable("CommunicationDrafts", (string)null);
                });

            modelBuilder.Entity("TorroLix.Domain.Communications.CommunicationMessage", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Direction")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExternalMessageId")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<string>("NormalizedBody")
                        .HasColumnType("TEXT");

                    // The case link is optional, so a message can be stored before it is matched
                    // to a receivable case or without ever being matched.
                    b.Property<System.Nullable<System.Guid>>("ReceivableCaseId")
                        .HasColumnType("TEXT");

                    b.Property<long>("ReceivedOrSentAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Sender")
                        .IsRequired()
                        .HasMaxLength(320)
                        .HasColumnType("TEXT");

                    b.Property<string>("Subject")
                        .IsRequired()
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ReceivableCaseId");

                    // Because of the filter, uniqueness applies only to rows that have an external
                    // id. Any number of messages may leave it null, but two messages with the same
                    // non-null value are rejected, which stops the same external message from
                    // being stored twice.
                    b.HasIndex("ExternalMessageId")
                        .IsUnique()
                        .HasFilter("\"ExternalMessageId\" IS NOT NULL");

                    b.ToTable("CommunicationMessages", (string)null);
                });

            modelBuilder.Entity("TorroLix.Domain.Companies.CompanyProfile", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    // The currency is capped at three characters, which fits a three-letter code;
                    // Invoice.Currency uses the same limit.
                    b.Property<string>("DefaultCurrency")
                        .IsRequired()
                        .HasMaxLength(3)
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("CompanyProfiles", (string)null);
                });

            modelBuilder.Entity("TorroLix.Domain.Customers.Customer", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Email")
                        .HasMaxLength(320)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExternalCustomerId")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Works like the message index: customers with no external id are
                    // unconstrained, and a given external id can belong to at most one customer.
                    b.HasIndex("ExternalCustomerId")
                        .IsUnique()
                        .HasFilter("\"ExternalCustomerId\" IS NOT NULL");

                    b.ToTable("Customers", (string)null);
                });

            modelBuilder.Entity("TorroLix.Domain.Imports.ImportBatch", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    // Optional, so an import batch can be recorded without an import profile.
                    b.Property<System.Nullable<System.Guid>>("ImportProfileId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Mode")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("SourceFileName")
                        .IsRequired()
                        .HasMaxLength(260)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ImportProfileId");

                    b.ToTable("ImportBatches", (string)null);
                });

            modelBuilder.Entity("TorroLix.Domain.Imports.ImportProfile", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Profile names must be unique across all profiles, and this index is
                    // unfiltered because Name is required.
                    b.HasIndex("Name")
                        .IsUnique();

                    b.ToTable("ImportProfiles", (string)null);
                });

            modelBuilder.Entity("TorroLix.Domain.Invoices.Invoice", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Currency")
                        .IsRequired()
                        .HasMaxLength(3)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("CustomerId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateOnly>("DueDate")
                        .HasColumnType("TEXT");

                    b.Property<string>("ExternalInvoiceId")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<System.Nullable<System.DateOnly>>("InvoiceDate")
                        .HasColumnType("TEXT");

                    b.Property<string>("InvoiceNumber")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    // _openAmount and _originalAmount are backing fields mapped to the columns
                    // OpenAmount and OriginalAmount, so EF Core reads and writes the fields
                    // directly. Renaming either field means changing these mappings too.
                    b.Property<decimal>("_openAmount")
                        .HasColumnType("TEXT")
                        .HasColumnName("OpenAmount");

                    b.Property<decimal>("_originalAmount")
                        .HasColumnType("TEXT")
                        .HasColumnName("OriginalAmount");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // At most one invoice per non-null external invoice id; invoices without one
                    // are not constrained.
                    b.HasIndex("ExternalInvoiceId")
                        .IsUnique()
                        .HasFilter("\"ExternalInvoiceId\" IS NOT NULL");

                    // This non-unique index serves lookups by invoice number alone across all
                    // customers.
                    b.HasIndex("InvoiceNumber");

                    // An invoice number has to be unique only within one customer. For example,
                    // two customers may each have invoice 1001, but one customer cannot have it
                    // twice.
                    b.HasIndex("CustomerId", "InvoiceNumber")
                        .IsUnique();

                    b.ToTable("Invoices", (string)null);
                });

            modelBuilder.Entity("TorroLix.Domain.Receivables.CaseEvent", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<string>("ActorType")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<long>("OccurredAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("ReceivableCaseId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Summary")
                        .IsRequired()
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<string>("Type")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // The index leads with the case id, so one case's events can be read in
                    // OccurredAtUtc order without a separate sort.
                    b.HasIndex("ReceivableCaseId", "OccurredAtUtc");

                    b.ToTable("CaseEvents", (string)null);
                });

            modelBuilder.Entity("TorroLix.Domain.Receivables.FollowUp", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<System.Nullable<long>>("CompletedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<long>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<long>("DueAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Reason")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("ReceivableCaseId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Status comes first so that queries for follow-ups in one status, for example
                    // Open, can range-scan on DueAtUtc.
                    b.HasIndex("Status", "DueAtUtc");

                    // This filtered unique index allows at most one Open follow-up for each case
                    // and reason. For example, a second Open row for the same case and reason is
                    // rejected, but once the first row's Status is anything other than 'Open', a
                    // new Open row is allowed. The filter compares against the literal 'Open', so
                    // the stored status text must match exactly.
                    b.HasIndex("ReceivableCaseId", "Reason")
                        .IsUnique()
                        .HasDatabaseName("IX_FollowUps_OpenPerCaseAndReason")
                        .HasFilter("\"Status\" = 'Open'");

                    b.ToTable("FollowUps", (string)null);
                });

            modelBuilder.Entity("TorroLix.Domain.Receivables.ReceivableCase", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("InvoiceId")
                        .HasColumnType("TEXT");

                    b.Property<System.Nullable<System.DateOnly>>("PausedUntil")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(30)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Unique, so each invoice can have at most one receivable case; this backs the
                    // one-to-one relationship declared further down.
                    b.HasIndex("InvoiceId")
                        .IsUnique();

                    b.ToTable("ReceivableCases", (string)null);
                });

            modelBuilder.Entity("TorroLix.Domain.Ai.AiAnalysis", b =>
                {
                    // Restrict means a communication message that still has analyses cannot be
                    // deleted; its analyses have to be removed first.
                    b.HasOne("TorroLix.Domain.Communications.CommunicationMessage", null)
                        .WithMany()
                        .HasForeignKey("CommunicationMessageId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("TorroLix.Domain.Communications.CommunicationDraft", b =>
                {
                    // A case that still has drafts cannot be deleted while this key restricts
                    // deletion, even though its events and follow-ups cascade.
                    b.HasOne("TorroLix.Domain.Receivables.ReceivableCase", null)
                        .WithMany()
                        .HasForeignKey("ReceivableCaseId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("TorroLix.Domain.Communications.CommunicationMessage", b =>
                {
                    // The key has no IsRequired, matching the nullable column, so messages without
                    // a case are valid; deleting a case that still has linked messages is
                    // restricted.
                    b.HasOne("TorroLix.Domain.Receivables.ReceivableCase", null)
                        .WithMany()
                        .HasForeignKey("ReceivableCaseId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("TorroLix.Domain.Imports.ImportBatch", b =>
                {
                    // The profile link is optional, and a profile that is still referenced by
                    // batches cannot be deleted.
                    b.HasOne("TorroLix.Domain.Imports.ImportProfile", null)
                        .WithMany()
                        .HasForeignKey("ImportProfileId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("TorroLix.Domain.Invoices.Invoice", b =>
                {
                    // Each invoice needs an existing customer, and a customer that still has
                    // invoices cannot be deleted.
                    b.HasOne("TorroLix.Domain.Customers.Customer", null)
                        .WithMany()
                        .HasForeignKey("CustomerId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("TorroLix.Domain.Receivables.CaseEvent", b =>
                {
                    // Cascade deletes a case's events together with the case. "Events" names the
                    // collection navigation on ReceivableCase that loads them.
                    b.HasOne("TorroLix.Domain.Receivables.ReceivableCase", null)
                        .WithMany("Events")
                        .HasForeignKey("ReceivableCaseId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("TorroLix.Domain.Receivables.FollowUp", b =>
                {
                    // Follow-ups cascade in the same way through the "FollowUps" navigation, so
                    // deleting a case removes its follow-ups as well.
                    b.HasOne("TorroLix.Domain.Receivables.ReceivableCase", null)
                        .WithMany("FollowUps")
                        .HasForeignKey("ReceivableCaseId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("TorroLix.Domain.Receivables.ReceivableCase", b =>
                {
                    // A one-to-one relationship with the foreign key on ReceivableCase; the case
                    // cannot exist without its invoice, and an invoice that still has a case
                    // cannot be deleted.
                    b.HasOne("TorroLix.Domain.Invoices.Invoice", null)
                        .WithOne()
                        .HasForeignKey("TorroLix.Domain.Receivables.ReceivableCase", "InvoiceId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("TorroLix.Domain.Receivables.ReceivableCase", b =>
                {
                    // Only Events and FollowUps are exposed as navigations on ReceivableCase;
                    // drafts and messages are linked through WithMany() without a navigation name,
                    // so they are loaded by querying on ReceivableCaseId.
                    b.Navigation("Events");

                    b.Navigation("FollowUps");
                });
        }
    }
}
