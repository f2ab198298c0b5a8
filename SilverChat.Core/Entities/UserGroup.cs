/*
 * Entity for a group owned by one user, with its membership rows. Deleting it cascades to members
 * and messages.
 */
namespace SilverChat.Core.Entities;

/// <summary>A named chat of several users.</summary>
public class UserGroup
{
    public Guid Id { get; set; }
    public Guid OwnerUserId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? AvatarUrl { get; set; }
    public DateTime CreatedAt { get; set; }

    public List<UserGroupMember> Members { get; set; } = [];
}
