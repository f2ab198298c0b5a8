/*
 * Maps the chat data model onto PostgreSQL through EF Core: a context exposes eight entity sets,
 * and OnModelCreating sets each entity's key, indexes, column limits and relationships. A separate
 * factory lets EF Core design-time tools build the context without the app's service container. At
 * run time the options, including provider and connection, arrive through the constructor instead.
 * Any change to OnModelCreating changes the schema that migrations generate.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using SilverChat.Core.Entities;

namespace SilverChat.Server.Data
{
    /// <summary>
    /// EF Core design-time tools pick this up because it implements IDesignTimeDbContextFactory. It
    /// ignores args and always uses a fixed local Npgsql connection, not the app's configured one.
    /// </summary>
    public sealed class SilverChatDbContextDesignTimeFactory : IDesignTimeDbContextFactory<SilverChatDbContext>
    {
        public SilverChatDbContext CreateDbContext(string[] args) =>
            new SilverChatDbContext(
                new DbContextOptionsBuilder<SilverChatDbContext>()
                    .UseNpgsql(
                        "Host=localhost;Database=silverchat;Username=postgres;Password=postgres")
                    .Options);
    }
    /// <summary>
    /// Durable chat message database context.
    /// </summary>
    public class SilverChatDbContext : DbContext
    {
        /// <summary>
        /// Taking the typed options lets both the design-time factory and a DI registration
        /// construct the context with their own provider settings.
        /// </summary>
        public SilverChatDbContext(DbContextOptions<SilverChatDbContext> options) : base(options) { }

        /// <summary>
        /// Each property calls Set&lt;T&gt;() on every access rather than holding a field, so no
        /// assignment in the constructor is needed.
        /// </summary>
        public DbSet<ChatDevice> ChatDevices => Set<ChatDevice>();
        public DbSet<ChatMessage> ChatMessages => Set<ChatMessage>();
        public DbSet<DeviceKeyBundle> DeviceKeyBundles => Set<DeviceKeyBundle>();
        public DbSet<UserContact> UserContacts => Set<UserContact>();
        public DbSet<ContactInvite> ContactInvites => Set<ContactInvite>();
        public DbSet<UserGroup> UserGroups => Set<UserGroup>();
        public DbSet<UserGroupMember> UserGroupMembers => Set<UserGroupMember>();
        public DbSet<ChatUserProfile> ChatUserProfiles => Set<ChatUserProfile>();

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            // DeviceKeyBundle – identity + signed prekey, keyed by DeviceId.
            modelBuilder.Entity<DeviceKeyBundle>(entity =>
            {
                entity.HasKey(dkb => dkb.Id);

                // One bundle per device.
                entity.HasIndex(dkb => dkb.DeviceId)
                      .IsUnique();

                // The limits become column lengths, and IsRequired makes these columns
                // non-nullable. For example, a 32-byte key encodes to 44 base64 characters, well
                // under 128.
                entity.Property(dkb => dkb.IdentityPublicKey)
                      .HasMaxLength(128)   // enough for 32-byte base64
                      .IsRequired();

                entity.Property(dkb => dkb.SignedPrekeyPublic)
                      .HasMaxLength(128)
                      .IsRequired();

                entity.Property(dkb => dkb.SignedPrekeySignature)
                      .HasMaxLength(256)
                      .IsRequired();

                // Together with the unique DeviceId index this forms a one-to-one link, and
                // deleting a ChatDevice deletes its bundle by cascade.
                entity.HasOne(dkb => dkb.ChatDevice)
                      .WithOne(cd => cd.KeyBundle)
                      .HasForeignKey<DeviceKeyBundle>(dkb => dkb.DeviceId)
                      .OnDelete(DeleteBehavior.Cascade);
            });

            // ChatDevice.
            modelBuilder.Entity<ChatDevice>(entity =>
            {
                entity.HasKey(cd => cd.Id);

                // The single UserId index serves lookups of all of a user's devices, and the
                // composite index serves lookups that also filter on IsActive.
                entity.HasIndex(cd => cd.UserId);
                entity.HasIndex(cd => new { cd.UserId, cd.IsActive });

                entity.Property(cd => cd.DisplayName).HasMaxLength(120);
            });

            // ChatMessage.
            modelBuilder.Entity<ChatMessage>(entity =>
            {
                entity.HasKey(cm => cm.Id);

                // Efficient per-conversation reads ordered by time.
                entity.HasIndex(cm => new { cm.ConversationId, cm.SentAt });

                entity.HasIndex(cm => cm.SenderDeviceId);
                // The filter keeps messages without a GroupId out of this index. The column name
                // is quoted because PostgreSQL folds unquoted identifiers to lowercase.
                entity.HasIndex(cm => cm.GroupId)
                      .HasFilter("\"GroupId\" IS NOT NULL");

                entity.Property(cm => cm.EncryptedPayload).IsRequired();
                entity.Property(cm => cm.RatchetHeader).IsRequired();
                entity.Property(cm => cm.SenderLabel).HasMaxLength(200).IsRequired();

                // User-group conversations (optional).
                entity.HasIndex(cm => cm.UserGroupId)
                      .HasFilter("\"UserGroupId\" IS NOT NULL");

                // WithMany() takes no navigation, so UserGroup holds no message collection.
                // Deleting a group cascades to the messages that reference it.
                entity.HasOne(cm => cm.UserGroup)
                      .WithMany()
                      .HasForeignKey(cm => cm.UserGroupId)
                      .OnDelete(DeleteBehavior.Cascade);
            });

            // UserContact: one-way visibility edge owner → contact.
            modelBuilder.Entity<UserContact>(entity =>
            {
                entity.HasKey(c => c.Id);

                // One contact card per owner+contact pair.
                entity.HasIndex(c => new { c.OwnerUserId, c.ContactUserId })
                      .IsUnique();

                entity.Property(c => c.DisplayName).HasMaxLength(200);
            });

            // ContactInvite.
            modelBuilder.Entity<ContactInvite>(entity =>
            {
                entity.HasKey(i => i.Id);

                entity.HasIndex(i => i.IssuerUserId);
                // Indexing ExpiresAt supports queries that filter or order invites by expiry time.
                entity.HasIndex(i => i.ExpiresAt);
            });

            // UserGroup: named n-party chat, parent entity.
            modelBuilder.Entity<UserGroup>(entity =>
            {
                entity.HasKey(g => g.Id);

                entity.Property(g => g.Name)
                    .HasMaxLength(200)
                    .IsRequired();

                entity.Property(g => g.AvatarUrl)
                    .HasMaxLength(500);

                entity.HasIndex(g => g.OwnerUserId);

                // Deleting a group also deletes every member row that points to it.
                entity.HasMany(g => g.Members)
                    .WithOne(m => m.Group)
                    .HasForeignKey(m => m.GroupId)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            // UserGroupMember: one row per user per group.
            modelBuilder.Entity<UserGroupMember>(entity =>
            {
                // The uniqueness rule below covers only rows where LeftAt is null. A user who
                // left, which sets LeftAt, and later rejoined can therefore have two rows for the
                // same GroupId and UserId, and only one of them stays active.
                entity.HasKey(m => m.Id);

                // One active membership per user per group (LeftAt is null).
                entity.HasIndex(m => new { m.GroupId, m.UserId })
                    .IsUnique()
                    .HasFilter("\"LeftAt\" IS NULL");

                // This index covers all rows, including departed ones, and serves lookups by user.
                // The composite index leads with GroupId and holds only active rows.
                entity.HasIndex(m => m.UserId);
            });

            // ChatUserProfile: stable chat identity per userId.
            modelBuilder.Entity<ChatUserProfile>(entity =>
            {
                // UserId itself is the primary key, so there is at most one profile per user.
                entity.HasKey(p => p.UserId);

                entity.Property(p => p.Username)
                    .HasMaxLength(120)
                    .IsRequired();

                entity.Property(p => p.DisplayName)
                    .HasMaxLength(200);

                entity.HasIndex(p => p.Username)
                    .IsUnique();

                // This composite index serves username searches that are limited to discoverable
                // profiles.
                entity.HasIndex(p => new { p.IsDiscoverable, p.Username });
            });
        }
    }
}
