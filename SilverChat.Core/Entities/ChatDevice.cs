using SilverChat.Core.Enums;

namespace SilverChat.Core.Entities;

/// <summary>One of a user's chat clients; each holds its own key bundle.</summary>
public class ChatDevice
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public ChatDevicePlatform Platform { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? LastSeenAt { get; set; }

    public DeviceKeyBundle? KeyBundle { get; set; }
}
