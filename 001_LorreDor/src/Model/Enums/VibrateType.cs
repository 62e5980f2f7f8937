/*
 * Vibration pattern kind: notification or error.
 */
namespace LorreDor.Model.Enums
{
    public enum VibrateType
    {
        Notification,
        Error
    }
}
