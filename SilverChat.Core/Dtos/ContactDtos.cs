/*
 * Records that carry contacts, a contact's devices and contact invites to clients. Each result
 * record pairs a success flag with a payload or an error text.
 */
namespace SilverChat.Core.Dtos;

public record ContactDto(
    Guid Id,
    Guid ContactUserId,
    string? DisplayName,
    string EmailOrMatrixId,
    DateTime AddedAt,
    bool IsBlocked,
    Guid? PrimaryDeviceId,
    bool IsOnline,
    string? EncAvatarUrl,
    string? EncAvatarKeyB64);

public record ContactDeviceDto(Guid DeviceId, string DisplayName, string Platform, DateTime? LastSeenAt);

public record ContactResult(bool Success, ContactDto? Contact, string? Error);

public record UserSearchResultDto;

/// <summary>The token is the invite id in 32-hex form.</summary>
public record ContactInviteDto(string Token, DateTime ExpiresAt);

public record ContactInvitePreviewDto(
    Guid IssuerUserId,
    string? IssuerUsername,
    string? IssuerDisplayName,
    DateTime ExpiresAt,
    bool AlreadyContact);

/// <summary>
/// IssuerUserId can be set on a failure too, as when the acceptor is the issuer. Contact may be
/// null even when Success is true.
/// </summary>
public record AcceptContactInviteResult(bool Success, string? Error, Guid? IssuerUserId, ContactDto? Contact);
