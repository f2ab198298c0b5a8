/*
 * Contract for user groups: listing, creating and changing membership and deleting groups, plus
 * queries on active membership and members' devices.
 */
using SilverChat.Core.Dtos;

namespace SilverChat.Core.Interfaces;

public interface IUserGroupsService
{
    Task<IReadOnlyList<UserGroupDto>> ListAsync(Guid userId);
    Task<UserGroupDetailDto?> GetAsync(Guid userId, Guid groupId);
    Task<UserGroupResult> CreateAsync(Guid ownerUserId, string name, IReadOnlyList<Guid> contactUserIds);
    Task<UserGroupResult> AddMembersAsync(Guid callerUserId, Guid groupId, IReadOnlyList<Guid> contactUserIds);
    Task<bool> RemoveMemberAsync(Guid callerUserId, Guid groupId, Guid memberUserId);
    Task<bool> LeaveAsync(Guid callerUserId, Guid groupId);
    Task<bool> DeleteAsync(Guid callerUserId, Guid groupId);
    /// <summary>
    /// Returns pairs so the caller knows which user owns each device.
    /// </summary>
    Task<IReadOnlyList<(Guid DeviceId, Guid UserId)>> GetActiveMemberDevicesAsync(Guid groupId);
    Task<bool> IsActiveMemberAsync(Guid userId, Guid groupId);
}
