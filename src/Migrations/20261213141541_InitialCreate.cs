/*
 * Builds the initial PostgreSQL schema for the chat entities: eight tables, their primary keys,
 * three cascading foreign keys and the indexes for the lookups. Up creates the parent tables
 * first, so ChatDevices and UserGroups exist before DeviceKeyBundles, ChatMessages and
 * UserGroupMembers refer to them. Down drops every child table before its parent, which the
 * foreign keys require. User and device references such as UserId, OwnerUserId, IssuerUserId,
 * ContactUserId and SenderDeviceId have no foreign key, so the database does not check them
 * against any table.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SilverChat.Server.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // One row per client device. DisplayName is capped at 120 characters. Platform holds
            // the ChatDevicePlatform value as an integer.
            migrationBuilder.CreateTable(
                name: "ChatDevices",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    DisplayName = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    Platform = table.Column<int>(type: "integer", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    LastSeenAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ChatDevices", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "ChatUserProfiles",
                columns: table => new
                {
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Username = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    DisplayName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    IsDiscoverable = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // Keying on UserId itself gives each user at most one profile.
                    table.PrimaryKey("PK_ChatUserProfiles", x => x.UserId);
                });

            // Id doubles as the shared token. There is no used flag, so only ExpiresAt limits how
            // long an invite works.
            migrationBuilder.CreateTable(
                name: "ContactInvites",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    IssuerUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ExpiresAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ContactInvites", x => x.Id);
                });

            // A directed edge from owner to contact, so a mutual contact needs two rows. A null
            // BlockedAt means the contact is not blocked.
            migrationBuilder.CreateTable(
                name: "UserContacts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OwnerUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    ContactUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    DisplayName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    AddedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    BlockedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserContacts", x => x.Id);
                });

            // Created before ChatMessages and UserGroupMembers because both point at it.
            migrationBuilder.CreateTable(
                name: "UserGroups",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OwnerUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    AvatarUrl = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserGroups", x => x.Id);
                });

            // Created after ChatDevices, which its foreign key needs. Per bundle, the two one-time
            // prekey arrays are unbounded text columns holding JSON.
            migrationBuilder.CreateTable(
                name: "DeviceKeyBundles",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    DeviceId = table.Column<Guid>(type: "uuid", nullable: false),
                    RegistrationId = table.Column<long>(type: "bigint", nullable: false),
                    IdentityPublicKey = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                    IdentityX25519PublicKey = table.Column<string>(type: "text", nullable: false),
                    SignedPrekeyId = table.Column<long>(type: "bigint", nullable: false),
                    SignedPrekeyPublic = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                    SignedPrekeySignature = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    SignedPrekeyCreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    OneTimePrekeyIdsJson = table.Column<string>(type: "text", nullable: false),
                    OneTimePrekeyPublicsJson = table.Column<string>(type: "text", nullable: false),
                    TotalPrekeysConsumed = table.Column<int>(type: "integer", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DeviceKeyBundles", x => x.Id);
                    // Deleting a device row also deletes its key bundle.
                    table.ForeignKey(
                        name: "FK_DeviceKeyBundles_ChatDevices_DeviceId",
                        column: x => x.DeviceId,
                        principalTable: "ChatDevices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // One row per stored ciphertext. Only UserGroupId has a foreign key, so
            // ConversationId, the device ids and GroupId are unchecked plain values.
            migrationBuilder.CreateTable(
                name: "ChatMessages",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ConversationId = table.Column<Guid>(type: "uuid", nullable: false),
                    SenderDeviceId = table.Column<Guid>(type: "uuid", nullable: false),
                    RecipientDeviceId = table.Column<Guid>(type: "uuid", nullable: true),
                    GroupId = table.Column<Guid>(type: "uuid", nullable: true),
                    UserGroupId = table.Column<Guid>(type: "uuid", nullable: true),
                    MessageType = table.Column<int>(type: "integer", nullable: false),
                    EncryptedPayload = table.Column<string>(type: "text", nullable: false),
                    RatchetHeader = table.Column<string>(type: "text", nullable: false),
                    SenderLabel = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    SentAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    DeliveredAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ReadAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ClientMessageId = table.Column<Guid>(type: "uuid", nullable: true),
                    X3dhInitialMessageJson = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ChatMessages", x => x.Id);
                    // Deleting a user group deletes its messages. Rows with a null UserGroupId are
                    // tied to no group row.
                    table.ForeignKey(
                        name: "FK_ChatMessages_UserGroups_UserGroupId",
                        column: x => x.UserGroupId,
                        principalTable: "UserGroups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // A member who leaves keeps a row with LeftAt set rather than being deleted; see the
            // filtered unique index below.
            migrationBuilder.CreateTable(
                name: "UserGroupMembers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GroupId = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Role = table.Column<int>(type: "integer", nullable: false),
                    JoinedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    LeftAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserGroupMembers", x => x.Id);
                    // Deleting a group deletes all its membership rows, including those of members
                    // who have left.
                    table.ForeignKey(
                        name: "FK_UserGroupMembers_UserGroups_GroupId",
                        column: x => x.GroupId,
                        principalTable: "UserGroups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Index on UserId alone, for finding a user's devices.
            migrationBuilder.CreateIndex(
                name: "IX_ChatDevices_UserId",
                table: "ChatDevices",
                column: "UserId");

            // Composite index for finding a user's devices narrowed by their active flag.
            migrationBuilder.CreateIndex(
                name: "IX_ChatDevices_UserId_IsActive",
                table: "ChatDevices",
                columns: new[] { "UserId", "IsActive" });

            // Orders each conversation's messages by SentAt, so reading one conversation by time
            // range needs no sort over the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_ChatMessages_ConversationId_SentAt",
                table: "ChatMessages",
                columns: new[] { "ConversationId", "SentAt" });

            // Partial index: rows whose GroupId is null are left out of it.
            migrationBuilder.CreateIndex(
                name: "IX_ChatMessages_GroupId",
                table: "ChatMessages",
                column: "GroupId",
                filter: "\"GroupId\" IS NOT NULL");

            // Finds the messages sent by a given device.
            migrationBuilder.CreateIndex(
                name: "IX_ChatMessages_SenderDeviceId",
                table: "ChatMessages",
                column: "SenderDeviceId");

            // Partial index like the GroupId one: rows with a null UserGroupId are left out.
            migrationBuilder.CreateIndex(
                name: "IX_ChatMessages_UserGroupId",
                table: "ChatMessages",
                column: "UserGroupId",
                filter: "\"UserGroupId\" IS NOT NULL");

            // IsDiscoverable leads, so a search limited to discoverable profiles can seek straight
            // to a username.
            migrationBuilder.CreateIndex(
                name: "IX_ChatUserProfiles_IsDiscoverable_Username",
                table: "ChatUserProfiles",
                columns: new[] { "IsDiscoverable", "Username" });

            // Unique: two profiles never share a Username, and inserting a taken name fails with a
            // constraint violation.
            migrationBuilder.CreateIndex(
                name: "IX_ChatUserProfiles_Username",
                table: "ChatUserProfiles",
                column: "Username",
                unique: true);

            // Supports range queries over ExpiresAt, such as selecting invites that have already
            // expired.
            migrationBuilder.CreateIndex(
                name: "IX_ContactInvites_ExpiresAt",
                table: "ContactInvites",
                column: "ExpiresAt");

            // Finds the invites a given user has issued.
            migrationBuilder.CreateIndex(
                name: "IX_ContactInvites_IssuerUserId",
                table: "ContactInvites",
                column: "IssuerUserId");

            // Unique: at most one key bundle per device, so a second insert for the same DeviceId
            // fails.
            migrationBuilder.CreateIndex(
                name: "IX_DeviceKeyBundles_DeviceId",
                table: "DeviceKeyBundles",
                column: "DeviceId",
                unique: true);

            // Unique pair: an owner can hold a given user as a contact only once. The reverse
            // direction is a separate row and is not affected.
            migrationBuilder.CreateIndex(
                name: "IX_UserContacts_OwnerUserId_ContactUserId",
                table: "UserContacts",
                columns: new[] { "OwnerUserId", "ContactUserId" },
                unique: true);

            // Filtered to rows with a null LeftAt, so a user holds at most one active membership
            // per group while any number of left rows remain. Example: join, leave and rejoin
            // leave one row with LeftAt set and one active row, and only the active row counts
            // here.
            migrationBuilder.CreateIndex(
                name: "IX_UserGroupMembers_GroupId_UserId",
                table: "UserGroupMembers",
                columns: new[] { "GroupId", "UserId" },
                unique: true,
                filter: "\"LeftAt\" IS NULL");

            // Finds every group a user belongs to or has left.
            migrationBuilder.CreateIndex(
                name: "IX_UserGroupMembers_UserId",
                table: "UserGroupMembers",
                column: "UserId");

            // Finds the groups a user owns.
            migrationBuilder.CreateIndex(
                name: "IX_UserGroups_OwnerUserId",
                table: "UserGroups",
                column: "OwnerUserId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropped before UserGroups, which it references.
            migrationBuilder.DropTable(
                name: "ChatMessages");

            migrationBuilder.DropTable(
                name: "ChatUserProfiles");

            migrationBuilder.DropTable(
                name: "ContactInvites");

            // Dropped before ChatDevices, which it references.
            migrationBuilder.DropTable(
                name: "DeviceKeyBundles");

            migrationBuilder.DropTable(
                name: "UserContacts");

            // Dropped before UserGroups, which it references.
            migrationBuilder.DropTable(
                name: "UserGroupMembers");

            // The parent tables go last, once no table references them.
            migrationBuilder.DropTable(
                name: "ChatDevices");

            migrationBuilder.DropTable(
                name: "UserGroups");
        }
    }
}
