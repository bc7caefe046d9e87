/*
 * Status and operation codes; because Abnormal is -1, Stoped is 0, and None is the zero value of
 * the operation enum.
 */
namespace VALRELIO.Services.AccessGate.Common.MemoryMappedFileService
{
    public enum StatusBehave
    {
        Abnormal = -1,
        Stoped,
        Inserice,
        Starting,
        Stopping
    }
}

namespace VALRELIO.Services.AccessGate.Common.MemoryMappedFileService
{
    public enum OperationBehave
    {
        None,
        Stop,
        Start,
        ReStart
    }
}
