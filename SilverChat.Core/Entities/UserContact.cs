namespace SilverChat.Core.Entities;

/// <summary>One-way contact edge from its owner to another user.</summary>
public class UserContact
{
    public Guid Id { get; set; }
    public Guid OwnerUserId { get; set; }
    public Guid ContactUserId { get; set; }
    public string? DisplayName { get; set; }
    public DateTime AddedAt { get; set; }
    public DateTime? BlockedAt { get; set; }
}
