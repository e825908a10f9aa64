/*
 * Replaces the FollowUps table's integer DueAtUtc column with a text DueDate column and rebuilds
 * the Status index on the new column. Existing values are carried across by calling
 * torrolix_local_date in SQL. Down reverses each step in the same order.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace TorroLix.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class PilotFollowUpDueDate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The 0001-01-01 default only satisfies NOT NULL for existing rows. The UPDATE below
            // overwrites it, so that UPDATE must run before DueAtUtc is dropped.
            migrationBuilder.AddColumn<DateOnly>(
                name: "DueDate",
                table: "FollowUps",
                type: "TEXT",
                nullable: false,
                defaultValue: new DateOnly(1, 1, 1));

            migrationBuilder.Sql(
                "UPDATE \"FollowUps\" SET \"DueDate\" = torrolix_local_date(\"DueAtUtc\");");

            // This index covers DueAtUtc, so it has to go before that column is dropped.
            migrationBuilder.DropIndex(
                name: "IX_FollowUps_Status_DueAtUtc",
                table: "FollowUps");

            migrationBuilder.DropColumn(
                name: "DueAtUtc",
                table: "FollowUps");

            migrationBuilder.CreateIndex(
                name: "IX_FollowUps_Status_DueDate",
                table: "FollowUps",
                columns: new[] { "Status", "DueDate" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Zero only satisfies NOT NULL until the next UPDATE fills the column from DueDate.
            migrationBuilder.AddColumn<long>(
                name: "DueAtUtc",
                table: "FollowUps",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            migrationBuilder.Sql(
                "UPDATE \"FollowUps\" SET \"DueAtUtc\" = torrolix_local_day_start_ticks(\"DueDate\");");

            // As in Up, the index goes before its column.
            migrationBuilder.DropIndex(
                name: "IX_FollowUps_Status_DueDate",
                table: "FollowUps");

            migrationBuilder.DropColumn(
                name: "DueDate",
                table: "FollowUps");

            migrationBuilder.CreateIndex(
                name: "IX_FollowUps_Status_DueAtUtc",
                table: "FollowUps",
                columns: new[] { "Status", "DueAtUtc" });
        }
    }
}
