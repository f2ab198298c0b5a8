using System.Security.Claims;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using SilverChat.Core.Dtos;
using SilverChat.Core.Interfaces;

namespace SilverChat.Server.Controllers;

/// <summary>
/// Self-service profile + digit-lock lookup. Auth comes from the host's
/// UseSilverChat(...) + UseSilverStarAuth(...) chain; the controller reads
/// <see cref="ClaimTypes.NameIdentifier"/> + the chat_username claim the host's
/// lifecycle bridge stashed BEFORE the hub-exchange UUIDv5-rewrites sub.
/// </summary>
[ApiController]
[Route("api/v1/users")]
[Authorize]
public class UsersController : ControllerBase
{
    private readonly IChatUserProfileService _profiles;

    public UsersController(IChatUserProfileService profiles)
    {
        _profiles = profiles;
    }

    /// <summary>
    /// Throws when the NameIdentifier claim is missing or not a GUID; every action assumes the auth
    /// pipeline guarantees one.
    /// </summary>
    private Guid CurrentUserId =>
        Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);

    private string? CurrentUsername =>
        User.FindFirstValue("chat_username");

    private string? CurrentDisplayName =>
        User.Identity?.Name;

    /// <summary>
    /// Create-on-first-login + return self profile. The host's
    /// /api/chat/turn-credentials path triggers the same upsert, but
    /// returning me with the username populates the UI immediately if
    /// the chat client lands on the chat page first.
    /// </summary>
    [HttpGet("me")]
    public async Task<IActionResult> GetMe(CancellationToken ct)
    {
        var username = CurrentUsername;
        if (string.IsNullOrWhiteSpace(username))
        {
            // A blank username cannot seed a profile, so this returns 409 rather than creating a
            // row keyed only on the id claim.
            return Conflict(new { error = "Missing chat_username claim — host must stash the original Passport sub before UUIDv5 transform." });
        }

        var dto = await _profiles
            .UpsertFromClaimsAsync(CurrentUserId, username, CurrentDisplayName, ct)
            .ConfigureAwait(false);

        return Ok(dto);
    }

    /// <summary>
    /// Update the caller's editable profile fields. Auto-seeds the row if
    /// missing (mirrors <see cref="GetMe"/>) so a PUT after a direct link-out
    /// still succeeds.
    /// </summary>
    [HttpPut("me")]
    public async Task<IActionResult> UpdateMe(
        [FromBody] UpdateSelfChatProfileRequest request,
        CancellationToken ct)
    {
        // A null body throws here instead of returning 400, so the request is expected to be
        // non-null once model binding succeeds.
        ArgumentNullException.ThrowIfNull(request);

        var username = CurrentUsername;
        if (string.IsNullOrWhiteSpace(username))
        {
            return Conflict(new { error = "Missing chat_username claim." });
        }

        // Seeding first means UpdateMineAsync only returns null if the row vanished between the
        // two calls.
        await _profiles
            .UpsertFromClaimsAsync(CurrentUserId, username, CurrentDisplayName, ct)
            .ConfigureAwait(false);

        var dto = await _profiles
            .UpdateMineAsync(CurrentUserId, request.DisplayName, request.IsDiscoverable, ct)
            .ConfigureAwait(false);

        // A null result maps to 404 so a concurrent delete does not surface as a server error.
        return dto is null ? NotFound(new { error = "Profile not found." }) : Ok(dto);
    }

    /// <summary>
    /// Returns the UserLookupResultDto for the profile with the given chat-username,
    /// or 404 if no profile exists / the caller is not in the same merchant.
    /// The only resolution surface for the digit-lock — AMS hash is opaque to chat.
    /// </summary>
    [HttpGet("lookup")]
    public async Task<IActionResult> Lookup(
        [FromQuery] string username,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(username))
        {
            return BadRequest(new { error = "Username is required." });
        }

        // Defensive: bound the lookup param length so an abusive client can't
        // push arbitrary-length strings into the indexed column predicate.
        if (username.Length > 120)
        {
            return NotFound();
        }

        // The caller's id is passed so the service can decide visibility; a null result covers
        // both "absent" and "not visible to the caller".
        var result = await _profiles
            .LookupByUsernameAsync(CurrentUserId, username, ct)
            .ConfigureAwait(false);

        return result is null ? NotFound() : Ok(result);
    }
}
