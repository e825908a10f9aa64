/*
 * Moves the database schema forward to hold mailbox data, and can move it back. Up renames the
 * draft send-time column and adds header, correlation, delivery and status columns to
 * CommunicationMessages and CommunicationDrafts. It then copies CreatedAtUtc into the new
 * UpdatedAtUtc columns and creates tables for attachments, mailbox settings and per-folder sync
 * progress. After that it builds their indexes and links messages to drafts. Down undoes these
 * steps in roughly the opposite order, so data held only in the new columns and tables is lost.
 * BuildTargetModel describes the complete entity model as it stands once Up has run.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using TorroLix.Infrastructure.Persistence;

#nullable disable

namespace TorroLix.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(TorroLixDbContext))]
    [Migration("20261006220019_Phase4Mailbox")]
    /// <inheritdoc />
    public partial class Phase4Mailbox : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Renaming keeps every draft's stored value, so a draft with a SentAtUtc value keeps
            // that number under SubmittedAtUtc. Dropping and re-adding the column would lose it.
            // The target model maps this column as the nullable long SubmittedAtUtc property. Down
            // renames it back as its very last step.
            migrationBuilder.RenameColumn(
                name: "SentAtUtc",
                table: "CommunicationDrafts",
                newName: "SubmittedAtUtc");

            // Nullable and capped at 20 characters, so every message that already exists gets null
            // here and no default is needed.
            migrationBuilder.AddColumn<string>(
                name: "AssignmentSource",
                table: "CommunicationMessages",
                type: "TEXT",
                maxLength: 20,
                nullable: true);

            // A non-null column added to a table that already has rows needs a value for each of
            // them, so each existing message is given 0. No attachment rows can exist yet, because
            // the CommunicationAttachments table is only created further down in this method. This
            // count is a separate stored number, not something derived from that table by this
            // schema.
            migrationBuilder.AddColumn<int>(
                name: "AttachmentCount",
                table: "CommunicationMessages",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // Existing messages all receive the text Complete, because the column is non-null and
            // must be filled for rows that were there before it. New rows must supply their own
            // value of at most 20 characters.
            migrationBuilder.AddColumn<string>(
                name: "ContentStatus",
                table: "CommunicationMessages",
                type: "TEXT",
                maxLength: 20,
                nullable: false,
                defaultValue: "Complete");

            // Non-null with a default of 0, so every existing message starts with a count of zero.
            // No other step in this migration sets it.
            migrationBuilder.AddColumn<int>(
                name: "CorrelationCandidateCount",
                table: "CommunicationMessages",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // Optional text of up to 40 characters. Older messages keep null, so readers must
            // allow for a missing reason even where CorrelationCandidateCount is 0.
            migrationBuilder.AddColumn<string>(
                name: "CorrelationReason",
                table: "CommunicationMessages",
                type: "TEXT",
                maxLength: 40,
                nullable: true);

            // Nullable, so existing messages and any message that never gets a delivery status
            // hold null rather than a default word.
            migrationBuilder.AddColumn<string>(
                name: "DeliveryStatus",
                table: "CommunicationMessages",
                type: "TEXT",
                maxLength: 20,
                nullable: true);

            // Guid stored as text and nullable, so existing messages and messages that have no
            // draft carry null. The foreign key to CommunicationDrafts is only added at the end of
            // Up, after this column and its index exist.
            migrationBuilder.AddColumn<Guid>(
                name: "DraftId",
                table: "CommunicationMessages",
                type: "TEXT",
                nullable: true);

            // Optional reason text of up to 40 characters. Null for every message that existed
            // before this migration.
            migrationBuilder.AddColumn<string>(
                name: "FailureReason",
                table: "CommunicationMessages",
                type: "TEXT",
                maxLength: 40,
                nullable: true);

            // Nullable long kept apart from ReceivedOrSentAtUtc, so a message can have its receive
            // or send time without a header date. Existing rows get null.
            migrationBuilder.AddColumn<long>(
                name: "HeaderDateUtc",
                table: "CommunicationMessages",
                type: "INTEGER",
                nullable: true);

            // Nullable with the same 995-character cap as InternetMessageId, so a value copied
            // from one of these columns fits in the other.
            migrationBuilder.AddColumn<string>(
                name: "InReplyTo",
                table: "CommunicationMessages",
                type: "TEXT",
                maxLength: 995,
                nullable: true);

            // Indexed further down without uniqueness, so the schema accepts two messages with the
            // same value. Rows where it is null are allowed too.
            migrationBuilder.AddColumn<string>(
                name: "InternetMessageId",
                table: "CommunicationMessages",
                type: "TEXT",
                maxLength: 995,
                nullable: true);

            // Non-null and capped at 2000 characters. Existing messages are filled with an empty
            // value so the constraint holds for rows written before this column existed.
            migrationBuilder.AddColumn<string>(
                name: "Recipients",
                table: "CommunicationMessages",
                type: "TEXT",
                maxLength: 2000,
                nullable: false,
                defaultValue: "");

            // Nullable with the largest cap on this table, 8000 characters. Existing rows get
            // null.
            migrationBuilder.AddColumn<string>(
                name: "References",
                table: "CommunicationMessages",
                type: "TEXT",
                maxLength: 8000,
                nullable: true);

            // The 0 default exists only so the column can be added as non-null to a populated
            // table. The UPDATE statement below overwrites it for every existing row, so the
            // statement has to run after this step.
            migrationBuilder.AddColumn<long>(
                name: "UpdatedAtUtc",
                table: "CommunicationMessages",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            // Optional text of up to 8000 characters on drafts. Existing drafts get null.
            migrationBuilder.AddColumn<string>(
                name: "ApprovedCaseVersion",
                table: "CommunicationDrafts",
                type: "TEXT",
                maxLength: 8000,
                nullable: true);

            // Every draft that already exists is given the kind General. New drafts must supply a
            // value of at most 30 characters.
            migrationBuilder.AddColumn<string>(
                name: "Kind",
                table: "CommunicationDrafts",
                type: "TEXT",
                maxLength: 30,
                nullable: false,
                defaultValue: "General");

            // Non-null and capped at 320 characters. Existing drafts are filled with an empty
            // value because the table already holds rows that have no recipient.
            migrationBuilder.AddColumn<string>(
                name: "Recipient",
                table: "CommunicationDrafts",
                type: "TEXT",
                maxLength: 320,
                nullable: false,
                defaultValue: "");

            // Every draft that already exists is given the status Discarded, since the column is
            // non-null and the default decides the state of all older rows at once. New drafts
            // must set their own status of at most 20 characters.
            migrationBuilder.AddColumn<string>(
                name: "Status",
                table: "CommunicationDrafts",
                type: "TEXT",
                maxLength: 20,
                nullable: false,
                defaultValue: "Discarded");

            // Added as non-null with 0, then replaced for existing rows by the draft UPDATE below.
            migrationBuilder.AddColumn<long>(
                name: "UpdatedAtUtc",
                table: "CommunicationDrafts",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            // Runs as raw SQL after both UpdatedAtUtc columns exist, so it cannot move above their
            // AddColumn calls. For example, a message with CreatedAtUtc 1000 has UpdatedAtUtc 0
            // after the AddColumn call and 1000 after this statement. Without it every older row
            // would keep the placeholder 0.
            migrationBuilder.Sql("UPDATE \"CommunicationMessages\" SET \"UpdatedAtUtc\" = \"CreatedAtUtc\";");
            // Same backfill for drafts. Every existing draft ends with UpdatedAtUtc equal to its
            // CreatedAtUtc.
            migrationBuilder.Sql("UPDATE \"CommunicationDrafts\" SET \"UpdatedAtUtc\" = \"CreatedAtUtc\";");

            // Creates one row per attachment of a message. SizeBytes is nullable, so an attachment
            // can be stored without a known size, while FileName and ContentType must be present.
            migrationBuilder.CreateTable(
                name: "CommunicationAttachments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    FileName = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false),
                    ContentType = table.Column<string>(type: "TEXT", maxLength: 127, nullable: false),
                    SizeBytes = table.Column<long>(type: "INTEGER", nullable: true),
                    CommunicationMessageId = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Id alone is the key, so the schema does not stop the same file name
                    // appearing twice on one message.
                    table.PrimaryKey("PK_CommunicationAttachments", x => x.Id);
                    // Each attachment must point to an existing message. Restrict means deleting a
                    // message that still has attachment rows fails rather than removing them, so
                    // attachments must be deleted first.
                    table.ForeignKey(
                        name: "FK_CommunicationAttachments_CommunicationMessages_CommunicationMessageId",
                        column: x => x.CommunicationMessageId,
                        principalTable: "CommunicationMessages",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Holds mailbox connection settings: the incoming and outgoing host, port and security
            // mode, plus the user name and authentication mode. All of these are non-null, so a
            // row cannot be saved partly filled. SourceKey is made unique by an index created
            // below.
            migrationBuilder.CreateTable(
                name: "MailboxConfigurations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    EmailAddress = table.Column<string>(type: "TEXT", maxLength: 320, nullable: false),
                    ImapHost = table.Column<string>(type: "TEXT", maxLength: 253, nullable: false),
                    ImapPort = table.Column<int>(type: "INTEGER", nullable: false),
                    ImapSecurity = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    SmtpHost = table.Column<string>(type: "TEXT", maxLength: 253, nullable: false),
                    SmtpPort = table.Column<int>(type: "INTEGER", nullable: false),
                    SmtpSecurity = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Username = table.Column<string>(type: "TEXT", maxLength: 320, nullable: false),
                    AuthenticationMode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    SourceKey = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: false),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Only Id is the primary key. Uniqueness per source comes from the separate
                    // SourceKey index rather than from the key.
                    table.PrimaryKey("PK_MailboxConfigurations", x => x.Id);
                });

            // Records sync progress per folder of a source. UidValidity and LastUid are required
            // numbers. LastSuccessfulSyncAtUtc is nullable, so a row can exist before any sync has
            // succeeded. No foreign key ties SourceKey to MailboxConfigurations, so the two tables
            // match only by equal text.
            migrationBuilder.CreateTable(
                name: "MailboxSyncStates",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SourceKey = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    Folder = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    UidValidity = table.Column<long>(type: "INTEGER", nullable: false),
                    LastUid = table.Column<long>(type: "INTEGER", nullable: false),
                    LastSuccessfulSyncAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: false),
                    UpdatedAtUtc = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The surrogate Id is the key. The unique index below keeps one row per source
                    // and folder.
                    table.PrimaryKey("PK_MailboxSyncStates", x => x.Id);
                });

            // Supports looking up messages by draft and backs the foreign key added at the end of
            // Up.
            migrationBuilder.CreateIndex(
                name: "IX_CommunicationMessages_DraftId",
                table: "CommunicationMessages",
                column: "DraftId");

            // Non-unique index for looking up messages by InternetMessageId. Null values are
            // included, and duplicates are allowed.
            migrationBuilder.CreateIndex(
                name: "IX_CommunicationMessages_InternetMessageId",
                table: "CommunicationMessages",
                column: "InternetMessageId");

            // Indexes the column that already exists on messages, so queries filtered or ordered
            // by ReceivedOrSentAtUtc can use it.
            migrationBuilder.CreateIndex(
                name: "IX_CommunicationMessages_ReceivedOrSentAtUtc",
                table: "CommunicationMessages",
                column: "ReceivedOrSentAtUtc");

            // Lets the attachments of one message be found without a table scan, and serves the
            // restrict check when a message is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_CommunicationAttachments_CommunicationMessageId",
                table: "CommunicationAttachments",
                column: "CommunicationMessageId");

            // Unique, so inserting a second configuration with an existing SourceKey fails at the
            // database. For example, two rows with SourceKey x cannot coexist.
            migrationBuilder.CreateIndex(
                name: "IX_MailboxConfigurations_SourceKey",
                table: "MailboxConfigurations",
                column: "SourceKey",
                unique: true);

            // Unique over the pair. Source x can have rows for folders INBOX and Sent, but a
            // second x plus INBOX row is rejected. A sync must therefore update its existing row
            // instead of inserting a new one.
            migrationBuilder.CreateIndex(
                name: "IX_MailboxSyncStates_SourceKey_Folder",
                table: "MailboxSyncStates",
                columns: new[] { "SourceKey", "Folder" },
                unique: true);

            // Added last, once DraftId and its index exist. The link is optional because DraftId
            // is nullable. Restrict stops deletion of a draft that any message still references.
            migrationBuilder.AddForeignKey(
                name: "FK_CommunicationMessages_CommunicationDrafts_DraftId",
                table: "CommunicationMessages",
                column: "DraftId",
                principalTable: "CommunicationDrafts",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropped first so the DraftId column and its index can be removed further down
            // without a constraint still depending on them.
            migrationBuilder.DropForeignKey(
                name: "FK_CommunicationMessages_CommunicationDrafts_DraftId",
                table: "CommunicationMessages");

            // Dropping this table deletes every attachment row. Its foreign key goes with it, so
            // CommunicationMessages can then shrink freely.
            migrationBuilder.DropTable(
                name: "CommunicationAttachments");

            // All stored mailbox settings are lost with this table.
            migrationBuilder.DropTable(
                name: "MailboxConfigurations");

            // All per-folder sync progress is lost. A later Up starts with an empty table.
            migrationBuilder.DropTable(
                name: "MailboxSyncStates");

            // Index removals come before the column drops, so DraftId and InternetMessageId are no
            // longer indexed when their columns are removed.
            migrationBuilder.DropIndex(
                name: "IX_CommunicationMessages_DraftId",
                table: "CommunicationMessages");

            migrationBuilder.DropIndex(
                name: "IX_CommunicationMessages_InternetMessageId",
                table: "CommunicationMessages");

            // ReceivedOrSentAtUtc itself stays, since it predates this migration. Only its index
            // is removed.
            migrationBuilder.DropIndex(
                name: "IX_CommunicationMessages_ReceivedOrSentAtUtc",
                table: "CommunicationMessages");

            // Each column Up added to CommunicationMessages is dropped in turn, together with its
            // contents.
            migrationBuilder.DropColumn(
                name: "AssignmentSource",
                table: "CommunicationMessages");

            migrationBuilder.DropColumn(
                name: "AttachmentCount",
                table: "CommunicationMessages");

            migrationBuilder.DropColumn(
                name: "ContentStatus",
                table: "CommunicationMessages");

            migrationBuilder.DropColumn(
                name: "CorrelationCandidateCount",
                table: "CommunicationMessages");

            migrationBuilder.DropColumn(
                name: "CorrelationReason",
                table: "CommunicationMessages");

            migrationBuilder.DropColumn(
                name: "DeliveryStatus",
                table: "CommunicationMessages");

            // Safe to drop only because its foreign key and index were removed above. Any links
            // between messages and drafts are lost.
            migrationBuilder.DropColumn(
                name: "DraftId",
                table: "CommunicationMessages");

            migrationBuilder.DropColumn(
                name: "FailureReason",
                table: "CommunicationMessages");

            migrationBuilder.DropColumn(
                name: "HeaderDateUtc",
                table: "CommunicationMessages");

            migrationBuilder.DropColumn(
                name: "InReplyTo",
                table: "CommunicationMessages");

            migrationBuilder.DropColumn(
                name: "InternetMessageId",
                table: "CommunicationMessages");

            migrationBuilder.DropColumn(
                name: "Recipients",
                table: "CommunicationMessages");

            migrationBuilder.DropColumn(
                name: "References",
                table: "CommunicationMessages");

            // Removes the backfilled value. A later Up recreates the column and copies
            // CreatedAtUtc into it again.
            migrationBuilder.DropColumn(
                name: "UpdatedAtUtc",
                table: "CommunicationMessages");

            // Each column Up added to CommunicationDrafts is dropped here, including each draft's
            // Kind, Recipient and Status.
            migrationBuilder.DropColumn(
                name: "ApprovedCaseVersion",
                table: "CommunicationDrafts");

            migrationBuilder.DropColumn(
                name: "Kind",
                table: "CommunicationDrafts");

            migrationBuilder.DropColumn(
                name: "Recipient",
                table: "CommunicationDrafts");

            migrationBuilder.DropColumn(
                name: "Status",
                table: "CommunicationDrafts");

            migrationBuilder.DropColumn(
                name: "UpdatedAtUtc",
                table: "CommunicationDrafts");

            // Undoes the first step of Up, so drafts regain SentAtUtc with the values they held as
            // SubmittedAtUtc.
            migrationBuilder.RenameColumn(
                name: "SubmittedAtUtc",
                table: "CommunicationDrafts",
                newName: "SentAtUtc");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Records the EF Core version stamp in the target model, as part of the model
            // metadata.
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.12");

            // Each Entity block below uses type names as strings and declares every mapped column,
            // its store type and its length limit. Together the blocks describe the whole schema
            // after Up, not just the parts this migration changes.
            modelBuilder.Entity("TorroLix.Domain.Ai.AiAnalysis", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CommunicationMessageId")
                        .HasColumnType("TEXT");

                    // Decimals are stored as text here, so the exact value travels as a string
                    // rather than as a floating-point number.
                    b.Property<decimal>("Confidence")
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Intent")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("InvoiceReference")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    // DateOnly values are stored as text, and null means no payment promise date.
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

                    b.HasKey("Id");

                    // Non-unique, so several analyses can refer to the same message.
                    b.HasIndex("CommunicationMessageId");

                    b.ToTable("AiAnalyses", (string)null);
                });

            // Audit rows are only indexed here; no relationship to other tables is declared later,
            // so EntityId is free text that holds up to 100 characters.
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

                    // Lets queries by time range or ordered by time use an index.
                    b.HasIndex("TimestampUtc");

                    // Composite index that serves lookups of one entity's audit history by type
                    // and id, with the type as the leading column.
                    b.HasIndex("EntityType", "EntityId");

                    b.ToTable("AuditEntries", (string)null);
                });

            // Matches the table created in Up. Its link to messages is declared in the
            // relationship blocks further down, where it feeds the Attachments navigation.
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

            // Draft shape after Up, including the new Kind, Recipient, Status and UpdatedAtUtc
            // columns and the renamed SubmittedAtUtc. Only ReceivableCaseId is indexed.
            modelBuilder.Entity("TorroLix.Domain.Communications.CommunicationDraft", b =>
                {
                    b.Property<Guid>("Id")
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

                    b.Property<Guid>("ReceivableCaseId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Recipient")
                        .IsRequired()
                        .HasMaxLength(320)
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("Subject")
                        .IsRequired()
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    // Nullable, so a draft that was never submitted holds null.
                    b.Property<long?>("SubmittedAtUtc")
                        .HasColumnType("INTEGER");

                    b.Property<long>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("ReceivableCaseId");

                    b.ToTable("CommunicationDrafts", (string)null);
                });

            // Message shape after Up. Required columns are Direction, Sender, Subject, Recipients,
            // ContentStatus and the timestamps. The rest may be null.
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

                    // No length cap, unlike Subject and the other text columns on this table.
                    b.Property<string>("NormalizedBody")
                        .HasColumnType("TEXT");

                    // Nullable, so a message can exist without being assigned to a case.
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

                    // Filtered unique index. Two messages both with source key a and external id 1
                    // conflict. Two messages where either value is null do not, because such rows
                    // are left out of the index entirely.
                    b.HasIndex("ExternalSourceKey", "ExternalMessageId")
                        .IsUnique()
                        .HasDatabaseName("IX_CommunicationMessages_ExternalReference")
                        .HasFilter("\"ExternalSourceKey\" IS NOT NULL AND \"ExternalMessageId\" IS NOT NULL");

                    b.ToTable("CommunicationMessages", (string)null);
                });

            // Settings entity. Ports are plain integers with no range rule in the schema.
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

                    b.Property<string>("EmailAddress")
                        .IsRequired()
                        .HasMaxLength(320)
                        .HasColumnType("TEXT");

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

                    // Marked unique in the model to match the index Up created.
                    b.HasIndex("SourceKey")
                        .IsUnique();

                    b.ToTable("MailboxConfigurations", (string)null);
                });

            // Sync progress entity. Id, SourceKey, Folder, UidValidity, LastUid and both
            // timestamps are required, and only LastSuccessfulSyncAtUtc may be null.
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

                    // Unique pair, the same as the index Up created.
                    b.HasIndex("SourceKey", "Folder")
                        .IsUnique();

                    b.ToTable("MailboxSyncStates", (string)null);
                });

            // Company profile with a name and a default currency of at most three characters. It
            // has no indexes beyond the key.
            modelBuilder.Entity("TorroLix.Domain.Companies.CompanyProfile", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedAtUtc")
                        .HasColumnType("INTEGER");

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

            // Customer. Email and the external source and id columns are optional.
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

                    // A plain index on the source key, alongside the filtered unique one below, so
                    // lookups by source alone can use an index.
                    b.HasIndex("ExternalSourceKey");

                    // Unique only where both ExternalSourceKey and ExternalCustomerId are
                    // non-null. Customers created without external ids never clash with one
                    // another.
                    b.HasIndex("ExternalSourceKey", "ExternalCustomerId")
                        .IsUnique()
                        .HasDatabaseName("IX_Customers_ExternalReference")
                        .HasFilter("\"ExternalSourceKey\" IS NOT NULL AND \"ExternalCustomerId\" IS NOT NULL");

                    b.ToTable("Customers", (string)null);
                });

            // Import run record. It holds required integer counters and required start and
            // completion times, with an optional failure summary.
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

                    // Nullable, so a batch can exist without a profile. The relationship below
                    // restricts deleting a profile that batches still reference.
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

            // Import profile, unique both by Name and by SourceKey.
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

                    // Settings is required text capped at 65536 characters.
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

                    // Two profiles cannot share a name.
                    b.HasIndex("Name")
                        .IsUnique();

                    b.HasIndex("SourceKey")
                        .IsUnique();

                    b.ToTable("ImportProfiles", (string)null);
                });

            // Invoice with required currency, number, due date and status. Dates are stored as
            // text.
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

                    // Maps the private field _openAmount to the column OpenAmount, so EF Core
                    // reads and writes the field directly.
                    b.Property<decimal>("_openAmount")
                        .HasColumnType("TEXT")
                        .HasColumnName("OpenAmount");

                    // Same field mapping for _originalAmount in the column OriginalAmount.
                    b.Property<decimal>("_originalAmount")
                        .HasColumnType("TEXT")
                        .HasColumnName("OriginalAmount");

                    b.Property<string>("SourceStatus")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAtUtc")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("ExternalSourceKey");

                    b.HasIndex("InvoiceNumber");

                    // Non-unique, so the schema allows two invoices with the same number for one
                    // customer.
                    b.HasIndex("CustomerId", "InvoiceNumber");

                    // Filtered unique index, matching the customer and message ones: rows with a
                    // null source key or external invoice id are not checked against each other.
                    b.HasIndex("ExternalSourceKey", "ExternalInvoiceId")
                        .IsUnique()
                        .HasDatabaseName("IX_Invoices_ExternalReference")
                        .HasFilter("\"ExternalSourceKey\" IS NOT NULL AND \"ExternalInvoiceId\" IS NOT NULL");

                    b.ToTable("Invoices", (string)null);
                });

            // Case event. Its required columns are ActorType, OccurredAtUtc, ReceivableCaseId,
            // Summary and Type.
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

                    // Ordered by case first, so one case's events can be read in time order from
                    // the index.
                    b.HasIndex("ReceivableCaseId", "OccurredAtUtc");

                    b.ToTable("CaseEvents", (string)null);
                });

            // Follow-up with a due time, an optional completion time and a status.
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

                    // Serves queries that filter by status and then range over due time.
                    b.HasIndex("Status", "DueAtUtc");

                    // Unique only among rows whose Status is Open. If case C already has an open
                    // follow-up with reason R, a second open one for C and R is rejected. Once the
                    // first moves to any other status it leaves the index, and a new open one is
                    // accepted.
                    b.HasIndex("ReceivableCaseId", "Reason")
                        .IsUnique()
                        .HasDatabaseName("IX_FollowUps_OpenPerCaseAndReason")
                        .HasFilter("\"Status\" = 'Open'");

                    b.ToTable("FollowUps", (string)null);
                });

            // Receivable case with an optional pause date stored as text.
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

                    // Unique, so each invoice can have at most one case. This matches the
                    // one-to-one relationship declared further down.
                    b.HasIndex("InvoiceId")
                        .IsUnique();

                    b.ToTable("ReceivableCases", (string)null);
                });

            // Relationship blocks follow. Each one uses Restrict, so deleting a principal that
            // still has dependents fails instead of cascading.
            modelBuilder.Entity("TorroLix.Domain.Ai.AiAnalysis", b =>
                {
                    // Required link with no navigation on either side. Every analysis must point
                    // to an existing message.
                    b.HasOne("TorroLix.Domain.Communications.CommunicationMessage", null)
                        .WithMany()
                        .HasForeignKey("CommunicationMessageId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("TorroLix.Domain.Communications.CommunicationAttachment", b =>
                {
                    // Required, and it fills the message's Attachments collection. Because of
                    // Restrict, attachments must be removed before their message.
                    b.HasOne("TorroLix.Domain.Communications.CommunicationMessage", null)
                        .WithMany("Attachments")
                        .HasForeignKey("CommunicationMessageId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("TorroLix.Domain.Communications.CommunicationDraft", b =>
                {
                    // Every draft must belong to an existing case, and a case with drafts cannot
                    // be deleted.
                    b.HasOne("TorroLix.Domain.Receivables.ReceivableCase", null)
                        .WithMany()
                        .HasForeignKey("ReceivableCaseId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            // Both links on messages are optional because DraftId and ReceivableCaseId are
            // nullable. Messages without a draft or a case are valid.
            modelBuilder.Entity("TorroLix.Domain.Communications.CommunicationMessage", b =>
                {
                    b.HasOne("TorroLix.Domain.Communications.CommunicationDraft", null)
                        .WithMany()
                        .HasForeignKey("DraftId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("TorroLix.Domain.Receivables.ReceivableCase", null)
                        .WithMany()
                        .HasForeignKey("ReceivableCaseId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            // Optional link from batch to profile.
            modelBuilder.Entity("TorroLix.Domain.Imports.ImportBatch", b =>
                {
                    b.HasOne("TorroLix.Domain.Imports.ImportProfile", null)
                        .WithMany()
                        .HasForeignKey("ImportProfileId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("TorroLix.Domain.Invoices.Invoice", b =>
                {
                    // Every invoice requires an existing customer, and a customer with invoices
                    // cannot be deleted.
                    b.HasOne("TorroLix.Domain.Customers.Customer", null)
                        .WithMany()
                        .HasForeignKey("CustomerId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("TorroLix.Domain.Receivables.CaseEvent", b =>
                {
                    // Required link that fills the case's Events collection.
                    b.HasOne("TorroLix.Domain.Receivables.ReceivableCase", null)
                        .WithMany("Events")
                        .HasForeignKey("ReceivableCaseId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("TorroLix.Domain.Receivables.FollowUp", b =>
                {
                    // Required link that fills the case's FollowUps collection.
                    b.HasOne("TorroLix.Domain.Receivables.ReceivableCase", null)
                        .WithMany("FollowUps")
                        .HasForeignKey("ReceivableCaseId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("TorroLix.Domain.Receivables.ReceivableCase", b =>
                {
                    // One-to-one link with the foreign key on ReceivableCase. Combined with the
                    // unique InvoiceId index, each case points to exactly one invoice and each
                    // invoice has at most one case.
                    b.HasOne("TorroLix.Domain.Invoices.Invoice", null)
                        .WithOne()
                        .HasForeignKey("TorroLix.Domain.Receivables.ReceivableCase", "InvoiceId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            // Declares the collection navigation that the attachment relationship above populates.
            modelBuilder.Entity("TorroLix.Domain.Communications.CommunicationMessage", b =>
                {
                    b.Navigation("Attachments");
                });

            // Declares both collection navigations that the case event and follow-up relationships
            // populate.
            modelBuilder.Entity("TorroLix.Domain.Receivables.ReceivableCase", b =>
                {
                    b.Navigation("Events");

                    b.Navigation("FollowUps");
                });
#pragma warning restore 612, 618
        }
    }
}
