// Stand-in for Microsoft.Web.Administration: sites, applications and virtual directories as
// applicationHost.config holds them.
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum ObjectState
    {
        Starting,
        Started,
        Stopping,
        Stopped,
        Unknown
    }

    public class SiteCollection : HostConfigCollection<Site>
    {
        internal SiteCollection(XElement sites) : base(sites, "site")
        {
        }

        internal override Site Wrap(XElement element)
        {
            return new Site(element);
        }

        public Site this[string name]
        {
            get { return Find("name", name); }
        }

        /// <summary>
        /// The new site gets the next id, its binding and a root application whose root virtual
        /// directory points at physicalPath.
        /// </summary>
        public Site Add(string name, string bindingProtocol, string bindingInformation, string physicalPath)
        {
            // The new site gets one more than the largest existing id, or 1 when there are none.
            var id = this.Select(a => (int?)a.Element.Attribute("id") ?? 0).DefaultIfEmpty(0).Max() + 1;
            var site = AddElement(new XAttribute("name", name), new XAttribute("id", id),
                new XElement("bindings", new XElement("binding", new XAttribute("protocol", bindingProtocol), new XAttribute("bindingInformation", bindingInformation))));
            site.Applications.Add("/", physicalPath);
            return site;
        }
    }

    public class Site : StartableElement
    {
        internal Site(XElement element) : base(element)
        {
            Applications = new ApplicationCollection(element);
            ApplicationDefaults = new ApplicationDefaults(element);
        }

        public string Name
        {
            get { return Get("name"); }
        }


        public bool ServerAutoStart
        {
            get { return (bool?)Element.Attribute("serverAutoStart") ?? true; }
            set { Set("serverAutoStart", value); }
        }

        public ApplicationDefaults ApplicationDefaults { get; }

        public ApplicationCollection Applications { get; }
    }

    public class ApplicationDefaults
    {
        private readonly XElement site;

        internal ApplicationDefaults(XElement site)
        {
            this.site = site;
        }

        public string ApplicationPoolName
        {
            get { return (string)site.Element("applicationDefaults")?.Attribute("applicationPool"); }
            set { ServerManager.Child(site, "applicationDefaults").SetAttributeValue("applicationPool", value); }
        }
    }

    public class ApplicationCollection : HostConfigCollection<Application>
    {
        internal ApplicationCollection(XElement site) : base(site, "application")
        {
        }

        internal override Application Wrap(XElement element)
        {
            return new Application(element);
        }

        public Application this[string path]
        {
            get { return Find("path", path); }
        }

        public Application Add(string path, string physicalPath)
        {
            var application = AddElement(new XAttribute("path", path));
            application.VirtualDirectories.Add("/", physicalPath);
            return application;
        }
    }

    public class Application : HostConfigElement
    {
        internal Application(XElement element) : base(element)
        {
            VirtualDirectories = new VirtualDirectoryCollection(element);
        }

        public string Path
        {
            get { return Get("path"); }
        }

        public string ApplicationPoolName
        {
            get { return Get("applicationPool"); }
            set { Set("applicationPool", value); }
        }

        public VirtualDirectoryCollection VirtualDirectories { get; }
    }

    public class VirtualDirectoryCollection : HostConfigCollection<VirtualDirectory>
    {
        internal VirtualDirectoryCollection(XElement application) : base(application, "virtualDirectory")
        {
        }

        internal override VirtualDirectory Wrap(XElement element)
        {
            return new VirtualDirectory(element);
        }

        public VirtualDirectory this[string path]
        {
            get { return Find("path", path); }
        }

        public VirtualDirectory Add(string path, string physicalPath)
        {
            return AddElement(new XAttribute("path", path), new XAttribute("physicalPath", physicalPath));
        }
    }

    public class VirtualDirectory : HostConfigElement
    {
        internal VirtualDirectory(XElement element) : base(element)
        {
        }

        public string Path
        {
            get { return Get("path"); }
        }

        public string PhysicalPath
        {
            get { return Get("physicalPath"); }
            set { Set("physicalPath", value); }
        }
    }
}
