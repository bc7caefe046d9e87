using System;
namespace VALRELIO.Services.AccessGate.Common
{
    /// <summary>
    /// Designate Model Class Or Method Owner Model Name
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
    public class ModuleDescriptorAttribute : Attribute
    {
        /// <summary>
        /// One per class or method; the owner name is stored as given.
        /// </summary>
        public ModuleDescriptorAttribute(string ownerModuleName)
        {
            OwnerModuleName = ownerModuleName;
        }

        public string OwnerModuleName { get; set; }
    }
}
