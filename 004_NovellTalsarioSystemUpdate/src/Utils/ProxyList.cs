using System.Xml.Serialization;

namespace Novell.Talsario.SystemUpdate.Utils
{
    /// <summary>
    /// The zone's proxy settings as the agent caches them:
    /// &lt;ProxyList&gt;&lt;ProxyEntry&gt;&lt;Cidr/&gt;&lt;Address/&gt;&lt;Port/&gt;&lt;/ProxyEntry&gt;...&lt;/ProxyList&gt;.
    /// </summary>
    [XmlRoot("ProxyList")]
    public class ProxyList
    {
        [XmlElement("ProxyEntry")]
        public ProxyEntry[] ProxyEntry;
    }

    /// <summary>
    /// A proxy for the addresses in one network range, given in CIDR form.
    /// </summary>
    public class ProxyEntry
    {
        public string Cidr;
        public string Address;
        public string Port;
    }
}
