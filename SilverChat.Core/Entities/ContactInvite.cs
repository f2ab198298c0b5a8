namespace SilverChat.Core.Entities;

/// <summary>A contact invite; its id is the token the issuer shares.</summary>
public class ContactInvite
{
    public Guid Id { get; set; }
    public Guid IssuerUserId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
}
