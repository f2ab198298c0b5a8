/*
 * Exposes signed-in HTTP endpoints under api/v1/contacts for the caller's contact list, blocking,
 * and contact invites. Each action takes the caller's id from the NameIdentifier claim, passes it
 * with route or body values to the contacts or invites service, and turns the service result into
 * 200, 204, 400 or 404. Invite preview is the only action open to anonymous callers.
 */
using System.Security.Claims;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SilverChat.Core.Interfaces;

namespace SilverChat.Server.Controllers;

public record AddContactRequest(Guid ContactUserId);

[ApiController]
[Route("api/v1/contacts")]
[Authorize]
public class ContactsController : ControllerBase
{
    private readonly IContactsService _contactsService;
    private readonly IContactInvitesService _contactInvitesService;

    public ContactsController(IContactsService contactsService, IContactInvitesService invitesService)
    {
        _contactsService = contactsService;
        _contactInvitesService = invitesService;
    }

    /// <summary>
    /// Guid.Parse throws if the claim is absent or not a Guid; the ! only silences the compiler's
    /// null warning and does no check.
    /// </summary>
    private Guid CurrentUserId => Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);

    [HttpGet]
    public async Task<IActionResult> List()
    {
        var result = await _contactsService.ListAsync(CurrentUserId);
        return Ok(result);
    }

    [HttpPost]
    public async Task<IActionResult> Add([FromBody] AddContactRequest request)
    {
        var result = await _contactsService.AddAsync(CurrentUserId, request.ContactUserId);
        // On failure only the service's Error text is returned in a 400 body; on success only the
        // Contact is returned, not the whole result.
        if (!result.Success)
            return BadRequest(new { error = result.Error });
        return Ok(result.Contact);
    }

    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Remove(Guid id)
    {
        var removed = await _contactsService.RemoveAsync(CurrentUserId, id);
        // A false result from the service, for any reason, becomes 404.
        return removed ? NoContent() : NotFound(new { error = "Contact not found." });
    }

    [HttpGet("blocked")]
    public async Task<IActionResult> ListBlocked()
    {
        var contacts = await _contactsService.ListAsync(CurrentUserId);
        // Blocked entries are filtered out of the full contact list, and only their ContactUserId
        // values are returned, not whole contact records.
        var blocked = contacts.Where(c => c.IsBlocked).Select(c => c.ContactUserId).ToList();
        return Ok(blocked);
    }

    [HttpPost("{id:guid}/block")]
    public async Task<IActionResult> Block(Guid id)
    {
        // Block and Unblock share SetBlockedAsync and differ only in the flag; false maps to 404
        // in both.
        var ok = await _contactsService.SetBlockedAsync(CurrentUserId, id, true);
        return ok ? NoContent() : NotFound(new { error = "Contact not found." });
    }

    [HttpDelete("{id:guid}/block")]
    public async Task<IActionResult> Unblock(Guid id)
    {
        var ok = await _contactsService.SetBlockedAsync(CurrentUserId, id, false);
        return ok ? NoContent() : NotFound(new { error = "Contact not found." });
    }

    [HttpPost("invites")]
    public async Task<IActionResult> CreateInvite()
    {
        var dto = await _contactInvitesService.CreateAsync(CurrentUserId);
        return Ok(dto);
    }

    [HttpGet("invites/{token}")]
    [AllowAnonymous]
    public async Task<IActionResult> PreviewInvite(string token)
    {
        // The caller may be anonymous here, so the claim is parsed with TryParse. scanner stays
        // null when there is no parseable NameIdentifier claim, and is passed to the service when
        // there is one.
        Guid? scanner = null;
        var sub = User.FindFirstValue(ClaimTypes.NameIdentifier);
        if (Guid.TryParse(sub, out var id))
            scanner = id;
        var dto = await _contactInvitesService.PreviewAsync(token, scanner);
        return dto == null ? NotFound(new { error = "Invite not found or expired." }) : Ok(dto);
    }

    [HttpPost("invites/{token}/accept")]
    public async Task<IActionResult> AcceptInvite(string token)
    {
        var result = await _contactInvitesService.AcceptAsync(token, CurrentUserId);
        // A failed accept also returns IssuerUserId next to the error; a success returns the whole
        // result object.
        return result.Success
            ? Ok(result)
            : BadRequest(new { error = result.Error, issuerUserId = result.IssuerUserId });
    }
}
