/*
 * Holds the application's configuration: list and scalar options that XmlSerializer reads and
 * writes under a Config root, plus session values marked XmlIgnore that live only in memory. The
 * session values sit behind private fields, and their setters raise PropertyChanged and mark
 * IsChanged only when the value really changes, so a bound view can follow edits. BeginEdit copies
 * a subset of those values into a second Config held in mSnapshot, and CancelEdit writes them back
 * through the same setters; BeginEdit must therefore run before CancelEdit. Path helpers derive
 * the working, log and settings locations from RootFolder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;
using CableDataCollector.ConfigurationObjects;

namespace CableDataCollector
{
    /// <summary>
    /// Serialized with XmlSerializer under the element name Config; every property marked XmlIgnore
    /// stays out of the XML and exists only for the running session.
    /// </summary>
    [XmlRoot("Config")]
    public class Config : INotifyPropertyChanged, IEditableObject
    {
        /// <summary>
        /// Backing fields for the XmlIgnore properties below; each is assigned only inside its
        /// property's setter, so every change passes through NotifyPropertyChanged. RootFolder, the
        /// three filter names and the engineer name start as empty strings, while the other string
        /// fields start null.
        /// </summary>
        private string mCableLengthUnit;
        private string mWitnessFacilityLabelName;
        private string mRootFolder = string.Empty;
        private string mAllpassFilterFileName = string.Empty;
        private string mFilter1FileName = string.Empty;
        private string mFilter2FileName = string.Empty;
        private string mEngineerName = string.Empty;
        private string mSourceFrequency;
        private string mSampleRate;
        private string mPhaseType;
        private string mActiveInstrumentPort;
        private bool mPhaseReferenceConnected;
        private int mPhaseReferenceChannel;
        private int mTotalPhaseLostCounter;
        private int mLastPhaseLostCounter;
        private int mAutoGainValueCh1;
        private int mAutoGainValueCh2;
        private int mAutoGainValueCh3;
        private int mAutoGainValueCh4;
        /// <summary>
        /// A second Config used purely as a store for the values captured by BeginEdit; it is
        /// created on first use and reused by later edits, and being private with no handler
        /// attached, its own setters never set its IsChanged.
        /// </summary>
        private Config mSnapshot;

        /// <summary>
        /// These auto-properties have no XmlIgnore, so XmlSerializer reads and writes them as child
        /// elements of Config; unlike the field-backed properties they raise no PropertyChanged and
        /// do not touch IsChanged.
        /// </summary>
        public int DefaultReadTimeout { get; set; }
        public int DefaultWriteTimeout { get; set; }
        public List<CableType> CableTypes { get; set; }
        public List<string> PhaseTypes { get; set; }
        public List<string> Phases { get; set; }
        public List<string> ChannelUsage { get; set; }
        public List<string> Voltages { get; set; }
        public List<string> SampleRates { get; set; }
        public List<string> SourceFrequencies { get; set; }
        public List<string> SwitchPositions { get; set; }
        public string DestinationAddress { get; set; }
        public List<string> CableLengthUnits { get; set; }
        public List<string> WitnessFacilityLabelNames { get; set; }
        public int SerialBaudRate { get; set; }
        public string SerialParity { get; set; }
        public int SerialDataBits { get; set; }
        public string SerialStopBits { get; set; }
        public string Mode { get; set; }
        public List<string> RfctTypes { get; set; }
        public List<DataImportFieldMapping> DataImportFieldMap { get; set; }
        public CaptureSettings StandardCaptureSettings { get; set; }
        public CaptureSettings ExtendedCaptureSettings { get; set; }
        public IntelligentCapture IntelligentCaptureSwitch { get; set; }
        public string PythonExe { get; set; }
        public string PythonScript { get; set; }
        public UserAddedConfig UserAddedConfig { get; set; }
        public bool UserBRALARIO { get; set; }
        public List<NameToolTip> DefaultToolTips { get; set; }
        public int DefaultLogLevel { get; set; }
        public string RenderType { get; set; }

        [XmlIgnore]
        public string WorkingFolder
        {
            // Built again on every read from the current RootFolder with a backslash separator,
            // e.g. a RootFolder of C:\Data gives C:\Data\Working, and an empty RootFolder gives
            // just \Working.
            get
            {
                return string.Format(CultureInfo.CurrentCulture, @"{0}\Working", RootFolder);
            }
        }

        [XmlIgnore]
        public string LogFileName
        {
            get
            {
                // Recomputed on every read from DateTime.Now, so after midnight the name moves to
                // a new day's file; the date is written as year-month-day with hyphens, inside the
                // Log subfolder of RootFolder.
                return string.Format(CultureInfo.CurrentCulture, @"{0}\Log\{1:yyyy-MM-dd}-{2}", RootFolder, DateTime.Now, Constants.LOG_PART_FILENAME);
            }
        }

        [XmlIgnore]
        public FileInfo SettingsFile
        {
            get
            {
                return this.GetSettingsFile(Constants.SETTINGS_FILENAME);
            }
        }

        /// <summary>
        /// Returns null when RootFolder is null or empty. Otherwise it creates the settings folder
        /// under RootFolder if missing and returns a FileInfo for the named file there, which need
        /// not exist yet, so merely reading SettingsFile can create a directory on disk.
        /// </summary>
        private FileInfo GetSettingsFile(string settingsFileName)
        {
            if (string.IsNullOrEmpty(RootFolder))
            {
                return null;
            }

            var settingsDir = new DirectoryInfo(string.Format(CultureInfo.CurrentCulture, @"{0}\{1}", RootFolder, Constants.SETTINGS_FOLDER));

            if (!settingsDir.Exists)
            {
                settingsDir.Create();
            }
           
            return new FileInfo(string.Format(CultureInfo.CurrentCulture, @"{0}\{1}", settingsDir.FullName, settingsFileName));
        }

        [XmlIgnore]
        public UserSettings Settings { get; set; }

        /// <summary>
        /// Has no XmlIgnore, but XmlSerializer writes only properties it can also set, so this
        /// get-only check stays out of the XML. It reads the fields directly and is false as soon
        /// as either filter file or the root folder is missing; File.Exists and Directory.Exists
        /// return false for null or empty paths, so unset values fail the check too. The all-pass
        /// filter file is not checked.
        /// </summary>
        public bool AreLocationsValid
        {
            get
            {
                if (!File.Exists(this.mFilter1FileName))
                {
                    return false;
                }

                if (!File.Exists(this.mFilter2FileName))
                {
                    return false;
                }

                if (!Directory.Exists(this.mRootFolder))
                {
                    return false;
                }

                return true;
            }
        }

        [XmlIgnore]
        public string RootFolder
        {
            get
            {
                return this.mRootFolder;
            }

            set
            {
                // Strings compare by value here, so assigning an equal string raises no event and
                // leaves IsChanged unchanged; every setter below follows this same pattern.
                if (value != this.mRootFolder)
                {
                    this.mRootFolder = value;
                    this.NotifyPropertyChanged("RootFolder");
                }
            }
        }

        [XmlIgnore]
        public string AllPassFilterFileName
        {
            get
            {
                return this.mAllpassFilterFileName;
            }

            set
            {
                if (value != this.mAllpassFilterFileName)
                {
                    this.mAllpassFilterFileName = value;
                    this.NotifyPropertyChanged("AllPassFilterFileName");
                }
            }
        }

        [XmlIgnore]
        public string Filter1FileName
        {
            get
            {
                return this.mFilter1FileName;
            }

            set
            {
                if (value != this.mFilter1FileName)
                {
                    this.mFilter1FileName = value;
                    this.NotifyPropertyChanged("Filter1FileName");
                }
            }
        }

        [XmlIgnore]
        public string Filter2FileName
        {
            get
            {
                return this.mFilter2FileName;
            }

            set
            {
                if (value != this.mFilter2FileName)
                {
                    this.mFilter2FileName = value;
                    this.NotifyPropertyChanged("Filter2FileName");
                }
            }
        }

        [XmlIgnore]
        public string CableLengthUnit
        {
            get
            {
                return this.mCableLengthUnit;
            }

            set
            {
                if (value != this.mCableLengthUnit)
                {
                    this.mCableLengthUnit = value;
                    this.NotifyPropertyChanged("CableLengthUnit");
                }
            }
        }

        [XmlIgnore]
        public string WitnessFacilityLabelName
        {
            get
            {
                return this.mWitnessFacilityLabelName;
            }

            set
            {
                if (value != this.mWitnessFacilityLabelName)
                {
                    this.mWitnessFacilityLabelName = value;
                    this.NotifyPropertyChanged("WitnessFacilityLabelName");
                }
            }
        }

        [XmlIgnore]
        public string EngineerName
        {
            get
            {
                return this.mEngineerName;
            }

            set
            {
                if (value != this.mEngineerName)
                {
                    this.mEngineerName = value;
                    this.NotifyPropertyChanged("EngineerName");
                }
            }
        }

        [XmlIgnore]
        public string SourceFrequency
        {
            get
            {
                return this.mSourceFrequency;
            }

            set
            {
                if (value != this.mSourceFrequency)
                {
                    this.mSourceFrequency = value;
                    this.NotifyPropertyChanged("SourceFrequency");
                }
            }
        }

        [XmlIgnore]
        public string SampleRate
        {
            get
            {
                return this.mSampleRate;
            }

            set
            {
                if (value != this.mSampleRate)
                {
                    this.mSampleRate = value;
                    this.NotifyPropertyChanged("SampleRate");
                }
            }
        }

        [XmlIgnore]
        public string PhaseType
        {
            get
            {
                return this.mPhaseType;
            }

            set
            {
                if (value != this.mPhaseType)
                {
                    this.mPhaseType = value;
                    this.NotifyPropertyChanged("PhaseType");
                }
            }
        }

        [XmlIgnore]
        public string ActiveInstrumentPort
        {
            get
            {
                return this.mActiveInstrumentPort;
            }

            set
            {
                if (value != this.mActiveInstrumentPort)
                {
                    this.mActiveInstrumentPort = value;
                    this.NotifyPropertyChanged("ActiveInstrumentPort");
                }
            }
        }

        [XmlIgnore]
        public bool PhaseReferenceConnected
        {
            get
            {
                return this.mPhaseReferenceConnected;
            }

            set
            {
                if (value != this.mPhaseReferenceConnected)
                {
                    this.mPhaseReferenceConnected = value;
                    this.NotifyPropertyChanged("PhaseReferenceConnected");
                }
            }
        }

        [XmlIgnore]
        public int PhaseReferenceChannel
        {
            get
            {
                return this.mPhaseReferenceChannel;
            }

            set
            {
                if (value != this.mPhaseReferenceChannel)
                {
                    this.mPhaseReferenceChannel = value;
                    this.NotifyPropertyChanged("PhaseReferenceChannel");
                }
            }
        }


        [XmlIgnore]
        public int TotalPhaseLostCounter
        {
            get
            {
                return this.mTotalPhaseLostCounter;
            }

            set
            {
                if (value != this.mTotalPhaseLostCounter)
                {
                    this.mTotalPhaseLostCounter = value;
                    this.NotifyPropertyChanged("TotalPhaseLostCounter");
                }
            }
        }

        [XmlIgnore]
        public int LastPhaseLostCounter
        {
            get
            {
                return this.mLastPhaseLostCounter;
            }

            set
            {
                if (value != this.mLastPhaseLostCounter)
                {
                    this.mLastPhaseLostCounter = value;
                    this.NotifyPropertyChanged("LastPhaseLostCounter");
                }
            }
        }

        [XmlIgnore]
        public int AutoGainValueCh1
        {
            get
            {
                return this.mAutoGainValueCh1;
            }

            set
            {
                if (value != this.mAutoGainValueCh1)
                {
                    this.mAutoGainValueCh1 = value;
                    this.NotifyPropertyChanged("AutoGainValueCh1");
                }
            }
        }

        [XmlIgnore]
        public int AutoGainValueCh2
        {
            get
            {
                return this.mAutoGainValueCh2;
            }

            set
            {
                if (value != this.mAutoGainValueCh2)
                {
                    this.mAutoGainValueCh2 = value;
                    this.NotifyPropertyChanged("AutoGainValueCh2");
                }
            }
        }

        [XmlIgnore]
        public int AutoGainValueCh3
        {
            get
            {
                return this.mAutoGainValueCh3;
            }

            set
            {
                if (value != this.mAutoGainValueCh3)
                {
                    this.mAutoGainValueCh3 = value;
                    this.NotifyPropertyChanged("AutoGainValueCh3");
                }
            }
        }

        [XmlIgnore]
        public int AutoGainValueCh4
        {
            get
            {
                return this.mAutoGainValueCh4;
            }

            set
            {
                if (value != this.mAutoGainValueCh4)
                {
                    this.mAutoGainValueCh4 = value;
                    this.NotifyPropertyChanged("AutoGainValueCh4");
                }
            }
        }

        /// <summary>
        /// Raises PropertyChanged with a null property name, which INotifyPropertyChanged clients
        /// treat as a change to every property; like any notification it also sets IsChanged when a
        /// handler is attached.
        /// </summary>
        public void InvokePropertyChangedEvent()
        {
            this.NotifyPropertyChanged(null);
        }

        private void NotifyPropertyChanged(string info)
        {
            // IsChanged is set only when a handler is attached, so changes made while nothing
            // listens leave it false; it is set after the handlers run, so a handler that reads
            // IsChanged still sees the earlier flag.
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(info));
                this.IsChanged = true;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Take a copy of the current state, so that it is possible to roll back the current property values.
        ///  Used in conjunction with editable object, so that settings can be rolled back if user does not accept changes.
        /// </summary>
        public void BeginEdit()
        {
            // Cleared first so that IsChanged reports only edits made after this call. Just these
            // seven values are captured; other session properties such as SampleRate, PhaseType,
            // AllPassFilterFileName or the gain values are not restored by CancelEdit.
            this.IsChanged = false;

            if (this.mSnapshot == null)
            {
                this.mSnapshot = new Config();
            }

            this.mSnapshot.EngineerName = this.EngineerName;
            this.mSnapshot.RootFolder = this.RootFolder;
            this.mSnapshot.Filter1FileName = this.Filter1FileName;
            this.mSnapshot.Filter2FileName = this.Filter2FileName;
            this.mSnapshot.CableLengthUnit = this.CableLengthUnit;
            this.mSnapshot.WitnessFacilityLabelName = this.WitnessFacilityLabelName;
            this.mSnapshot.SourceFrequency = this.SourceFrequency;
        }

        public void CancelEdit()
        {
            // Needs a prior BeginEdit, since mSnapshot stays null until then. Writing back through
            // the setters raises PropertyChanged for each value that differs from the snapshot,
            // which lets bound views show the restored values.
            this.EngineerName = this.mSnapshot.EngineerName;
            this.RootFolder = this.mSnapshot.RootFolder;
            this.Filter1FileName = this.mSnapshot.Filter1FileName;
            this.Filter2FileName = this.mSnapshot.Filter2FileName;
            this.CableLengthUnit = this.mSnapshot.CableLengthUnit;
            this.WitnessFacilityLabelName = this.mSnapshot.WitnessFacilityLabelName;
            this.SourceFrequency = this.mSnapshot.SourceFrequency;

            // Cleared after the restore, whose notifications set it again.
            this.IsChanged = false;
        }

        /// <summary>
        /// Set by NotifyPropertyChanged and cleared by BeginEdit and CancelEdit; XmlIgnore keeps
        /// this session flag out of the saved configuration.
        /// </summary>
        [XmlIgnore]
        public bool IsChanged { get; set; }
        /// <summary>
        /// Accepting keeps the live values as they stand: the snapshot is simply overwritten by the
        /// next BeginEdit, and IsChanged keeps whatever the edits set.
        /// </summary>
        public void EndEdit()
        {
        }
    }
}
