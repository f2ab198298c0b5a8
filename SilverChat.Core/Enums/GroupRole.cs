/*
 * Member roles, persisted as integers: Owner 0, Admin 1, Member 2.
 */
namespace SilverChat.Core.Enums;

public enum GroupRole
{
    Owner,
    Admin,
    Member
}
