/*
 * Periods for log files and severities for messages; Daily and Unknown are the zero values.
 */
namespace VALRELIO.Services.AccessGate.Common.Queueger
{
    public enum LogType
    {
        Daily,
        Weekly,
        Monthly,
        Annually
    }
}

namespace VALRELIO.Services.AccessGate.Common.Queueger
{
    public enum MsgType
    {
        Unknown,
        Information,
        Warning,
        Error,
        Success
    }
}
