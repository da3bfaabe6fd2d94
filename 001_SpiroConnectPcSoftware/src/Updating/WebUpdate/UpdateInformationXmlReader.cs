/*
 * Turns revision XML into an UpdateInformation holding the version and download URL as text. The
 * paths are relative to the document, so the root element must be revision, with version and url
 * children. Malformed XML makes Parse throw, and a missing element leaves a null that throws on
 * .Value.
 */
using System.Xml.Linq;
using System.Xml.XPath;

namespace SpiroConnectPcSoftware.Updating.WebUpdate
{
    public class UpdateInformationXmlReader
    {
        public UpdateInformation Read(string xml)
        {
            XDocument doc = XDocument.Parse(xml);
            string version=doc.XPathSelectElement("revision/version").Value;
            string url = doc.XPathSelectElement("revision/url").Value;
            return new UpdateInformation() {Version = version, DownloadUrl = url};
        }
    }

    public class UpdateInformation
    {
        public string Version { get; set; }
        public string DownloadUrl { get; set; }
    }
}
