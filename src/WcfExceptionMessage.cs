/*
 * Data contracts for error details sent across WCF. An abstract base carries the message, stack
 * trace, source and a nested inner error, and eight empty subclasses tell the kinds of error apart
 * by their type alone.
 */
using System.Runtime.Serialization;

namespace VALRELIO.Services.AccessGate.Common
{
    /// <summary>
    /// Every subclass is listed as a known type, so the data contract serializer can send and read
    /// any of them where WcfException is declared, including as an InnerException.
    /// </summary>
    [DataContract,
    KnownType(typeof(PlatUnexceptedExceptionMessage)),
    KnownType(typeof(DataBaseConnectExceptionMessage)),
    KnownType(typeof(PlatProcessingStartExceptionMessage)),
    KnownType(typeof(LockTokenConnectExceptionMessage)),
    KnownType(typeof(MasterServerConnectExceptionMessage)),
    KnownType(typeof(PlatSaasExceptionMessage)),
    KnownType(typeof(LockNotSetTokenExceptionMessage)),
    KnownType(typeof(DataBaseNotConfigExceptionMessage))]
    public abstract class WcfException
    {
        [DataMember] public string Message { get; set; }
        [DataMember] public string StackTrace { get; set; }
        [DataMember] public string Source { get; set; }
        /// <summary>
        /// It has the same base type, so a chain can nest any of the known subclasses; null ends
        /// the chain.
        /// </summary>
        [DataMember] public WcfException InnerException { get; set; }
    }

    [DataContract]
    public class PlatSaasExceptionMessage : WcfException
    {
    }

    [DataContract]
    public class LockNotSetTokenExceptionMessage : WcfException
    {
    }

    [DataContract]
    public class LockTokenConnectExceptionMessage : WcfException
    {
    }

    [DataContract]
    public class DataBaseNotConfigExceptionMessage : WcfException
    {
    }

    [DataContract]
    public class DataBaseConnectExceptionMessage : WcfException
    {
    }

    [DataContract]
    public class PlatUnexceptedExceptionMessage : WcfException
    {
    }

    [DataContract]
    public class PlatProcessingStartExceptionMessage : WcfException
    {
    }

    [DataContract]
    public class MasterServerConnectExceptionMessage : WcfException
    {
    }
}
