/*
 * Classifies why a check failed; the values start at 1.
 */
namespace Dratavo.HealthMonitor
{
    public enum FailureReason
    {
        Configuration = 1,
        Timeout,
        Error,
        Unknown
    }
}
