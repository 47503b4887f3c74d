/*
 * Kinds of user notification: success, error, warning and info. The names are lowercase, so
 * ToString returns lowercase text.
 */
namespace ZalviDex.Services.Enum
{
    public enum NotificationType
    {
        success,
        error,
        warning,
        info
    }
}
