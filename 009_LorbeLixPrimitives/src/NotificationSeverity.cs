/*
 * Grades notifications as information, warning or error for the messaging interactions.
 */
namespace LorbeLix.Primitives;

public enum NotificationSeverity
{
    Information,
    Warning,
    Error
}
