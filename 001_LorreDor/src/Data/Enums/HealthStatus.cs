/*
 * Three health levels, ordered from worst (Unhealthy, value 0) to best.
 */
namespace LorreDor.Data.Enums
{
    public enum HealthStatus
    {
        Unhealthy,
        Degraded,
        Healthy
    }
}
