using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using TorroLix.Infrastructure.Persistence;

#nullable disable

namespace TorroLix.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(TorroLixDbContext))]
    [Migration("20261007125816_Phase6EmailSignatures")]
    partial class Phase6EmailSignatures
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // This model describes the schema as it stands after this migration's Up. It has to
            // agree with the tables and index names created there, or the next generated migration
            // will contain spurious changes.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.12");

            modelBuilder.Entity("TorroLix.Domain.Ai.AiAnalysis", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CommunicationMessageId")
                        .HasColumnType("TEXT");

                    // Confidence is a decimal stored as TEXT, so ordering by it in SQL compares
                    // strings. For example, "10" sorts before "9".
                    b.Property<decimal>("Confidence")
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("InputFingerprint")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("Intent")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("InvoiceReference")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("ModelId")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("Outcome")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<DateOnly?>("PaymentPromiseDate")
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

                    b.Property<string>("TaskType")
                        .IsRequired()
                        .HasMaxLength(30)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // The composite index serves lookups by message, ordered by creation time.
                    b.HasIndex("CommunicationMessageId", "CreatedAtUtc");

                    b.ToTable("AiAnalyses", (string)null);
                });

            modelBuilder.Entity("TorroLix.Domain.Ai.AiConfiguration", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<bool>("ClassificationEnabled")
                        .HasColumnType("INTEGER");

                    b.Property<long>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("DraftingEnabled")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ProviderType")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("AiConfigurations", (string)null);
                });

            modelBuilder.Entity("TorroLix.Domain.Ai.AiReviewDecision", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<string>("ActorType")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("AiAnalysisId")
                        .HasColumnType("TEXT");

                    b.Property<string>("AppliedAction")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CommunicationMessageId")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly?>("ConfirmedPaymentDate")
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Decision")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProposedAction")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ReceivableCaseId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // The unique AiAnalysisId index means each analysis can receive at most one
                    // review decision.
                    b.HasIndex("AiAnalysisId")
                        .IsUnique();

                    b.HasIndex("CommunicationMessageId");

                    b.HasIndex("ReceivableCaseId");

                    b.ToTable("AiReviewDecisions", (string)null);
                });

            modelBuilder.Entity("TorroLix.Domain.Audit.AuditEntry", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<string>("ActionType")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("ActorType")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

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

                    // TimestampUtc has its own index for time-range queries across all entities.
                    // The second index below serves lookups for one entity.
                    b.HasIndex("TimestampUtc");

                    b.HasIndex("EntityType", "EntityId");

                    b.ToTable("AuditEntries", (string)null);
                });

            modelBuilder.Entity("TorroLix.Domain.Communications.CommunicationAttachment", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CommunicationMessageId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ContentType")
                        .IsRequired()
                        .HasMaxLength(127)
                        .HasColumnType("TEXT");

                    b.Property<string>("FileName")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("TEXT");

                    b.Property<long?>("SizeBytes")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("CommunicationMessageId");

                    b.ToTable("CommunicationAttachments", (string)null);
                });

            modelBuilder.Entity("TorroLix.Domain.Communications.CommunicationDraft", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<string>("AiInputFingerprint")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("AiModelId")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("AiProvider")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<long?>("ApprovedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ApprovedCaseVersion")
                        .HasMaxLength(8000)
                        .HasColumnType("TEXT");

                    b.Property<string>("Body")
                        .IsRequired()
                        .HasMaxLength(20000)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(30)
                        .HasColumnType("TEXT");

                    b.Property<string>("Origin")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("ReceivableCaseId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Recipient")
                        .IsRequired()
                        .HasMaxLength(320)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("SourceMessageId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("Subject")
                        .IsRequired()
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<long?>("SubmittedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<long>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("ReceivableCaseId");

                    b.HasIndex("SourceMessageId");

                    b.ToTable("CommunicationDrafts", (string)null);
                });

            modelBuilder.Entity("TorroLix.Domain.Communications.CommunicationMessage", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<string>("AssignmentSource")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<int>("AttachmentCount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ContentStatus")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<int>("CorrelationCandidateCount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CorrelationReason")
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("DeliveryStatus")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("Direction")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("DraftId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ExternalMessageId")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExternalSourceKey")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("FailureReason")
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<long?>("HeaderDateUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("InReplyTo")
                        .HasMaxLength(995)
                        .HasColumnType("TEXT");

                    b.Property<string>("InternetMessageId")
                        .HasMaxLength(995)
                        .HasColumnType("TEXT");

                    // NormalizedBody has no maximum length, unlike the other text columns.
                    b.Property<string>("NormalizedBody")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ReceivableCaseId")
                        .HasColumnType("TEXT");

                    b.Property<long>("ReceivedOrSentAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Recipients")
                        .IsRequired()
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<string>("References")
                        .HasMaxLength(8000)
                        .HasColumnType("TEXT");

                    b.Property<string>("Sender")
                        .IsRequired()
                        .HasMaxLength(320)
                        .HasColumnType("TEXT");

                    b.Property<string>("Subject")
                        .IsRequired()
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("DraftId");

                    b.HasIndex("InternetMessageId");

                    b.HasIndex("ReceivableCaseId");

                    b.HasIndex("ReceivedOrSentAtUtc");

                    // Uniqueness applies only when both external columns are non-null. Messages
                    // without an external source or id are never checked against each other.
                    b.HasIndex("ExternalSourceKey", "ExternalMessageId")
                        .IsUnique()
                        .HasDatabaseName("IX_CommunicationMessages_ExternalReference")
                        .HasFilter("\"ExternalSourceKey\" IS NOT NULL AND \"ExternalMessageId\" IS NOT NULL");

                    b.ToTable("CommunicationMessages", (string)null);
                });

            // This entity's columns, lengths and index names match the EmailSignatures table
            // created in Up.
            modelBuilder.Entity("TorroLix.Domain.Communications.EmailSignature", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<string>("BodyText")
                        .IsRequired()
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<string>("NameKey")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("TEXT");

                    b.Property<int>("Revision")
                        .HasColumnType("INTEGER");

                    b.Property<long>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    // The default flag maps from the backing field _defaultMarker to the
                    // DefaultMarker column. It is bool? so that every row except the default can
                    // stay NULL and escape the unique index below.
                    b.Property<bool?>("_defaultMarker")
                        .HasColumnType("INTEGER")
                        .HasColumnName("DefaultMarker");

                    b.HasKey("Id");

                    // Duplicate names are rejected on NameKey alone. A second insert with the same
                    // NameKey fails with a constraint error at save time.
                    b.HasIndex("NameKey")
                        .IsUnique();

                    // Because NULLs do not collide in a SQLite unique index, this index allows at
                    // most one row with true and one with false. Only non-null values are limited,
                    // so the "one default" rule depends on non-default rows staying NULL.
                    b.HasIndex("_defaultMarker")
                        .IsUnique()
                        .HasDatabaseName("IX_EmailSignatures_DefaultMarker");

                    b.ToTable("EmailSignatures", (string)null);
                });

            modelBuilder.Entity("TorroLix.Domain.Communications.MailboxConfiguration", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<string>("AuthenticationMode")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    // 320 characters is the common maximum length of an email address.
                    b.Property<string>("EmailAddress")
                        .IsRequired()
                        .HasMaxLength(320)
                        .HasColumnType("TEXT");

                    // 253 characters is the maximum length of a DNS host name.
                    b.Property<string>("ImapHost")
                        .IsRequired()
                        .HasMaxLength(253)
                        .HasColumnType("TEXT");

                    b.Property<int>("ImapPort")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ImapSecurity")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("SmtpHost")
                        .IsRequired()
                        .HasMaxLength(253)
                        .HasColumnType("TEXT");

                    b.Property<int>("SmtpPort")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SmtpSecurity")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("SourceKey")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Username")
                        .IsRequired()
                        .HasMaxLength(320)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // SourceKey is unique, so a source key identifies at most one mailbox
                    // configuration.
                    b.HasIndex("SourceKey")
                        .IsUnique();

                    b.ToTable("MailboxConfigurations", (string)null);
                });

            modelBuilder.Entity("TorroLix.Domain.Communications.MailboxSyncState", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Folder")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<long?>("LastSuccessfulSyncAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<long>("LastUid")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SourceKey")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<long>("UidValidity")
                        .HasColumnType("INTEGER");

                    b.Property<long>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Sync progress is unique per source and folder, so each folder of a mailbox
                    // has exactly one state row.
                    b.HasIndex("SourceKey", "Folder")
                        .IsUnique();

                    b.ToTable("MailboxSyncStates", (string)null);
                });

            modelBuilder.Entity("TorroLix.Domain.Companies.CompanyProfile", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    // Three characters fits an ISO 4217 currency code.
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
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Email")
                        .HasMaxLength(320)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExternalCustomerId")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExternalSourceKey")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("ExternalSourceKey");

                    // As with messages, a customer is unique per source and external id only when
                    // both are set. Manually created customers with NULLs are unrestricted.
                    b.HasIndex("ExternalSourceKey", "ExternalCustomerId")
                        .IsUnique()
                        .HasDatabaseName("IX_Customers_ExternalReference")
                        .HasFilter("\"ExternalSourceKey\" IS NOT NULL AND \"ExternalCustomerId\" IS NOT NULL");

                    b.ToTable("Customers", (string)null);
                });

            modelBuilder.Entity("TorroLix.Domain.Imports.ImportBatch", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<long>("CompletedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Conflicts")
                        .HasColumnType("INTEGER");

                    b.Property<int>("DuplicateRows")
                        .HasColumnType("INTEGER");

                    b.Property<string>("FailureSummary")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ImportProfileId")
                        .HasColumnType("TEXT");

                    b.Property<int>("InvalidRows")
                        .HasColumnType("INTEGER");

                    b.Property<int>("InvoicesMarkedPaid")
                        .HasColumnType("INTEGER");

                    b.Property<int>("MissingFromSnapshot")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Mode")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<int>("NewCustomers")
                        .HasColumnType("INTEGER");

                    b.Property<int>("NewInvoices")
                        .HasColumnType("INTEGER");

                    b.Property<int>("RowsProcessed")
                        .HasColumnType("INTEGER");

                    b.Property<int>("RowsRead")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SourceFileName")
                        .IsRequired()
                        .HasMaxLength(260)
                        .HasColumnType("TEXT");

                    b.Property<string>("SourceKey")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<long>("StartedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<int>("Unchanged")
                        .HasColumnType("INTEGER");

                    b.Property<int>("UpdatedCustomers")
                        .HasColumnType("INTEGER");

                    b.Property<int>("UpdatedInvoices")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("ImportProfileId");

                    b.HasIndex("StartedAtUtc");

                    b.ToTable("ImportBatches", (string)null);
                });

            modelBuilder.Entity("TorroLix.Domain.Imports.ImportProfile", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Settings")
                        .IsRequired()
                        .HasMaxLength(65536)
                        .HasColumnType("TEXT");

                    b.Property<string>("SourceKey")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Both Name and SourceKey are unique on their own, not as a pair.
                    b.HasIndex("Name")
                        .IsUnique();

                    b.HasIndex("SourceKey")
                        .IsUnique();

                    b.ToTable("ImportProfiles", (string)null);
                });

            modelBuilder.Entity("TorroLix.Domain.Invoices.Invoice", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Currency")
                        .IsRequired()
                        .HasMaxLength(3)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CustomerId")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("DueDate")
                        .HasColumnType("TEXT");

                    b.Property<string>("ExternalInvoiceId")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExternalSourceKey")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<DateOnly?>("InvoiceDate")
                        .HasColumnType("TEXT");

                    b.Property<string>("InvoiceNumber")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<long?>("MissingFromSourceSinceUtc")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("OriginalAmountIsDerived")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SourceStatus")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    // Amounts live in private fields mapped to OpenAmount and OriginalAmount. The
                    // SQLite provider stores decimal as TEXT, so SQL-side comparisons and sorting
                    // on these columns are textual, not numeric.
                    b.Property<decimal>("_openAmount")
                        .HasColumnType("TEXT")
                        .HasColumnName("OpenAmount");

                    b.Property<decimal>("_originalAmount")
                        .HasColumnType("TEXT")
                        .HasColumnName("OriginalAmount");

                    b.HasKey("Id");

                    b.HasIndex("ExternalSourceKey");

                    b.HasIndex("InvoiceNumber");

                    b.HasIndex("CustomerId", "InvoiceNumber");

                    // An invoice's external reference is unique only when both parts are present.
                    // InvoiceNumber alone has a plain non-unique index, so the same number can
                    // repeat.
                    b.HasIndex("ExternalSourceKey", "ExternalInvoiceId")
                        .IsUnique()
                        .HasDatabaseName("IX_Invoices_ExternalReference")
                        .HasFilter("\"ExternalSourceKey\" IS NOT NULL AND \"ExternalInvoiceId\" IS NOT NULL");

                    b.ToTable("Invoices", (string)null);
                });

            modelBuilder.Entity("TorroLix.Domain.Receivables.CaseEvent", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<string>("ActorType")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<long>("OccurredAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("ReceivableCaseId")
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

                    // Case events are indexed by case, then by time, to read one case's history in
                    // order.
                    b.HasIndex("ReceivableCaseId", "OccurredAtUtc");

                    b.ToTable("CaseEvents", (string)null);
                });

            modelBuilder.Entity("TorroLix.Domain.Receivables.FollowUp", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<long?>("CompletedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<long>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<long>("DueAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Reason")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("ReceivableCaseId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // This filtered unique index allows only one Open follow-up per case and
                    // reason. Rows with any other Status are outside the filter, so completed
                    // follow-ups for the same pair can accumulate.
                    b.HasIndex("ReceivableCaseId", "Reason")
                        .IsUnique()
                        .HasDatabaseName("IX_FollowUps_OpenPerCaseAndReason")
                        .HasFilter("\"Status\" = 'Open'");

                    // Status leads this index, so queries filtering on Status and then ranging
                    // over DueAtUtc can use it. A query on DueAtUtc alone cannot.
                    b.HasIndex("Status", "DueAtUtc");

                    b.ToTable("FollowUps", (string)null);
                });

            modelBuilder.Entity("TorroLix.Domain.Receivables.ReceivableCase", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("InvoiceId")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly?>("PausedUntil")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(30)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // The unique InvoiceId index makes the case-to-invoice link one-to-one: each
                    // invoice has at most one receivable case.
                    b.HasIndex("InvoiceId")
                        .IsUnique();

                    b.ToTable("ReceivableCases", (string)null);
                });

            modelBuilder.Entity("TorroLix.Domain.Ai.AiAnalysis", b =>
                {
                    // Every relationship in this model uses Restrict. Deleting a parent with
                    // dependent rows fails, so children must be removed first. For example, a
                    // message must lose its analyses, decisions, attachments and linked drafts
                    // before it can be deleted.
                    b.HasOne("TorroLix.Domain.Communications.CommunicationMessage", null)
                        .WithMany()
                        .HasForeignKey("CommunicationMessageId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("TorroLix.Domain.Ai.AiReviewDecision", b =>
                {
                    b.HasOne("TorroLix.Domain.Ai.AiAnalysis", null)
                        .WithMany()
                        .HasForeignKey("AiAnalysisId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("TorroLix.Domain.Communications.CommunicationMessage", null)
                        .WithMany()
                        .HasForeignKey("CommunicationMessageId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // ReceivableCaseId is optional here, so a decision can exist without a case.
                    // When it is set, the case cannot be deleted while the decision remains.
                    b.HasOne("TorroLix.Domain.Receivables.ReceivableCase", null)
                        .WithMany()
                        .HasForeignKey("ReceivableCaseId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("TorroLix.Domain.Communications.CommunicationAttachment", b =>
                {
                    b.HasOne("TorroLix.Domain.Communications.CommunicationMessage", null)
                        .WithMany("Attachments")
                        .HasForeignKey("CommunicationMessageId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("TorroLix.Domain.Communications.CommunicationDraft", b =>
                {
                    b.HasOne("TorroLix.Domain.Receivables.ReceivableCase", null)
                        .WithMany()
                        .HasForeignKey("ReceivableCaseId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // SourceMessageId is optional, so a draft need not come from a received
                    // message. Restrict still blocks deleting a message that a draft refers to.
                    b.HasOne("TorroLix.Domain.Communications.CommunicationMessage", null)
                        .WithMany()
                        .HasForeignKey("SourceMessageId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("TorroLix.Domain.Communications.CommunicationMessage", b =>
                {
                    // Messages point to drafts through DraftId, and drafts point to messages
                    // through SourceMessageId, so the two tables reference each other. Both links
                    // are optional, which lets either row be inserted first with the other link
                    // left NULL.
                    b.HasOne("TorroLix.Domain.Communications.CommunicationDraft", null)
                        .WithMany()
                        .HasForeignKey("DraftId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // A message may stay unassigned with a NULL case. Once it is assigned, the
                    // case is protected from deletion.
                    b.HasOne("TorroLix.Domain.Receivables.ReceivableCase", null)
                        .WithMany()
                        .HasForeignKey("ReceivableCaseId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("TorroLix.Domain.Imports.ImportBatch", b =>
                {
                    // A batch may have no profile. A profile that batches refer to cannot be
                    // deleted.
                    b.HasOne("TorroLix.Domain.Imports.ImportProfile", null)
                        .WithMany()
                        .HasForeignKey("ImportProfileId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("TorroLix.Domain.Invoices.Invoice", b =>
                {
                    // A customer that still has invoices cannot be deleted.
                    b.HasOne("TorroLix.Domain.Customers.Customer", null)
                        .WithMany()
                        .HasForeignKey("CustomerId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("TorroLix.Domain.Receivables.CaseEvent", b =>
                {
                    b.HasOne("TorroLix.Domain.Receivables.ReceivableCase", null)
                        .WithMany("Events")
                        .HasForeignKey("ReceivableCaseId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("TorroLix.Domain.Receivables.FollowUp", b =>
                {
                    b.HasOne("TorroLix.Domain.Receivables.ReceivableCase", null)
                        .WithMany("FollowUps")
                        .HasForeignKey("ReceivableCaseId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("TorroLix.Domain.Receivables.ReceivableCase", b =>
                {
                    // This is the one-to-one side of the unique InvoiceId index. With Restrict, an
                    // invoice cannot be deleted while its case exists.
                    b.HasOne("TorroLix.Domain.Invoices.Invoice", null)
                        .WithOne()
                        .HasForeignKey("TorroLix.Domain.Receivables.ReceivableCase", "InvoiceId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("TorroLix.Domain.Communications.CommunicationMessage", b =>
                {
                    // Only messages, with their attachments, and cases, with their events and
                    // follow-ups, expose collection navigations. The other relationships are
                    // foreign keys only.
                    b.Navigation("Attachments");
                });

            modelBuilder.Entity("TorroLix.Domain.Receivables.ReceivableCase", b =>
                {
                    b.Navigation("Events");

                    b.Navigation("FollowUps");
                });
#pragma warning restore 612, 618
        }
    }
}
