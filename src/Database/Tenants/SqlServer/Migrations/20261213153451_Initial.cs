/*
 * Builds the schema of a tenant database on SQL Server. Up creates eight tables with their primary
 * keys, then the indexes, then the two foreign keys whose principal table is created after the
 * table that holds them. Down removes everything in reverse dependency order. Blobs and
 * BlobSnapshots reference each other, so one of those keys is added after both tables exist and is
 * the first thing Down drops. Every Id is a non-Unicode varchar(32), the length of the ids
 * Global.NewId produces.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace MelviZa.API.Database.Tenants.SqlServer.Migrations
{
    /// <inheritdoc />
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A standalone table with no keys to or from other tables. All five columns are
            // required, so every insert must set each text within its width.
            migrationBuilder.CreateTable(
                name: "ClaimTemplates",
                columns: table => new
                {
                    Id = table.Column<string>(type: "varchar(32)", unicode: false, maxLength: 32, nullable: false),
                    Name = table.Column<string>(type: "varchar(100)", unicode: false, maxLength: 100, nullable: false),
                    Category = table.Column<string>(type: "varchar(100)", unicode: false, maxLength: 100, nullable: false),
                    Target = table.Column<string>(type: "varchar(50)", unicode: false, maxLength: 50, nullable: false),
                    Description = table.Column<string>(type: "varchar(250)", unicode: false, maxLength: 250, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ClaimTemplates", x => x.Id);
                });

            // The column widths match the lengths LogEx.LogAsync cuts its texts to (ContextId 32,
            // CategoryId 255, EventId 255, UserId 250), so its texts fit. SubjectId is nullable
            // and is not set there.
            migrationBuilder.CreateTable(
                name: "LogEntries",
                columns: table => new
                {
                    Id = table.Column<string>(type: "varchar(32)", unicode: false, maxLength: 32, nullable: false),
                    Timestamp = table.Column<DateTime>(type: "datetime2", nullable: false),
                    ContextId = table.Column<string>(type: "varchar(32)", unicode: false, maxLength: 32, nullable: false),
                    CategoryId = table.Column<string>(type: "varchar(255)", unicode: false, maxLength: 255, nullable: false),
                    EventId = table.Column<string>(type: "varchar(255)", unicode: false, maxLength: 255, nullable: false),
                    UserId = table.Column<string>(type: "varchar(250)", unicode: false, maxLength: 250, nullable: true),
                    SubjectId = table.Column<string>(type: "varchar(32)", unicode: false, maxLength: 32, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LogEntries", x => x.Id);
                });

            // TenantId is required. Name, NormalizedName and ConcurrencyStamp are nullable
            // nvarchar(max), and no index or uniqueness is placed on them here.
            migrationBuilder.CreateTable(
                name: "Role",
                columns: table => new
                {
                    Id = table.Column<string>(type: "varchar(32)", unicode: false, maxLength: 32, nullable: false),
                    TenantId = table.Column<string>(type: "varchar(32)", unicode: false, maxLength: 32, nullable: false),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    NormalizedName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ConcurrencyStamp = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Role", x => x.Id);
                });

            // TenantId holds a code of at most four characters, such as the "A000" used by the
            // design-time factories. Id, not TenantId, is the primary key.
            migrationBuilder.CreateTable(
                name: "Tenants",
                columns: table => new
                {
                    Id = table.Column<string>(type: "varchar(32)", unicode: false, maxLength: 32, nullable: false),
                    TenantId = table.Column<string>(type: "nvarchar(4)", maxLength: 4, nullable: false),
                    Name = table.Column<string>(type: "nvarchar(250)", maxLength: 250, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Tenants", x => x.Id);
                });

            // Endpoint and Keys are required non-Unicode texts of up to 512 and 4096 characters.
            // UserId is nullable, so a row can be stored without a user.
            migrationBuilder.CreateTable(
                name: "WebPushSubscription",
                columns: table => new
                {
                    Id = table.Column<string>(type: "varchar(32)", unicode: false, maxLength: 32, nullable: false),
                    UserId = table.Column<string>(type: "nvarchar(450)", maxLength: 450, nullable: true),
                    Endpoint = table.Column<string>(type: "varchar(512)", unicode: false, maxLength: 512, nullable: false),
                    Keys = table.Column<string>(type: "varchar(4096)", unicode: false, maxLength: 4096, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WebPushSubscription", x => x.Id);
                });

            // Key/value pairs tied to a snapshot. The key to BlobSnapshots is added at the end of
            // Up because that table is created later.
            migrationBuilder.CreateTable(
                name: "BlobAttributes",
                columns: table => new
                {
                    Id = table.Column<string>(type: "varchar(32)", unicode: false, maxLength: 32, nullable: false),
                    SnapshotId = table.Column<string>(type: "varchar(32)", unicode: false, maxLength: 32, nullable: false),
                    Key = table.Column<string>(type: "varchar(250)", unicode: false, maxLength: 250, nullable: false),
                    Value = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BlobAttributes", x => x.Id);
                });

            // SnapshotId is nullable, so a blob row can be inserted before any snapshot refers
            // back to it. LockEnd is a nullable datetime2, whose range reaches year 9999 and so
            // holds Global.MAXDATE.
            migrationBuilder.CreateTable(
                name: "Blobs",
                columns: table => new
                {
                    Id = table.Column<string>(type: "varchar(32)", unicode: false, maxLength: 32, nullable: false),
                    SnapshotId = table.Column<string>(type: "varchar(32)", unicode: false, maxLength: 32, nullable: true),
                    LockId = table.Column<string>(type: "varchar(32)", unicode: false, maxLength: 32, nullable: true),
                    LockEnd = table.Column<DateTime>(type: "datetime2", nullable: true),
                    Created = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedBy = table.Column<string>(type: "varchar(64)", unicode: false, maxLength: 64, nullable: false),
                    Updated = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedBy = table.Column<string>(type: "varchar(64)", unicode: false, maxLength: 64, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Blobs", x => x.Id);
                });

            // Each snapshot belongs to one blob through the required BlobId. Size, Hashcode,
            // Expires and Deleted are nullable, so a row can be written without them.
            migrationBuilder.CreateTable(
                name: "BlobSnapshots",
                columns: table => new
                {
                    Id = table.Column<string>(type: "varchar(32)", unicode: false, maxLength: 32, nullable: false),
                    BlobId = table.Column<string>(type: "varchar(32)", unicode: false, maxLength: 32, nullable: false),
                    Name = table.Column<string>(type: "varchar(250)", unicode: false, maxLength: 250, nullable: true),
                    Size = table.Column<long>(type: "bigint", nullable: true),
                    Hashcode = table.Column<long>(type: "bigint", nullable: true),
                    Expires = table.Column<DateTime>(type: "datetime2", nullable: true),
                    Deleted = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BlobSnapshots", x => x.Id);
                    // Deleting a blob deletes its snapshots, and through the cascade on
                    // BlobAttributes their attributes too. With a cascade also on Blobs.SnapshotId
                    // the two keys would form a cycle, which SQL Server refuses, so that key uses
                    // the default of no action.
                    table.ForeignKey(
                        name: "FK_BlobSnapshots_Blobs_BlobId",
                        column: x => x.BlobId,
                        principalTable: "Blobs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Lets attributes be found by key without a scan. It is not unique, so different
            // snapshots, or the same one, can hold the same key.
            migrationBuilder.CreateIndex(
                name: "IX_BlobAttributes_Key",
                table: "BlobAttributes",
                column: "Key");

            migrationBuilder.CreateIndex(
                name: "IX_BlobAttributes_SnapshotId",
                table: "BlobAttributes",
                column: "SnapshotId");

            migrationBuilder.CreateIndex(
                name: "IX_Blobs_SnapshotId",
                table: "Blobs",
                column: "SnapshotId");

            migrationBuilder.CreateIndex(
                name: "IX_BlobSnapshots_BlobId",
                table: "BlobSnapshots",
                column: "BlobId");

            // Log queries that filter by category or order by time can use this index and the next
            // one.
            migrationBuilder.CreateIndex(
                name: "IX_LogEntries_CategoryId",
                table: "LogEntries",
                column: "CategoryId");

            migrationBuilder.CreateIndex(
                name: "IX_LogEntries_Timestamp",
                table: "LogEntries",
                column: "Timestamp");

            // Unique, so inserting a second tenant with the same four-character code fails.
            migrationBuilder.CreateIndex(
                name: "IX_Tenants_TenantId",
                table: "Tenants",
                column: "TenantId",
                unique: true);

            // Added only now because BlobAttributes was created before BlobSnapshots existed. The
            // cascade removes a snapshot's attributes along with it.
            migrationBuilder.AddForeignKey(
                name: "FK_BlobAttributes_BlobSnapshots_SnapshotId",
                table: "BlobAttributes",
                column: "SnapshotId",
                principalTable: "BlobSnapshots",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // No onDelete means no action: a snapshot that a blob's SnapshotId still refers to
            // cannot be deleted until that column is cleared or changed.
            migrationBuilder.AddForeignKey(
                name: "FK_Blobs_BlobSnapshots_SnapshotId",
                table: "Blobs",
                column: "SnapshotId",
                principalTable: "BlobSnapshots",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Must go first. This key makes Blobs depend on BlobSnapshots while BlobSnapshots
            // depends on Blobs, so neither table could be dropped while both keys exist.
            migrationBuilder.DropForeignKey(
                name: "FK_Blobs_BlobSnapshots_SnapshotId",
                table: "Blobs");

            // Dropped before BlobSnapshots, whose rows it references.
            migrationBuilder.DropTable(
                name: "BlobAttributes");

            migrationBuilder.DropTable(
                name: "ClaimTemplates");

            migrationBuilder.DropTable(
                name: "LogEntries");

            migrationBuilder.DropTable(
                name: "Role");

            migrationBuilder.DropTable(
                name: "Tenants");

            migrationBuilder.DropTable(
                name: "WebPushSubscription");

            // Once BlobAttributes and the Blobs key are gone, nothing references this table, but
            // it still references Blobs, so it must go before Blobs.
            migrationBuilder.DropTable(
                name: "BlobSnapshots");

            // Last, since nothing references it any more.
            migrationBuilder.DropTable(
                name: "Blobs");
        }
    }
}
