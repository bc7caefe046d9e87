using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace VALRELIO.Services.AccessGate.Common
{
    /// <summary>
    /// XmlSerializer reads and writes of settings files.
    /// </summary>
    public static class Xml
    {
        public static T XmlFileDeserialize<T>(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }

        /// <summary>
        /// Writes obj over the file, indented UTF-8. The root keeps the namespace of its XmlRoot in
        /// either case; omitNamespaces only leaves out the xsi and xsd declarations.
        /// </summary>
        public static void XmlSerialize<T>(string path, T obj, bool omitXmlDeclaration, bool omitNamespaces)
        {
            var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false), OmitXmlDeclaration = omitXmlDeclaration };
            using (var writer = XmlWriter.Create(path, settings))
            {
                var serializer = new XmlSerializer(typeof(T));
                if (omitNamespaces)
                {
                    var namespaces = new XmlSerializerNamespaces();
                    namespaces.Add("", "");
                    serializer.Serialize(writer, obj, namespaces);
                }
                else
                {
                    serializer.Serialize(writer, obj);
                }
            }
        }

        /// <summary>
        /// All bytes of the file, read while another process may still be writing it.
        /// </summary>
        public static byte[] ShareReadFile(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }
}
