/*
 * Declares the operations for managing IIS sites, application pools, applications and virtual
 * directories, and for starting, stopping and resetting IIS itself, with site state reported as an
 * IISStatus.
 */
namespace VALRELIO.Services.AccessGate.Common
{
    public interface InterfaceIIS
    {
        /// <summary>
        /// The runtime version defaults to v4.0 here, as it does in CreateApplicationPool.
        /// </summary>
        void Create(string name, string bindingProtocol, string bindingInformation, string physicalPath, string runtimeVersion = "v4.0");

        void Remove(string siteName);

        void Stop(string siteName);

        void Start(string siteName);

        void Reset(string siteName);

        IISStatus Status(string siteName);

        void CreateApplicationPool(string name, bool isSave = false, string runtimeVersion = "v4.0");

        void AddApplication(string siteName, string path, string physicalPath, string applicationPoolName = null);

        void CreateVirtualDir(string siteName, string path, string physicalPath, string applicationPath = "/");

        void ModifyVirtualDir(string siteName, string path, string physicalPath, string applicationPath = "/");

        /// <summary>
        /// Both path arguments default to the root, and searchChildren defaults to false.
        /// </summary>
        int GetVirtualDirCount(string siteName, string path = "/", bool searchChildren = false, string applicationPath = "/");

        int GetNextVirtualDirIndex(string siteName);

        void StartIIS();

        void StopIIS();

        void ResetIIS();
    }
}
