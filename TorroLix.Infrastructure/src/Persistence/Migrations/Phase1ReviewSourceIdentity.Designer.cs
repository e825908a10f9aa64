using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using TorroLix.Infrastructure.Persistence;

#nullable disable

namespace TorroLix.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(TorroLixDbContext))]
    [Migration("20261006181313_Phase1ReviewSourceIdentity")]
    partial class Phase1ReviewSourceIdentity
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder.HasAnnotation("ProductVersion", "10.0.12");

            modelBuilder.Entity("TorroLix.Domain.Ai.AiAnalysis", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("TEXT");

                b.Property<Guid>("CommunicationMessageId")
                    .HasColumnType("TEXT");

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

                b.HasIndex("CommunicationMessageId");

                b.ToTable("AiAnalyses", (string)null);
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

                b.HasIndex("TimestampUtc");

                b.HasIndex("EntityType", "EntityId");

                b.ToTable("AuditEntries", (string)null);
            });

            modelBuilder.Entity("TorroLix.Domain.Communications.CommunicationDraft", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("TEXT");

                b.Property<long?>("ApprovedAtUtc")
                    .HasColumnType("INTEGER");

                b.Property<string>("Body")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<long>("CreatedAtUtc")
                    .HasColumnType("INTEGER");

                b.Property<Guid>("ReceivableCaseId")
                    .HasColumnType("TEXT");

                b.Property<long?>("SentAtUtc")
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
                b.Property<Guid>("Id")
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

                b.Property<string>("ExternalSourceKey")
                    .HasMaxLength(64)
                    .HasColumnType("TEXT");

                b.Property<string>("NormalizedBody")
                    .HasColumnType("TEXT");

                b.Property<Guid?>("ReceivableCaseId")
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

                b.HasIndex("ExternalSourceKey", "ExternalMessageId")
                    .IsUnique()
                    .HasDatabaseName("IX_CommunicationMessages_ExternalReference")
                    .HasFilter("\"ExternalSourceKey\" IS NOT NULL AND \"ExternalMessageId\" IS NOT NULL");

                b.ToTable("CommunicationMessages", (string)null);
            });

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

                b.Property<long>("CreatedAtUtc")
                    .HasColumnType("INTEGER");

                b.Property<Guid?>("ImportProfileId")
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
                b.Property<Guid>("Id")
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

                b.HasIndex("Name")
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

                b.HasIndex("InvoiceNumber");

                b.HasIndex("CustomerId", "InvoiceNumber");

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

                b.HasIndex("ReceivableCaseId", "Reason")
                    .IsUnique()
                    .HasDatabaseName("IX_FollowUps_OpenPerCaseAndReason")
                    .HasFilter("\"Status\" = 'Open'");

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

                b.HasIndex("InvoiceId")
                    .IsUnique();

                b.ToTable("ReceivableCases", (string)null);
            });

            modelBuilder.Entity("TorroLix.Domain.Ai.AiAnalysis", b =>
            {
                b.HasOne("TorroLix.Domain.Communications.CommunicationMessage", null)
                    .WithMany()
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
            });

            modelBuilder.Entity("TorroLix.Domain.Communications.CommunicationMessage", b =>
            {
                b.HasOne("TorroLix.Domain.Receivables.ReceivableCase", null)
                    .WithMany()
                    .HasForeignKey("ReceivableCaseId")
                    .OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity("TorroLix.Domain.Imports.ImportBatch", b =>
            {
                b.HasOne("TorroLix.Domain.Imports.ImportProfile", null)
                    .WithMany()
                    .HasForeignKey("ImportProfileId")
                    .OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity("TorroLix.Domain.Invoices.Invoice", b =>
            {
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
                b.HasOne("TorroLix.Domain.Invoices.Invoice", null)
                    .WithOne()
                    .HasForeignKey("TorroLix.Domain.Receivables.ReceivableCase", "InvoiceId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

            modelBuilder.Entity("TorroLix.Domain.Receivables.ReceivableCase", b =>
            {
                b.Navigation("Events");

                b.Navigation("FollowUps");
            });
        }
    }
}
