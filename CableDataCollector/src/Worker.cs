using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using Ionic.Zip;

namespace CableDataCollector
{
    /// <summary>
    /// The capture session behind the main window. It runs the InstrumentReader on the
    /// BackgroundWorker's thread, holds the state the reader reads and writes, and packs the
    /// finished capture into its zip.
    /// </summary>
    public class Worker
    {
        private static readonly string[] PassNames = { "Unfiltered", "Filter1", "Filter2" };

        private Config mConfig;
        private BackgroundWorker mBackgroundWorker;
        private RunData mRun;
        private InstrumentReader mReader;

        /// <summary>
        /// The finished capture as the graph window draws it from file: each channel's Unfiltered
        /// waveforms recorded with that channel as trigger, and its phase/amplitude pairs.
        /// </summary>
        public static List<short[]> _channel1WaveList = new List<short[]>();
        public static List<short[]> _channel2WaveList = new List<short[]>();
        public static List<short[]> _channel3WaveList = new List<short[]>();
        public static List<double[]> _channel1PhaseAndAmplituseData = new List<double[]>();
        public static List<double[]> _channel2PhaseAndAmplituseData = new List<double[]>();
        public static List<double[]> _channel3PhaseAndAmplituseData = new List<double[]>();

        public uint eventsCounter;
        public uint[] waveformCounter = new uint[3];

        /// <summary>
        /// The capture's files, planned by PlanCaptureFiles. Each waveform list holds one name a
        /// channel; the reader inserts the trigger channel after the pass name.
        /// </summary>
        public string mUnfilteredRawDataFileName;
        public string mFilter1RawDataFileName;
        public string mFilter2RawDataFileName;
        public string[] UnfilteredWaveformFileNameList;
        public string[] Filter1WaveformFileNameList;
        public string[] Filter2WaveformFileNameList;

        public event EventHandler<ShowGraphButtonEventArgs> ShowGraphButton;

        public Worker(Config currentConfig, BackgroundWorker backgroundWorker, RunData runData)
        {
            mConfig = currentConfig;
            mBackgroundWorker = backgroundWorker;
            mRun = runData;
            Log = new Log(currentConfig);
        }

        public Log Log { get; private set; }

        public Constants.WorkerStatusValues OverallStatus { get; set; }

        public string ErrorMessage { get; set; }

        public FileInfo SavedFile { get; private set; }

        public bool IsCancelled
        {
            get { return mBackgroundWorker.CancellationPending; }
        }

        /// <summary>
        /// Created on first use, so that the serial port worker and the Python wrapper are made
        /// only when a job talks to the instrument.
        /// </summary>
        private InstrumentReader Reader
        {
            get
            {
                if (mReader == null)
                {
                    mReader = new InstrumentReader(this, mConfig, mRun);
                    mReader.ShowGraphButton += (sender, e) => ShowGraphButton?.Invoke(this, e);
                }

                return mReader;
            }
        }

        public void ReportProgress(int percent)
        {
            mBackgroundWorker.ReportProgress(percent);
        }

        public void ReportProgress(int percent, string text)
        {
            mBackgroundWorker.ReportProgress(percent, text);
        }

        public bool CheckDefaultPort()
        {
            return Reader.CheckDefaultPort();
        }

        public string FindPort()
        {
            return Reader.FindPort();
        }

        public bool GetInstrumentAssetData()
        {
            return Reader.GetAssetDataFromInstrument();
        }

        public void ClearGraphData()
        {
            Reader.ClearGraphData();
            foreach (var list in new[] { _channel1WaveList, _channel2WaveList, _channel3WaveList })
            {
                list.Clear();
            }

            foreach (var list in new[] { _channel1PhaseAndAmplituseData, _channel2PhaseAndAmplituseData, _channel3PhaseAndAmplituseData })
            {
                list.Clear();
            }
        }

        /// <summary>
        /// Runs one capture on the background thread, then keeps its data for the graph window.
        /// </summary>
        public void Start()
        {
            OverallStatus = Constants.WorkerStatusValues.None;
            ErrorMessage = string.Empty;
            PlanCaptureFiles();
            Reader.Capture();

            _channel1WaveList = ReadWaveforms(UnfilteredWaveformFileNameList[0].Replace("Unfiltered", "Unfiltered_TCH1"));
            _channel2WaveList = ReadWaveforms(UnfilteredWaveformFileNameList[1].Replace("Unfiltered", "Unfiltered_TCH2"));
            _channel3WaveList = ReadWaveforms(UnfilteredWaveformFileNameList[2].Replace("Unfiltered", "Unfiltered_TCH3"));
            _channel1PhaseAndAmplituseData = new List<double[]>(InstrumentReader._channel1PhaseAndAmplituseData);
            _channel2PhaseAndAmplituseData = new List<double[]>(InstrumentReader._channel2PhaseAndAmplituseData);
            _channel3PhaseAndAmplituseData = new List<double[]>(InstrumentReader._channel3PhaseAndAmplituseData);
        }

