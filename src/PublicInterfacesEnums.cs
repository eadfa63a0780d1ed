/*
 * Notification levels; the tests expect Information after a save and Critical after a failed
 * upload.
 */
namespace CalroVex.PublicInterfaces.Utils.Enums
{
    public enum NotificationLevel
    {
        Information,
        Critical
    }
}
