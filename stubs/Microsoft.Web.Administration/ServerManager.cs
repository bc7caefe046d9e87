// Stand-in for Microsoft.Web.Administration, with only the members that IIS7 calls. It works on the
// applicationHost.config file itself; starting and stopping sites and pools is IIS's own work and
// is not rebuilt: Start and Stop only keep the state they set.
using System;
using System.IO;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class ServerManager
    {
        private readonly bool readOnly;
        private readonly string path;
        private readonly XDocument document;

        /// <summary>
        /// Environment variables in the path are expanded. A missing file reads as empty.
        /// </summary>
        public ServerManager(bool readOnly, string applicationHostConfigurationPath)
        {
            this.readOnly = readOnly;
            path = Environment.ExpandEnvironmentVariables(applicationHostConfigurationPath).Replace('\\', Path.DirectorySeparatorChar);
            document = File.Exists(path) ? XDocument.Load(path) : new XDocument(new XElement("configuration"));
            document.AddAnnotation(Path.GetFullPath(path));
            var host = Child(document.Root, "system.applicationHost");
            ApplicationPools = new ApplicationPoolCollection(Child(host, "applicationPools"));
            Sites = new SiteCollection(Child(host, "sites"));
        }

        public SiteCollection Sites { get; }

        public ApplicationPoolCollection ApplicationPools { get; }

        /// <summary>
        /// Writes every change back to the file. The configuration is read-only from then on: a
        /// further change needs a new ServerManager.
        /// </summary>
        public void CommitChanges()
        {
            if (readOnly)
            {
                throw new InvalidOperationException("The configuration was opened read-only.");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            document.Save(path);
            document.Changing += (sender, e) =>
            {
                throw new InvalidOperationException("The configuration was committed and is read-only; use a new ServerManager.");
            };
        }

        internal static XElement Child(XElement parent, string name)
        {
            var child = parent.Element(name);
            if (child == null)
            {
                child = new XElement(name);
                parent.Add(child);
            }
            return child;
        }
    }
}
