using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Ionic.Zip;

namespace CableDataCollector
{
    /// <summary>
    /// The metadata document that RunData.ExportToXMLFile writes, as read back from the .xml entry
    /// of a capture zip. Only the values that the capture report checks are kept; every other
    /// element is passed over.
    /// </summary>
    [XmlRoot("Metadata")]
    public class MetaData
    {
        public string SoftwareVersion { get; set; }
        public string PhaseReferenceConnected { get; set; }
        public string Channel1Phase { get; set; }
        public string Channel2Phase { get; set; }
        public string Channel3Phase { get; set; }

        [XmlElement("Channel1DataMD5")]
        public string Channel1DataMd5 { get; set; }

        [XmlElement("Channel2DataMD5")]
        public string Channel2DataMd5 { get; set; }

        [XmlElement("Channel3DataMD5")]
        public string Channel3DataMd5 { get; set; }

        /// <summary>
        /// Reads the first .xml entry of the zip into metaData.
        /// </summary>
        public void DeserializeMetaData(string zipFileName, ref MetaData metaData)
        {
            using (ZipFile zip = ZipFile.Read(zipFileName))
            using (MemoryStream stream = new MemoryStream())
            {
                zip.First(entry => Path.GetExtension(entry.FileName) == ".xml").Extract(stream);
                stream.Seek(0, SeekOrigin.Begin);
                metaData = (MetaData)new XmlSerializer(typeof(MetaData)).Deserialize(stream);
            }
        }
    }
}
