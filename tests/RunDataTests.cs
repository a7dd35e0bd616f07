/*
 * Tests RunData's handling of an imported CSV of site details, its validation rules and how it
 * plans the next capture number and file name. Import files are written by ImportFile under the
 * sixteen-column header. Single-customer imports fill every field at once, while multi-customer
 * imports wait until Customer is set. Validation reads the config's phase type at call time, and
 * capture numbering scans the run folder for existing archives.
 */
using System.IO;
using System.Linq;
using CableDataCollector;
using Xunit;

namespace CableDataCollector.Tests
{
    public class RunDataTests
    {
        /// <summary>
        /// Sixteen columns, in the order each test row supplies its values.
        /// </summary>
        private const string Header = "Customer,Licence Area,Primary Substation,Feeder Name,Feeder Number,RFCT Type,Substation ID,Location,Witness/Facility,Cable Length,Cable Type,Circuit ID,Remote End,Remote End ID,Voltage,Job Number";

        /// <summary>
        /// Writes the header and the given rows to a new temporary folder, so tests never share an
        /// import file.
        /// </summary>
        private static string ImportFile(params string[] rows)
        {
            string file = Path.Combine(TestConfig.NewFolder(), "import.csv");
            File.WriteAllLines(file, new[] { Header }.Concat(rows));
            return file;
        }

        [Fact]
        public void ImportOfOneCustomerFillsEveryField()
        {
            Config config = TestConfig.Load();
            var run = new RunData(config);

            run.Importer.GetImportDataFromFile(ImportFile("Acme,North,Primary A,Feeder 1,F01,Split Core,S1,Yard,Bob,120,XLPE,C1,Remote B,RB1,11.0kV,J100"));

            Assert.Equal("Acme", run.Customer);
            Assert.Equal("North", run.LicenceArea);
            Assert.Equal("Primary A", run.PrimarySubstation);
            Assert.Equal("Feeder 1", run.FeederName);
            Assert.Equal("F01", run.FeederNumber);
            Assert.Equal("Split Core", run.RfctType);
            Assert.Equal("S1", run.SubstationID);
            Assert.Equal("Yard", run.Location);
            Assert.Equal("Bob", run.WitnessFacilityName);
            Assert.Equal("120", run.CableLength);
            // The cable type text is resolved to the matching object in the config's list, not a
            // new copy.
            Assert.Same(config.CableTypes.Find(c => c.Name == "XLPE"), run.CableType);
            Assert.Equal("C1", run.CircuitID);
            Assert.Equal("Remote B", run.RemoteEnd);
            Assert.Equal("RB1", run.RemoteEndId);
            Assert.Equal("11.0kV", run.Voltage);
            Assert.Equal("J100", run.JobNumber);
        }

        [Fact]
        public void ImportOfTwoCustomersWaitsForTheChoice()
        {
            var run = new RunData(TestConfig.Load());

            run.Importer.GetImportDataFromFile(ImportFile(
                "Acme,North,Primary A,Feeder 1,F01,Split Core,S1,Yard,Bob,120,XLPE,C1,Remote B,RB1,11.0kV,J100",
                "Beta,South,Primary Z,Feeder 9,F09,Solid Core,S9,Depot,Ann,80,PILC,C9,Remote Y,RY9,33.0kV,J900"));

            // With more than one customer the field shows a prompt, the customers are listed, and
            // other fields stay unset, so CircuitID is still null.
            Assert.Equal("<Please select a value>", run.Customer);
            Assert.Equal(new[] { "Acme", "Beta" }, run.Importer.Customers);
            Assert.Null(run.CircuitID);

            // Choosing a customer fills the fields from that customer's row, including the cable
            // type looked up by name.
            run.Customer = "Beta";

            Assert.Equal("Primary Z", run.PrimarySubstation);
            Assert.Equal("C9", run.CircuitID);
            Assert.Equal("Remote Y", run.RemoteEnd);
            Assert.Equal("PILC", run.CableType.Name);
            Assert.Equal("J900", run.JobNumber);
        }

        [Fact]
        public void ValidateNeedsNotesForAMixtureAndThreePhasesOnThreePhase()
        {
            Config config = TestConfig.Load();
            // The phase type is changed on the config after the run is built, and Validate reads
            // it at call time.
            var run = new RunData(config) { Ch1Phase = "L1" };
            config.PhaseType = "Single Phase";
            run.CableType = config.CableTypes.Find(c => c.Name == "Mixture");

            // A Mixture cable type fails until Notes is filled in.
            Assert.False(run.Validate());
            Assert.Contains("Mixture", run.Error);
            run.Notes = "Part XLPE, part PILC";
            Assert.True(run.Validate());

            config.PhaseType = "Three Phase";
            run.Ch2Phase = "L2";
            // On three phase, leaving Ch3Phase unset fails validation.
            Assert.False(run.Validate());
            Assert.Contains("No phase selected", run.Error);
            run.Ch3Phase = "L3";
            Assert.True(run.Validate());
        }

        [Fact]
        public void PlannedCaptureNumberGoesOnFromTheHighestZip()
        {
            var run = new RunData(TestConfig.Load()) { JobNumber = "J1", SubstationID = "S1" };
            // Without a circuit ID the number is still 001 but there is no file name yet.
            Assert.Equal("001", run.CaptureNumber);
            Assert.Equal("", run.FileName);

            run.CircuitID = "C1";
            Assert.Equal("001", run.CaptureNumber);

            // The run folder is the directory of the planned file, where existing archives are
            // counted.
            DirectoryInfo runFolder = new FileInfo(run.FileName).Directory;
            runFolder.Create();
            // S1_C2_009 belongs to another circuit and is ignored; the highest for S1_C1 is 004,
            // so the next is 005 even though 002 and 003 are absent.
            foreach (string zip in new[] { "S1_C1_001.zip", "S1_C1_004.zip", "S1_C2_009.zip" })
            {
                File.WriteAllText(Path.Combine(runFolder.FullName, zip), "");
            }
            // Scans the folder again now that the archives exist.
            run.RefreshPlannedCaptureNumberAndFileName();

            Assert.Equal("005", run.CaptureNumber);
            Assert.Equal("S1_C1_005.zip", new FileInfo(run.FileName).Name);
        }
    }
}
