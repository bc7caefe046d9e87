/*
 * Creates, starts, stops, extends and removes an IIS site through IIS7, and checks each result by
 * loading applicationHost.config back from disk. The constructor points the systemroot environment
 * variable at a fresh folder, so IIS7 works on System32/inetsrv/config/applicationHost.config
 * there. Every IIS7 built afterwards, including the fresh ones that check what was saved, uses
 * that same file.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace VALRELIO.Services.AccessGate.Common.Tests
{
    /// <summary>
    /// IIS7 over the Microsoft.Web.Administration stand-in, on an applicationHost.config under a
    /// systemroot of the test's own.
    /// </summary>
    public class IIS7Tests
    {
        private readonly string configPath;

        public IIS7Tests()
        {
            var root = TestEnvironment.NewFolder("systemroot");
            Environment.SetEnvironmentVariable("systemroot", root);
            configPath = Path.Combine(root, "System32", "inetsrv", "config", "applicationHost.config");
        }

        private XElement Saved(string name, string attribute, string value)
        {
            // Descendants matches at any depth. SingleOrDefault gives null when nothing matches
            // and throws if two elements match.
            return XDocument.Load(configPath).Descendants(name).SingleOrDefault(a => (string)a.Attribute(attribute) == value);
        }

        private IIS7 CreatePortal()
        {
            var iis = new IIS7();
            // Site portal, bound to http *:8081:, with its root at /srv/portal and runtime v2.0.
            iis.Create("portal", "http", "*:8081:", "/srv/portal", "v2.0");
            return iis;
        }

        [Fact]
        public void CreateWritesTheSiteItsBindingAndItsPoolAndRemoveDeletesThem()
        {
            var iis = CreatePortal();

            var site = Saved("site", "name", "portal");
            // Create is expected to write serverAutoStart false, a pool named after the site as
            // the site's default, and the Classic pipeline.
            Assert.Equal("false", (string)site.Attribute("serverAutoStart"));
            Assert.Equal("portal", (string)site.Element("applicationDefaults").Attribute("applicationPool"));
            var binding = site.Element("bindings").Element("binding");
            Assert.Equal("http", (string)binding.Attribute("protocol"));
            Assert.Equal("*:8081:", (string)binding.Attribute("bindingInformation"));
            Assert.Equal("/srv/portal", (string)site.Element("application").Element("virtualDirectory").Attribute("physicalPath"));
            var pool = Saved("add", "name", "portal");
            Assert.Equal("v2.0", (string)pool.Attribute("managedRuntimeVersion"));
            Assert.Equal("Classic", (string)pool.Attribute("managedPipelineMode"));

            // A fresh IIS7 removes the site using only what was saved, and the removal takes the
            // site's pool with it.
            new IIS7().Remove("portal");

            Assert.Null(Saved("site", "name", "portal"));
            Assert.Null(Saved("add", "name", "portal"));
        }

        [Fact]
        public void StartStopAndStatus()
        {
            var iis = CreatePortal();

            // A new site reads Stopped, and a site that does not exist reads Unknown rather than
            // throwing.
            Assert.Equal(IISStatus.Stopped, iis.Status("portal"));
            iis.Start("portal");
            Assert.Equal(IISStatus.Started, iis.Status("portal"));
            iis.Stop("portal");
            Assert.Equal(IISStatus.Stopped, iis.Status("portal"));
            Assert.Equal(IISStatus.Unknown, iis.Status("missing"));
        }

        [Fact]
        public void ApplicationsAndVirtualDirectories()
        {
            var iis = CreatePortal();

            iis.AddApplication("portal", "/FileStorage/app", "/srv/app", "appPool");
            Assert.Equal("appPool", (string)Saved("application", "path", "/FileStorage/app").Attribute("applicationPool"));
            // AddApplication also creates the named pool when it does not exist yet.
            Assert.NotNull(Saved("add", "name", "appPool"));

            // FileStorage/1, given without a leading slash, is saved as /FileStorage/1, and
            // ModifyVirtualDir finds it again by the same unslashed path.
            iis.CreateVirtualDir("portal", "FileStorage/1", "/srv/one");
            iis.CreateVirtualDir("portal", "/Other", "/srv/other");
            iis.ModifyVirtualDir("portal", "FileStorage/1", "/srv/first");
            Assert.Equal("/srv/first", (string)Saved("virtualDirectory", "path", "/FileStorage/1").Attribute("physicalPath"));

            // A new IIS7 counts from the saved file, not from the first instance's objects.
            iis = new IIS7();
            Assert.Equal(1, iis.GetVirtualDirCount("portal", "/FileStorage/"));
            Assert.Equal(3, iis.GetVirtualDirCount("portal"));
            Assert.Equal(3, iis.GetNextVirtualDirIndex("portal"));
        }
    }
}
