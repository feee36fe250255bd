/*
 * Reads a client configuration file. The server list is kept in this form, in the order in which
 * the servers are tried:
 *   <Configuration>
 *     <Servers>
 *       <Server name="syncserver" port="8731" alias="main" />
 *     </Servers>
 *   </Configuration>
 * name_pattern and address_pattern are optional attributes as well.
 */
using System.Globalization;
using System.Xml;

namespace TalleRia.InterActive.Internal
{
    public sealed class XmlConfiguration
    {
        private readonly XmlDocument document = new XmlDocument();

        public XmlConfiguration(string fileName)
        {
            document.Load(fileName);
        }

        public void GetServerList(out SServerData[] serverList)
        {
            XmlNodeList servers = document.SelectNodes("/Configuration/Servers/Server");

            serverList = new SServerData[servers.Count];

            for (int i = 0; i < servers.Count; i++)
            {
                XmlElement server = (XmlElement)servers[i];

                serverList[i].name = server.GetAttribute("name");
                serverList[i].port = int.Parse(server.GetAttribute("port"), CultureInfo.InvariantCulture);
                serverList[i].alias = Attribute(server, "alias");
                serverList[i].name_pattern = Attribute(server, "name_pattern");
                serverList[i].address_pattern = Attribute(server, "address_pattern");
            }
        }

        private static string Attribute(XmlElement element, string name)
        {
            return element.HasAttribute(name) ? element.GetAttribute(name) : null;
        }
    }
}
