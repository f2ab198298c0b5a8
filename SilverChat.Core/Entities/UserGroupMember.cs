using SilverChat.Core.Enums;

namespace SilverChat.Core.Entities;

/// <summary>A user's membership of a group; a set LeftAt ends it.</summary>
public class UserGroupMember
{
    public Guid Id { get; set; }
    public Guid GroupId { get; set; }
    public Guid UserId { get; set; }
    public GroupRole Role { get; set; }
    public DateTime JoinedAt { get; set; }
    public DateTime? LeftAt { get; set; }

    public UserGroup Group { get; set; } = null!;
}
