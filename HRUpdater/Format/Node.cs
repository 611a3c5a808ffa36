/*
 * One manifest entry: a file's relative path, its download URL and its SHA-1 as dash-separated
 * hex.
 */
using System.Xml.Serialization;

namespace HRUpdater.Format
{
    public class Node
    {
        public Node()
        {

        }

        [XmlElement]
        public string RelativePath { get; set; }

        [XmlElement]
        public string Url { get; set; }

        [XmlElement]
        public string Sha1 { get; set; }
    }
}
