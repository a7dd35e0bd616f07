using System;
using System.IO;
using System.Xml.Serialization;
using CableDataCollector;

namespace CableDataCollector.Tests
{
    /// <summary>
    /// The shipped Config.xml, read as Main.ReadConfig reads it, with its root folder in a new
    /// temporary folder and default user settings.
    /// </summary>
    internal static class TestConfig
    {
        public static Config Load()
        {
            using (var reader = new StreamReader(TestConfig.ApplicationFile(Constants.CONFIG_FILENAME)))
            {
                var config = (Config)new XmlSerializer(typeof(Config)).Deserialize(reader);
                config.RootFolder = NewFolder();
                config.Settings = new UserSettings();
                config.Settings.SetDefaults(config);
                config.SampleRate = "40MHz";
                return config;
            }
        }

        /// <summary>
        /// A file of the program's output folder, where Utils.GetApplicationFile looks (the test
        /// host's base folder has no trailing separator, so the path is combined here).
        /// </summary>
        public static string ApplicationFile(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "cdc-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string Filter(string namePart)
        {
            return Directory.GetFiles(TestConfig.ApplicationFile("Filters"), "*" + namePart + "*.coe")[0];
        }
    }
}
