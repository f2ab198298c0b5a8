/*
 * Contract for a user's contact list: adding, removing and blocking contacts, searching users, and
 * listing the devices of another user that the caller may see.
 */
using SilverChat.Core.Dtos;

namespace SilverChat.Core.Interfaces;

public interface IContactsService
{
    Task<IReadOnlyList<ContactDto>> ListAsync(Guid ownerUserId);
    Task<ContactResult> AddAsync(Guid ownerUserId, Guid contactUserId);
    Task<bool> RemoveAsync(Guid ownerUserId, Guid contactId);
    Task<bool> SetBlockedAsync(Guid ownerUserId, Guid contactId, bool blocked);
    Task<bool> IsBlockedAsync(Guid ownerUserId, Guid otherUserId);
    Task<UserSearchResultDto?> SearchByEmailOrUsernameAsync(string query);
    Task<IReadOnlyList<ContactDeviceDto>> GetVisibleDevicesAsync(Guid callerUserId, Guid userId);
}
