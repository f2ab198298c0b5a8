namespace SilverChat.Core.Entities;

/// <summary>A user's chat identity: canonical username, display name and discoverability.</summary>
public class ChatUserProfile
{
    public Guid UserId { get; set; }
    public string Username { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public bool IsDiscoverable { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
