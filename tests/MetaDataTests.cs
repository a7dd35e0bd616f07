/*
 * Writes a run's metadata to XML with RunData.ExportToXMLFile, zips it the way an export archive
 * holds it, and reads it back with MetaData.DeserializeMetaData to check the phases, the phase
 * reference flag, the per-channel checksums and the formatted hardware serial.
 */
using System;
using System.IO;
using CableDataCollector;
using Ionic.Zip;
using Xunit;

namespace CableDataCollector.Tests
{
    public class MetaDataTests
    {
        [Fact]
        public void ReadsBackTheExportedMetadata()
        {
            Config config = TestConfig.Load();
            config.PhaseType = "Three Phase";
            config.Filter1FileName = TestConfig.Filter("500KHz");
            config.Filter2FileName = TestConfig.Filter("1.8MHz");
            config.WitnessFacilityLabelName = "Witness";
            // Set so the flag can be checked after the round trip.
            config.PhaseReferenceConnected = true;
            // The top bit of the serial marks a beta unit.
            var run = new RunData(config) { Ch1Phase = "R", Ch2Phase = "Y", Ch3Phase = "B", CaseSerial = 0x8005 };
            // The three sums are taken in channel order, appearing as Channel1DataMd5 to
            // Channel3DataMd5 below.
            run.DatafileMd5Sums.AddRange(new[] { "c3VtMQ==", "c3VtMg==", "c3VtMw==" });
            string folder = TestConfig.NewFolder();
            string xml = Path.Combine(folder, "S1_C1_001.xml");
            string zipFile = Path.Combine(folder, "S1_C1_001.zip");
            run.ExportToXMLFile(xml);
            // 0x8005 is the top bit 0x8000 plus 5, so the serial prints as 5 padded to four digits
            // with the beta label.
            Assert.Contains("<HardwareSerialNumber>0005 (BETA unit)</HardwareSerialNumber>", File.ReadAllText(xml));
            using (var zip = new ZipFile())
            {
                // An empty directory path puts the XML at the root of the archive.
                zip.AddFile(xml, "");
                zip.Save(zipFile);
            }

            var metaData = new MetaData();
            metaData.DeserializeMetaData(zipFile, ref metaData);

            Assert.Equal("2.2.4", metaData.SoftwareVersion);
            // The flag is read back as text and converted to a boolean.
            Assert.True(Convert.ToBoolean(metaData.PhaseReferenceConnected.ToLower()));
            Assert.Equal("R", metaData.Channel1Phase);
            Assert.Equal("Y", metaData.Channel2Phase);
            Assert.Equal("B", metaData.Channel3Phase);
            Assert.Equal("c3VtMQ==", metaData.Channel1DataMd5);
            Assert.Equal("c3VtMg==", metaData.Channel2DataMd5);
            Assert.Equal("c3VtMw==", metaData.Channel3DataMd5);
        }
    }
}
