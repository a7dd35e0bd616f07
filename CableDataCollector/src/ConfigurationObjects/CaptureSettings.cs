/*
 * Defines plain data objects whose public properties are read and written as XML attributes:
 * capture timing and waveform limits, a named list entry, intelligent-capture switches, and a
 * header-to-variable import mapping.
 */
using System.Xml.Serialization;

namespace CableDataCollector.ConfigurationObjects
{
    public class CaptureSettings
    {
        /// <summary>
        /// When an attribute is absent from the XML, XmlSerializer leaves the int at its default of
        /// 0.
        /// </summary>
        [XmlAttribute]
        public int EventCapturePeriod { get; set; }

        [XmlAttribute]
        public int MaxWaveformCount { get; set; }

        [XmlAttribute]
        public int MaxWaveformWait { get; set; }
    }

    public class ConfigListItem
    {
        [XmlAttribute]
        public string Name { get; set; }
    }
    public class IntelligentCapture
    {
        [XmlAttribute]
        public bool Enabled { get; set; }

        [XmlAttribute]
        public bool ExtendOnPd { get; set; }
    }
    public class DataImportFieldMapping
    {
        [XmlAttribute]
        public string Header { get; set; }

        [XmlAttribute]
        public string Variable { get; set; }
    }
}
