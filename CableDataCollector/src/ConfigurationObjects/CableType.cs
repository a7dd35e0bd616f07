/*
 * Holds a cable type's name and noise level, both read as XML attributes; ToString returns the
 * name.
 */
using System.Xml.Serialization;

namespace CableDataCollector.ConfigurationObjects
{
    public class CableType
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public int NoiseLevel { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
