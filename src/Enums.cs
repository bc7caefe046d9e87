/*
 * Declares option sets for the time unit of an expiry and for how initialization treats an
 * existing setup.
 */
namespace VALRELIO.Services.AccessGate.Common
{
    public enum ExpireType
    {
        Hour,
        Minute,
        Second,
        Day,
        Month,
        Default
    }
}

namespace VALRELIO.Services.AccessGate.Common
{
    public enum InitType
    {
        CreateNew,
        UseExisting,
        ModifySetting
    }
}
