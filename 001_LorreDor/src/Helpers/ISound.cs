/*
 * Plays a sound by volume and type, vibrates with a duration and pulse count, or plays a URL.
 */
using LorreDor.Model.Enums;

namespace LorreDor.Helpers
{
    public interface ISound
    {
        void PlaySound(int volume, SoundType type);
        void Vibrate(int duration, int pulses);
        void PlayUrl(string url);
    }
}
