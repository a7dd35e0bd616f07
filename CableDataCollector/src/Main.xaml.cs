/*
 * Drives a cable data capture application. On load it upgrades persisted settings, reads the XML
 * configuration, requires an all-pass filter file, loads user settings and user-added list
 * entries, finds the instrument's serial port and reads asset data, then binds the window to a
 * RunData. A capture runs on a BackgroundWorker whose DoWork calls Worker.Start; progress reports
 * drive two bars and the Skip button, and completion handles cancel, failure or success, export
 * and a capture report that can restart the worker through a retry event. mConfig, mRun and mWork
 * are shared by every handler, and mConfig must be loaded before RunData and Worker are built from
 * it. Changes to the config and to the user-added config are written straight back to application
 * settings and to an XML file.
 */
namespace CableDataCollector
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Text;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Interop;
    using System.Windows.Media;
    using System.Windows.Threading;
    using System.Xml.Serialization;
    using ConfigurationObjects;
    using Microsoft.Win32;

    public partial class Main : Window
    {
        #region Class variables & Properties

        /// <summary>
        /// Replaced in Window_Loaded before any handlers are attached; the replacement is also the
        /// instance handed to Worker, so its progress and cancellation state are the ones this
        /// window reacts to.
        /// </summary>
        private BackgroundWorker mReadDataWorker = new BackgroundWorker();
        /// <summary>
        /// Null until late in Window_Loaded, which is why WriteSettings and the unhandled-exception
        /// handler check it before logging.
        /// </summary>
        private Worker mWork;
        private Config mConfig;
        /// <summary>
        /// Becomes the window's DataContext and holds the job fields, capture dates and counters;
        /// it is still null during a startup call to ShowSettings.
        /// </summary>
        private RunData mRun;
        private FileInfo mConfigFile;
        /// <summary>
        /// Set in ReadSettings from mConfig.SettingsFile; WriteSettings writes to this path, so it
        /// has to be assigned first.
        /// </summary>
        private FileInfo mSettingsFile;
        /// <summary>
        /// Set by RetryCapture_EventHandler while the capture report dialog is open, and read after
        /// that dialog closes to decide whether the UI goes back to its idle state.
        /// </summary>
        private Boolean retryAttempted = false;

        #endregion

        #region Methods

        /// <summary>
        /// default constructor
        /// </summary>
        public Main()
        {
            InitializeComponent();

            // Moving focus to the next element once loaded gives keyboard input to the first
            // focusable control in the form.
            this.Loaded += (sender, e) =>
            {
                this.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            };
        }

        /// <summary>
        /// window loaded - main() entry point 
        /// 
        /// 1. upgrade the application if required 
        /// 2. read configuration files 
        /// 3. read settings files (V unit length and waveforms to capture)
        /// 5. initialise workers (ReadData & UpdateGUI)
        /// 6. locate hardware (instrument box on serial port)
        /// 7. read instrument information from the instrument 
        /// 8. check for updates to the application or its configuration 
        /// 9. show the UI & data bind it 
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Stays empty until a port is confirmed, either by the stored-port check or by a scan;
            // an empty value triggers the scan loop below.
            string workingPort = "";
            // From here on, exceptions on the UI thread are routed to
            // Current_DispatcherUnhandledException, which marks them handled so the window keeps
            // running.
            App.Current.DispatcherUnhandledException += new DispatcherUnhandledExceptionEventHandler(Current_DispatcherUnhandledException);
            Version currentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            Version appVersion = null;

            if (string.IsNullOrEmpty(Properties.Settings.Default.ApplicationVersion))
            {
                appVersion = new Version("0.0.0.0");
            }
            else
            {
                appVersion = new Version(Properties.Settings.Default.ApplicationVersion);
            }

            if (currentVersion.CompareTo(appVersion) > 0)
            {
                Properties.Settings.Default.Upgrade();
                Properties.Settings.Default.ApplicationVersion = currentVersion.ToString();
            }

            // The || short-circuits, so the filter check runs only after a successful read; it
            // writes into mConfig, which is null when ReadConfig fails.
            if (!ReadConfig() || !CheckAllPassFilterPresent())
            {
                Close();
                return;
            }

            // Demo mode changes the title here and later skips reading asset data from the
            // instrument.
            if (mConfig.Mode == "demo")
            {
                Title = "DEMO MODE:" + Title;
            }

            // This is a process-wide WPF setting: the value "Software" forces software rendering,
            // and any other value keeps the default.
            RenderOptions.ProcessRenderMode = mConfig.RenderType == "Software" ? RenderMode.SoftwareOnly : RenderMode.Default;

            // Progress reporting is needed because ProgressChanged drives the bars and the Skip
            // button; cancellation support is needed for btnCancel's CancelAsync.
            mReadDataWorker = new BackgroundWorker();
            mReadDataWorker.WorkerReportsProgress = true;
            mReadDataWorker.WorkerSupportsCancellation = true;
            mReadDataWorker.DoWork += new DoWorkEventHandler(mReadDataWorker_DoWork);
            mReadDataWorker.ProgressChanged += new ProgressChangedEventHandler(mReadDataWorker_ProgressChanged);
            mReadDataWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(mReadDataWorker_RunWorkerCompleted);

            // When the configured folders are invalid, the settings dialog opens in startup mode.
            // Cancelling it closes the application, and accepting it saves the chosen values
            // explicitly, because the PropertyChanged handler is not attached yet.
            if (!mConfig.AreLocationsValid)
            {
                // if configured default locations aren't valid then the user will be forced
                // to navigate to valid locations 
                if (!ShowSettings(true))
                {
                    Close();
                    return;
                }

                // persist user changes to disk 
                WriteConfigSettings();
            }

            // From this point each config property change is saved through WriteConfigSettings.
            mConfig.PropertyChanged += new PropertyChangedEventHandler(mConfig_PropertyChanged);

            // ReadSettings needs RootFolder, which ReadConfigSettings filled in during ReadConfig.
            ReadSettings();
            // This may replace mConfig.UserAddedConfig with a deserialised instance, so the
            // handler on the next line is attached afterwards to hook the instance actually in
            // use.
            ReadUserCustomConfig();

            mConfig.UserAddedConfig.PropertyChanged += new PropertyChangedEventHandler(userAddedConfig_PropertyChanged);

            // RunData, Worker and this window all share this one config object, so values changed
            // in the settings dialog are seen by the capture code.
            mRun = new RunData(mConfig);

            // Relabels the job fields and prefills defaults when UserBRALARIO is set.
            if (mConfig.UserBRALARIO)
            {
                this.mRun.CustomerLabel = "Customer/Depot";
                this.mRun.LocationLabel = "Location-Address";
                this.mRun.SubIdLabel = "Feeder ID";
                this.mRun.CircuitIdLabel = "Near End";
                this.mRun.JobNumber = "0001";
                this.mRun.Customer = "Default";
                this.mRun.Location = "Default";
                this.mRun.EngineerName = "Default";
                this.mRun.WitnessFacilityName = "Default";
            }

            // Worker receives the same BackgroundWorker and RunData, so its progress reports and
            // its results reach the handlers below and the bound fields.
            mWork = new Worker(mConfig, mReadDataWorker, mRun);

            // Worker raises this event to enable or disable the graphs button according to the
            // flag it passes.
            mWork.ShowGraphButton += delegate (object o, ShowGraphButtonEventArgs args)
            {
                ButtonGraphs.IsEnabled = args.ShowGraph;
            };

            // A previously stored port is tried first; if there is none, or CheckDefaultPort
            // returns false, workingPort stays empty and a full scan follows.
            if (!string.IsNullOrEmpty(mConfig.ActiveInstrumentPort))
            {
                if (mWork.CheckDefaultPort())
                {
                    workingPort = mConfig.ActiveInstrumentPort;
                }
            }

            if (string.IsNullOrEmpty(workingPort))
            {
                // While the non-modal FindingPort form is shown, the main window is disabled and
                // fixed in size. FindPort then runs on the UI thread, and both are restored once a
                // port is found.
                FindingPort findingPortForm = new FindingPort();
                findingPortForm.Owner = this;

                this.IsEnabled = false;
                this.ResizeMode = ResizeMode.NoResize;
                findingPortForm.Show();
                workingPort = mWork.FindPort();

                // Scanning repeats until a port is found. Answering No closes the searching form
                // and the main window and ends the load early, so nothing below runs.
                while (string.IsNullOrEmpty(workingPort))
                {
                    if (Utils.ShowInformation("Unable to find the Instrument, please check the connection.\nWould you like to Retry?", MessageBoxButton.YesNo) == MessageBoxResult.No)
                    {
                        findingPortForm.Close();
                        Close();
                        return;
                    }

                    workingPort = mWork.FindPort();
                    // Logs each retried scan result, including an empty one when the scan fails
                    // again.
                    mWork.Log.AddEntry(string.Format(CultureInfo.CurrentCulture, "Port changed to {0}", workingPort));
                }

                // The port found by the scan becomes the active port used from here on.
                mConfig.ActiveInstrumentPort = workingPort;

                this.IsEnabled = true;
                this.ResizeMode = ResizeMode.CanResize;
                findingPortForm.Close();
            }

            // Asset data is read only outside demo mode; success fills in the calibration date and
            // microcode version on mRun that the checks below use.
            if (mConfig.Mode != "demo")
            {
                if (mWork.GetInstrumentAssetData())
                {
                    // when the instrument is 1 year past its calibration date, inform the user
                    if (DateTime.Compare(DateTime.Now, this.mRun.CalibrationDate.AddDays(Constants.CALIBRATION_PERIOD)) >= 0)
                    {
                        Utils.ShowWarning("It has been detected that the attached instrument has passed the date its next calibration was due. Northwind Instruments recommend that the instrument is returned to be calibrated as soon as possible. \n\nProduct Support: +44 (0)100 000 0000\nproduct-support@northwind-instruments.example", MessageBoxButton.OK);
                    }

                    // The microcode version is parsed with the invariant culture and floored, so
                    // "1.7" gives 1 and shows the warning, while "2.0" gives 2 and does not.
                    if (1 == Math.Floor(Convert.ToDouble(this.mRun.MicroCodeVersion, CultureInfo.InvariantCulture)))
                    {
                        // no longer just for M0 instruments, it is for pre-release instruments (hardware or software)
                        Utils.ShowWarning("It appears that the attached instrument contains initial release hardware and firmware. Please contact Northwind Instruments Product Support for assistance in getting your instrument upgraded", MessageBoxButton.OK);
                    }

                    // Update checking happens only after asset data was read successfully.
                    mWork.CheckForUpdates();
                }
                else
                {
                    // A failed asset read is reported, but the window still opens and can be used.
                    Utils.ShowError("It has not been possible to read asset data from the instrument." +
                        "Please contact Northwind Instruments Product Support for assistance with this problem. \n\nProduct Support: +44 (0)100 000 0000\nproduct-support@northwind-instruments.example", MessageBoxButton.OK);
                }
            }

            // Showing and binding come last, so the bindings see mRun with its labels, defaults
            // and instrument data already filled in.
            this.Visibility = Visibility.Visible;
            this.DataContext = mRun;
        }

        /// <summary>
        /// Checks the Filters folder contains the all pass filter
        /// If not then show an error
        /// </summary>
        private bool CheckAllPassFilterPresent()
        {
            // The Filters folder is looked for in the application folder; a missing folder is
            // reported as a missing filter. The first .coe file whose name contains "allpass" in
            // any case wins.
            DirectoryInfo filterFolder = new DirectoryInfo(Utils.GetApplicationFolder() + "\\Filters");
            // A missing Filters folder gives an empty array, so the loop finds nothing and control
            // falls through to the error and a false result.
            FileInfo[] fileList = filterFolder.Exists ? filterFolder.GetFiles("*.coe") : new FileInfo[0];

            foreach (var file in fileList)
            {
                // For example, "AllPass_40MHz.coe" lowercases to "allpass_40mhz.coe", which
                // contains "allpass" and matches.
                if (file.Name.ToLower(CultureInfo.CurrentCulture).Contains("allpass"))
                {
                    // The full path is stored on the config, so later code does not need to search
                    // again.
                    mConfig.AllPassFilterFileName = file.FullName;
                    return true;
                }
            }

            Utils.ShowError(
                "Unable to find a required Filter File, the application will now close. Please try re-installing the application or contact Northwind Instruments Product Support \n\nProduct Support: +44 (0)100 000 0000\nproduct-support@northwind-instruments.example", MessageBoxButton.OK);

            return false;
        }

        /// <summary>
        /// write current settings 
        /// </summary>
        private void WriteSettings()
        {
            try
            {
                // Overwrites the settings file with the current mConfig.Settings.
                XmlSerializer serializer = new XmlSerializer(typeof(UserSettings));
                StreamWriter writer = new StreamWriter(mSettingsFile.FullName);
                serializer.Serialize(writer, mConfig.Settings);
                writer.Close();
            }
            catch (Exception)
            {
                // Write failures are swallowed. During startup mWork does not exist yet, so a
                // failed write from ReadSettings leaves no log entry.
                if (mWork != null)
                {
                    mWork.Log.AddEntry("There was a problem writing the settings file");
                }
            }
        }

        /// <summary>
        /// locate and read the configuration file 
        /// </summary>
        private bool ReadConfig()
        {
            // The main configuration file is located through Utils.GetApplicationFile, and its
            // absence is handled in the else branch.
            mConfigFile = Utils.GetApplicationFile(Constants.CONFIG_FILENAME);

            if (mConfigFile.Exists)
            {
                // The finally block closes this reader on every path, whether validation succeeds,
                // fails or throws.
                TextReader reader = new StreamReader(mConfigFile.FullName);

                try
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(Config));
                    mConfig = (Config)(serializer.Deserialize(reader));

                    List<string> errors = new List<string>();
                    // Both zero timeouts are collected before reporting, so a file with both
                    // problems shows both messages in a single dialog.
                    if (mConfig.DefaultReadTimeout == 0)
                    {
                        errors.Add("The DefaultReadTimeout value is invalid (cannot be 0).");
                    }

                    if (mConfig.DefaultWriteTimeout == 0)
                    {
                        errors.Add("The DefaultWriteTimeout value is invalid (cannot be 0).");
                    }
                    // The sample rate is always forced to the 40 MHz constant, whatever the file
                    // contains.
                    mConfig.SampleRate = InstrumentConstants.SampleRate_40MHz;

                    if (errors.Count == 0)
                    {
                        // Persisted user values are laid over the file values only when validation
                        // passes.
                        ReadConfigSettings();
                        return true;
                    }
                    else
                    {
                        StringBuilder sb = new StringBuilder();
                        foreach (string msg in errors)
                        {
                            sb.AppendLine(msg);
                        }

                        Utils.ShowError(string.Format(CultureInfo.CurrentCulture, "{0}\nThe application will now close.", sb.ToString()));
                        return false;
                    }
                }
                catch
                {
                    // Any exception from deserialising or from ReadConfigSettings ends here and
                    // shows the same message as a missing file.
                    Utils.ShowError(
                    "Unable to find the Configuration File, the application will now close. Please try re-installing the application or contact Northwind Instruments Product Support \n\nProduct Support: +44 (0)100 000 0000\nproduct-support@northwind-instruments.example", MessageBoxButton.OK);
                    return false;
                }
                finally
                {
                    reader.Close();
                }
            }
            else
            {
                Utils.ShowError(
                    "Unable to find the Configuration File, the application will now close. Please try re-installing the application or contact Northwind Instruments Product Support \n\nProduct Support: +44 (0)100 000 0000\nproduct-support@northwind-instruments.example",
                    MessageBoxButton.OK);
                return false;
            }
        }

        /// <summary>
        /// locate and read the user configuration file 
        /// </summary>
        private void ReadUserCustomConfig()
        {
            // The path is RootFolder\SETTINGS_FOLDER\USERCONFIG_FILENAME, the same path
            // WriteUserCustomConfig writes to.
            FileInfo userCustomConfig = new FileInfo(string.Format(@"{0}\{1}\{2}", 
                mConfig.RootFolder, Constants.SETTINGS_FOLDER, Constants.USERCONFIG_FILENAME));

            // When no file exists, mConfig.UserAddedConfig keeps whatever Config itself provides.
            if (userCustomConfig.Exists)
            {
                XmlSerializer serializer = new XmlSerializer(typeof(UserAddedConfig));
                TextReader reader = new StreamReader(userCustomConfig.FullName);

                mConfig.UserAddedConfig = (UserAddedConfig)(serializer.Deserialize(reader));

                foreach (string voltage in mConfig.UserAddedConfig.Voltages)
                {
                    // Each user entry is inserted just before the last element, which stays at the
                    // end; for example, a base list [A, B, Z] with user entry X becomes [A, B, X,
                    // Z].
                    mConfig.Voltages.Insert(mConfig.Voltages.Count - 1, voltage);
                }

                foreach (CableType cableType in mConfig.UserAddedConfig.CableTypes)
                {
                    mConfig.CableTypes.Insert(mConfig.CableTypes.Count - 1, cableType);
                }

                foreach (string phaseName in mConfig.UserAddedConfig.PhaseNames)
                {
                    mConfig.Phases.Insert(mConfig.Phases.Count - 1, phaseName);
                }

                // Only the voltage list is re-sorted afterwards; cable types and phase names keep
                // their insertion order.
                mConfig.UserAddedConfig.SortVoltageList(mConfig.Voltages);
                reader.Close();
            }
        }

        /// <summary>
        /// write the user custom config 
        /// </summary>
        private void WriteUserCustomConfig()
        {
            string filename = string.Format(@"{0}\{1}\{2}",
                mConfig.RootFolder, Constants.SETTINGS_FOLDER, Constants.USERCONFIG_FILENAME);

            // An empty file is created first when the file is missing, and the StreamWriter below
            // then overwrites the whole file.
            if (!File.Exists(filename))
            {
                File.Create(filename).Close();
            }

            // The serializer uses the runtime type of the instance reached through the run's
            // configuration. Because this runs on every user-config PropertyChanged, the whole
            // file is rewritten on each change.
            XmlSerializer serializer = new XmlSerializer(mRun.CurrentConfiguration.UserAddedConfig.GetType());
            TextWriter writer = new StreamWriter(filename);
            serializer.Serialize(writer, mRun.CurrentConfiguration.UserAddedConfig);
            writer.Close();
        }

        /// <summary>
        /// read user settings from the file system (there may be none)
        /// </summary>
        private void ReadSettings()
        {
            // Migration runs first, so the file read below is the one at the current location.
            MoveOldSettingsFile();
            mSettingsFile = mConfig.SettingsFile;

            if (mSettingsFile.Exists)
            {
                TextReader reader = new StreamReader(mSettingsFile.FullName);

                try
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(UserSettings));
                    mConfig.Settings = (UserSettings)(serializer.Deserialize(reader));
                }
                catch (Exception)  // invalid the settings file is overwritten 
                {
                    // An unreadable file is kept, renamed in the same folder as
                    // ReadError-<timestamp to the second>-<settings file name>, before defaults
                    // replace it.
                    string newFileName = string.Format(CultureInfo.CurrentCulture, "{0}\\ReadError-{1:yyyy-MM-dd-HHmmss}-{2}",
                        mSettingsFile.DirectoryName, DateTime.Now, Constants.SETTINGS_FILENAME);

                    // The reader has to be closed before File.Move, because an open stream on the
                    // file would stop it being moved.
                    reader.Close();
                    File.Move(mSettingsFile.FullName, newFileName);
                    // Defaults are built from mConfig and written back to the original settings
                    // path, so the next start reads a valid file.
                    mConfig.Settings = new UserSettings();
                    mConfig.Settings.SetDefaults(mConfig);
                    this.WriteSettings();
                    
                    Utils.ShowInformation("There was a problem with the existing Settings file. A new default Settings file has been created.");
                }
                finally
                {
                    reader.Close();
                }
            }
            else
            {
                // With no settings file, defaults are created and saved immediately and the user
                // is told.
                mConfig.Settings = new UserSettings();
                mConfig.Settings.SetDefaults(mConfig);
                this.WriteSettings();

                Utils.ShowInformation("No Settings file found. A default Settings file has been created.");
            }
        }

        /// <summary>
        /// following a change to the location of the user setting file, move it if it exists in
        /// the old location and i nothing exists in the new location
        /// </summary>
        private void MoveOldSettingsFile()
        {
            // The old location is the root folder itself; the new one is the settings subfolder
            // under it, with the same file name.
            FileInfo oldSettingsFile = new FileInfo(string.Format(CultureInfo.CurrentCulture, @"{0}\{1}", mConfig.RootFolder, Constants.SETTINGS_FILENAME));
            FileInfo newSettingsFile = new FileInfo(string.Format(CultureInfo.CurrentCulture, @"{0}\{1}\{2}", mConfig.RootFolder, Constants.SETTINGS_FOLDER, Constants.SETTINGS_FILENAME));

            // When a file already exists at the new location it wins, and the old copy is deleted
            // without merging.
            if (newSettingsFile.Exists)
            {
                if (oldSettingsFile.Exists)
                {
                    oldSettingsFile.Delete();
                }
            }
            else
            {
                // if the old settings file exists move it to the correct location 
                if (oldSettingsFile.Exists)
                {
                    // MoveTo needs the target folder to exist, so the folder is created first.
                    if (!newSettingsFile.Directory.Exists)
                    {
                        newSettingsFile.Directory.Create();
                    }

                    oldSettingsFile.MoveTo(newSettingsFile.FullName);
                }
            }
        }

        /// <summary>
        /// Write the persistable application settings to file system 
        /// </summary>
        private void WriteConfigSettings()
        {
            // Copies the user-editable config values into application settings and stores the list
            // and capture objects as XML strings. ReadConfigSettings reads back the same keys, so
            // a new persisted field needs changes in both methods.
            Properties.Settings.Default.EngineerName = mConfig.EngineerName;
            Properties.Settings.Default.RootFolder = mConfig.RootFolder;
            Properties.Settings.Default.Filter1FileName = mConfig.Filter1FileName;
            Properties.Settings.Default.Filter2FileName = mConfig.Filter2FileName;
            Properties.Settings.Default.CableLengthUnit = mConfig.CableLengthUnit;
            Properties.Settings.Default.SourceFrequency = mConfig.SourceFrequency;
            Properties.Settings.Default.WitnessFacilityLabelName = mConfig.WitnessFacilityLabelName;
            Properties.Settings.Default.ActiveInstrumentPort = mConfig.ActiveInstrumentPort;
            Properties.Settings.Default.CableTypes = SerialiseObject(mConfig.CableTypes);
            Properties.Settings.Default.IntelligentCapture = SerialiseObject(mConfig.IntelligentCaptureSwitch);
            Properties.Settings.Default.StandardCaptureSettings = SerialiseObject(mConfig.StandardCaptureSettings);
            Properties.Settings.Default.ExtendedCaptureSettings = SerialiseObject(mConfig.ExtendedCaptureSettings);
            // Save writes the settings store, and it runs on every config property change through
            // mConfig_PropertyChanged.
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Serializes the object
        /// </summary>
        /// <typeparam name="T">Type of object</typeparam>
        /// <param name="toSerialise"></param>
        /// <returns></returns>
        private string SerialiseObject<T>(T toSerialise)
        {
            // Uses the runtime type rather than T, so an instance of a derived type is written
            // with its own type's layout.
            XmlSerializer xmlSerializer = new XmlSerializer(toSerialise.GetType());

            using (StringWriter textWriter = new StringWriter())
            {
                xmlSerializer.Serialize(textWriter, toSerialise);
                return textWriter.ToString();
            }
        }

        /// <summary>
        /// Deserializes the object
        /// </summary>
        /// <typeparam name="T">Type of object</typeparam>
        /// <param name="toDeserialise"></param>
        /// <returns></returns>
        public T DeserialiseObject<T>(string toDeserialise)
        {
            // A null or empty string gives default(T), which is null for the reference types used
            // here.
            if (string.IsNullOrEmpty(toDeserialise))
            {
                return default(T);
            }
            // Uses typeof(T), so the string must be XML whose root matches T; a mismatch makes
            // Deserialize throw.
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));

            using (StringReader sr = new StringReader(toDeserialise))
            {
                return (T)xmlSerializer.Deserialize(sr);
            }
        }

        /// <summary>
        /// Sets the non persisted config information to the configuration file
        /// </summary>
        private void ReadConfigSettings()
        {
            // The scalar values always overwrite the file values after trimming, so each of these
            // settings must be non-null.
            mConfig.EngineerName = Properties.Settings.Default.EngineerName.Trim();
            mConfig.RootFolder = Properties.Settings.Default.RootFolder.Trim();
            mConfig.Filter1FileName = Properties.Settings.Default.Filter1FileName.Trim();
            mConfig.Filter2FileName = Properties.Settings.Default.Filter2FileName.Trim();
            mConfig.CableLengthUnit = Properties.Settings.Default.CableLengthUnit.Trim();
            mConfig.SourceFrequency = Properties.Settings.Default.SourceFrequency.Trim();
            mConfig.WitnessFacilityLabelName = Properties.Settings.Default.WitnessFacilityLabelName.Trim();
            mConfig.ActiveInstrumentPort = Properties.Settings.Default.ActiveInstrumentPort.Trim();

            // The list and capture objects replace the file values only when a stored string
            // exists, so on a first run the lists from the configuration file are kept.
            if (!string.IsNullOrEmpty(Properties.Settings.Default.CableTypes))
            {
                mConfig.CableTypes = DeserialiseObject<List<CableType>>(Properties.Settings.Default.CableTypes);
            }

            if (!string.IsNullOrEmpty(Properties.Settings.Default.IntelligentCapture))
            {
                mConfig.IntelligentCaptureSwitch = DeserialiseObject<IntelligentCapture>(Properties.Settings.Default.IntelligentCapture);
            }

            if (!string.IsNullOrEmpty(Properties.Settings.Default.StandardCaptureSettings))
            {
                mConfig.StandardCaptureSettings = DeserialiseObject<CaptureSettings>(Properties.Settings.Default.StandardCaptureSettings);
            }

            if (!string.IsNullOrEmpty(Properties.Settings.Default.ExtendedCaptureSettings))
            {
                mConfig.ExtendedCaptureSettings = DeserialiseObject<CaptureSettings>(Properties.Settings.Default.ExtendedCaptureSettings);
            }
        }

        /// <summary>
        /// Show the settings form
        /// </summary>
        /// <returns>false if the user cancelled at startup</returns>
        private bool ShowSettings(bool startup)
        {
            // Opens modally. At startup this runs before mRun is created, so the form receives
            // null for the run.
            Settings settingsForm = new Settings(mConfig, this.mRun);
            settingsForm.Owner = this;
            settingsForm.ShowDialog();

            // config written to a new user location;
            // any changes made during locate hardware we need to refresh now
            if (mConfig.IsChanged || mConfig.UserAddedConfig.IsChanged)
            {
                // Refreshes the equipment details view only when the config or the user-added
                // config reports a change, then clears both flags so the next call starts clean.
                this.uxEquipmentDetails.Refresh();
                mConfig.IsChanged = false;
                mConfig.UserAddedConfig.IsChanged = false;
            }

            // if it's a new run do not proceed if the user cancelled
            if (settingsForm.DialogResult.HasValue && !settingsForm.DialogResult.Value && startup)
            {
                // Only an explicit false dialog result during startup counts as a cancel; calls
                // made after startup always return true.
                return false;
            }

            return true;
        }
      
        /// <summary>
        /// Start button pressed
        /// Start the capture
        /// </summary>
        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            // Validation failures list mRun.Error so the user can see which mandatory fields are
            // missing.
            if(!mRun.Validate())
            {
                Utils.ShowError(string.Format(CultureInfo.CurrentCulture, "Please Complete all mandatory fields\n\n{0}", mRun.Error));
                return;
            }

            // Three-phase captures need a phase name on channels 1 to 3; any other phase type
            // needs one only on channel 1.
            if (mConfig.PhaseType.Equals("Three Phase"))
            {
                if (string.IsNullOrEmpty(mRun.Ch1Phase) || string.IsNullOrEmpty(mRun.Ch2Phase) || string.IsNullOrEmpty(mRun.Ch3Phase))
                {
                    Utils.ShowError("No Phase Name has been chosen on one or more channel. Please correct this and start a capture again.");
                    return;
                }
            }
            else
            {
                if (string.IsNullOrEmpty(mRun.Ch1Phase))
                {
                    Utils.ShowError("No Phase Name has been chosen channel 1. Please correct this and start a capture again.");
                    return;
                }
            }

            // Any capture number other than "001" asks for confirmation, with Yes as the default
            // button.
            if (mRun.CaptureNumber != "001")
            {
                if (Utils.ShowQuestion("This Capture is the same as a previous capture, continue?",
                    MessageBoxButton.YesNo, MessageBoxResult.Yes) == MessageBoxResult.No)
                {
                    return;
                }
            }

            // The UI switches to running state and old graph data is cleared before the worker
            // starts. Because SetDisplay(true) disables Start, RunWorkerAsync is not called again
            // while the worker is busy.
            SetDisplay(true);
            mWork.ClearGraphData();

            btnSettings.Visibility = Visibility.Hidden;
            btnCancel.Visibility = Visibility.Visible;
            btnImport.IsEnabled = false;
            btnClear.IsEnabled = false;

            // The capture start time is stamped just before the background work begins.
            mRun.CaptureDate = System.DateTime.Now;
            mReadDataWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Sets status bars and buttons dependant on whether
        /// a data read is running
        /// </summary>
        private void SetDisplay(bool running)
        {
            // The status text is cleared on both branches.
            tbStatus.Text = "";

            if (running)
            {
                // Running state resets the stage bar and overall bar to 0, shows "Started" and
                // swaps Settings for Cancel. Skip becomes visible, but ProgressChanged enables it
                // only for waveform stages.
                barStatus.Value = 0;
                tbStatus.Visibility = Visibility.Visible;
                tbStatus.Text = "Started";
                barStatus.Visibility = Visibility.Visible;
                barOverall.Value = 0;
                
                btnSettings.Visibility = Visibility.Hidden;
                btnCancel.Visibility = Visibility.Visible;
                btnStart.IsEnabled = false;
                btnSkip.Visibility = Visibility.Visible;
                btnImport.IsEnabled = false;
                btnClear.IsEnabled = false;
            }
            else
            {
                // Idle state restores the buttons and hides the status text but leaves the overall
                // bar value alone, so a finished run keeps showing its result.
                barStatus.Value = 0;
                tbStatus.Visibility = Visibility.Hidden;
                btnSettings.Visibility = Visibility.Visible;
                btnCancel.Visibility = Visibility.Hidden;
                btnStart.IsEnabled = true;
                btnSkip.Visibility = Visibility.Hidden;
                btnImport.IsEnabled = true;
                btnClear.IsEnabled = true;
            }
        }

        /// <summary>
        /// the main work done in a background thread
        /// </summary>
        private void mReadDataWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Start runs to completion on a thread-pool thread. CancellationPending is checked
            // after it returns, so a cancel requested at any time during Start marks the run as
            // cancelled for RunWorkerCompleted.
            mWork.Start();

            if (mReadDataWorker.CancellationPending)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// the background read worker has finished
        /// </summary>
        private void mReadDataWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Cleared at each completion. If the user picks retry in the report,
            // RetryCapture_EventHandler sets it and restarts the worker, so the reset block below
            // is skipped and the UI stays in its running state.
            retryAttempted = false;
            // Copies the end time, the event count and the first three waveform counters from the
            // worker into the run, so both arrays need at least three elements.
            mRun.CaptureEndDate = System.DateTime.Now;
            mRun.EventsCounter = mWork.eventsCounter;
            Array.Copy(mWork.waveformCounter, mRun.WaveformCounter, 3);

            // Cancelled runs show full bars and offer to export what was captured; on Yes the
            // saved path is shown.
            if (e.Cancelled)
            {
                mWork.OverallStatus = Constants.WorkerStatusValues.Cancelled;
                mWork.Log.AddEntry(string.Format(CultureInfo.CurrentCulture, "Read Cancelled by user."));
                barOverall.Value = 100;
                barStatus.Value = 100;

                if (Utils.ShowInformation("Read Cancelled, Do you want to save the output?",
                    MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    mWork.Export();
                    Utils.ShowInformation(string.Format(CultureInfo.CurrentCulture,
                    "Capture Cancelled, The output has been saved to:\n{0}",
                    mWork.SavedFile.FullName));
                }

                ResetProgressInformation();
            }
            else
            {
                barStatus.Value = 100;
                // The default Yes means a successful run exports and shows the report without
                // asking.
                MessageBoxResult dialogResult = MessageBoxResult.Yes;

                // A failed run turns the overall bar red, hides the stage bar and asks whether to
                // save the partial output.
                if (mWork.OverallStatus == Constants.WorkerStatusValues.Failed)
                {
                    tbStatus.Text = "Complete - Failed";
                    barOverall.Value = 100;
                    barOverall.Foreground = new SolidColorBrush(Colors.Red);
                    barStatus.Visibility = Visibility.Hidden;

                    dialogResult = Utils.ShowInformation( 
                        string.Format(CultureInfo.CurrentCulture, "An error occurred:\n{0}\n\nWould you like to save the partial output?", this.mWork.ErrorMessage),
                        MessageBoxButton.YesNo);
                }
                else if (mWork.OverallStatus == Constants.WorkerStatusValues.FailedChecks)
                {
                    // A run with FailedChecks is neither exported nor reported.
                    dialogResult = MessageBoxResult.No;

                    // Not sure of the status of the progress bars so reset them
                    ResetProgressInformation();
                }
                else
                {
                    tbStatus.Text = "Complete";
                    barOverall.Value = 100;
                }

                if (dialogResult == MessageBoxResult.Yes)
                {
                    tbStatus.Text = "Exporting Data";
                    tbStatus.UpdateLayout();

                    mWork.Export();
                    mWork.Log.AddEntry("Finished data export");

                    // A non-zero phase-lost count adds a warning after export; the same counter
                    // turns the bars orange during progress.
                    if (mConfig.TotalPhaseLostCounter > 0)
                    {
                        Utils.ShowWarning("The Phase Reference source was lost during capture. \nThis could result in an inability to correctly analyse the captured data.",
                            MessageBoxButton.OK);
                    }

                    mWork.Log.AddEntry("Initialisng cpature report");

                    // The report gets the run, the status name and the saved file path, and its
                    // retry event is wired to restart the capture.
                    CaptureReport captureReportMessage = new CaptureReport(mRun, mWork.OverallStatus.ToString(), mWork.SavedFile.FullName);
                    captureReportMessage.RetryCapture += new CaptureReport.RetryEventHandler(RetryCapture_EventHandler);

                    mWork.Log.AddEntry("About to show capture report");

                    //Close the graph if the user opens a new one from the report window.
                    if (InstrumentReader.GrapherView != null)
                    {
                        // Any open graph window is closed first, so the report can open a new one.
                        InstrumentReader.GrapherView.Close();
                    }

                    // This handler already runs on the UI thread, so Invoke runs the lambda
                    // synchronously. It switches the shared graph settings to file mode with phase
                    // 1 and channel 1 enabled before the report opens.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        App.GraphingConfig.IsFromFile = true;
                        App.GraphingConfig.SetPhase(1);
                        App.GraphingConfig.ChannelSelection = 1;
                        App.GraphingConfig.Channel1Enabled = true;
                    }));

                    // Modal; a retry chosen inside the report restarts the worker before this call
                    // returns.
                    captureReportMessage.ShowDialog();
                    ButtonGraphs.IsEnabled = false;
                }

                btnImport.IsEnabled = true;
                btnClear.IsEnabled = true;
            }

            if (!retryAttempted)
            {
                // Reset the progress bars to how we started
                ResetProgressInformation();
                // When there is no retry, bars, colours and buttons go back to idle, and the
                // planned capture number and file name are refreshed. The refresh happens only
                // here, so a retried capture keeps its number.
                barOverall.Value = 0;
                barOverall.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF01D328"));
                barStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF01D328"));

                // only when not retrying should we update the planned capture number 
                // update the file name since a read has succeeded (or we've decided not to proceed)
                mRun.RefreshPlannedCaptureNumberAndFileName();

                // make the UI line up with reality 
                SetDisplay(false);
                this.btnCancel.Visibility = Visibility.Hidden;
                this.btnSettings.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Event handler for retrying the capture
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RetryCapture_EventHandler(Object sender, EventArgs e)
        {
            // The flag stops RunWorkerCompleted from resetting the UI after the report closes, and
            // the handler unsubscribes itself so one report cannot trigger a second restart.
            retryAttempted = true;
            ((CaptureReport)sender).RetryCapture -= new CaptureReport.RetryEventHandler(RetryCapture_EventHandler);

            // Reset the progress bars to how we started
            barOverall.Value = 0;
            // The bars go back to 0 in the normal green, since a failed or phase-lost run may have
            // left them red or orange.
            barOverall.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF01D328"));
            barStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF01D328"));

            // Change the UI
            SetDisplay(true);
            btnSettings.Visibility = Visibility.Hidden;
            btnCancel.Visibility = Visibility.Visible;

            // Start capture
            mRun.CaptureDate = System.DateTime.Now;
            // RunWorkerAsync is allowed here even though this is reached from inside
            // RunWorkerCompleted, because the worker is no longer busy when its completion event
            // is raised.
            mReadDataWorker.RunWorkerAsync();
        }

        /// <summary>
        /// the backround read worker progress has been changed
        /// </summary>
        private void mReadDataWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // The stage count depends on the phase type: 3 sources for three-phase, otherwise 1.
            int noOfSources = 0;
            if (mRun.CurrentConfiguration.PhaseType.Equals("Three Phase"))
            {
                noOfSources = 3;
            }
            else
            {
                noOfSources = 1;
            }

            // For three-phase, 3*(3+1)*2+3 = 27 stages, so each finished stage adds about 3.70;
            // for single-phase, 3*2*2+3 = 15 stages, adding about 6.67.
            int barCount = 3 * (noOfSources + 1) * 2 + 3;
            double incriment = 100.0 / barCount;

            // The stage bar follows the reported percentage, and the status text shows the user
            // state when one is given.
            barStatus.Value = e.ProgressPercentage;
            if (e.UserState != null)
            {
                tbStatus.Text = e.UserState.ToString();

                // Skip is enabled only for stages whose text mentions "waveform". The skip flag is
                // cleared on every text report, so a skip applies only to the stage in progress.
                if (e.UserState.ToString().ToLower().Contains("waveform"))
                {
                    btnSkip.IsEnabled = true;
                    mRun.SkipCurrentStageFlag = false;
                }
                else
                {
                    btnSkip.IsEnabled = false;
                    mRun.SkipCurrentStageFlag = false;
                }
            }

            // The overall bar moves up by one increment each time a report brings the stage bar to
            // 100.
            if (barStatus.Value == 100)
            {
                barOverall.Value = barOverall.Value + incriment;
            }

            // Once the phase reference has been lost, both bars turn orange for the rest of the
            // run.
            if (mConfig.TotalPhaseLostCounter > 0)
            {
                barStatus.Foreground = new SolidColorBrush(Colors.Orange);
                barOverall.Foreground = new SolidColorBrush(Colors.Orange);
            }
        }

        /// <summary>
        /// Config has been changed, write it to the configuration file
        /// </summary>
        private void mConfig_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Every single property change saves all persisted config values, not only the one
            // that changed.
            WriteConfigSettings();
        }

        /// <summary>
        /// User config has been changed, write it to the user config file
        /// </summary>
        private void userAddedConfig_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Each change rewrites the whole user-added config file.
            WriteUserCustomConfig();
        }

        /// <summary>
        /// cancel running read 
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // This only requests cancellation; RunWorkerCompleted then runs with Cancelled set
            // once DoWork returns.
            mReadDataWorker.CancelAsync();
        }

        /// <summary>
        /// Window is closing, ensure that the background thread
        /// stops or we will still be waiting for data from the instrument
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Asks for confirmation only while a capture is running; answering No cancels the
            // close.
            if (mReadDataWorker.IsBusy)
            {
                if (MessageBox.Show("Read in progress, continue with Close?",
                    "Cable Sampler", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
                {
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// locate hardware or adjust settings i.e. the locations of where data is found or saved to
        /// </summary>
        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            // The result is ignored, because a call made after startup always returns true.
            ShowSettings(false);
        }
     
        /// <summary>
        /// Logs the exception once mWork exists and always marks it handled, so the application
        /// does not terminate.
        /// </summary>
        void Current_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            if (mWork != null)
            {
                mWork.Log.AddEntry("Unhandled Exception", e.Exception);
            }

            e.Handled = true;
        }

        private void btnAbout_Click(object sender, RoutedEventArgs e)
        {
            // The form is given the shared run and worker. Asset data is read from the instrument
            // into the run again just before the modal dialog opens.
            About aboutForm = new About(mRun, mWork);
            aboutForm.Owner = Application.Current.MainWindow;

            mWork.GetInstrumentAssetData();
            aboutForm.ShowDialog();
        }

        private void btnSkip_Click(object sender, RoutedEventArgs e)
        {
            // Skips the stage in progress and records that some stage was skipped; ProgressChanged
            // clears only the first flag at the next stage report.
            mRun.SkipCurrentStageFlag = true;
            mRun.AnyStageSkipped = true;
        }

        /// <summary>
        /// Resets only the status text and the stage bar; the overall bar and colours are handled
        /// by the callers.
        /// </summary>
        private void ResetProgressInformation()
        {
            // Not sure of the status of the progress bars so reset them
            tbStatus.Text = "Ready";
            barStatus.Visibility = Visibility.Hidden;
            barStatus.Value = 0;
        }

        /// <summary>
        /// Allows a single graph window at a time through the static InstrumentReader.GrapherView.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (InstrumentReader.GrapherView != null)
                return;

            InstrumentReader.GrapherView = new GraphView()
            {
                Owner = Application.Current.MainWindow
            };

            // The non-modal graph window is placed 685 units to the right of the owner's left
            // edge, level with its top.
            InstrumentReader.GrapherView.Left = InstrumentReader.GrapherView.Owner.Left + 685;
            InstrumentReader.GrapherView.Top = InstrumentReader.GrapherView.Owner.Top;

            InstrumentReader.GrapherView.Show();
        }
        #endregion

        #region 'Import' Button Methods
        private void btnImport_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Multiselect = false;
            dlg.Title = "Select Import File";

            // The dialog starts in the folder of the last import file, or in the application
            // folder if nothing has been imported yet.
            if (string.IsNullOrEmpty(mRun.Importer.ImportFileName))
            {
                dlg.InitialDirectory = Utils.GetApplicationFolder();
            }
            else
            {
                FileInfo fileInfo = new FileInfo(mRun.Importer.ImportFileName);
                dlg.InitialDirectory = fileInfo.Directory.FullName;
            }

            dlg.Filter = "Import Files (*.csv)|*.csv|All Files (*.*)|*.*";
            // The dialog result is ignored; a cancelled dialog leaves FileName empty, so nothing
            // is imported.
            dlg.ShowDialog();

            if (!string.IsNullOrEmpty(dlg.FileName))
            {
                // The file is loaded into the run's importer before the modal import window opens
                // on that same importer.
                this.mRun.Importer.GetImportDataFromFile(dlg.FileName);

                DataImportWindow importWindow = new DataImportWindow(mRun, mRun.Importer);
                importWindow.Owner = this;
                importWindow.ShowDialog();
            }
        }

        /// <summary>
        /// Clears the job and cable fields; the engineer name and the capture counters are left as
        /// they are.
        /// </summary>
        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            mRun.Location = "";
            mRun.CableLength = "";
            mRun.CableType = null;
            mRun.CircuitID = "";
            mRun.Customer = "";
            mRun.FeederName = "";
            mRun.FeederNumber = "";
            mRun.LicenceArea = "";
            mRun.Location = "";
            mRun.Notes = "";
            mRun.PrimarySubstation = "";
            mRun.RemoteEnd = "";
            mRun.RemoteEndId = "";
            mRun.RfctType = "";
            mRun.SubstationID = "";
            mRun.SwitchPosition = "";
            mRun.Voltage = "";
            mRun.WitnessFacilityName = "";
            mRun.JobNumber = "";
        }
        #endregion
    }
}
