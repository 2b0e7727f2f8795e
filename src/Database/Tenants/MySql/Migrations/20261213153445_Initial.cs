/*
 * Creates the MySQL schema for claim templates, log entries, roles, tenants, web-push
 * subscriptions and three linked blob tables, and removes it again. The blob tables form a cycle:
 * every BlobSnapshots row names its blob, a Blobs row may name one snapshot, and BlobAttributes
 * rows belong to snapshots. Up therefore creates Blobs and BlobAttributes before BlobSnapshots,
 * adds the indexes, and only then adds the two foreign keys that point at BlobSnapshots. Down
 * breaks the cycle by first dropping the key from Blobs to BlobSnapshots, then drops each table
 * before the table it references.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace MelviZa.API.Database.Tenants.MySql.Migrations
{
    /// <inheritdoc />
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Makes utf8mb4 the database default character set. Every table and string column
            // below repeats it, including columns marked non-Unicode.
            migrationBuilder.AlterDatabase()
                .Annotation("MySql:CharSet", "utf8mb4");

            migrationBuilder.CreateTable(
                name: "ClaimTemplates",
                columns: table => new
                {
                    Id = table.Column<string>(type: "varchar(32)", unicode: false, maxLength: 32, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Name = table.Column<string>(type: "varchar(100)", unicode: false, maxLength: 100, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Category = table.Column<string>(type: "varchar(100)", unicode: false, maxLength: 100, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Target = table.Column<string>(type: "varchar(50)", unicode: false, maxLength: 50, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Description = table.Column<string>(type: "varchar(250)", unicode: false, maxLength: 250, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ClaimTemplates", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Id, ContextId and SubjectId are 32-character ids, CategoryId and EventId are up to
            // 255 characters, and UserId is up to 250 characters and nullable. None of them has a
            // foreign key, so log rows remain after the user or subject they name is deleted.
            // Timestamp is stored to the microsecond.
            migrationBuilder.CreateTable(
                name: "LogEntries",
                columns: table => new
                {
                    Id = table.Column<string>(type: "varchar(32)", unicode: false, maxLength: 32, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Timestamp = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    ContextId = table.Column<string>(type: "varchar(32)", unicode: false, maxLength: 32, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    CategoryId = table.Column<string>(type: "varchar(255)", unicode: false, maxLength: 255, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    EventId = table.Column<string>(type: "varchar(255)", unicode: false, maxLength: 255, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    UserId = table.Column<string>(type: "varchar(250)", unicode: false, maxLength: 250, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    SubjectId = table.Column<string>(type: "varchar(32)", unicode: false, maxLength: 32, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    // Only Id is unique. IX_LogEntries_CategoryId and IX_LogEntries_Timestamp,
                    // created later, let queries filter by category and by time range without a
                    // full scan.
                    table.PrimaryKey("PK_LogEntries", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Role stores its names as longtext with no unique index, so duplicate or null names
            // are accepted. Id and TenantId are 32-character strings, and no foreign key links
            // TenantId to Tenants.
            migrationBuilder.CreateTable(
                name: "Role",
                columns: table => new
                {
                    Id = table.Column<string>(type: "varchar(32)", unicode: false, maxLength: 32, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    TenantId = table.Column<string>(type: "varchar(32)", unicode: false, maxLength: 32, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Name = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    NormalizedName = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    ConcurrencyStamp = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Role", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // TenantId is a four-character code that IX_Tenants_TenantId keeps unique. It is
            // separate from the 32-character Id key.
            migrationBuilder.CreateTable(
                name: "Tenants",
                columns: table => new
                {
                    Id = table.Column<string>(type: "varchar(32)", unicode: false, maxLength: 32, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    TenantId = table.Column<string>(type: "varchar(4)", maxLength: 4, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Name = table.Column<string>(type: "varchar(250)", maxLength: 250, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Tenants", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // UserId is nullable and has no foreign key, because this schema has no users table
            // for it to point at.
            migrationBuilder.CreateTable(
                name: "WebPushSubscription",
                columns: table => new
                {
                    Id = table.Column<string>(type: "varchar(32)", unicode: false, maxLength: 32, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    UserId = table.Column<string>(type: "varchar(450)", maxLength: 450, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Endpoint = table.Column<string>(type: "varchar(512)", unicode: false, maxLength: 512, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Keys = table.Column<string>(type: "varchar(4096)", unicode: false, maxLength: 4096, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WebPushSubscription", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // This table is created before BlobSnapshots, so its foreign key on SnapshotId cannot
            // be declared here; AddForeignKey adds it near the end of Up. Value holds up to 1000
            // characters and is the only Unicode column in the table.
            migrationBuilder.CreateTable(
                name: "BlobAttributes",
                columns: table => new
                {
                    Id = table.Column<string>(type: "varchar(32)", unicode: false, maxLength: 32, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    SnapshotId = table.Column<string>(type: "varchar(32)", unicode: false, maxLength: 32, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Key = table.Column<string>(type: "varchar(250)", unicode: false, maxLength: 250, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Value = table.Column<string>(type: "varchar(1000)", maxLength: 1000, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BlobAttributes", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // SnapshotId is nullable, so a blob can exist with no snapshot selected. A new blob
            // and its first snapshot can therefore only be stored in this order: insert the blob
            // with SnapshotId null, insert the snapshot, then set SnapshotId. CreatedBy and
            // UpdatedBy are required, up to 64 characters each.
            migrationBuilder.CreateTable(
                name: "Blobs",
                columns: table => new
                {
                    Id = table.Column<string>(type: "varchar(32)", unicode: false, maxLength: 32, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    SnapshotId = table.Column<string>(type: "varchar(32)", unicode: false, maxLength: 32, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    LockId = table.Column<string>(type: "varchar(32)", unicode: false, maxLength: 32, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    LockEnd = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    Created = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    CreatedBy = table.Column<string>(type: "varchar(64)", unicode: false, maxLength: 64, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Updated = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    UpdatedBy = table.Column<string>(type: "varchar(64)", unicode: false, maxLength: 64, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Blobs", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // BlobId is required and its foreign key cascades, so deleting a blob deletes all its
            // snapshots. Through FK_BlobAttributes_BlobSnapshots_SnapshotId, their attributes are
            // deleted as well. Size, Hashcode, Expires and Deleted may all be null.
            migrationBuilder.CreateTable(
                name: "BlobSnapshots",
                columns: table => new
                {
                    Id = table.Column<string>(type: "varchar(32)", unicode: false, maxLength: 32, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    BlobId = table.Column<string>(type: "varchar(32)", unicode: false, maxLength: 32, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Name = table.Column<string>(type: "varchar(250)", unicode: false, maxLength: 250, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Size = table.Column<long>(type: "bigint", nullable: true),
                    Hashcode = table.Column<long>(type: "bigint", nullable: true),
                    Expires = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    Deleted = table.Column<DateTime>(type: "datetime(6)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BlobSnapshots", x => x.Id);
                    table.ForeignKey(
                        name: "FK_BlobSnapshots_Blobs_BlobId",
                        column: x => x.BlobId,
                        principalTable: "Blobs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // The indexes are created before the foreign keys that use the same columns.
            // BlobAttributes is indexed by Key for lookups by attribute name, and by SnapshotId
            // for reading one snapshot's attributes.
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

            migrationBuilder.CreateIndex(
                name: "IX_LogEntries_CategoryId",
                table: "LogEntries",
                column: "CategoryId");

            migrationBuilder.CreateIndex(
                name: "IX_LogEntries_Timestamp",
                table: "LogEntries",
                column: "Timestamp");

            migrationBuilder.CreateIndex(
                name: "IX_Tenants_TenantId",
                table: "Tenants",
                column: "TenantId",
                unique: true);

            // This key is added only now, because BlobSnapshots did not exist when BlobAttributes
            // was created. Cascade removes a snapshot's attributes together with the snapshot.
            migrationBuilder.AddForeignKey(
                name: "FK_BlobAttributes_BlobSnapshots_SnapshotId",
                table: "BlobAttributes",
                column: "SnapshotId",
                principalTable: "BlobSnapshots",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // This key closes the cycle. No onDelete is given, so AddForeignKey's default of no
            // action applies: deleting a snapshot that a blob still names in SnapshotId is refused
            // until that SnapshotId is changed or cleared.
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
            // This key is dropped first so Blobs no longer references BlobSnapshots; as long as
            // the cycle stands, neither of the two tables can be dropped.
            migrationBuilder.DropForeignKey(
                name: "FK_Blobs_BlobSnapshots_SnapshotId",
                table: "Blobs");

            // BlobAttributes is dropped before BlobSnapshots, because its cascading key points at
            // BlobSnapshots.
            migrationBuilder.DropTable(
                name: "BlobAttributes");

            // ClaimTemplates, LogEntries, Role, Tenants and WebPushSubscription have no foreign
            // keys, so they can be dropped in any order.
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

            // BlobSnapshots is dropped before Blobs, because its BlobId still references Blobs.
            // Blobs is dropped last, once nothing points at it.
            migrationBuilder.DropTable(
                name: "BlobSnapshots");

            migrationBuilder.DropTable(
                name: "Blobs");
        }
    }
}
