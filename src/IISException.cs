/*
 * Exception type for IIS failures: IISWMI's Create, Remove, Stop and Start wrap the
 * ManagementException they catch in it, keeping that error as the inner exception.
 */
using System;

namespace VALRELIO.Services.AccessGate.Common
{
    /// <summary>
    /// Iis操作异常
    /// </summary>
    public class IISException : ApplicationException
    {
        public IISException() : base("IIS操作失败")
        {
        }

        public IISException(string message)
            : base(message)
        {
        }

        public IISException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
