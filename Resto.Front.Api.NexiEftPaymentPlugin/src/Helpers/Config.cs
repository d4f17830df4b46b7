using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Resto.Front.Api.NexiEftPaymentPlugin.Helpers
{
    /// <summary>
    /// The card terminal's settings, from NexiEftPaymentPlugin.config.xml beside the plugin.
    /// </summary>
    public class Config
    {
        public string TerminalIpAddress { get; set; }
        public string TerminalPort { get; set; }
        public int TerminalTimeout { get; set; }
        public bool TerminalDebug { get; set; }
        public string TerminalId { get; set; }
        public string TerminalEcrId { get; set; }
        /// <summary>
        /// The Ticket2Ecr value: "1" when the cash register prints the terminal's ticket.
        /// </summary>
        public string TerminalPrinter { get; set; }
        public List<Acquirer> Acquirers { get; set; }

        internal static Config Load(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return (Config)new XmlSerializer(typeof(Config)).Deserialize(stream);
            }
        }
    }

    public class Acquirer
    {
        [XmlAttribute]
        public string Id { get; set; }
        [XmlAttribute]
        public string Name { get; set; }
    }
}
