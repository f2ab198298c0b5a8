/*
 * Separates one-to-one messages from per-device group message rows.
 */
namespace SilverChat.Core.Enums;

public enum ChatMessageType
{
    Direct,
    Group
}
