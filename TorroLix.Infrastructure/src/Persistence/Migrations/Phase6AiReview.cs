/*
 * Entity Framework Core migration that adds the AiReviewDecisions table. Each row records one
 * decision about an AI analysis, links to a communication message and optionally to a receivable
 * case, and stores the proposed action, the applied action and an optional confirmed payment date.
 * Up creates the table with its keys and then three indexes, and Down drops the table again.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace TorroLix.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    /// <summary>
    /// Creates only the operator-decision table.
    /// </summary>
    public partial class Phase6AiReview : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Guid and DateOnly values are stored as TEXT and CreatedAtUtc as a 64-bit INTEGER;
            // the string columns are capped at 20 or 40 characters, so mapped values must fit
            // those limits.
            migrationBuilder.CreateTable(
                name: "AiReviewDecisions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    AiAnalysisId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CommunicationMessageId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ReceivableCaseId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ActorType = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    ProposedAction = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    AppliedAction = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    ConfirmedPaymentDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Decision = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    CreatedAtUtc = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AiReviewDecisions", x => x.Id);
                    // Restrict means deleting an AiAnalyses row that still has a decision fails
                    // instead of cascading, so the decision must be removed first.
                    table.ForeignKey(
                        name: "FK_AiReviewDecisions_AiAnalyses_AiAnalysisId",
                        column: x => x.AiAnalysisId,
                        principalTable: "AiAnalyses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // The same restrict rule blocks deleting a message that is referenced here.
                    table.ForeignKey(
                        name: "FK_AiReviewDecisions_CommunicationMessages_CommunicationMessageId",
                        column: x => x.CommunicationMessageId,
                        principalTable: "CommunicationMessages",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // ReceivableCaseId is nullable, so a decision can exist without a case, and a
                    // null value is not checked against ReceivableCases.
                    table.ForeignKey(
                        name: "FK_AiReviewDecisions_ReceivableCases_ReceivableCaseId",
                        column: x => x.ReceivableCaseId,
                        principalTable: "ReceivableCases",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Unique, so each analysis can have at most one decision, and a second insert with the
            // same AiAnalysisId is rejected.
            migrationBuilder.CreateIndex(
                name: "IX_AiReviewDecisions_AiAnalysisId",
                table: "AiReviewDecisions",
                column: "AiAnalysisId",
                unique: true);

            // Not unique, so one message may be referenced by many decisions.
            migrationBuilder.CreateIndex(
                name: "IX_AiReviewDecisions_CommunicationMessageId",
                table: "AiReviewDecisions",
                column: "CommunicationMessageId");

            migrationBuilder.CreateIndex(
                name: "IX_AiReviewDecisions_ReceivableCaseId",
                table: "AiReviewDecisions",
                column: "ReceivableCaseId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its indexes and foreign keys and discards every
            // stored decision, while the referenced tables are left unchanged.
            migrationBuilder.DropTable(
                name: "AiReviewDecisions");
        }
    }
}
