/*
 * Site or server states numbered from 1 up to Unknown, which is 8.
 */
namespace VALRELIO.Services.AccessGate.Common
{
    public enum IISStatus
    {
        Starting = 1,
        Started,
        Stopping,
        Stopped,
        Pausing,
        Paused,
        ContinuePending,
        Unknown
    }
}
