using SilverChat.Core.Dtos;

namespace SilverChat.Core.Interfaces;

public interface IChatUserProfileService
{
    /// <summary>Creates or refreshes the caller's profile from the sign-in claims.</summary>
    Task<SelfChatProfileDto> UpsertFromClaimsAsync(Guid userId, string username, string displayName, CancellationToken ct = default);

    /// <summary>Null when the caller has no profile yet.</summary>
    Task<SelfChatProfileDto?> UpdateMineAsync(Guid userId, string? displayName, bool isDiscoverable, CancellationToken ct = default);

    /// <summary>Null for an unknown, hidden or own username.</summary>
    Task<UserLookupResultDto?> LookupByUsernameAsync(Guid callerUserId, string username, CancellationToken ct = default);
}