        /// <summary>
        /// Names the capture's raw and waveform files in the folder RunData plans for the
        /// individual files (WorkingFolder\CaptureDateFolderName), and makes that folder.
        /// </summary>
        public void PlanCaptureFiles()
        {
            mRun.RefreshIndividualFileName();
            DirectoryInfo folder = new FileInfo(mRun.IndividualFileName).Directory;
            folder.Create();

            string[] raw = PassNames.Select(pass => Path.Combine(folder.FullName, pass + "_Raw.bin")).ToArray();
            string[][] waveforms = PassNames.Select(pass => Enumerable.Range(1, 3)
                .Select(channel => Path.Combine(folder.FullName, string.Format(CultureInfo.InvariantCulture, "{0}_CH{1}_Waveforms.csv", pass, channel)))
                .ToArray()).ToArray();

            mUnfilteredRawDataFileName = raw[0];
            mFilter1RawDataFileName = raw[1];
            mFilter2RawDataFileName = raw[2];
            UnfilteredWaveformFileNameList = waveforms[0];
            Filter1WaveformFileNameList = waveforms[1];
            Filter2WaveformFileNameList = waveforms[2];
        }

        /// <summary>
        /// One waveform a line: the three header values, then the samples.
        /// </summary>
        private static List<short[]> ReadWaveforms(string fileName)
        {
            if (!File.Exists(fileName))
            {
                return new List<short[]>();
            }

            return File.ReadLines(fileName)
                .Select(line => Array.ConvertAll(line.Split(','), value => unchecked((short)int.Parse(value, CultureInfo.CurrentCulture))))
                .ToList();
        }

        /// <summary>
        /// Packs what the capture wrote into RunData.FileName: one data archive for each channel in
        /// use, named after its phase and holding the raw event files and that channel's waveform
        /// files, and the metadata, which carries each archive's checksum.
        /// </summary>
        public void Export()
        {
            int numberOfChannels = mConfig.PhaseType.Equals("Three Phase") ? 3 : 1;
            string[] phases = { mRun.Ch1Phase, mRun.Ch2Phase, mRun.Ch3Phase };
            string[][] waveforms = { UnfilteredWaveformFileNameList, Filter1WaveformFileNameList, Filter2WaveformFileNameList };
            string[] raw = { mUnfilteredRawDataFileName, mFilter1RawDataFileName, mFilter2RawDataFileName };
            FileInfo captureFile = new FileInfo(mRun.FileName);
            DirectoryInfo folder = new FileInfo(mRun.IndividualFileName).Directory;
            List<string> archives = new List<string>();

            mRun.DatafileMd5Sums.Clear();
            for (int channel = 0; channel < numberOfChannels; channel++)
            {
                string archive = mRun.IndividualFileName.Replace("PHASE", phases[channel]);
                using (ZipFile zip = new ZipFile())
                {
                    List<string> files = new List<string>(raw);
                    for (int pass = 0; pass < PassNames.Length; pass++)
                    {
                        for (int trigger = 1; trigger <= numberOfChannels; trigger++)
                        {
                            files.Add(waveforms[pass][channel].Replace(PassNames[pass], PassNames[pass] + "_TCH" + trigger));
                        }
                    }

                    foreach (string file in files.Where(File.Exists))
                    {
                        zip.AddFile(file, string.Empty);
                    }

                    zip.Save(archive);
                }

                using (MD5 md5 = MD5.Create())
                {
                    mRun.DatafileMd5Sums.Add(Convert.ToBase64String(md5.ComputeHash(File.ReadAllBytes(archive))));
                }

                archives.Add(archive);
            }

            string metadataFile = Path.Combine(folder.FullName, Path.ChangeExtension(captureFile.Name, ".xml"));
            mRun.ExportToXMLFile(metadataFile);

            captureFile.Directory.Create();
            using (ZipFile zip = new ZipFile())
            {
                zip.AddFile(metadataFile, string.Empty);
                zip.AddFiles(archives, string.Empty);
                zip.Save(captureFile.FullName);
            }

            SavedFile = captureFile;
        }

        /// <summary>
        /// Flashes the newest firmware archive in the program's Updates folder when it is newer
        /// than the instrument's firmware. The version is the last '_' field of the archive's
        /// name, so Update_2.6.zip holds version 2.6.
        /// </summary>
        public void CheckForUpdates()
        {
            DirectoryInfo updates = new DirectoryInfo(Utils.GetApplicationFolder() + Constants.UPDATE_IMAGES_FOLDER);
            if (!updates.Exists)
            {
                return;
            }

            Version newest = new Version(mRun.MicroCodeVersion);
            FileInfo update = null;
            foreach (FileInfo file in updates.GetFiles("*.zip"))
            {
                Version version;
                if (Version.TryParse(Path.GetFileNameWithoutExtension(file.Name).Split('_').Last(), out version) && version > newest)
                {
                    newest = version;
                    update = file;
                }
            }

            if (update != null)
            {
                new InstrumentUpdate(mRun, this, update) { Owner = Application.Current.MainWindow }.ShowDialog();
            }
        }
    }
}
