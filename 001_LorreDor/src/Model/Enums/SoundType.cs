/*
 * Sound kind to play: beep, notification, or error.
 */
namespace LorreDor.Model.Enums
{
    public enum SoundType
    {
        Beep,
        Notification,
        Error
    }
}
