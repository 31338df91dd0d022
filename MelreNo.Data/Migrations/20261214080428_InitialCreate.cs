/*
 * Builds the SQLite schema for the scheduler: Up creates JobExecutions and Jobs, and Down drops
 * them. The column types follow the SQLite provider's mapping: Guids, DateTimes and TimeSpans
 * become TEXT, while ints, longs, bools and enums become INTEGER. Every column is NOT NULL, so
 * each string property of JobDefinition and JobExecution must hold at least an empty string when
 * it is saved.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace MelreNo.Data.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Holds one row per run as JobRunner records it; SQLite assigns Id on insert, and
            // StartTime holds the UTC time JobRunner stores.
            migrationBuilder.CreateTable(
                name: "JobExecutions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    JobId = table.Column<Guid>(type: "TEXT", nullable: false),
                    StartTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DurationMs = table.Column<long>(type: "INTEGER", nullable: false),
                    Success = table.Column<bool>(type: "INTEGER", nullable: false),
                    Message = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Only the key is declared; no foreign key or index ties JobId to Jobs.
                    table.PrimaryKey("PK_JobExecutions", x => x.Id);
                });

            // Holds one row per job definition. Enum columns hold the member's number, so
            // JobType.Email is stored as 6; reordering members of JobType, TransferDirection or
            // EmailTransport, or inserting new ones among them, would change the meaning of
            // existing rows. RunOnceAt is treated as local time when the job is scheduled.
            migrationBuilder.CreateTable(
                name: "Jobs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Type = table.Column<int>(type: "INTEGER", nullable: false),
                    TransferDirection = table.Column<int>(type: "INTEGER", nullable: false),
                    CronExpression = table.Column<string>(type: "TEXT", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    Server = table.Column<string>(type: "TEXT", nullable: false),
                    Port = table.Column<int>(type: "INTEGER", nullable: false),
                    Username = table.Column<string>(type: "TEXT", nullable: false),
                    Password = table.Column<string>(type: "TEXT", nullable: false),
                    FileIn = table.Column<string>(type: "TEXT", nullable: false),
                    Arguments = table.Column<string>(type: "TEXT", nullable: false),
                    FileOut = table.Column<string>(type: "TEXT", nullable: false),
                    DirectoryIn = table.Column<string>(type: "TEXT", nullable: false),
                    DirectoryOut = table.Column<string>(type: "TEXT", nullable: false),
                    DeleteAfterTransfer = table.Column<bool>(type: "INTEGER", nullable: false),
                    BackupEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    BackupDirectory = table.Column<string>(type: "TEXT", nullable: false),
                    EmailEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    EmailServer = table.Column<string>(type: "TEXT", nullable: false),
                    EmailSender = table.Column<string>(type: "TEXT", nullable: false),
                    EmailRecipient = table.Column<string>(type: "TEXT", nullable: false),
                    EmailOnErrorOnly = table.Column<bool>(type: "INTEGER", nullable: false),
                    EmailUseTls = table.Column<bool>(type: "INTEGER", nullable: false),
                    EmailAcceptAnyCertificate = table.Column<bool>(type: "INTEGER", nullable: false),
                    EmailUsername = table.Column<string>(type: "TEXT", nullable: false),
                    EmailPassword = table.Column<string>(type: "TEXT", nullable: false),
                    EmailTransport = table.Column<int>(type: "INTEGER", nullable: false),
                    EmailGraphTenantId = table.Column<string>(type: "TEXT", nullable: false),
                    EmailGraphClientId = table.Column<string>(type: "TEXT", nullable: false),
                    EmailGraphClientSecret = table.Column<string>(type: "TEXT", nullable: false),
                    ScheduleMode = table.Column<int>(type: "INTEGER", nullable: false),
                    IntervalSeconds = table.Column<int>(type: "INTEGER", nullable: false),
                    IntervalMinutes = table.Column<int>(type: "INTEGER", nullable: false),
                    DailyTime = table.Column<TimeSpan>(type: "TEXT", nullable: false),
                    DayOfMonth = table.Column<int>(type: "INTEGER", nullable: false),
                    Month = table.Column<int>(type: "INTEGER", nullable: false),
                    RunOnceAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Id is the Guid that the scheduler also uses as the Quartz job key name, so
                    // it must stay the same for the life of a job.
                    table.PrimaryKey("PK_Jobs", x => x.Id);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Neither table references the other, so the order of the drops has no constraint to
            // respect.
            migrationBuilder.DropTable(
                name: "JobExecutions");

            // Rolling back loses every job definition and all run history.
            migrationBuilder.DropTable(
                name: "Jobs");
        }
    }
}
