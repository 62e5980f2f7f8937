/*
 * Start and stop a compass; each call reports success as a bool.
 */
namespace LorreDor.Helpers
{
    public interface ICompass
    {
        bool Start();
        bool Stop();
    }
}
