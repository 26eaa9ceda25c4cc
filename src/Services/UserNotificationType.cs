/*
 * Four notification types; Success is 0 and therefore the default value.
 */
namespace PhotoAny.Services;

public enum UserNotificationType
{
    Success,
    Info,
    Warning,
    Error
}
