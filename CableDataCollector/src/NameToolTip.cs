using System.Xml.Serialization;

namespace CableDataCollector
{
    /// <summary>
    /// Pairs a field Name with the ToolTip text shown on that field.
    /// </summary>
    public class NameToolTip
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string ToolTip { get; set; }
    }
}
