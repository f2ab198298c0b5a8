/*
 * Records for reading and updating the caller's own chat profile, and for looking up another user
 * by username.
 */
namespace SilverChat.Core.Dtos;

public record SelfChatProfileDto(
    Guid UserId,
    string Username,
    string? DisplayName,
    bool IsDiscoverable,
    DateTime CreatedAt,
    DateTime UpdatedAt);

public record UserLookupResultDto(Guid UserId, string Username, string? DisplayName, bool IsContact);

public record UpdateSelfChatProfileRequest(string? DisplayName, bool IsDiscoverable);
