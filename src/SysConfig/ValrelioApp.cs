/*
 * Describes one installed application by id, name and paths read from attributes.
 */
using System.Xml.Serialization;

namespace VALRELIO.Services.AccessGate.Common.SysConfig
{
    public class ValrelioApp
    {
        [XmlAttribute("id")]
        public string Id { get; set; }

        [XmlAttribute("name")]
        public string Name { get; set; }

        private string _installPath;

        [XmlAttribute("installPath")]
        public string InstallPath
        {
            get { return _installPath; }
            set
            {
                // The whole path is upper-cased first, so placeholders match in any case. For
                // example, "$valrelio$\bin" becomes "$VALRELIO$\BIN" and then the install path
                // followed by "\BIN". The inserted values themselves are not upper-cased.
                var path = value.ToUpper();
                if (path.Contains("$VALRELIO$"))
                {
                    path = path.Replace("$VALRELIO$", ConfigConstString.ValrelioInstallPath);
                }


                if (path.Contains("$PLATCODE$"))
                {
                    path = path.Replace("$PLATCODE$",ConfigConstString.ApplicationPlatCode);
                }

                
                _installPath = path;
            }
        }

        [XmlAttribute("bizPath")]
        public string BizPath { get; set; }

        [XmlAttribute("bizConfigPath")]
        public string BizConfigPath { get; set; }
    }
}
