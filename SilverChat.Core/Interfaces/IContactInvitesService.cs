/*
 * Contract for issuing, previewing and accepting contact invites by token.
 */
using SilverChat.Core.Dtos;

namespace SilverChat.Core.Interfaces;

public interface IContactInvitesService
{
    Task<ContactInviteDto> CreateAsync(Guid issuerUserId);
    Task<ContactInvitePreviewDto?> PreviewAsync(string token, Guid? scannerUserId);
    Task<AcceptContactInviteResult> AcceptAsync(string token, Guid userId);
}
