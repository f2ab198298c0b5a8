/*
 * Client platforms a device can report, stored as integers.
 */
namespace SilverChat.Core.Enums;

public enum ChatDevicePlatform
{
    Unknown,
    Windows
}
