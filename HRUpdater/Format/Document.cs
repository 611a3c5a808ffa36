/*
 * Holds the list of file entries in an update manifest, read from and written to XML.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace HRUpdater.Format
{
    [XmlRoot]
    public class Document
    {
        public Document()
        {
            Files = new List<Node>();
        }

        [XmlElement]
        public List<Node> Files { get; set; }
    }
}
