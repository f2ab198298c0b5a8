/*
 * Records that describe user groups for clients: a list entry with a member count, a detail view
 * with members and their devices, and a result holding the group or an error. Roles travel as
 * strings.
 */
namespace SilverChat.Core.Dtos;

public record UserGroupDto(
    Guid Id,
    string Name,
    string? AvatarUrl,
    Guid OwnerUserId,
    DateTime CreatedAt,
    int MemberCount,
    string MyRole);

public record UserGroupDetailDto(
    Guid Id,
    string Name,
    string? AvatarUrl,
    Guid OwnerUserId,
    DateTime CreatedAt,
    string MyRole,
    IReadOnlyList<UserGroupMemberDto> Members);

public record UserGroupMemberDto(
    Guid UserId,
    string? DisplayName,
    string EmailOrMatrixId,
    string Role,
    DateTime JoinedAt,
    IReadOnlyList<UserGroupMemberDeviceDto> Devices);

public record UserGroupMemberDeviceDto(Guid DeviceId, string DisplayName, bool IsOnline);

public record UserGroupResult(bool Success, UserGroupDetailDto? Group, string? Error);
