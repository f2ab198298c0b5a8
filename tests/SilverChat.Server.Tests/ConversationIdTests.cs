/*
 * Checks that IChatService.GetConversationId gives a device pair the same id in either order and
 * gives different ids to pairs that differ in one device.
 */
using SilverChat.Core.Interfaces;

namespace SilverChat.Server.Tests;

public class ConversationIdTests
{
    [Fact]
    public void SameForBothDirectionsAndDistinctPerPair()
    {
        Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid();

        Assert.Equal(IChatService.GetConversationId(a, b), IChatService.GetConversationId(b, a));
        Assert.NotEqual(IChatService.GetConversationId(a, b), IChatService.GetConversationId(a, c));
        Assert.NotEqual(IChatService.GetConversationId(a, b), IChatService.GetConversationId(b, c));
    }
}
