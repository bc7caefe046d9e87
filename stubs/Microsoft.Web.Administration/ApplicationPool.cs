// Stand-in for Microsoft.Web.Administration: application pools as applicationHost.config holds
// them under applicationPools/add.
using System;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum ManagedPipelineMode
    {
        Integrated,
        Classic
    }

    public class ApplicationPoolCollection : HostConfigCollection<ApplicationPool>
    {
        internal ApplicationPoolCollection(XElement applicationPools) : base(applicationPools, "add")
        {
        }

        internal override ApplicationPool Wrap(XElement element)
        {
            return new ApplicationPool(element, this);
        }

        public ApplicationPool this[string name]
        {
            get { return Find("name", name); }
        }

        public ApplicationPool Add(string name)
        {
            // No check for a second pool of the same name, unlike IIS, which rejects duplicate
            // pool names.
            return AddElement(new XAttribute("name", name));
        }
    }

    public class ApplicationPool : StartableElement
    {
        private readonly ApplicationPoolCollection pools;

        internal ApplicationPool(XElement element, ApplicationPoolCollection pools) : base(element)
        {
            this.pools = pools;
        }

        public string Name
        {
            get { return Get("name"); }
        }


        public void Delete()
        {
            pools.Remove(this);
        }

        public bool Enable32BitAppOnWin64
        {
            get { return (bool?)Element.Attribute("enable32BitAppOnWin64") ?? false; }
            set { Set("enable32BitAppOnWin64", value); }
        }

        public string ManagedRuntimeVersion
        {
            get { return Get("managedRuntimeVersion"); }
            set { Set("managedRuntimeVersion", value); }
        }

        public ManagedPipelineMode ManagedPipelineMode
        {
            get { return Get("managedPipelineMode") == null ? ManagedPipelineMode.Integrated : (ManagedPipelineMode)Enum.Parse(typeof(ManagedPipelineMode), Get("managedPipelineMode")); }
            set { Set("managedPipelineMode", value.ToString()); }
        }

        public bool AutoStart
        {
            get { return (bool?)Element.Attribute("autoStart") ?? true; }
            set { Set("autoStart", value); }
        }
    }
}
