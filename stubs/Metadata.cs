// Stand-in for the maker's metadata library (Rendario.Common.Metadata), which is not available here.
// It holds name/value entries and round-trips them through a small XML document.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Rendario.Common.Metadata
{
    public class MetadataQuantified
    {
        public IDictionary<string, string> Entries { get; } = new SortedDictionary<string, string>();

        public string Serialize()
        {
            return new XElement("Metadata",
                Entries.Select(e => new XElement("Entry", new XAttribute("Name", e.Key), e.Value))).ToString();
        }

        public static MetadataQuantified Deserialize(string xml)
        {
            var metadata = new MetadataQuantified();
            foreach (XElement entry in XElement.Parse(xml).Elements("Entry"))
            {
                metadata.Entries[(string)entry.Attribute("Name")] = entry.Value;
            }
            return metadata;
        }
    }
}
