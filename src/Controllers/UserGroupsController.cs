/*
 * Exposes signed-in endpoints under api/v1/user-groups to list, view, create, delete and leave
 * groups and to add or remove members. The caller's id comes from the NameIdentifier claim and is
 * passed first to every IUserGroupsService call. Boolean results become 204 on success. Create and
 * AddMembers return the group with 200 or the service's error with 400.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SilverChat.Core.Interfaces;

namespace SilverChat.Server.Controllers;

/// <summary>
/// ContactUserIds may be left out of the body and then defaults to null.
/// </summary>
public record CreateUserGroupRequest(string Name, IReadOnlyList<Guid>? ContactUserIds = null);

public record AddUserGroupMembersRequest(IReadOnlyList<Guid> ContactUserIds);

[ApiController]
[Route("api/v1/user-groups")]
[Authorize]
public class UserGroupsController : ControllerBase
{
    private readonly IUserGroupsService _userGroups;

    public UserGroupsController(IUserGroupsService userGroups)
    {
        _userGroups = userGroups;
    }

    /// <summary>
    /// Guid.Parse throws if the NameIdentifier claim is missing or not a Guid.
    /// </summary>
    private Guid CurrentUserId => Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);

    [HttpGet]
    public async Task<IActionResult> List()
    {
        var list = await _userGroups.ListAsync(CurrentUserId);
        return Ok(list);
    }

    [HttpGet("{groupId:guid}")]
    public async Task<IActionResult> Get(Guid groupId)
    {
        var detail = await _userGroups.GetAsync(CurrentUserId, groupId);
        // A null detail covers both a missing group and a caller who is not a member.
        return detail == null
            ? NotFound(new { error = "Group not found or you are not a member." })
            : Ok(detail);
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] CreateUserGroupRequest request)
    {
        var result = await _userGroups.CreateAsync(
            CurrentUserId,
            request.Name,
            request.ContactUserIds ?? Array.Empty<Guid>());
        return result.Success
            ? Ok(result.Group!)
            : BadRequest(new { error = result.Error });
    }

    [HttpPost("{groupId:guid}/members")]
    public async Task<IActionResult> AddMembers(Guid groupId, [FromBody] AddUserGroupMembersRequest request)
    {
        var result = await _userGroups.AddMembersAsync(CurrentUserId, groupId, request.ContactUserIds);
        return result.Success
            ? Ok(result.Group!)
            : BadRequest(new { error = result.Error });
    }

    [HttpDelete("{groupId:guid}/members/{userId:guid}")]
    public async Task<IActionResult> RemoveMember(Guid groupId, Guid userId)
    {
        var ok = await _userGroups.RemoveMemberAsync(CurrentUserId, groupId, userId);
        // Every false result gives the same 400 message, so the client cannot tell a missing group
        // from a removal the service refused.
        return ok
            ? NoContent()
            : BadRequest(new { error = "Cannot remove this member." });
    }

    [HttpPost("{groupId:guid}/leave")]
    public async Task<IActionResult> Leave(Guid groupId)
    {
        var ok = await _userGroups.LeaveAsync(CurrentUserId, groupId);
        return ok ? NoContent() : NotFound(new { error = "Group not found or you are not a member." });
    }

    [HttpDelete("{groupId:guid}")]
    public async Task<IActionResult> Delete(Guid groupId)
    {
        var ok = await _userGroups.DeleteAsync(CurrentUserId, groupId);
        // The service makes the decision; any false result maps to 404 with an owner-related
        // message.
        return ok
            ? NoContent()
            : NotFound(new { error = "Group not found or you are not the owner." });
    }
}
