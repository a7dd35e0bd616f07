/*
 * Checks the shipped configuration and the code that edits or reads it: the lists and tooltips
 * start-up relies on, how user voltages are merged and sorted, which changes
 * UserAddedConfig.EndEdit reports, how filter files give their coefficients, and what each log
 * level writes. Every test begins from its own TestConfig.Load, so changes made in one test do not
 * reach another.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using CableDataCollector;
using CableDataCollector.ConfigurationObjects;
using Xunit;

namespace CableDataCollector.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void ShippedConfigReadsAsStartUpNeedsIt()
        {
            Config config = TestConfig.Load();

            Assert.NotEqual(0, config.DefaultReadTimeout);
            Assert.NotEqual(0, config.DefaultWriteTimeout);
            Assert.Equal(new[] { "Single Phase", "Three Phase", "Belted Cable" }, config.PhaseTypes);
            // The views insert new entries at Count - 1, which only keeps the list whole while
            // "Other..." is the last entry.
            Assert.All(new[] { config.Phases, config.Voltages }, list => Assert.Equal("Other...", list.Last()));
            Assert.Equal("Other...", config.CableTypes.Last().Name);
            Assert.Contains(config.CableTypes, cableType => cableType.Name == "Mixture");
            // Every phase entry except the closing "Other..." must name exactly three
            // comma-separated phases.
            Assert.All(config.Phases.Take(config.Phases.Count - 1), phases => Assert.Equal(3, phases.Split(',').Length));
            Assert.Empty(config.UserAddedConfig.Voltages);
            Assert.Empty(config.UserAddedConfig.CableTypes);
            Assert.Empty(config.UserAddedConfig.PhaseNames);
            // Both sides are sorted by name, so the map may list its fields in any order but must
            // cover every DataImportObject property exactly once.
            Assert.Equal(typeof(DataImportObject).GetProperties().Select(p => p.Name).OrderBy(n => n),
                config.DataImportFieldMap.Select(m => m.Variable).OrderBy(n => n));

            // Every tooltip the main view shows must be found, or its getter throws.
            foreach (var property in typeof(UserSettings).GetProperties().Where(p => p.Name.StartsWith("Tool") && p.Name != "ToolTips"))
            {
                Assert.False(string.IsNullOrEmpty((string)property.GetValue(config.Settings)), property.Name);
            }
        }

        [Fact]
        public void UserVoltagesGoBeforeOtherAndAreSorted()
        {
            Config config = TestConfig.Load();
            config.UserAddedConfig.Voltages.AddRange(new[] { "15.0kV", "3.3kV" });

            // As Main.ReadUserCustomConfig merges them.
            foreach (string voltage in config.UserAddedConfig.Voltages)
            {
                // Inserting at Count - 1 puts each user voltage just before "Other...", as the
                // voltage dialog handler does.
                config.Voltages.Insert(config.Voltages.Count - 1, voltage);
            }
            config.UserAddedConfig.SortVoltageList(config.Voltages);

            // The order is numeric, not textual: as text "11.0kV" would come before "3.3kV", but
            // here 3.3 < 6.6 < 11.0 < 15.0.
            Assert.Equal(new[] { "0.4kV", "3.3kV", "6.6kV", "11.0kV", "15.0kV", "20.0kV", "33.0kV", "Other..." }, config.Voltages);

            // A voltage that stands after Other is sorted in, and Other still goes last.
            var voltages = new List<string> { "11.0kV", "Other...", "6.6kV" };
            config.UserAddedConfig.SortVoltageList(voltages);
            Assert.Equal(new[] { "6.6kV", "11.0kV", "Other..." }, voltages);
        }

        [Fact]
        public void EndEditReportsOnlyGrowth()
        {
            Config config = TestConfig.Load();
            UserAddedConfig userConfig = config.UserAddedConfig;
            var changed = new List<string>();
            userConfig.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            // With nothing added since loading, EndEdit must raise no PropertyChanged.
            userConfig.EndEdit();
            Assert.Empty(changed);

            userConfig.CableTypes.Add(new CableType { Name = "Aluminium" });
            userConfig.PhaseNames.Add("X,Y,Z");
            userConfig.EndEdit();
            // Names come once per grown list, CableTypes before PhaseNames.
            Assert.Equal(new[] { "CableTypes", "PhaseNames" }, changed);
            Assert.True(userConfig.IsChanged);

            changed.Clear();
            userConfig.PhaseNames.Clear();
            // A list that shrinks raises nothing.
            userConfig.EndEdit();
            Assert.Empty(changed);

            userConfig.PhaseNames.Add("X,Y,Z");
            userConfig.EndEdit();
            // Adding one entry after the clear counts as growth again, so the count compared
            // against follows the list down as well as up.
            Assert.Equal(new[] { "PhaseNames" }, changed);
        }

        [Fact]
        public void ShippedFiltersGiveTheirCoefficientsToBothReaders()
        {
            Config config = TestConfig.Load();
            var run = new RunData(config);
            string[] filters = Directory.GetFiles(TestConfig.ApplicationFile("Filters"), "*.coe");

            Assert.Contains(filters, f => Path.GetFileName(f).ToLower().Contains("allpass"));
            Assert.Contains(filters, f => Path.GetFileName(f).Contains("500KHz"));
            Assert.Contains(filters, f => Path.GetFileName(f).Contains("1.8MHz"));
            foreach (string filter in filters)
            {
                string[] lines = File.ReadAllLines(filter);
                // The tap count is the text after ':' on the one line holding the tag; the tag is
                // lower case, so the line is lowered before matching.
                int taps = int.Parse(lines.Single(l => l.ToLower().Contains(InstrumentConstants.NumberOfTapsTag)).Split(':')[1]);
                // The coefficients are the taps lines that follow the coefdata tag line.
                short[] coefficients = lines.SkipWhile(l => !l.ToLower().Contains(InstrumentConstants.CoefDataTag)).Skip(1).Take(taps).Select(short.Parse).ToArray();

                Assert.InRange(taps, 1, 112);
                // GetCoeffsFromFilterFile must return the same values, joined by commas.
                Assert.Equal(string.Join(",", coefficients), run.GetCoeffsFromFilterFile(filter, config.SampleRate));
            }
        }

        [Fact]
        public void LogWritesAtBasicWithoutDetailAndNothingAtNone()
        {
            Config config = TestConfig.Load();
            config.Settings.LogLevel = (int)Constants.LogLevelValues.Basic;
            new Log(config).AddEntry("capture started", "port detail");

            // LogFileName is built with backslashes, so they become the host's separator before
            // the file is read.
            string written = File.ReadAllText(config.LogFileName.Replace('\\', Path.DirectorySeparatorChar));
            Assert.Contains("capture started", written);
            Assert.DoesNotContain("port detail", written);

            // A new, empty root folder lets the None level be checked by finding no file or folder
            // created at all.
            config.RootFolder = TestConfig.NewFolder();
            config.Settings.LogLevel = (int)Constants.LogLevelValues.None;
            new Log(config).AddEntry("capture started");
            Assert.Empty(Directory.GetFileSystemEntries(config.RootFolder));
        }
    }
}
