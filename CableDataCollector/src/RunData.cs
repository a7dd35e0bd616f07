/*
 * Holds the job details, hardware identity and calibration values for one capture run, exposes
 * them to a bound UI through change notifications and per-property validation, and writes them out
 * as an XML metadata file. Setting SubstationID, JobNumber or CircuitID recomputes the planned zip
 * path by scanning today's run folder for existing captures, and the capture number is then read
 * back from that path. Several setters also forward the chosen value to the DataImporter built in
 * the constructor. Validate and the IDataErrorInfo indexer share one error dictionary, so an error
 * from either one makes Validate return false.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using CableDataCollector.ConfigurationObjects;
using ExtendedCapture;

namespace CableDataCollector
{
    /// <summary>
    /// Implements IDataErrorInfo so a binding asks GetResult about each property name, and
    /// INotifyPropertyChanged so the UI tracks the notifying setters below.
    /// </summary>
    public class RunData : IDataErrorInfo, INotifyPropertyChanged
    {
        /// <summary>
        /// Set true at the start of Validate and cleared only when Validate finds no errors, so a
        /// failed validation leaves it true.
        /// </summary>
        private bool mIsValidating;
        /// <summary>
        /// Maps a property or rule name to one message; AddError keeps at most one entry per key.
        /// </summary>
        private Dictionary<string, string> mErrorMessages;
        /// <summary>
        /// Full path of the next capture zip, or empty when the job, substation or circuit is
        /// missing; mCaptureNumber holds the three characters after its last underscore.
        /// </summary>
        private string mFileName;
        /// <summary>
        /// Set only by RefreshIndividualFileName.
        /// </summary>
        private string mIndividualFileName;
        private string mCaptureNumber;
        /// <summary>
        /// Volatile, so a value written on one thread is seen by another without locking;
        /// AnyStageSkipped is exported as StageSkipped.
        /// </summary>
        public volatile bool SkipCurrentStageFlag;
        public volatile bool AnyStageSkipped;

        #region Properties

        #region Private Variables

        private string _location;
        /// <summary>
        /// Default captions for the export fields; the matching Label properties below can replace
        /// them.
        /// </summary>
        private string _customerLabel = "Customer";
        private string _locationLabel = "Location";
        private string _subIdLabel = "Substation ID";
        private string _circuitIdLabel = "Circuit ID";
        private string _primarySubstationLabel = "Primary Substation";
        private string _licenceAreaLabel = "Licence Area";
        private string _feederNameLabel = "Feeder Name";
        private string _feederNumberLabel = "Feeder Number";
        private string _rfctTypeLabel = "RFCT Type";
        private string _remoteEndIdLabel = "Remote End ID";
        /// <summary>
        /// Created in the constructor, so Validate and the export can read CableType.Name before
        /// any type is chosen.
        /// </summary>
        CableType _cableType;
        private string _cableLength;
        private string _remoteEnd;
        private string _voltage;
        private string _switchPosition;
        private string _customer;
        private string _notes;
        private string _witnessFacilityName;
        private string _licenceArea;
        private string _primarySubstation;
        private string _feederName;
        private string _feederNumber;
        private string _rfctType;
        private string _cdcVersion;
        private string _remoteEndId;
        private string mSubstationID;
        private string mEngineerName;
        private string mJobNumber;
        private string mCircuitID;
        #endregion

        #region Custom
        public DataImporter Importer { get; set; }

        public bool IsValidating
        {
            get { return mIsValidating; }
            set
            {
                if (value != mIsValidating)
                {
                    mIsValidating = value;
                    NotifyPropertyChanged("IsValidating");
                }
            }
        }

        public bool ValuesImported { get; set; }

        public RunData(Config currentConfig)
        {
            CurrentConfiguration = currentConfig;
            // Later non-empty engineer names set in the configuration are copied here by the
            // handler below.
            CurrentConfiguration.PropertyChanged += CurrentConfiguration_PropertyChanged;
            EngineerName = CurrentConfiguration.EngineerName;
            mErrorMessages = new Dictionary<string, string>();
           
            // Importer must exist before any setter that forwards to it runs (RemoteEnd, Customer,
            // PrimarySubstation, FeederName, CircuitID); EngineerName, set above, does not use it.
            Importer = new DataImporter(currentConfig.DataImportFieldMap, this);

            // Created here so the export can read ExtendedCaptureRequired without a null check.
            CaptureResult = new ExtendedCaptureResultItem();

            _cableType = new CableType();
        }

        /// <summary>
        /// Checks two cross-field rules, then returns true only when the shared error dictionary is
        /// empty, and that includes messages that GetResult added for single properties.
        /// </summary>
        public bool Validate()
        {
            IsValidating = true;

            // Only a cable type named exactly "Mixture" makes Notes required; any other type
            // removes the Notes entry, even one that GetResult added for empty notes.
            if (CableType.Name == "Mixture")
            {
                if (string.IsNullOrEmpty(Notes))
                {
                    AddError("Notes", "Mixture CableType Selected, please enter further cable information in the notes field.");
                }
                else
                {
                    AddError("Notes", null);
                }
            }
            else
            {
                AddError("Notes", null);
            }

            // Only the exact string "Three Phase" needs three channels, and any other phase type
            // checks channel 1 alone. Only null counts as missing, so an empty string passes, and
            // Ch4Phase is never checked.
            if (CurrentConfiguration.PhaseType == "Three Phase")
            {
                if (Ch1Phase == null
                    || Ch2Phase == null
                    || Ch3Phase == null)
                {
                    AddError("Channel Config", "No phase selected for one or more channels");
                }
                else
                {
                    AddError("Channel Config", null);
                }
            }
            else
            {

                if (Ch1Phase == null)
                {
                    AddError("Channel Config", "No phase selected for one or more channels");
                }
                else
                {
                    AddError("Channel Config", null);
                }

            }


            // IsValidating stays true on this early return.
            if (mErrorMessages.Count > 0) return false;
            IsValidating = false;
            return true;
        }

        public ExtendedCaptureResultItem CaptureResult { get; set; }

        public Config CurrentConfiguration { get; set; }

        #endregion

        #region Job Details

        public string Location
        {
            get { return _location; }
            set
            {
                _location = value;
                NotifyPropertyChanged("Location");
            }
        }

        public CableType CableType
        {
            get { return _cableType; }
            set
            {
                _cableType = value;
                NotifyPropertyChanged("CableType");
            }
        }

        public string CableLength
        {
            get { return _cableLength; }
            set
            {
                _cableLength = value;
                NotifyPropertyChanged("CableLength");
            }
        }

        public string RemoteEnd
        {
            get { return _remoteEnd; }
            set
            {
                _remoteEnd = value;
                NotifyPropertyChanged("RemoteEnd");
                // Keeps the importer's selection in step with the value chosen in the UI.
                Importer.SelectedRemoteEnd = _remoteEnd;
            }
        }

        public string Voltage
        {
            get { return _voltage; }
            set
            {
                // A value not in the configured list is ignored with no notification, so the
                // previous voltage stays.
                if (CurrentConfiguration.Voltages.Contains(value))
                {
                    _voltage = value;
                    NotifyPropertyChanged("Voltage");
                }
            }
        }

        public string SwitchPosition
        {
            get { return _switchPosition; }
            set
            {
                _switchPosition = value;
                NotifyPropertyChanged("SwitchPosition");
            }
        }

        public string Customer
        {
            get { return _customer; }
            set
            {
                _customer = value;
                NotifyPropertyChanged("Customer");
                Importer.SelectedCustomer = _customer;
            }
        }

        public string Notes
        {
            get { return _notes; }
            set
            {
                _notes = value;
                NotifyPropertyChanged("Notes");
            }
        }

        public string WitnessFacilityName
        {
            get { return _witnessFacilityName; }
            set
            {
                _witnessFacilityName = value;
                NotifyPropertyChanged("WitnessFacilityName");
            }
        }

        public DateTime CaptureDate { get; set; }
        public DateTime CaptureEndDate { get; set; }

        /// <summary>
        /// Formats CaptureDate as yyyyMMdd-HHmmss; RefreshIndividualFileName uses it, so
        /// CaptureDate must be set before that call.
        /// </summary>
        public string CaptureDateFolderName
        {
            get { return string.Format(CultureInfo.CurrentCulture, "{0:yyyyMMdd-HHmmss}", CaptureDate); }
        }

        public string LicenceArea
        {
            get { return _licenceArea; }
            set
            {
                _licenceArea = value;
                NotifyPropertyChanged("LicenceArea");
            }
        }

        public string PrimarySubstation
        {
            get { return _primarySubstation; }
            set
            {
                _primarySubstation = value;
                NotifyPropertyChanged("PrimarySubstation");
                Importer.SelectedSubstation = _primarySubstation;

            }
        }

        public string FeederName
        {
            get { return _feederName; }
            set
            {
                _feederName = value;
                NotifyPropertyChanged("FeederName");
                Importer.SelectedFeeder = _feederName;
            }
        }

        public string FeederNumber
        {
            get { return _feederNumber; }
            set
            {
                _feederNumber = value;
                NotifyPropertyChanged("FeederNumber");
            }
        }

        public string RfctType
        {
            get { return _rfctType; }
            set
            {
                // Same rule as Voltage: values missing from the configured RFCT types are dropped
                // silently.
                if (CurrentConfiguration.RfctTypes.Contains(value))
                {
                    _rfctType = value;
                    NotifyPropertyChanged("RfctType");
                }
            }
        }

        public string CdcVersion
        {
            get { return _cdcVersion; }
            set
            {
                _cdcVersion = value;
                NotifyPropertyChanged("CdcVersion");
            }
        }

        public string RemoteEndId
        {
            get { return _remoteEndId; }
            set
            {
                _remoteEndId = value;
                NotifyPropertyChanged("RemoteEndId");
            }
        }

        /// <summary>
        /// One entry per channel, 1 to 3, written as Ch1RFCTconnected to Ch3RFCTconnected.
        /// </summary>
        public bool[] RfctConnected = new bool[3];

        public string SampleRate { get; set; }

        public List<string> PhaseName { get; set; }
        public string Ch1Phase { get; set; }
        public string Ch2Phase { get; set; }
        public string Ch3Phase { get; set; }
        public string Ch4Phase { get; set; }

        public uint[] WaveformCounter = new uint[3];
        public uint EventsCounter { get; set; }
        /// <summary>
        /// The export writes these only when there are exactly one or three entries, taken in
        /// channel order.
        /// </summary>
        public List<string> DatafileMd5Sums = new List<string>();
        #endregion

        #region Export Details

        public string CustomerLabel
        {
            get { return _customerLabel; }
            set
            {
                _customerLabel = value;
                NotifyPropertyChanged("CustomerLabel");
            }
        }

        public string LocationLabel
        {
            get { return _locationLabel; }
            set
            {
                _locationLabel = value;
                NotifyPropertyChanged("LocationLabel");
            }
        }

        public string SubIdLabel
        {
            get { return _subIdLabel; }
            set
            {
                _subIdLabel = value;
                NotifyPropertyChanged("SubIdLabel");
            }
        }

        public string CircuitIdLabel
        {
            get { return _circuitIdLabel; }
            set
            {
                _circuitIdLabel = value;
                NotifyPropertyChanged("CircuitIdLabel");
            }
        }

        public string PrimarySubstationLabel
        {
            get { return _primarySubstationLabel; }
            set
            {
                _primarySubstationLabel = value;
                NotifyPropertyChanged("PrimarySubstationLabel");
            }
        }

        public string LicenceAreaLabel
        {
            get { return _licenceAreaLabel; }
            set
            {
                _licenceAreaLabel = value;
                NotifyPropertyChanged("LicenceAreaLabel");
            }
        }

        public string FeederNameLabel
        {
            get { return _feederNameLabel; }
            set
            {
                _feederNameLabel = value;
                NotifyPropertyChanged("FeederNameLabel");
            }
        }

        public string FeederNumberLabel
        {
            get { return _feederNumberLabel; }
            set
            {
                _feederNumberLabel = value;
                NotifyPropertyChanged("FeederNumberLabel");
            }
        }

        public string RfctTypeLabel
        {
            get { return _rfctTypeLabel; }
            set
            {
                _rfctTypeLabel = value;
                NotifyPropertyChanged("RfctTypeLabel");
            }
        }

        public string RemoteEndIdLabel
        {
            get { return _remoteEndIdLabel; }
            set
            {
                _remoteEndIdLabel = value;
                NotifyPropertyChanged("RemoteEndIdLabel");
            }
        }
        /// <summary>
        /// Six 16-bit words, each written as four hex digits, form a 24-character MicroProcessorID;
        /// Fpgaid gives 16 characters the same way.
        /// </summary>
        public ushort[] MicroId = new ushort[6];
        public ushort[] Fpgaid = new ushort[4];
        public string MicroCodeVersion { get; set; }
        public string FpgaCodeVersion { get; set; }
        /// <summary>
        /// The top bit marks a beta unit and the low 15 bits are the serial number, as decoded in
        /// ExportToXMLFile.
        /// </summary>
        public ushort CaseSerial { get; set; }
        public DateTime CalibrationDate { get; set; }
        /// <summary>
        /// Indexes 0 to 3 match the -12dB, -6dB, 0dB and 6dB elements written by the export, for
        /// this array and the three below.
        /// </summary>
        public ushort[] Ch1Cal = new ushort[4];
        public ushort[] Ch2Cal = new ushort[4];
        public ushort[] Ch3Cal = new ushort[4];
        public ushort[] Ch4Cal = new ushort[4];

        #endregion

        /// <summary>
        /// Copies only non-empty names, so clearing the configured engineer leaves this run's name
        /// as it was.
        /// </summary>
        void CurrentConfiguration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "EngineerName" && !string.IsNullOrEmpty(CurrentConfiguration.EngineerName))
            {
                EngineerName = CurrentConfiguration.EngineerName;
            }
        }

        private ObservableCollection<PhaseList> mPhases;
        /// <summary>
        /// Built once from CurrentConfiguration.Phases on the first read. Later changes to the
        /// configured list are not seen until the setter replaces the collection, and the setter
        /// raises no notification.
        /// </summary>
        public ObservableCollection<PhaseList> Phases
        {
            get
            {
                if (mPhases == null)
                {
                    mPhases = new ObservableCollection<PhaseList>();
                    foreach (string phase in CurrentConfiguration.Phases)
                    {
                        mPhases.Add(new PhaseList(phase));
                    }
                }

                return mPhases;
            }
            set
            {
                if (value != mPhases)
                {
                    mPhases = value;
                }
            }
        }

        /// <summary>
        /// Read from the clock on every access; no change event is raised when the day changes.
        /// </summary>
        public string CurrentDate { get { return string.Format(CultureInfo.CurrentCulture, "{0:dd MMM yyyy}", DateTime.Now); } }

        public string SubstationID
        {
            get { return mSubstationID; }
            set
            {
                // Only a real change triggers the refresh, which scans the disk.
                if (value != mSubstationID)
                {
                    mSubstationID = value;
                    NotifyPropertyChanged("SubstationID");
                    RefreshPlannedCaptureNumberAndFileName();
                }
            }
        }

        public string EngineerName
        {
            get { return mEngineerName; }
            set
            {
                if (value != mEngineerName)
                {
                    mEngineerName = value;
                    NotifyPropertyChanged("EngineerName");
                }
            }
        }

        public string JobNumber
        {
            get { return mJobNumber; }
            set
            {
                if (value != mJobNumber)
                {
                    mJobNumber = value;
                    NotifyPropertyChanged("JobNumber");
                    RefreshPlannedCaptureNumberAndFileName();
                }
            }
        }

        public string CircuitID
        {
            get { return mCircuitID; }
            set
            {
                if (value != mCircuitID)
                {
                    mCircuitID = value;
                    NotifyPropertyChanged("CircuitID");
                    RefreshPlannedCaptureNumberAndFileName();
                    // The importer gets the circuit after the planned file name has been
                    // refreshed.
                    Importer.SelectedCircuit = value;
                }
            }
        }

        /// <summary>
        /// Read-only; RefreshPlannedCaptureNumberAndFileName sets these two.
        /// </summary>
        public string CaptureNumber { get { return mCaptureNumber; } }
        public string FileName { get { return mFileName; } }
        public string IndividualFileName { get { return mIndividualFileName; } }

        /// <summary>
        /// Root\job\date path built from today's clock date, not CaptureDate. The job number is
        /// stripped of invalid characters and must not be null.
        /// </summary>
        string RunFolder { get { return string.Format(CultureInfo.CurrentCulture, @"{0}\{1}\{2:yyyy-MM-dd}", CurrentConfiguration.RootFolder, CleanFileNamePart(JobNumber), DateTime.Now); } }

        /// <summary>
        /// Removes each character that Path reports as invalid in file names or paths, one at a
        /// time; a null part throws on the first Replace.
        /// </summary>
        string CleanFileNamePart(string fileNamePart)
        {
            var cleanedPart = fileNamePart;
            var allInvalidChars = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());

            foreach (var c in allInvalidChars)
            {
                cleanedPart = cleanedPart.Replace(c.ToString(), "");
            }

            return cleanedPart;
        }

        public void RefreshPlannedCaptureNumberAndFileName()
        {
            string newCaptureNumber;
            string newFileName;

            // Without all three identifiers no folder scan is made: the capture number falls back
            // to "001" and the file name to empty.
            if (string.IsNullOrEmpty(JobNumber) || string.IsNullOrEmpty(SubstationID) || string.IsNullOrEmpty(CircuitID))
            {
                newCaptureNumber = "001";
                newFileName = "";
            }
            else
            {
                newFileName = GetNextFileName();
                newCaptureNumber = GetCaptureNumberFromFileName(newFileName);
            }

            // Raises events only on change, so repeated refreshes with the same result stay quiet.
            if (newCaptureNumber != mCaptureNumber)
            {
                mCaptureNumber = newCaptureNumber;
                NotifyPropertyChanged("CaptureNumber");
            }

            if (newFileName != mFileName)
            {
                mFileName = newFileName;
                NotifyPropertyChanged("FileName");
            }
        }

        /// <summary>
        /// Builds a per-phase path from the planned file name by inserting _PHASE before the last
        /// underscore. For example, S1_C2_005.zip becomes S1_C2_PHASE_005.zip under
        /// WorkingFolder\CaptureDateFolderName. It needs a non-empty mFileName that contains an
        /// underscore.
        /// </summary>
        public void RefreshIndividualFileName()
        {
            var FilenamePortion = new FileInfo(mFileName).Name;
            FilenamePortion = FilenamePortion.Insert(FilenamePortion.LastIndexOf("_", StringComparison.CurrentCulture), "_PHASE");
            mIndividualFileName = string.Format(CultureInfo.CurrentCulture, @"{0}\{1}\{2}", CurrentConfiguration.WorkingFolder, CaptureDateFolderName, FilenamePortion);
        }

        /// <summary>
        /// Returns the next free zip path for this substation and circuit inside RunFolder.
        /// </summary>
        public string GetNextFileName()
        {
            // The prefix is cleaned as one string; underscores are valid, so they survive, and
            // only characters inside the IDs are stripped.
            string fileName = CleanFileNamePart(string.Format(CultureInfo.CurrentCulture, "{0}_{1}_", SubstationID, CircuitID));

            var runFolder = new DirectoryInfo(RunFolder);

            int nextFileNumber = 1;
            if (runFolder.Exists)
            {
                List<int> fileNumbers = new List<int>();

                // Matches prefix*.zip and reads each file's number from the three characters after
                // its last underscore. For example, with S1_C2_001.zip and S1_C2_004.zip present
                // the highest is 4 and the next is 5, so gaps are not reused. A match whose tail
                // isn't three digits makes Substring or Convert.ToInt32 throw.
                FileInfo[] files = runFolder.GetFiles(string.Format(CultureInfo.CurrentCulture, "{0}*.zip", fileName));
                if (files.Count() > 0)
                {
                    foreach (var file in files)
                    {
                        var number = GetCaptureNumberFromFileName(file.Name);
                        fileNumbers.Add(Convert.ToInt32(number, CultureInfo.CurrentCulture));
                    }

                    fileNumbers.Sort();
                    nextFileNumber = fileNumbers.Last() + 1;

                }
            }

            // Padded to at least three digits, so 5 becomes 005; past 999 the number takes a
            // fourth digit.
            fileName = fileName + string.Format(CultureInfo.CurrentCulture, "{0:000}", nextFileNumber);

            fileName = fileName + ".zip";
            return string.Format(CultureInfo.CurrentCulture, @"{0}\{1}", RunFolder, fileName);
        }

        /// <summary>
        /// Writes every run field as a child of a Metadata root, replacing any existing file at
        /// exportFileName. It then reloads the file and appends a FileMD5 element holding the
        /// Base64 MD5 of the file as first written.
        /// </summary>
        public void ExportToXMLFile(string exportFileName)
        {
            XmlWriterSettings settings = new XmlWriterSettings
            {
                Indent = true
            };
            // Version of the executing assembly; only Major.Minor.Build is exported.
            Version ver = Assembly.GetExecutingAssembly().GetName().Version;
            // Indexed by each channel's configured AutoGainValue; a value outside 0 to 3 throws
            // IndexOutOfRangeException.
            string[] GainList = { "-12dB", "-6dB", "0dB", "6dB" };

            using (XmlWriter writer = XmlWriter.Create(exportFileName, settings))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("Metadata");

                // The low 15 bits print with four digits. For example, 0x0012 gives "0018", while
                // 0x8005 has the top bit set and gives "0005 (BETA unit)".
                if ((CaseSerial >> 15) == 0)
                {
                    writer.WriteElementString("HardwareSerialNumber", string.Format("{0:d4}", CaseSerial & 0x7fff));
                }
                else
                {
                    writer.WriteElementString("HardwareSerialNumber", string.Format("{0:d4} (BETA unit)", CaseSerial & 0x7fff));
                }
                
                writer.WriteElementString("MicroProcessorID", string.Format("{0:x4}{1:x4}{2:x4}{3:x4}{4:x4}{5:x4}", MicroId[0], MicroId[1], MicroId[2], MicroId[3], MicroId[4], MicroId[5]));
                writer.WriteElementString("FPGAID", string.Format("{0:x4}{1:x4}{2:x4}{3:x4}", Fpgaid[0], Fpgaid[1], Fpgaid[2], Fpgaid[3]));
                
                writer.WriteElementString("FirmwareSoftwareVersion", MicroCodeVersion);
                writer.WriteElementString("FPGACodeVersion", FpgaCodeVersion);
                writer.WriteElementString("SoftwareVersion", string.Format("{0}.{1}.{2}", ver.Major, ver.Minor, ver.Build));
                OperatingSystem os = Environment.OSVersion;
                writer.WriteElementString("WindowsVersion", os.VersionString);
                // In a custom format "/" is the current culture's date separator, so the written
                // separator follows the machine's culture.
                writer.WriteElementString("CalibrationDate", CalibrationDate.Date.ToString("dd/MM/yyyy"));
                writer.WriteElementString("Ch1Cal-12dB", Ch1Cal[0].ToString());
                writer.WriteElementString("Ch1Cal-6dB", Ch1Cal[1].ToString());
                writer.WriteElementString("Ch1Cal0dB", Ch1Cal[2].ToString());
                writer.WriteElementString("Ch1Cal6dB", Ch1Cal[3].ToString());
                writer.WriteElementString("Ch2Cal-12dB", Ch2Cal[0].ToString());
                writer.WriteElementString("Ch2Cal-6dB", Ch2Cal[1].ToString());
                writer.WriteElementString("Ch2Cal0dB", Ch2Cal[2].ToString());
                writer.WriteElementString("Ch2Cal6dB", Ch2Cal[3].ToString());
                writer.WriteElementString("Ch3Cal-12dB", Ch3Cal[0].ToString());
                writer.WriteElementString("Ch3Cal-6dB", Ch3Cal[1].ToString());
                writer.WriteElementString("Ch3Cal0dB", Ch3Cal[2].ToString());
                writer.WriteElementString("Ch3Cal6dB", Ch3Cal[3].ToString());
                writer.WriteElementString("Ch4Cal-12dB", Ch4Cal[0].ToString());
                writer.WriteElementString("Ch4Cal-6dB", Ch4Cal[1].ToString());
                writer.WriteElementString("Ch4Cal0dB", Ch4Cal[2].ToString());
                writer.WriteElementString("Ch4Cal6dB", Ch4Cal[3].ToString());
                // Keeps the text before the first space, so "Three Phase" gives "Three"; a phase
                // type without a space makes Remove throw.
                writer.WriteElementString("PhaseMode",
                    CurrentConfiguration.PhaseType.Remove(CurrentConfiguration.PhaseType.IndexOf(" ", StringComparison.CurrentCulture)));
                writer.WriteElementString("Channel1Phase", Ch1Phase);
                writer.WriteElementString("Channel2Phase", Ch2Phase);
                writer.WriteElementString("Channel3Phase", Ch3Phase);
                writer.WriteElementString("SamplingFrequency", CurrentConfiguration.SampleRate);
                writer.WriteElementString("WaveformLength", "6144");
                writer.WriteElementString("Culture", CultureInfo.CurrentCulture.Name);
                writer.WriteElementString("JobNumber", JobNumber);
                // Written in the current culture's default format; that culture's name is recorded
                // in the Culture element just above.
                writer.WriteElementString("CaptureDate", CaptureDate.ToString());
                // A null filter path throws here, outside the try of GetCoeffsFromFilterFile; a
                // missing file only yields empty coefficients.
                writer.WriteElementString("Filter1", new FileInfo(CurrentConfiguration.Filter1FileName).Name);
                writer.WriteElementString("Filter1Coefficients", GetCoeffsFromFilterFile(CurrentConfiguration.Filter1FileName, CurrentConfiguration.SampleRate));
                writer.WriteElementString("Filter2", new FileInfo(CurrentConfiguration.Filter2FileName).Name);
                writer.WriteElementString("Filter2Coefficients", GetCoeffsFromFilterFile(CurrentConfiguration.Filter2FileName, CurrentConfiguration.SampleRate));
                writer.WriteElementString("GainChannel1", GainList[CurrentConfiguration.AutoGainValueCh1]);
                writer.WriteElementString("GainChannel2", GainList[CurrentConfiguration.AutoGainValueCh2]);
                writer.WriteElementString("GainChannel3", GainList[CurrentConfiguration.AutoGainValueCh3]);
                writer.WriteElementString("GainChannel4", GainList[CurrentConfiguration.AutoGainValueCh4]);
                writer.WriteElementString("Ch1RFCTconnected", RfctConnected[0].ToString());
                writer.WriteElementString("Ch2RFCTconnected", RfctConnected[1].ToString());
                writer.WriteElementString("Ch3RFCTconnected", RfctConnected[2].ToString());

                // Extended-capture fields appear only when the intelligent capture switch is on,
                // and the detail fields only when an extended capture was required.
                if (CurrentConfiguration.IntelligentCaptureSwitch.Enabled)
                {
                    writer.WriteElementString("ExtendedCaptureRequired", CaptureResult.ExtendedCaptureRequired.ToString());
                    if (CaptureResult.ExtendedCaptureRequired)
                    {
                        writer.WriteElementString("ExtendedCapturePdDetected", CaptureResult.PdDetected.ToString());
                        writer.WriteElementString("ExtendedCaptureNoiseLevel", CaptureResult.NoiseLevel.ToString());
                        writer.WriteElementString("ExtendedCaptureChannel", CaptureResult.Channel.ToString());
                        writer.WriteElementString("ExtendedCaptureTriggerChannel", CaptureResult.TriggerChannel.ToString());
                        writer.WriteElementString("ExtendedCaptureFilter", CaptureResult.Filter);
                    }
                }

                writer.WriteElementString("Customer", Customer);
                writer.WriteElementString("Location", Location);
                writer.WriteElementString("Engineer", EngineerName);
                // An exact label match sends the single WitnessFacilityName value to one element
                // and blanks the other; any other label writes neither element.
                if (CurrentConfiguration.WitnessFacilityLabelName.Equals("Witness"))
                {
                    writer.WriteElementString("Witness", WitnessFacilityName);
                    writer.WriteElementString("FacilityName", "");
                }
                else if (CurrentConfiguration.WitnessFacilityLabelName.Equals("Facility Name"))
                {
                    writer.WriteElementString("Witness", "");
                    writer.WriteElementString("FacilityName", WitnessFacilityName);
                }
                writer.WriteElementString("SubstationID", SubstationID);
                writer.WriteElementString("SupplyFrequency", CurrentConfiguration.SourceFrequency);
                writer.WriteElementString("CircuitID", CircuitID);
                writer.WriteElementString("CableType", CableType.Name);
                writer.WriteElementString("CableLength", CableLength);
                writer.WriteElementString("CableLengthUnits", CurrentConfiguration.CableLengthUnit);
                writer.WriteElementString("RemoteEnd", RemoteEnd);
                writer.WriteElementString("Voltage", Voltage);
                writer.WriteElementString("SwitchPosition", SwitchPosition);
                writer.WriteElementString("Notes", Notes);
                writer.WriteElementString("PhaseReferenceConnected", CurrentConfiguration.PhaseReferenceConnected.ToString());
                writer.WriteElementString("PhaseReferenceChannel", CurrentConfiguration.PhaseReferenceChannel.ToString());
                writer.WriteElementString("PhaseLostCounter", CurrentConfiguration.TotalPhaseLostCounter.ToString());
                // XmlConvert gives lowercase "true"/"false", unlike the "True"/"False" that
                // bool.ToString writes for the other flags.
                writer.WriteElementString("StageSkipped", XmlConvert.ToString(AnyStageSkipped));
                writer.WriteElementString("LicenceArea", LicenceArea);
                writer.WriteElementString("PrimarySubstation", PrimarySubstation);
                writer.WriteElementString("FeederName", FeederName);
                writer.WriteElementString("FeederNumber", FeederNumber);
                writer.WriteElementString("RfctType", RfctType);
                writer.WriteElementString("CdcVersion", CdcVersion);
                writer.WriteElementString("RemoteEndID", RemoteEndId);
                // Exactly one sum fills channel 1 and blanks channels 2 and 3; three sums fill all
                // three; any other count writes no MD5 elements.
                if (DatafileMd5Sums.Count == 1)
                {
                    writer.WriteElementString("Channel1DataMD5",DatafileMd5Sums.ElementAt(0));
                     writer.WriteElementString("Channel2DataMD5","");
                     writer.WriteElementString("Channel3DataMD5", "");
                } else if (DatafileMd5Sums.Count == 3)
                {
                     writer.WriteElementString("Channel1DataMD5", DatafileMd5Sums.ElementAt(0));
                     writer.WriteElementString("Channel2DataMD5",  DatafileMd5Sums.ElementAt(1));
                     writer.WriteElementString("Channel3DataMD5",DatafileMd5Sums.ElementAt(2));
                }
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                writer.Close();
            }

            // generate & append MD5 of export preceeding values
            //calculate checksum of header file
            byte[] headerMd5Sum = GenerateMd5Sum(exportFileName);
            //open export file and add md5 to end of file
            XmlDocument editXML = new XmlDocument { PreserveWhitespace = false };
            // The hash was taken before this load, so it covers the file without FileMD5; loading
            // with PreserveWhitespace off and saving then rewrites the whole file.
            editXML.Load(exportFileName);

            XmlNode fileMd5Node = editXML.CreateNode(XmlNodeType.Element, "FileMD5", "");
            fileMd5Node.InnerText = Convert.ToBase64String(headerMd5Sum);

            // Appended as the last child of Metadata.
            XmlNode lastNode = editXML.DocumentElement.LastChild;
            editXML.DocumentElement.InsertAfter(fileMd5Node, lastNode);
            editXML.Save(exportFileName);
        }

        //calculates the Md5 checksum of a file given a specified filename
        private static byte[] GenerateMd5Sum(string fileName)
        {
            // Hashes the file as a stream; File.OpenRead throws if the file is missing or can't be
            // read.
            using (MD5 md5 = MD5.Create())
            {
                using (FileStream stream = File.OpenRead(fileName))
                {
                    return md5.ComputeHash(stream);
                }
            }
        }

        /// <summary>
        /// Assumes three characters follow the last underscore: "S1_C2_005.zip" gives "005",
        /// "A_B_1000.zip" gives "100", and a shorter tail throws ArgumentOutOfRangeException. The
        /// refresh passes a full path and GetNextFileName a bare name, and both end in the same
        /// _NNN.zip shape.
        /// </summary>
        public string GetCaptureNumberFromFileName(string fn)
        {

            return fn.Substring(fn.LastIndexOf('_') + 1, 3);

        }

        /// <summary>
        /// Returns the coefficient text from the first line that contains either sampleRate
        /// followed by "Coeffs" or "Full Coefficient Dump", whichever comes first. It takes
        /// everything from two characters after the first colon, so "&lt;rate&gt;Coeffs: 1 2 3"
        /// gives "1 2 3". A null sampleRate makes the search text just "Coeffs".
        /// </summary>
        public string GetCoeffsFromFilterFile(string file, string sampleRate)
        {
            string inputLine = "";
            string coef = "";

            // Any failure opening or reading the file, such as a missing path, is swallowed and
            // leaves the result empty.
            try
            {
                using (var sr = new StreamReader(file))
                {

                    while (!sr.EndOfStream)
                    {
                        string line = sr.ReadLine();

                        if (line != null && line.Contains(sampleRate + "Coeffs"))
                        {
                            inputLine = line;
                            break;
                        }

                        if (line != null && line.Contains("Full Coefficient Dump"))
                        {
                            inputLine = line;
                            break;
                        }
                    }

                    // With no matching line, inputLine stays empty and the result is an empty
                    // string.
                    if (inputLine != null && inputLine.Length > (inputLine.IndexOf(":", StringComparison.Ordinal) + 2))
                    {
                        coef = inputLine.Substring(inputLine.IndexOf(":", StringComparison.Ordinal) + 2);
                    }
                }
            }
            catch (Exception)
            {
            }

            return coef;
        }

        #region Notify Property Changed
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Called by every notifying setter; the null check skips raising the event when nothing is
        /// subscribed.
        /// </summary>
        private void NotifyPropertyChanged(string info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }
        #endregion

        #region IDataErrorInfo Members
        /// <summary>
        /// All current messages, one per line, or null when there are none.
        /// </summary>
        public string Error
        {
            get
            {
                if (mErrorMessages.Count == 0) return null;
                var sb = new StringBuilder();
                foreach (string message in mErrorMessages.Values)
                {
                    sb.AppendLine(message);
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Each lookup runs GetResult, which also records or clears the entry in mErrorMessages, so
        /// binding queries feed into Validate's result.
        /// </summary>
        string IDataErrorInfo.this[string columnName]
        {
            get { return GetResult(columnName); }
        }
        #endregion

        #region Validation Routines

        /// <summary>
        /// Looks up the name as a public property by reflection and reports "&lt;Name&gt; required"
        /// when its value is empty. CableType values are judged by their ToString text, and any
        /// value that is neither a string nor a CableType counts as empty. A name with no matching
        /// property returns null and clears any entry stored under that name.
        /// </summary>
        private string GetResult(string columnName)
        {
            string result = null;
            var property = GetType().GetProperty(columnName);
            if (property != null)
            {
                string value;
                var theValue = property.GetValue(this, null);
                if (theValue is CableType)
                {
                    value = theValue.ToString();
                }
                else
                {
                    value = theValue as string;
                }
                if (String.IsNullOrEmpty(value))
                {
                    result = string.Format(CultureInfo.CurrentCulture, "{0} required", property.Name);
                }
            }
            AddError(columnName, result);
            return result;
        }

        /// <summary>
        /// Adds a message only when the key is absent, so an existing message for that key is kept
        /// rather than replaced; a null message removes the key.
        /// </summary>
        private void AddError(string columnName, string message)
        {
            if (message != null && !mErrorMessages.ContainsKey(columnName))
            {
                mErrorMessages.Add(columnName, message);
            }

            if (message == null && mErrorMessages.ContainsKey(columnName))
            {
                mErrorMessages.Remove(columnName);
            }
        }

        #endregion

        #endregion
    }
}
