/*
 * Registry root domains, numbered from 0 in declaration order.
 */
namespace VALRELIO.Services.AccessGate.Common
{
    public enum RegDomain
    {
        ClassesRoot,
        CurrentUser,
        LocalMachine,
        User,
        CurrentConfig,
        DynDa,
        PerformanceData
    }
}
