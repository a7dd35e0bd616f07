/*
 * Checks that Worker.Export packs a capture into one archive holding the run's XML metadata and a
 * nested zip per channel, and that the metadata's per-channel MD5 values match those nested zips.
 * Each test builds a run with NewRun and hands it to a Worker. WriteCapture then has the worker
 * plan its capture file names and writes small raw and waveform files to them. Export runs the
 * export and reads the metadata back from the saved archive. The three-phase test also opens one
 * nested zip to count its entries, and the single-phase test checks that only one channel archive
 * appears.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using CableDataCollector;
using Ionic.Zip;
using Xunit;

namespace CableDataCollector.Tests
{
    public class ExportTests
    {
        /// <summary>
        /// Sets the config fields the export reads and returns a run with fixed job, substation,
        /// circuit and phase names, so the archive entry names asserted below are predictable; the
        /// phase type passed in decides whether one or three channel archives are expected.
        /// </summary>
        private static RunData NewRun(Config config, string phaseType)
        {
            config.PhaseType = phaseType;
            config.Filter1FileName = TestConfig.Filter("500KHz");
            config.Filter2FileName = TestConfig.Filter("1.8MHz");
            config.SourceFrequency = "50Hz";
            config.CableLengthUnit = "m";
            config.WitnessFacilityLabelName = "Witness";
            return new RunData(config)
            {
                JobNumber = "J1",
                SubstationID = "S1",
                CircuitID = "C1",
                Ch1Phase = "L1",
                Ch2Phase = "L2",
                Ch3Phase = "L3",
                CaptureDate = new DateTime(2026, 12, 13, 10, 30, 0)
            };
        }

        /// <summary>
        /// Writes what a capture writes: each pass's raw events, and each channel's waveforms with
        /// each trigger channel in use.
        /// </summary>
        private static void WriteCapture(Worker worker, int channels)
        {
            // Fills the raw-data file name fields and waveform name lists read on the next lines,
            // so it has to come before them.
            worker.PlanCaptureFiles();
            var passes = new[] { "Unfiltered", "Filter1", "Filter2" };
            var raw = new[] { worker.mUnfilteredRawDataFileName, worker.mFilter1RawDataFileName, worker.mFilter2RawDataFileName };
            var waveforms = new[] { worker.UnfilteredWaveformFileNameList, worker.Filter1WaveformFileNameList, worker.Filter2WaveformFileNameList };
            // The passes, raw and waveforms arrays share one index, so pass 0 is Unfiltered, 1 is
            // Filter1 and 2 is Filter2 in all three.
            for (int pass = 0; pass < 3; pass++)
            {
                // The middle byte is the pass index, so the three raw files each have different
                // content.
                File.WriteAllBytes(raw[pass], new byte[] { 0x3A, (byte)pass, 0x2E });
                for (int channel = 0; channel < channels; channel++)
                {
                    for (int trigger = 1; trigger <= channels; trigger++)
                    {
                        // Inserting "_TCH" and the trigger number after the pass name gives one
                        // file per trigger channel, for example Filter1 of channel 2 with trigger
                        // 3 becomes Filter1_TCH3; with three channels each channel gets 3 passes
                        // times 3 triggers, 9 files.
                        File.WriteAllText(waveforms[pass][channel].Replace(passes[pass], passes[pass] + "_TCH" + trigger),
                            string.Format("1,2,6144,{0},{1},-{2}\n", pass, channel, trigger));
                    }
                }
            }
        }

        /// <summary>
        /// Exports a capture written as above, and reads back its metadata.
        /// </summary>
        private static MetaData Export(string phaseType, int channels, out Worker worker)
        {
            // Each call loads a config rooted in a new temporary folder, so no earlier archive is
            // found there and the capture number stays 001, as the expected entry names assume.
            Config config = TestConfig.Load();
            RunData run = NewRun(config, phaseType);
            worker = new Worker(config, new BackgroundWorker(), run);
            WriteCapture(worker, channels);

            worker.Export();

            // The export is expected to save to the file name the run planned, not some other
            // path.
            Assert.Equal(new FileInfo(run.FileName).FullName, worker.SavedFile.FullName);
            var metaData = new MetaData();
            // DeserializeMetaData is given the saved zip path and finds the XML inside it.
            metaData.DeserializeMetaData(worker.SavedFile.FullName, ref metaData);
            return metaData;
        }

        /// <summary>
        /// Returns the Base64 MD5 of an entry's uncompressed bytes, the same form the metadata's
        /// channel MD5 fields are compared against below.
        /// </summary>
        private static string Md5(ZipEntry entry)
        {
            using (var stream = new MemoryStream())
            using (var md5 = MD5.Create())
            {
                entry.Extract(stream);
                return Convert.ToBase64String(md5.ComputeHash(stream.ToArray()));
            }
        }

        [Fact]
        public void ThreePhaseExportPacksAnArchiveForEachPhase()
        {
            Worker worker;
            MetaData metaData = Export("Three Phase", 3, out worker);
            using (ZipFile zip = ZipFile.Read(worker.SavedFile.FullName))
            {
                // The names are sorted before comparing; the XML is named from substation, circuit
                // and capture number, and each channel zip adds its phase name from Ch1Phase to
                // Ch3Phase.
                Assert.Equal(new[] { "S1_C1_001.xml", "S1_C1_L1_001.zip", "S1_C1_L2_001.zip", "S1_C1_L3_001.zip" },
                    zip.EntryFileNames.OrderBy(n => n));
                Assert.Equal(Md5(zip["S1_C1_L1_001.zip"]), metaData.Channel1DataMd5);
                Assert.Equal(Md5(zip["S1_C1_L2_001.zip"]), metaData.Channel2DataMd5);
                Assert.Equal(Md5(zip["S1_C1_L3_001.zip"]), metaData.Channel3DataMd5);

                using (var stream = new MemoryStream())
                {
                    zip["S1_C1_L2_001.zip"].Extract(stream);
                    // Extract leaves the stream at its end, so it is rewound before ZipFile.Read
                    // parses it.
                    stream.Seek(0, SeekOrigin.Begin);
                    using (ZipFile data = ZipFile.Read(stream))
                    {
                        // The raw events, and channel 2's waveforms for each pass and trigger channel.
                        Assert.Equal(12, data.Count);
                        // 12 entries are 3 raw files, one per pass, plus 9 waveforms of channel 2
                        // (3 passes times 3 trigger channels), so each channel archive carries
                        // every pass's raw file.
                        Assert.Equal(3, data.EntryFileNames.Count(n => n.EndsWith("_Raw.bin")));
                        Assert.Equal(9, data.EntryFileNames.Count(n => n.EndsWith("_CH2_Waveforms.csv")));
                    }
                }
            }
        }

        [Fact]
        public void SinglePhaseExportPacksOneArchive()
        {
            Worker worker;
            MetaData metaData = Export("Single Phase", 1, out worker);
            using (ZipFile zip = ZipFile.Read(worker.SavedFile.FullName))
            {
                Assert.Equal(new[] { "S1_C1_001.xml", "S1_C1_L1_001.zip" }, zip.EntryFileNames.OrderBy(n => n));
                Assert.Equal(Md5(zip["S1_C1_L1_001.zip"]), metaData.Channel1DataMd5);
                // With one channel, the second channel's checksum reads back as an empty string.
                Assert.Equal("", metaData.Channel2DataMd5);
            }
        }
    }
}
