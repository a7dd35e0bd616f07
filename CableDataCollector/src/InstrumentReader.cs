/*
 * Runs a capture session against a serial-connected instrument, then prepares the captured data
 * for file output and live graphing. Capture opens the port, and DoCapture reads asset data,
 * checks sensor and phase reference connections, and makes three passes through RunCapture:
 * unfiltered, Filter1 and Filter2. Each pass goes through CollectRawAndWaveforms, which loads
 * filter coefficients, streams raw events to a binary file with CaptureRawData, then gathers
 * waveforms for each trigger channel into CSV files with CaptureWaveforms. After the standard
 * passes, CheckForExtendedCapture asks an external Python step about the saved waveform files and
 * may start a second set of passes with extended settings. The steps share state through fields:
 * mLastError carries the latest error text, the waveform arrays hold the most recent batch, and
 * static lists feed the graph window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using CableDataCollector.ConfigurationObjects;
using System.Windows;
using ExtendedCapture;

namespace CableDataCollector
{
    /// <summary>
    /// Holds the serial worker for one capture session and closes its port on Dispose. A Worker,
    /// Config and RunData are passed in, and results are written back into them.
    /// </summary>
    public class InstrumentReader : IDisposable
    {
        //Used for reading responses from the instrument
        private const int RESPONSE_BUFFER_LENGTH = 5000;

        //The length of each waveform header
        private const int WAVEFORM_HEADER_LENGTH = 3;

        //Dictated by the Destination Address config
        private byte mDestinationByte;

        //The worker object (this is the running capture session)
        private Worker mCurrentWorker;

        //The current configuration
        private Config mCurrentConfig;

        //The current run data (characteristics of the current capture environment)
        private RunData mCurrentRun;

        //Handles physical comms with the instrument
        private SerialPortWorker mSerialPortWorker;

        //Runs the decision algorithm for extended capture
        private ExtendedCapture.PythonWrapper python;

        /// <summary>
        /// GetPhaseAndAmplitudeRawDataByChannel replaces this with a new empty list on every call.
        /// </summary>
        public List<MeasuredEvent> MeasuredEventList { get; set; }

        /// <summary>
        /// Failing steps overwrite this, and Capture copies it to the worker's ErrorMessage when
        /// the status is Failed. CaptureRawData empties it on the first event received, and
        /// CaptureWaveforms loads a generic text at its start. Its value therefore reflects the
        /// last step that wrote it.
        /// </summary>
        private string mLastError = "An unspecified error has occurred. Please contact the support team for assistance.";

        public string LastError
        {
            get { return mLastError; }
        }

        /// <summary>
        /// Chooses only the progress and log wording and whether RunCapture sets up the graph. The
        /// capture settings are passed separately.
        /// </summary>
        private enum CaptureType
        {
            Standard = 0,
            Extended = 1
        }

        /// <summary>
        /// Called through Dispatcher.Invoke from RunCapture because it builds a window, so it runs
        /// on the UI thread. It raises ShowGraphButton, creates a window owned by the main window,
        /// turns on graphing and clears the shared graph configuration, then shows the window.
        /// </summary>
        private void CreateGraphView()
        {
            ShowGraphButton?.Invoke(this, new ShowGraphButtonEventArgs() { ShowGraph = true });
            GrapherView = new GraphView()
            {
                Owner = Application.Current.MainWindow,
            };

            // Places the graph window 685 pixels to the right of the main window's left edge,
            // aligned with its top.
            GrapherView.Left = GrapherView.Owner.Left + 685;
            GrapherView.Top = GrapherView.Owner.Top;

            // Graphing is enabled and the old series cleared before Show, so the new window starts
            // without data from an earlier run.
            App.GraphingConfig.IsGraphingEnabled = true;
            App.GraphingConfig.Clear();
            GrapherView.Show();
        }

        // Added for Graph Interface
        public static GraphView GrapherView;
        /// <summary>
        /// Static, so these lists are shared by every InstrumentReader. Each entry is one waveform:
        /// three header values followed by its samples, as assembled by GetChannelWaveform.
        /// </summary>
        public static List<short[]> _channel1WaveList;
        public static List<short[]> _channel2WaveList;
        public static List<short[]> _channel3WaveList;
        /// <summary>
        /// Raw event records from the current CaptureRawData call, one byte array per instrument
        /// response. CaptureRawData clears it when it starts, and
        /// GetPhaseAndAmplitudeRawDataByChannel reads it.
        /// </summary>
        public List<byte[]> _phasedata;
        /// <summary>
        /// Each entry is {phase in degrees, amplitude}. GetPhaseAndAmplitudeRawDataByChannel
        /// replaces the list for the matching trigger channel rather than appending to it.
        /// </summary>
        public static List<double[]> _channel1PhaseAndAmplituseData;
        public static List<double[]> _channel2PhaseAndAmplituseData;
        public static List<double[]> _channel3PhaseAndAmplituseData;
        /// <summary>
        /// Indexed [channel, waveform, header value]. CaptureWaveforms allocates it again on each
        /// call, so it holds only the last trigger channel of the most recent pass.
        /// </summary>
        private ushort[,,] waveformHeaderData;
        /// <summary>
        /// Indexed [channel, sample, waveform], with the sample before the waveform, unlike the
        /// header array. Holds decoded, sign-extended samples, 6144 per waveform.
        /// </summary>
        private short[,,] waveformvalues;
        private const double GainScalingFactor = 14.9;
        /// <summary>
        /// Raised with ShowGraph set to true when CreateGraphView builds the graph window.
        /// </summary>
        public event EventHandler<ShowGraphButtonEventArgs> ShowGraphButton;

        /// <summary>
        /// Builds the serial worker from the configured port settings but opens no port. Every
        /// construction puts new instances in the static graph lists, so anything still holding the
        /// old lists sees no later data.
        /// </summary>
        public InstrumentReader(Worker currentWorker, Config currentConfig, RunData runData)
        {
            mCurrentWorker = currentWorker;
            mCurrentConfig = currentConfig;
            mCurrentRun = runData;
            _phasedata = new List<byte[]>();
            _channel1PhaseAndAmplituseData = new List<double[]>();
            _channel2PhaseAndAmplituseData = new List<double[]>();
            _channel3PhaseAndAmplituseData = new List<double[]>();
            _channel1WaveList = new List<short[]>();
            _channel2WaveList = new List<short[]>();
            _channel3WaveList = new List<short[]>();

            mSerialPortWorker = new SerialPortWorker(mCurrentConfig.SerialBaudRate, mCurrentConfig.SerialDataBits, mCurrentConfig.SerialParity,
                                            mCurrentConfig.SerialStopBits, mCurrentConfig.DefaultReadTimeout, mCurrentConfig.DefaultWriteTimeout, mCurrentWorker.Log);

            if (mCurrentWorker.Log.LogLevel == Constants.LogLevelValues.Verbose)
            {
                mCurrentWorker.Log.AddEntry(string.Format(CultureInfo.CurrentCulture,
                    "Initialised Port with Baud = {0}, Data Bits = {1}, Parity = {2}, Stop Bits = {3}, Read Timeout = {4}, Write Timeout = {5}",
                                                        mCurrentConfig.SerialBaudRate, mCurrentConfig.SerialDataBits, mCurrentConfig.SerialParity,
                                                            mCurrentConfig.SerialStopBits, mCurrentConfig.DefaultReadTimeout, mCurrentConfig.DefaultWriteTimeout));
            }

            // Convert.ToByte with base 16 throws for text that is not hex or is above FF, so a bad
            // DestinationAddress fails construction.
            mDestinationByte = Convert.ToByte(mCurrentConfig.DestinationAddress, 16);
            
            // Only stored here. CheckForExtendedCapture calls it later with the paths of saved
            // waveform files.
            python = new ExtendedCapture.PythonWrapper(mCurrentConfig.PythonExe, mCurrentConfig.PythonScript);
        }

        /// <summary>
        /// Empties the six static graph lists in place and keeps the same instances, so existing
        /// references stay valid. _phasedata is left alone.
        /// </summary>
        public void ClearGraphData()
        {
            if (_channel1WaveList != null)
            {
                _channel1WaveList.Clear();
            }

            if (_channel2WaveList != null)
            {
                _channel2WaveList.Clear();
            }

            if (_channel3WaveList != null)
            {
                _channel3WaveList.Clear();
            }

            if (_channel1PhaseAndAmplituseData != null)
            {
                _channel1PhaseAndAmplituseData.Clear();
            }

            if (_channel2PhaseAndAmplituseData != null)
            {
                _channel2PhaseAndAmplituseData.Clear();
            }

            if (_channel3PhaseAndAmplituseData != null)
            {
                _channel3PhaseAndAmplituseData.Clear();
            }
        }

        //Checks whether a Port is valid
        public bool CheckDefaultPort()
        {
            bool res = true;
            // PingIt opens the port, pings and closes it again, so the port is closed when this
            // returns, whether the check passed or failed.
            if (!PingIt(mCurrentConfig.ActiveInstrumentPort))
            {
                mCurrentWorker.Log.AddEntry("Check Default Port failed for port: " + mCurrentConfig.ActiveInstrumentPort);
                res = false;
            }
            return res;
        }

        //Pings all ports, except the active port if it is valid
        public String FindPort()
        {
            //First check that we don't have a default port
            if (!string.IsNullOrEmpty(mCurrentConfig.ActiveInstrumentPort))
            {
                // The configured port is tried first. If it answers, no other port is probed.
                if (PingIt(mCurrentConfig.ActiveInstrumentPort))
                {
                    return mCurrentConfig.ActiveInstrumentPort;
                }
            }

            //Otherwise we need to loop through the remaining ports
            //First read the list again (to update it), just in case
            mSerialPortWorker.GetPorts();
            // GetPorts refreshes the port list, and GetNextPort walks it until it returns null or
            // empty. The first port that answers a ping is returned, already closed by PingIt.
            string portName = mSerialPortWorker.GetNextPort();
            while (!String.IsNullOrEmpty(portName))
            {
                // The configured port was already pinged above (or is unset), so the loop skips it
                // instead of opening it a second time.
                if (portName != mCurrentConfig.ActiveInstrumentPort)
                {
                    //Ping the port
                    if (PingIt(portName))
                    {
                       return portName;
                    }
                }
                portName = mSerialPortWorker.GetNextPort();
            }
            // An empty string means no port answered.
            return String.Empty;
        }

        //The main capture method
        public void Capture()
        {

            //Setup the instrument (port settings etc)
            if (!InitialiseCapture())
            {
                // The port could not be opened, so the capture is marked failed before any
                // instrument command is sent.
                mCurrentWorker.OverallStatus = Constants.WorkerStatusValues.Failed;
                mCurrentWorker.ErrorMessage = mLastError;
                return;
            }

            //Now we capture the data
            mCurrentWorker.OverallStatus = DoCapture();
            // The port is closed after DoCapture whatever the result, including Cancelled and
            // FailedChecks.
            mSerialPortWorker.Close();

            //In case of failure, pass back the error message
            if (mCurrentWorker.OverallStatus == Constants.WorkerStatusValues.Failed)
            {
                // Only Failed copies the error text. FailedChecks and Cancelled leave ErrorMessage
                // untouched.
                mCurrentWorker.ErrorMessage = mLastError;
            }
        }

        /// <summary>
        /// Runs one filter pass. It loads the coefficient file into each channel in use, enables
        /// events, checks the phase reference, and streams raw events for EventCapturePeriod
        /// seconds. It then disables events and, for each trigger channel, sets up the instrument
        /// and collects waveforms into files named for that channel. It returns Completed,
        /// Cancelled or Failed. Failures inside the void capture helpers arrive through
        /// mCurrentWorker.OverallStatus.
        /// </summary>
        private Constants.WorkerStatusValues CollectRawAndWaveforms(String description, String rawFileName, String[] waveformFileName,
            String filter, CaptureSettings captureSettings, CaptureType captureType)
        {
            int numberOfChannels = 0;
            string[] tempFileNames = new string[3];
            byte[] response = new byte[12];

            // Only the exact text "Three Phase" gives three channels. Any other PhaseType gives
            // one.
            numberOfChannels = mCurrentConfig.PhaseType.Equals("Three Phase") ? 3 : 1;

            // Channels are numbered from 1 here. Coefficients go to the instrument before events
            // are enabled, and the first channel that fails stops the pass.
            for (int i = 1; i <= numberOfChannels; i++)
            {
                if (!SetCoefficients(filter, i))
                {
                    return Constants.WorkerStatusValues.Failed;
                }
            }

            
            if (captureType == CaptureType.Extended)
            {
                mCurrentWorker.ReportProgress(0, "Reading " + description + " Raw Data (Extended)");
                mCurrentWorker.Log.AddEntry("Reading " + description + " Raw Data (Extended)");
            }
            else
            {
                mCurrentWorker.ReportProgress(0, "Reading " + description + " Raw Data");
                mCurrentWorker.Log.AddEntry("Reading " + description + " Raw Data");
            }

            //Enable Events and start capture
            if (mCurrentConfig.PhaseType.Equals("Single Phase"))
            {
                // Only "Single Phase" enables channel 1 alone. Any other PhaseType text enables
                // all three channels, even though numberOfChannels is then 1 unless the text is
                // "Three Phase".
                if (!SendEventEnableCommand(true, false, false))
                {
                    return Constants.WorkerStatusValues.Failed;
                }
            }
            else
            {
                if (!SendEventEnableCommand(true, true, true))
                {
                    return Constants.WorkerStatusValues.Failed;
                }
            }

            //When started check to see if work was cancelled, if so
            //return with a cancelled result
            if (mCurrentWorker.IsCancelled)
            {
                // Checked after events are enabled and before any raw data is read.
                return Constants.WorkerStatusValues.Cancelled;
            }

            // CheckPhaseReferenceStatus fails only when the command fails. A missing reference is
            // only logged and flagged, so the pass goes on.
            if (!CheckPhaseReferenceStatus())
            {
                return Constants.WorkerStatusValues.Failed;
            }

            //Capture the data
            CaptureRawData(rawFileName, captureSettings.EventCapturePeriod);

            //Stop data collection
            if (!SendEventEnableCommand(false, false, false))
            {
                // In three-phase mode, a failed stop command gets one retry after the buffered
                // input is discarded. Single phase fails at once.
                if (mCurrentConfig.PhaseType.Equals("Three Phase"))
                {
                    mSerialPortWorker.IgnoreAllBufferContent();
                    if (!SendEventEnableCommand(false, false, false))
                    {
                        return Constants.WorkerStatusValues.Failed;
                    }
                }
                else
                {
                    return Constants.WorkerStatusValues.Failed;
                }
            }

            //Check to see if capture was aborted or failed
            if (mCurrentWorker.IsCancelled || mCurrentWorker.OverallStatus == Constants.WorkerStatusValues.Failed)
            {
                // CaptureRawData reports its failures only by setting OverallStatus, so that
                // status is passed back here.
                return mCurrentWorker.OverallStatus;
            }

            //Check to see if work was cancelled, if so
            //return with a cancelled result
            if (mCurrentWorker.IsCancelled)
            {
                return Constants.WorkerStatusValues.Cancelled;
            }

            //Now capture the waveforms
            for (int trigChannel = 1; trigChannel <= numberOfChannels; trigChannel++)
            {
                // Each channel takes a turn as trigger source. Every turn writes a full set of
                // per-channel waveform files named for that trigger channel.
                if (captureType == CaptureType.Extended)
                {
                    mCurrentWorker.ReportProgress(0, "Reading " + description + " Waveforms using CH" + (trigChannel) +
                        " as trigger source. (" + trigChannel + "/" + numberOfChannels + ") (Extended)");
                    mCurrentWorker.Log.AddEntry("Reading " + description + " Waveforms using CH" + (trigChannel) +
                        " as trigger source. (" + trigChannel + "/" + numberOfChannels + ") (Extended)");
                }
                else
                {
                    mCurrentWorker.ReportProgress(0, "Reading " + description + " Waveforms using CH" + (trigChannel) +
                        " as trigger source. (" + trigChannel + "/" + numberOfChannels + ")");
                    mCurrentWorker.Log.AddEntry("Reading " + description + " Waveforms using CH" + (trigChannel) +
                        " as trigger source. (" + trigChannel + "/" + numberOfChannels + ")");
                }
                

                // The reference channel found by CheckConnections (1 to 3, or 4) stays fixed while
                // the trigger source changes.
                if (!SendCDCSetupCommand(mCurrentConfig.PhaseReferenceChannel, trigChannel, mCurrentConfig.SampleRate, mCurrentConfig.SourceFrequency))
                {
                    return Constants.WorkerStatusValues.Failed;
                }

                if (!CheckPhaseReferenceStatus())
                {
                    return Constants.WorkerStatusValues.Failed;
                }

                //Rename waveform file name
                for (int i = 0; i < numberOfChannels; i++)
                {
                    // Every occurrence of the description in the path gets the trigger suffix. For
                    // example, "Unfiltered_wave1.csv" with trigger channel 2 becomes
                    // "Unfiltered_TCH2_wave1.csv".
                    tempFileNames[i] = waveformFileName[i].Replace(description, description + "_TCH" + trigChannel);
                }

                // Phase and amplitude points are built only in the unfiltered pass, from the raw
                // events of this pass. Each trigger channel reads a different byte offset of the
                // same records.
                if (description == "Unfiltered")
                {
                    GetPhaseAndAmplitudeRawDataByChannel(trigChannel);
                }

                //The method that does all the magic of receiving and saving waveforms is called
                CaptureWaveforms(numberOfChannels, tempFileNames, captureSettings, captureType);
            }

            // The clear waveform command that CaptureWaveforms sends is sent once more after the
            // last trigger channel.
            if (!mSerialPortWorker.SendCommand(Messages.MESSAGE_CLEAR_WAVEFORM_BUFFER, null, 0, ref response))
            {
                // A failed final clear fails the pass even if every waveform was captured.
                return Constants.WorkerStatusValues.Failed;
            }

            //Check to see if capture was aborted or failed
            if (mCurrentWorker.IsCancelled || mCurrentWorker.OverallStatus == Constants.WorkerStatusValues.Failed)
            {
                // CaptureWaveforms sets OverallStatus instead of returning a value, so its failure
                // shows up only here.
                return mCurrentWorker.OverallStatus;
            }
            // Reached only when nothing was cancelled and OverallStatus was not set to Failed.
            return Constants.WorkerStatusValues.Completed;
        }

        /// <summary>
        /// Resets the counters and phase reference state, reads asset data, checks connections,
        /// runs the standard capture, and decides whether an extended capture follows. Asset data
        /// has to be read first because CheckRFCTConnections picks its registers from the CDC
        /// version it sets.
        /// </summary>
        private Constants.WorkerStatusValues DoCapture()
        {
            Constants.WorkerStatusValues status = Constants.WorkerStatusValues.None;

            // Counters for this session, indexed 0 to 2 for the three channels. CaptureRawData and
            // CaptureWaveforms increment them.
            mCurrentWorker.eventsCounter = 0;
            mCurrentWorker.waveformCounter[0] = 0;
            mCurrentWorker.waveformCounter[1] = 0;
            mCurrentWorker.waveformCounter[2] = 0;
            // Reference channel 0 means none has been found yet. CheckConnections sets it to 4 or
            // to a channel from 1 to 3.
            mCurrentConfig.PhaseReferenceChannel = 0;
            mCurrentConfig.PhaseReferenceConnected = false;

            //First we obtain the Asset Data from the instrument
            if (!GetAssetDataFromInstrument())
            {
                return Constants.WorkerStatusValues.Failed;
            }

            //Let's check connections
            status = CheckConnections();
            // Reset after CheckConnections, so phase-lost counts picked up while probing
            // connections are not included in the capture total.
            mCurrentConfig.TotalPhaseLostCounter = 0;
            // CheckConnections returns None on success, so only Failed and FailedChecks stop here.
            if (status == Constants.WorkerStatusValues.Failed || status == Constants.WorkerStatusValues.FailedChecks)
            {
                return status;
            }

            //Capture events and waveforms with standard parameters
            status = RunCapture(mCurrentConfig.StandardCaptureSettings, CaptureType.Standard);

            if (status != Constants.WorkerStatusValues.Completed)
            {
                return status;
            }

            // If intelligent capture is off, this default says no extended capture is needed.
            var captureResultItem = new ExtendedCaptureResultItem() { ExtendedCaptureRequired = false };

            int numberOfChannels = 0;

            numberOfChannels = mCurrentConfig.PhaseType.Equals("Three Phase") ? 3 : 1;

            // The files are checked in the order Unfiltered, Filter1, Filter2. The first one that
            // asks for an extended capture ends the checks. Progress messages for the skipped
            // checks are still sent, 100 ms apart.
            if (mCurrentConfig.IntelligentCaptureSwitch.Enabled)
            {
                //are we doing extended capture based on the data captured?
                captureResultItem = CheckForExtendedCapture(numberOfChannels, mCurrentWorker.UnfilteredWaveformFileNameList, "Unfiltered");

                if (captureResultItem.ExtendedCaptureRequired)
                {
                    mCurrentWorker.ReportProgress(100, "Filter1 check not required.");
                    Thread.Sleep(100);
                    mCurrentWorker.ReportProgress(100, "Filter2 check not required.");
                    Thread.Sleep(100);
                }
                else
                {
                    captureResultItem = CheckForExtendedCapture(numberOfChannels, mCurrentWorker.Filter1WaveformFileNameList, "Filter1");

                    if (captureResultItem.ExtendedCaptureRequired)
                    {
                        mCurrentWorker.ReportProgress(100, "Filter2 check not required.");
                        Thread.Sleep(100);
                    }
                    else
                    {
                        captureResultItem = CheckForExtendedCapture(numberOfChannels, mCurrentWorker.Filter2WaveformFileNameList, "Filter2");
                    }
                }
            }

            // The decision is stored in the run data whether or not an extended capture follows.
            mCurrentRun.CaptureResult = captureResultItem;
            if (captureResultItem.ExtendedCaptureRequired)
            {
                //a secondary capture is required, collect with extended capture settings
                status = RunCapture(mCurrentConfig.ExtendedCaptureSettings, CaptureType.Extended);

                // An extended pass that does not complete ends the session with its status.
                if (status != Constants.WorkerStatusValues.Completed)
                {
                    return status;
                }
            }
            else
            {
                // Without an extended pass, progress is still reported three times
                // (numberOfChannels + 1) times. That is once per raw read and per trigger channel
                // in each of the three passes: 12 reports for three phase and 6 for single phase.
                mCurrentWorker.Log.AddEntry("Extended capture not required.");
                //pad out capture progress bar to 100% and continue.
                for (int i = 0; i < 3; i++)
                {
                    for (int j = 0; j < numberOfChannels + 1; j++)
                    {
                        mCurrentWorker.ReportProgress(100, "Extended capture not required.");
                        Thread.Sleep(100);
                    }
                }
            }

            //Export to CSV
            mCurrentWorker.ReportProgress(200, "Exporting Data");
            Thread.Sleep(100);

            // A final status read before export. As elsewhere, only a failed command fails the
            // capture, not a missing reference.
            if (!CheckPhaseReferenceStatus())
            {
                return Constants.WorkerStatusValues.Failed;
            }
            return Constants.WorkerStatusValues.Completed;
        }

        /// <summary>
        /// Runs the three passes in a fixed order: unfiltered with the all-pass coefficient file,
        /// then Filter1, then Filter2. A pass that does not complete ends the run. After a standard
        /// unfiltered pass, the latest waveform batch is copied into the graph lists and the graph
        /// window is opened.
        /// </summary>
        private Constants.WorkerStatusValues RunCapture(CaptureSettings captureSettings, CaptureType captureType)
        {
            //Capture events and waveforms with standard parameters
            Constants.WorkerStatusValues status = CollectRawAndWaveforms("Unfiltered", mCurrentWorker.mUnfilteredRawDataFileName,
                mCurrentWorker.UnfilteredWaveformFileNameList, mCurrentConfig.AllPassFilterFileName, captureSettings, captureType);
            if (status == Constants.WorkerStatusValues.Completed)
            {
                if (captureType == CaptureType.Standard)
                {
                    // waveformHeaderData and waveformvalues now hold the unfiltered pass's last
                    // trigger channel, because each trigger channel reallocates them.
                    GetChannelWaveform(_channel1WaveList, 0);
                    // Dispatcher.Invoke waits for the UI thread, so the window exists before the
                    // following block sets the graph configuration.
                    Application.Current.Dispatcher.Invoke(CreateGraphView);

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        App.GraphingConfig.Progress = "Viewing Live Unfiltered Data, not indicative of PD without analysis.";
                        App.GraphingConfig.IsFromFile = false;
                        App.GraphingConfig.SetSeries(1);
                        App.GraphingConfig.Channel1Enabled = true;
                        
                    });
                    // In single phase, only channel index 0 was read. Any entries these calls add
                    // for channels 2 and 3 hold the zeros the arrays were allocated with.
                    GetChannelWaveform(_channel2WaveList, 1);
                    GetChannelWaveform(_channel3WaveList, 2);
                }
            }
            else
            {
                if (status != Constants.WorkerStatusValues.Completed)
                {
                    return status;
                }
            }

            //Capture events and waveforms with Filter1 filter
            status = CollectRawAndWaveforms("Filter1", mCurrentWorker.mFilter1RawDataFileName,
                mCurrentWorker.Filter1WaveformFileNameList, mCurrentConfig.Filter1FileName, captureSettings, captureType);

            // A Filter1 failure skips Filter2.
            if (status != Constants.WorkerStatusValues.Completed)
            {
                return status;
            }

            //Capture events and waveforms with Filter2 filter
            status = CollectRawAndWaveforms("Filter2", mCurrentWorker.mFilter2RawDataFileName,
                mCurrentWorker.Filter2WaveformFileNameList, mCurrentConfig.Filter2FileName, captureSettings, captureType);
            
             // The Filter2 result is the result of the whole run.
             return status;
        }

        /// <summary>
        /// Sets the instrument to event-only with reference channel 4, then detects which channels
        /// have an RFCT and asks the user whether to go on when one is missing. It runs auto gain
        /// and then finds the phase reference, first on channel 4 and then by trying each signal
        /// channel. It returns None on success, FailedChecks when the user declines or no reference
        /// is found, and Failed on a command error.
        /// </summary>
        private Constants.WorkerStatusValues CheckConnections()
        {
            int numberOfChannels = 0;
            // Same test as the Equals checks elsewhere: only "Three Phase" gives 3.
            numberOfChannels = mCurrentConfig.PhaseType == "Three Phase" ? 3 : 1 ;

            //only event selects the source frequency must be before the gain
            if (!SendCDCSetupCommand(4, InstrumentConstants.OnEventChannel, mCurrentConfig.SampleRate, mCurrentConfig.SourceFrequency))
            {
                return Constants.WorkerStatusValues.Failed;
            }

            // Fills mCurrentRun.RfctConnected for each channel in use.
            if (!CheckRFCTConnections())
            {
                return Constants.WorkerStatusValues.Failed;
            }

            // The message lists every missing channel. For example, channels 1 and 3 missing gives
            // "No RFCT detected on the following channel(s): Channel 1 Channel 3". Answering Yes
            // continues, and No ends with FailedChecks.
            if ("Three Phase" == mCurrentConfig.PhaseType)
            {
                if (!mCurrentRun.RfctConnected[0] || !mCurrentRun.RfctConnected[1] || !mCurrentRun.RfctConnected[2])
                {
                    string message = "No RFCT detected on the following channel(s):";
                    if (!mCurrentRun.RfctConnected[0])
                    {
                        message = message + " " + "Channel 1";
                    }
                    if (!mCurrentRun.RfctConnected[1])
                    {
                        message = message + " " + "Channel 2";
                    }
                    if (!mCurrentRun.RfctConnected[2])
                    {
                        message = message + " " + "Channel 3";
                    }
                    MessageBoxResult dialog = Utils.ShowQuestion(message, MessageBoxButton.YesNo);
                    if (MessageBoxResult.No == dialog)
                    {
                        return Constants.WorkerStatusValues.FailedChecks;
                    }
                }
            }
            else if (!mCurrentRun.RfctConnected[0])
            {
                // Single phase checks only channel 1, and its prompt adds the question text.
                MessageBoxResult dialog = Utils.ShowQuestion("No RFCT detected on the following channel(s): Channel 1." +
                                                "\nDo you wish to continue data capture?", MessageBoxButton.YesNo);
                if (MessageBoxResult.No == dialog)
                {
                    return Constants.WorkerStatusValues.FailedChecks;
                }
            }

            //set the attenuations
            if (!SendAutoGainCommand(true, true, true, true))
            {
                return Constants.WorkerStatusValues.Failed;
            }

            //Do a check the phase reference channel
            Thread.Sleep(400);
            // After auto gain has set all four channels and stored their levels in the config, a
            // 400 ms pause comes before the first phase reference status read.
            if (!CheckPhaseReferenceStatus())
            {
                return Constants.WorkerStatusValues.Failed;
            }

            // If channel 4 shows no reference, it is read once more after 400 ms before the
            // channels are tried one by one.
            if (!mCurrentConfig.PhaseReferenceConnected)
            {
                Thread.Sleep(400);
                if (!CheckPhaseReferenceStatus())
                {
                    {
                        return Constants.WorkerStatusValues.Failed;
                    }
                }
                // Each channel from 1 to numberOfChannels is set as reference and read twice, 400
                // ms apart. The first channel that reports a reference becomes
                // PhaseReferenceChannel.
                if (!mCurrentConfig.PhaseReferenceConnected)
                {
                //Do detection alorythm
                    for (int i = 1; i <= numberOfChannels; i++)
                    {
                        if (!SendCDCSetupCommand(i, InstrumentConstants.OnEventChannel, mCurrentConfig.SampleRate, mCurrentConfig.SourceFrequency))
                        {
                           return Constants.WorkerStatusValues.Failed;
                        }
                        Thread.Sleep(400);
                        if (!CheckPhaseReferenceStatus())
                        {
                            return Constants.WorkerStatusValues.Failed;
                        }
                        Thread.Sleep(400);
                        if (!CheckPhaseReferenceStatus())
                        {
                             return Constants.WorkerStatusValues.Failed;
                        }
                        if (mCurrentConfig.PhaseReferenceConnected)
                        {
                            // The break keeps the first channel that works. The instrument stays
                            // set up with it as reference.
                            mCurrentConfig.PhaseReferenceChannel = i;
                            break;
                        }
                    }

                    // Still 0 means no channel gave a reference. The event-only setup with channel
                    // 4 is restored before the user is told and capture stops with FailedChecks.
                    if (mCurrentConfig.PhaseReferenceChannel == 0)
                    {
                        //Event only
                        if (!SendCDCSetupCommand(4, InstrumentConstants.OnEventChannel, mCurrentConfig.SampleRate, mCurrentConfig.SourceFrequency))
                        {
                            return Constants.WorkerStatusValues.Failed;
                        }
                        MessageBox.Show("A Valid " + mCurrentConfig.SourceFrequency + " Phase Reference has not been detected. " +
                                        "Data Capture cannot continue without a valid Phase Reference.\nPlease connect a Phase Reference using the provided Phase Reference Transformer.",
                                     "Phase Reference Not Valid", MessageBoxButton.OK);
                        return Constants.WorkerStatusValues.FailedChecks;
                    }
                }
            }
            else
            {
                // Channel 4 carried a valid reference from the start, so no probing is needed.
                mCurrentConfig.PhaseReferenceChannel = 4;
            }

            // None is the success value here. DoCapture stops only on Failed or FailedChecks.
            return Constants.WorkerStatusValues.None;
        }

        //Sends the CDC setup (reference channel, trigger source, sample rate and system frequency)
        private bool SendCDCSetupCommand(int referenceChannel, int triggerSource, string sampleRate, string systemFrequency)
        {
            // Packs four setup bytes: reference channel, trigger source, sample rate code and
            // frequency code. Reference 0 to 4 and trigger 0 to 3 are accepted, each sent as its
            // value minus one, so 1 is sent as 0, 4 as 3, and 0 wraps to 255 through the byte
            // cast. Any value outside those ranges, or an unknown sample rate or frequency text,
            // returns false without sending anything and without changing mLastError.
            byte[] setupRegData = new byte[4];
            byte[] response = new byte[12];

            if ((referenceChannel >= 0) && (referenceChannel <= 4))
            {
                if ((triggerSource >= 0) && (triggerSource <= 3))
                {
                    setupRegData[0] = (Byte)(referenceChannel - 1);
                    setupRegData[1] = (Byte)(triggerSource - 1);
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            // The faster the sample rate, the lower the code: 40 MHz gives 2, 80 MHz gives 1 and
            // 160 MHz gives 0.
            switch (sampleRate)
            {
                case InstrumentConstants.SampleRate_40MHz:
                    setupRegData[2] = 2;
                break;
                case InstrumentConstants.SampleRate_80MHz:
                    setupRegData[2] = 1;
                break;
                case InstrumentConstants.SampleRate_160MHz:
                    setupRegData[2] = 0;
                break;
                default:
                return false;
            }

            switch (systemFrequency)
            {
                case InstrumentConstants.SourceFrequency_50Hz:
                    setupRegData[3] = (Byte)InstrumentConstants.SourceFrequencyCode.Frequency50Hz;
                    break;
                case InstrumentConstants.SourceFrequency_60Hz:
                    setupRegData[3] = (Byte)InstrumentConstants.SourceFrequencyCode.Frequency60Hz;
                    break;
                default:
                    return false;
            }

            // Only a failed send sets the error text.
            if (!mSerialPortWorker.SendCommand((byte)InstrumentConstants.CaptureDeviceCommandCodes.SET_CDC_FEATURE,
                                                setupRegData, 4, ref response))
            {
                mLastError = "Send Status command failed";
                mCurrentWorker.Log.AddEntry(mLastError, "");
                return false;
            }
            return true;
        }

        //Sends a command to start an autogain
        private bool SendAutoGainCommand(bool ch1Gain, bool ch2Gain, bool ch3Gain, bool ch4Gain)
        {
            // One flag byte per channel, 1 for on and 0 for off. The buffer has five bytes but
            // only four are sent.
            byte[] autoGainRegData = new byte[5];
            byte[] response = new byte[4];

            autoGainRegData[0] = (Byte)(ch1Gain ? 1 : 0);
            autoGainRegData[1] = (Byte)(ch2Gain ? 1 : 0);
            autoGainRegData[2] = (Byte)(ch3Gain ? 1 : 0);
            autoGainRegData[3] = (Byte)(ch4Gain ? 1 : 0);

            // The four response bytes are the gain level chosen for each channel.
            // CheckForExtendedCapture uses them as indexes into its four-entry attenuation table
            // and into the per-channel calibration arrays.
            if (!mSerialPortWorker.SendCommand(Messages.MESSAGE_AUTO_GAIN_SETUP, autoGainRegData, 4, ref response))
            {
                mLastError = "Set register command failed while setting event mode";
                mCurrentWorker.Log.AddEntry(mLastError, "");
                return false;
            }
            // The response buffer holds only four bytes, one per channel in order.
            mCurrentConfig.AutoGainValueCh1 = response[0];
            mCurrentConfig.AutoGainValueCh2 = response[1];
            mCurrentConfig.AutoGainValueCh3 = response[2];
            mCurrentConfig.AutoGainValueCh4 = response[3];

            return true;
        }

       //Checks the phase reference status
        private bool CheckPhaseReferenceStatus()
        {
            // Sends GET_CDC_STATUS with two zero bytes. Byte 4 of the response equal to 1 means a
            // phase reference is present, and byte 3 is a phase-lost count. It returns false only
            // when the command fails, so callers check PhaseReferenceConnected separately.
            byte[] autoGainRegData = new byte[2];
            byte[] response = new byte[12];

            if (!mSerialPortWorker.SendCommand((byte)InstrumentConstants.CaptureDeviceCommandCodes.GET_CDC_STATUS,
                                                autoGainRegData, 2, ref response))
            {
                mLastError = "Set register command failed while setting event mode";
                mCurrentWorker.Log.AddEntry(mLastError, "");
                return false;
            }

            // A missing reference is logged and flagged, but the method still returns true.
            if (response[4] != 1)
            {
                mLastError = "No valid Phase Reference found";
                mCurrentWorker.Log.AddEntry(mLastError, "");
                mCurrentConfig.PhaseReferenceConnected = false;
            }
            else
            {
                mCurrentConfig.PhaseReferenceConnected = true;
            }
            // The latest count is kept as is and also added to the session total. DoCapture resets
            // that total after CheckConnections.
            mCurrentConfig.LastPhaseLostCounter = response[3];
            mCurrentConfig.TotalPhaseLostCounter += response[3];
            return true;
        }

        /// <summary>
        /// Resets the channel attenuation, waits 200 ms, then reads one register per channel to
        /// decide whether an RFCT is connected. The register set and the way the reply is read
        /// depend on the CDC version.
        /// </summary>
        private bool CheckRFCTConnections()
        {
            byte[] autoGainRegData = new byte[4];
            // CdcVersion comes from GetAssetDataFromInstrument, so that must run first, as
            // DoCapture does.
            bool isCdc2 = mCurrentRun.CdcVersion.Equals(Constants.CDC_BASE_VERSION.ToString());
            // One register address per channel, indexed 0 to 2. The two sets differ only by CDC
            // version.
            byte[] cTcheckReg = isCdc2
               ? new Byte[] { Convert.ToByte("29", InstrumentConstants.BASE_16),
                               Convert.ToByte("39", InstrumentConstants.BASE_16), Convert.ToByte("49", InstrumentConstants.BASE_16)}
               : new Byte[] { Convert.ToByte("23", InstrumentConstants.BASE_16),
                               Convert.ToByte("33", InstrumentConstants.BASE_16), Convert.ToByte("43", InstrumentConstants.BASE_16)};
            var channelCount = mCurrentConfig.PhaseType.Equals("Three Phase") ? 3 : 1;
            byte[] resetAttenuation = new byte[5]
            {
                    0x01,
                    0x03,
                    0x03,
                    0x03,
                    0x03,
            };
            // The reset values are sent as they stand. The same four-byte buffer then receives
            // each register read in the base-version branch.
            if (!mSerialPortWorker.SendCommand(Messages.MESSAGE_GAIN_SETUP, resetAttenuation, 5, ref autoGainRegData))
            {
                mLastError = "Gain Setup command failed while setting event mode";
                mCurrentWorker.Log.AddEntry(mLastError, "");
                return false;
            }

            // A 200 ms pause between the gain reset and the first read.
            Thread.Sleep(200);
            //Iterate Phase and check response.
            for (int i = 0; i < channelCount; i++)
            {
                byte[] registerData = new byte[] { cTcheckReg[i], 0x00 };

                if (isCdc2)
                {
                    if (!mSerialPortWorker.SendCommand(Messages.MESSAGE_FSMC_READ, registerData, 2, ref autoGainRegData))
                    {
                        mLastError = "FSMC read command failed while setting event mode";
                        mCurrentWorker.Log.AddEntry(mLastError, "");
                        return false;
                    }

                    // The two response bytes form a little-endian word whose low 12 bits are read
                    // as signed by extendSign. A channel counts as connected when that value is at
                    // or below RFCTDetectTreshold.
                    short value = extendSign((ushort)(autoGainRegData[1] << 8 | autoGainRegData[0]));
                    {
                        mCurrentRun.RfctConnected[i] = value <= InstrumentConstants.RFCTDetectTreshold;
                    }
                }
                else
                {
                    mCurrentWorker.Log.AddEntry("Checking CDC3 for CT connection");
                    byte[] response = new byte[2];

                    if (!mSerialPortWorker.SendCommandNoLength(Messages.MESSAGE_FSMC_READ, registerData, ref response))
                    {
                        mLastError = "FSMC read command failed.";
                        mCurrentWorker.Log.AddEntry(mLastError);
                        return false;
                    }

                    // For the other CDC versions, a channel counts as connected when the first
                    // response byte is 0x03.
                    mCurrentRun.RfctConnected[i] = response.First().Equals((byte)0x03);
                }

            }
            return true;
        }

        //Sends a command to enable or disable events for the specific channels
        private bool SendEventEnableCommand(bool ch1Enable, bool ch2Enable, bool ch3Enable)
        {
            // One enable byte per channel. Sending all three as 0 stops event capture, which is
            // how CollectRawAndWaveforms ends the raw read.
            byte[] eventRegData = new byte[3];
            byte[] response = new byte[12];

            eventRegData[0] = (byte)(ch1Enable ? 1 : 0);
            eventRegData[1] = (byte)(ch2Enable ? 1 : 0);
            eventRegData[2] = (byte)(ch3Enable ? 1 : 0);

            if (!mSerialPortWorker.SendCommand((byte)InstrumentConstants.CaptureDeviceCommandCodes.START_EVENT_CAPTURE,
                                                eventRegData, 3, ref response))
            {
                mLastError = "Set register command failed while setting event mode";
                mCurrentWorker.Log.AddEntry(mLastError, "");
                return false;
            }
            return true;
        }

        //Sends the AllPassFilter coefficients
        private bool SetCoefficients(String filename, int channel)
        {
            // Reads header lines until one contains CoefDataTag. The text is lowered before the
            // check, so a match needs the tag in lowercase. If the tag never appears, ReadLine
            // returns null at the end of the file and the resulting exception is caught below, so
            // the method returns false. Any conversion error or a bad path also ends in the catch.
            byte[] coeffRegData = new byte[132];
            byte[] response = new byte[12];
            String tempString = "";
            UInt16 numberOfTaps = 0;
            Int16 coeffVal = 0;
            try
            {
                //Open the file
                TextReader fileReader = new StreamReader(filename);

                //Read the next line
                tempString = fileReader.ReadLine();
                while (!tempString.ToLower().Contains(InstrumentConstants.CoefDataTag))
                {
                    if (tempString.ToLower().Contains(InstrumentConstants.NumberOfTapsTag))
                    {
                        //Extract the value
                        numberOfTaps = Convert.ToUInt16(tempString.Substring(tempString.ToLower().IndexOf(": ") + 2).Trim());
                    }
                    //Read the next line
                    tempString = fileReader.ReadLine();
                }


                //Put the channel in the front of the  buffer
                coeffRegData[0] = (byte)channel;
                // Bytes 0 and 1 hold the channel number and a zero byte, and the coefficients
                // start at byte 2.
                coeffRegData[1] = 0;

                //Now start feeding coeffs
                for (int i = 2; i < (numberOfTaps + 2); i += 2)
                {
                    //Read the next line
                    tempString = fileReader.ReadLine();

                    //Read the integer
                    coeffVal = Convert.ToInt16(tempString);

                    //Put it in the buffer
                    coeffRegData[i] = (byte)((ushort)coeffVal & InstrumentConstants.BYTE_MASK);
                    // Each coefficient takes two bytes, low byte first, so -2 (0xFFFE) is stored
                    // as FE then FF. The loop advances two bytes each time until numberOfTaps + 2,
                    // so a count of 56 reads 28 coefficient lines into bytes 2 to 57.
                    coeffRegData[i + 1] = (byte)((ushort)coeffVal >> InstrumentConstants.SHIFT_ONE_BYTE_RIGHT & InstrumentConstants.BYTE_MASK);
                }

                fileReader.Close();

                // 114 bytes are always sent (the channel, the zero byte and 112 coefficient
                // bytes), whatever count the file gives. Bytes that were not filled are sent as
                // zero.
                if (!mSerialPortWorker.SendCommand((byte)InstrumentConstants.CaptureDeviceCommandCodes.APF_COEFFICIENTS,
                                                coeffRegData, 114, ref response))
                {
                    mLastError = "Send coefficients command failed (file = " + filename + ")";
                    mCurrentWorker.Log.AddEntry(mLastError, "");
		            return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                mCurrentWorker.Log.AddEntry("Failed to send Coefficients (file = " + filename + ")", ex);
                mLastError = "Failed to send Coefficients (file = " + filename + ") - " + ex.Message;
                return false;
            }
        }

        //Captures and saves Raw data for the specific time period
        private void CaptureRawData(String fileName, int eventCapturePeriod)
        {
            //Clear serial port buffers
            mSerialPortWorker.IgnoreAllBufferContent();
            // Stale input is dropped so that only events from this capture reach the file.
            mSerialPortWorker.FlushBuffer();

            DateTime begin = DateTime.Now;
            // Set on the first event, which clears mLastError so an older message is not reported
            // for a capture that received data.
            bool firstExtract = false;
            // The phase/amplitude graph shows this capture's events only.
            _phasedata.Clear();
            // If the file cannot be opened, the method sets OverallStatus to Failed and returns.
            // CollectRawAndWaveforms picks that status up after the stop command.
            BinaryWriter binaryWriter;
            try
            {
                //Get the Raw Data file stream for writing
                binaryWriter = new BinaryWriter(new FileStream(fileName, FileMode.Create));
            }
            catch (Exception ex)
            {
                mLastError = "Failed to open Raw data file: " + fileName;
                mCurrentWorker.Log.AddEntry(mLastError, ex);
                mCurrentWorker.OverallStatus = Constants.WorkerStatusValues.Failed;
                return;
            }

            try
            {
                mCurrentWorker.Log.AddEntry("Reading Raw data...");
                long timeElapsed = 0;

                // The period is in seconds and is counted by wall clock. For example, 30 gives a
                // read of about 30000 ms.
                while (timeElapsed < (eventCapturePeriod * 1000))
                {
                    // When nothing arrived, the loop sleeps for the default timeout before polling
                    // again.
                    if (mSerialPortWorker.ReadFromInstrument((int)InstrumentConstants.Timeout.DEFAULT) == 0)
                    {
                        if (mCurrentWorker.Log.LogLevel == Constants.LogLevelValues.Verbose)
                        {
                            mCurrentWorker.Log.AddEntry("Nothing to read so waiting for 20 ms...");
                        }
                        Thread.Sleep((int)InstrumentConstants.Timeout.DEFAULT);
                    }
                    else
                    {
                        // GetNextResponse hands back one complete response per call. A length of 0
                        // means the buffered data is used up.
                        byte[] response = null;
                        int length = mSerialPortWorker.GetNextResponse(ref response);

                        while (length > 0)
                        {
                            // The same response is written to the raw file, kept in _phasedata and
                            // counted as one event.
                            if (firstExtract == false)
                            {
                                mLastError = "";
                                firstExtract = true;
                            }
                        
                            //We write to the binary file each event
                            binaryWriter.Write(response, 0, length);

                            // Each event is also kept in _phasedata for the phase/amplitude graph.
                            _phasedata.Add(response);

                            //Book keep the number of events captured
                            mCurrentWorker.eventsCounter++;

                            length = mSerialPortWorker.GetNextResponse(ref response);
                        }
                    }

                    //Check for a cancelled process
                    if (mCurrentWorker.IsCancelled == true)
                    {
                        // A cancelled read closes the file and returns without changing the
                        // status. The caller detects the cancel through IsCancelled.
                        binaryWriter.Close();
                        return;          
                    }

                    //Work out progress and send to the UI
                    TimeSpan methodDuration = DateTime.Now - begin;
                    timeElapsed = (long)methodDuration.TotalMilliseconds;
                    // Progress is the fraction of the period elapsed, capped at 1. For example,
                    // 15000 ms of a 30 s period reports 50.
                    float progress = (float)timeElapsed / ((float)eventCapturePeriod * 1000);
                    if (progress > 1)
                    {
                        progress = 1;
                    }
                    mCurrentWorker.ReportProgress((int)(progress * 100));
                }

                binaryWriter.Close();
            }
            catch (Exception ex)
            {
                // The file is closed before the read is marked failed, so the data written so far
                // stays on disk.
                binaryWriter.Close();
                mCurrentWorker.Log.AddEntry("Reading Raw Data", ex);
                mLastError = "Error Reading Raw Data - " + ex.Message;
                mCurrentWorker.OverallStatus = Constants.WorkerStatusValues.Failed;
            }
        }

        /// <summary>
        /// Converts every event in _phasedata into a {phase, amplitude} pair for one trigger
        /// channel and stores the list as that channel's graph data. Each record must be at least
        /// 19 bytes long, or the indexing throws. A trigger channel outside 1 to 3 reads amplitude
        /// from byte 0 and stores nothing.
        /// </summary>
        public void GetPhaseAndAmplitudeRawDataByChannel(int trigChannel)
        {
            // Replaced with an empty list on every call.
            MeasuredEventList = new List<MeasuredEvent>();
            List<double[]> data = new List<double[]>();
            int channelStart = 0;
            switch (trigChannel)
            {
                case 1:
                    channelStart = 7;
                    break;
                case 2:
                    channelStart = 11;
                    break;
                case 3:
                    channelStart = 15;
                    break;
            }
            foreach (byte[] dt in _phasedata) 
            {
                // Phase comes from bytes 17 and 18, low byte first, scaled from 2000 counts per
                // cycle to whole degrees. For example, 500 gives 500 * 360 / 2000 = 90. Results
                // above 360 are capped at 360.
                int phase = dt[17] + dt[18] * 256;
                phase = phase * 360 / 2000;
                if (phase > 360)
                {
                    phase = 360;
                }
                // The magnitude is 11 bits: the low byte plus the low three bits of the next byte
                // times 256. For example, bytes 0x10 and 0x09 give 16 + 1 * 256 = 272.
                double amp = dt[channelStart] + (dt[channelStart+1]&0x07)*256;
                amp *= 327675.9;
                // Bit 0x08 of the second byte is the sign, so the 0x09 example above comes out
                // negative.
                if ((dt[channelStart + 1] & 0x08) == 0x08)
                {
                    amp *= -1;
                }

                data.Add(new double[] {phase, amp});
            }
            // The new list replaces the static list rather than being added to it.
            switch (trigChannel)
            {
                case 1:
                    _channel1PhaseAndAmplituseData = data;
                    break;
                case 2:
                    _channel2PhaseAndAmplituseData = data;
                    break;
                case 3:
                    _channel3PhaseAndAmplituseData = data;
                    break;
            }
        }


        //Captures and saves waveform data for the specific time period
        //numberOfChannels relates to the number of output files
        //fileName contains the output files
        private void CaptureWaveforms(int numberOfChannels, String[] fileName, CaptureSettings captureSettings, CaptureType captureType)
        {
            // Collects up to MaxWaveformCount waveforms for each channel. Each round clears the
            // instrument's waveform buffer, waits, then requests WaveformBlockCount blocks per
            // channel and assembles the 40-byte packets that follow each request. Each channel's
            // bytes are decoded into 6144 signed 12-bit samples. Rounds stop on the count, a
            // cancel, the skip flag, the overall timeout, or a second failed attempt within one
            // channel. Completed waveforms are appended to one CSV file per channel. Failures are
            // reported through OverallStatus.
            byte[] getWaveformRequest = new byte[2];
            byte[] response = new byte[12];
            bool timedOut = false;

            //Clear serial port buffers
            mSerialPortWorker.IgnoreAllBufferContent();
            mSerialPortWorker.FlushBuffer();

            // A generic message is loaded first, so a failure without its own text still reports
            // something.
            mLastError = "Unspecified error during waveform capture.";

            //Value of waveform to get
            int waveformToGet = 0;

            //Create required data structures
            byte[,] waveformData = new byte[InstrumentConstants.MaxChannelCount, 48 * 24 * 8];
            // Allocated again on every call, so earlier header data is dropped.
            waveformHeaderData = new ushort[InstrumentConstants.MaxChannelCount,
                                            captureSettings.MaxWaveformCount, WAVEFORM_HEADER_LENGTH];

            // The first dimension here is fixed at 3, while the header array uses MaxChannelCount.
            waveformvalues = new short[3, 6144,captureSettings.MaxWaveformCount];

            DateTime begin = DateTime.Now;
            mCurrentWorker.Log.AddEntry(string.Format("Reading Waveforms for {0} capture... Event Capture Period: {1} seconds. Max Waveform Count: {2}. Max Waveform Wait: {3} seconds.", 
                captureType.ToString(),captureSettings.EventCapturePeriod, captureSettings.MaxWaveformCount, captureSettings.MaxWaveformWait));

            int attemptCounter = 0;
            
            // attemptCounter reaching 2 in any channel ends the outer loop. timedOut is the limit
            // for the whole call, and SkipCurrentStageFlag lets the current stage be skipped from
            // outside.
            while ((waveformToGet < captureSettings.MaxWaveformCount) && !mCurrentWorker.IsCancelled && (attemptCounter < 2) && ! mCurrentRun.SkipCurrentStageFlag && ! timedOut)
            {
                //Send a command to clear waveforms
                if (!mSerialPortWorker.SendCommand(Messages.MESSAGE_CLEAR_WAVEFORM_BUFFER, null, 0, ref response))
                {
                    // The message numbers waveforms from 1.
                    mLastError = "Could not send clear waveform command for waveform number: " + (waveformToGet + 1).ToString(CultureInfo.CurrentCulture);
                    mCurrentWorker.Log.AddEntry(mLastError);
                    mCurrentWorker.OverallStatus = Constants.WorkerStatusValues.Failed;
                    return;
                }

                //Wait for a waveform to be ready
                Thread.Sleep((int)InstrumentConstants.Timeout.CLEAR_WAVEFORM);

                //Now get the 8 waveform blocks for each channel and put them in the right place in the data stream
                for (int channel = 0; channel < numberOfChannels && attemptCounter < 2; channel++)
                {
                    // attemptCounter restarts for each channel and counts block timeouts and
                    // failed requests. A failed block is requested again. A second failure
                    // anywhere in the same channel ends both this loop and the outer waveform
                    // loop.
                    attemptCounter = 0;
                    byte waveformSequence = 0;

                    while (waveformSequence < InstrumentConstants.WaveformBlockCount && !mCurrentWorker.IsCancelled && attemptCounter < 2 && !mCurrentRun.SkipCurrentStageFlag && !timedOut)
                    {
                        //Get a waveform from the instrument
                        getWaveformRequest[0] = (Byte)(channel + 1);
                        // The request carries the channel number counted from 1 and the block
                        // index counted from 0.
                        getWaveformRequest[1] = waveformSequence;

                        if (!mSerialPortWorker.SendCommand((byte)InstrumentConstants.CaptureDeviceCommandCodes.GET_WAVEFORM,
                                                            getWaveformRequest, 2, ref response))
                        {
                            // The failed block is asked for again after the pause.
                            Thread.Sleep((int)InstrumentConstants.Timeout.GET_WAVEFORM); //The instrument could be busy
                            mCurrentWorker.Log.AddEntry("Get waveform 0x40");
                            // A failed request sleeps for GET_WAVEFORM, counts as an attempt and
                            // asks for the same block again.
                            attemptCounter++;
                            continue;
                        }

                        int responseCount = 0;
                        // Each block starts 1152 bytes further into the channel's buffer. At 32
                        // bytes per packet, 36 packets fill one block.
                        int pos = waveformSequence * 1152;
                        // The block timeout is measured from here, while the overall timeout is
                        // measured from begin. Both use MaxWaveformWait seconds, so the whole call
                        // also stops reading once that many seconds have passed.
                        DateTime attemptBegin = DateTime.Now;
                        bool hasTimedOut = false;

                        //The response to the first block request holds the waveform header
                        if (waveformSequence == 0)
                        {
                            // The first two header values are little-endian words from response
                            // bytes 0 to 3 of the first block request.
                            waveformHeaderData[channel, waveformToGet, 0] = (ushort)(response[1] << InstrumentConstants.SHIFT_ONE_BYTE_LEFT | response[0]);
                            waveformHeaderData[channel, waveformToGet, 1] = (ushort)(response[3] << InstrumentConstants.SHIFT_ONE_BYTE_LEFT | response[2]);
                            // The third header value is always 6144, the number of samples per
                            // waveform.
                            waveformHeaderData[channel, waveformToGet, 2] = 6144; //Not provided by Instrument. Populate with a valid default.
                        }

                        //Packs of 40 bytes come back in individual extracts
                        while (responseCount < InstrumentConstants.MaxPacketCount && !mCurrentWorker.IsCancelled && !hasTimedOut && !timedOut)
                        {
                            // The loop polls without sleeping. When nothing has arrived, it checks
                            // the block timeout and tries again.
                            mSerialPortWorker.ReadFromInstrument(0);
                            byte[] getWaveformReturnData = null;

                            int length = mSerialPortWorker.GetNextResponse(ref getWaveformReturnData);

                            //If we haven't yet got a response, we look for a timeout and re-try if one exists
                            if (length == 0)
                            {
                                //Look for Timeout
                                if (CheckforTimeout(attemptBegin, captureSettings.MaxWaveformWait))
                                {
                                    hasTimedOut = true;
                                }
                                continue;
                            }

                            while (length > 0 && responseCount < InstrumentConstants.MaxPacketCount)
                            {
                                // Any packet that is not 40 bytes fails the whole capture
                                // immediately. The method returns before any file is written.
                                if (length != 40)
                                {
                                    mLastError = "Error Waveform Response of incorrect length: " + length.ToString(CultureInfo.CurrentCulture);
                                    mCurrentWorker.Log.AddEntry(mLastError);
                                    mCurrentWorker.OverallStatus = Constants.WorkerStatusValues.Failed;
                                    return;
                                }
                                
                                //Copy the data to storage (PCI Switch "little endian" swap takes place)
                                for (int i = 7; i < 39; i = i + 2)
                                {
                                    // Bytes 7 to 38 hold 16 two-byte words, and the two bytes of
                                    // each word are stored in swapped order. For example, packet
                                    // bytes 7 and 8 go in as byte 8 then byte 7.
                                    waveformData[channel, pos++] = getWaveformReturnData[i + 1];
                                    waveformData[channel, pos++] = getWaveformReturnData[i];
                                }
                                responseCount++;

                                //Get subsequent packets in the waveform block
                                length = mSerialPortWorker.GetNextResponse(ref getWaveformReturnData);
                                
                                //Check if the waveform capture has timed out
                                if (CheckforTimeout(begin, captureSettings.MaxWaveformWait))
                                {
                                    // The overall timeout breaks out of packet reading, and
                                    // timedOut then stops the block and waveform loops.
                                    timedOut = true;
                                    break;
                                }
                            }
                        }

                        //Handle failure of a packet
                        if (hasTimedOut)
                        {
                            mCurrentWorker.Log.AddEntry(String.Format(CultureInfo.CurrentCulture, "*** Timed out reading Waveform number: {0} block {1}", 
                                waveformToGet + 1, waveformSequence));
                            // A block timeout counts as an attempt, and the same block is asked
                            // for again.
                            attemptCounter++;
	                    }
                        else
                        {
                            waveformSequence++;
                        }
                    }

                    //Process Waveform Data                
                    if (!mCurrentWorker.IsCancelled && attemptCounter < 2 && ! mCurrentRun.SkipCurrentStageFlag)
                    {
                        // Every 3 bytes become two 12-bit samples. The first sample is built from
                        // the first byte and the upper nibble of the middle byte. The second is
                        // built from the lower nibble of the middle byte and the last byte.
                        int loc = 0;
                        for (int k = 0; k < (48 * 24 * 8); k = k + 3)
                        {
                            waveformvalues[channel, loc++, waveformToGet] =
                                (short)((waveformData[channel, k] & InstrumentConstants.BYTE_MASK) << InstrumentConstants.SHIFT_ONE_NIBBLE_LEFT |
                                ((waveformData[channel, k + 1] & InstrumentConstants.UPPER_NIBBLE) >> InstrumentConstants.SHIFT_ONE_NIBBLE_RIGHT));

                            waveformvalues[channel, loc++, waveformToGet] =
                                (short)((waveformData[channel, k + 1] & InstrumentConstants.LOWER_NIBBLE) << InstrumentConstants.SHIFT_ONE_BYTE_LEFT |
                                waveformData[channel, k + 2] & InstrumentConstants.BYTE_MASK);
                        }

                        // Samples whose bit tested by NIBBLE_CMP is set get EXTEND_SIGN ORed in.
                        // This makes the 12-bit values negative shorts.
                        for (int i = 0; i < 6144; i++)
                        {
                            if ((waveformvalues[channel, i, waveformToGet] & InstrumentConstants.NIBBLE_CMP) != 0)
                            {
                                waveformvalues[channel, i, waveformToGet] = (short)((ushort)waveformvalues[channel, i, waveformToGet] | InstrumentConstants.EXTEND_SIGN);
                            }
                        }

                        // Counts decoded waveforms for each channel, numbered from 0.
                        mCurrentWorker.waveformCounter[channel]++;
                    }
                }
                // A waveform that a channel failed to read is incomplete, so it is not counted
                // or written.
                if (attemptCounter < 2)
                {
                    waveformToGet++;
                }

                // Progress is the share of MaxWaveformCount collected, capped at 100. For example,
                // 25 of 100 reports 25.
                int progress = Convert.ToInt32((waveformToGet * 100) / ((double)captureSettings.MaxWaveformCount));
                if (progress > 100) { progress = 100; }
                mCurrentWorker.ReportProgress(progress);
                // Also true when waveformToGet is 0 or unchanged after a failed round, so the same
                // count can be logged again.
                if (waveformToGet%10 == 0)
                {
                    mCurrentWorker.Log.AddEntry("Collected " + waveformToGet.ToString(CultureInfo.CurrentCulture) + " waveforms...");
                }
            }

            // The flag is cleared after use, so the next stage runs normally.
            if (mCurrentRun.SkipCurrentStageFlag)
            {
                mCurrentRun.SkipCurrentStageFlag = false;
                //Fill remainder of waveform progress bar
                mCurrentWorker.ReportProgress(100);
            }

            try
            {
                 // Only complete waveforms are written, and the files are opened in append mode. A
                 // retry or an extended pass that reuses a file name therefore adds lines to it.
                 if (waveformToGet > 0)
                 {
                     //Append data to file
                     mCurrentWorker.ReportProgress(100, "Writing waveforms to file.");

                     for (int channel = 0; channel < numberOfChannels; channel++)
                     {
                         // Each line holds 6144 comma-separated fields: the three header values,
                         // followed by samples in order.
                         var waveformFile = new StreamWriter(fileName[channel], true);
                         for (int i = 0; i < waveformToGet; i++)
                         {
                             var sb = new StringBuilder(48 * 24 * 8 * 4 + 1000);
                             for (int j = 0; j < 6144; j++)
                             {
                                 if (j < 3) //Process Waveform header
                                 {
                                     sb.Append(waveformHeaderData[channel, i, j].ToString() + ",");
                                 }
                                 else //Process Waveform data
                                 {
                                     sb.Append(waveformvalues[channel, j - 3, i].ToString() + ",");
                                 }
                             }
                             // Trim removes the trailing comma left by the loop.
                             waveformFile.WriteLine(sb.ToString().Trim(','));
                         }
                         waveformFile.Close();
                         mCurrentWorker.Log.AddEntry("Written waveforms to file: " + fileName[channel]);
                     }
                 }
            }
            catch (Exception ex)
            {
                mLastError = "Writing Waveform to file: " + string.Join(", ", fileName) + " - " + ex.Message;
                mCurrentWorker.Log.AddEntry("Writing Waveform file: " + string.Join(", ", fileName), ex);
                mCurrentWorker.OverallStatus = Constants.WorkerStatusValues.Failed;
                return;
            }

            // When two attempts fail, the waveforms completed before that are still written before
            // the capture is marked failed.
            if (attemptCounter == 2)
            {
                mLastError = "Failed to Read waveform block after two attempts";
                mCurrentWorker.Log.AddEntry(mLastError, "");
                mCurrentWorker.OverallStatus = Constants.WorkerStatusValues.Failed;
            }
        }

        /// <summary>
        /// The duration is in seconds and compared in milliseconds. For example, 10 times out once
        /// more than 10000 ms have passed. A timeout is logged and reported at 100 percent
        /// progress.
        /// </summary>
        private bool CheckforTimeout(DateTime methodStartTime, int timeoutDuration)
        {
            bool timedOut = false;
            TimeSpan methodDuration = DateTime.Now - methodStartTime;
            if (methodDuration.TotalMilliseconds > timeoutDuration * 1000)
            {
                timedOut = true;
                mCurrentWorker.Log.AddEntry(string.Format("Waveform capture timed out after {0}ms", methodDuration.TotalMilliseconds));
                mCurrentWorker.ReportProgress(100, string.Format("Waveform capture timed out after {0}ms", methodDuration.TotalMilliseconds));
            }
            return timedOut;
        }
        /// <summary>
        /// Decides whether a second, extended capture is needed, using the waveform files of one
        /// filter pass. For each channel and trigger channel file, it passes the sample rate in
        /// MHz, the channel's attenuation and calibration, and the path to the Python wrapper.
        /// Extended capture is required when PD is found and ExtendOnPd is on, or when the noise is
        /// above the cable type's level. The first hit is recorded, and the remaining files are not
        /// checked. Any exception, or a script that is not available, gives a result that does not
        /// require extended capture.
        /// </summary>
        public ExtendedCaptureResultItem CheckForExtendedCapture(int numberOfChannels, String[] waveformFileName, string description)
        {
            var result = new ExtendedCaptureResultItem();
            var selectedGain = 0;
            var selectedCal = 0;
            var frequency = 0;
            var tempFileNames = new string[3];
            // Indexed by the auto gain level, so level 0 gives -12 and level 3 gives +6.
            var attenuations = new[] { -12, -6, 0, 6 };

            
            mCurrentWorker.Log.AddEntry("Checking for extended capture on " + description + " data.");

            // Any other sample rate skips the check.
            switch (mCurrentConfig.SampleRate)
            {
                // Only these three rates are handled. Any other rate returns at once with no
                // extended capture.
                case InstrumentConstants.SampleRate_40MHz:
                    frequency = 40;
                    break;
                case InstrumentConstants.SampleRate_80MHz:
                    frequency = 80;
                    break;
                case InstrumentConstants.SampleRate_160MHz:
                    frequency = 160;
                    break;
                default:
                    result.ExtendedCaptureRequired = false;
                    return result;
            }

            try
            {
                 if (python.IsPythonScriptAvailable)
                 {
                     // Progress steps are 100 / N² in integer maths. Three phase steps by 11
                     // across nine files, reaching 99, while single phase takes one step of 100.
                     var channelIncrement = 100 / (int)Math.Pow(numberOfChannels, 2);
                     var channelProgress = 0;
                     for (int channel = 0; channel < numberOfChannels; channel++)
                     {
                         switch (channel)
                         {
                             case 0:
                                 // The same gain level indexes both the attenuation table and the
                                 // channel's calibration array. A level above 3 throws and ends in
                                 // the catch below.
                                 selectedGain = attenuations[mCurrentConfig.AutoGainValueCh1];
                                 selectedCal = mCurrentRun.Ch1Cal[mCurrentConfig.AutoGainValueCh1];
                                 break;
                             case 1:
                                 selectedGain = attenuations[mCurrentConfig.AutoGainValueCh2];
                                 selectedCal = mCurrentRun.Ch2Cal[mCurrentConfig.AutoGainValueCh2];

                                 break;
                             case 2:
                                 selectedGain = attenuations[mCurrentConfig.AutoGainValueCh3];
                                 selectedCal = mCurrentRun.Ch3Cal[mCurrentConfig.AutoGainValueCh3];
                                 break;
                             case 3:
                                 selectedGain = attenuations[mCurrentConfig.AutoGainValueCh4];
                                 selectedCal = mCurrentRun.Ch4Cal[mCurrentConfig.AutoGainValueCh4];
                                 break;
                         }
                         for (int triggerChannel = 1; triggerChannel <= numberOfChannels; triggerChannel++)
                         {
                             mCurrentWorker.ReportProgress(channelProgress,
                                 string.Format("Checking for extended capture on {0} data. CH:{1} TCH:{2}", description, channel + 1, triggerChannel));

                             // Once a file has called for extended capture, the remaining
                             // iterations only pause 200 ms and advance progress.
                             if (!result.ExtendedCaptureRequired)
                             {
                                 //Rename waveform file name
                                 for (int i = 0; i < numberOfChannels; i++)
                                 {
                                     // The file names are built the same way
                                     // CollectRawAndWaveforms built them when writing. Only the
                                     // file for the current channel is checked.
                                     tempFileNames[i] = waveformFileName[i].Replace(description, description + "_TCH" + triggerChannel);
                                 }
                                 mCurrentWorker.Log.AddEntry("Processing file: " + tempFileNames[channel]);
                                 Tuple<bool, float> pdAndNoise = python.GetPdNoise(frequency, selectedGain, selectedCal, tempFileNames[channel]);
                                 // Item1 is the PD flag and Item2 is the noise level. Either
                                 // condition alone is enough.
                                 if (mCurrentConfig.IntelligentCaptureSwitch.ExtendOnPd && pdAndNoise.Item1)
                                 {
                                     result.ExtendedCaptureRequired = true;
                                 }
                                 if (pdAndNoise.Item2 > mCurrentRun.CableType.NoiseLevel)
                                 {
                                     result.ExtendedCaptureRequired = true;
                                 }
                                 if (result.ExtendedCaptureRequired)
                                 {
                                     mCurrentWorker.Log.AddEntry(string.Format("Is PD: {0}. Noise Level: {1}", pdAndNoise.Item1, pdAndNoise.Item2));
                                     result.Channel = channel + 1;
                                     result.TriggerChannel = triggerChannel;
                                     result.PdDetected = pdAndNoise.Item1;
                                     result.NoiseLevel = pdAndNoise.Item2;
                                     result.Filter = description;
                                 }
                             }
                             else
                             {
                                 Thread.Sleep(200);
                             }
                             channelProgress += channelIncrement;
                         }
                     }
                 }
            }
            catch (Exception ex)
            {
                  // An error in the decision step is treated as no extended capture needed. The
                  // text goes to mLastError and the log.
                  mLastError = "Error calling decision algorithm - " + ex.Message;
                  mCurrentWorker.Log.AddEntry(mLastError, "");
                  result.ExtendedCaptureRequired = false;
            }
            finally
            {
                // Runs on every path, so the progress bar is completed even after an error.
                mCurrentWorker.ReportProgress(100, "Completed extended capture check on " + description + " data.");
            }
            
            return result;
        }
        
        /// <summary>
        /// Adds one entry per waveform slot for the chosen channel, holding only the three header
        /// values, then has GetChannelWaveformValues append the samples. Every slot up to
        /// MaxWaveformCount is included, so slots that were never captured add zeros. Entries are
        /// appended to what the list already holds.
        /// </summary>
        private void GetChannelWaveform(IList<short[]> waveList, int channelkey)
        {
            // Runs once with j = 0, so header values 0, 1 and 2 are read.
            for (int j = 0; j < 1; j++)
            {
                for (int i = 0; i < waveformHeaderData.GetLength(1); i++) //Waveform number
                {
                    for (int ch = 0; ch < waveformHeaderData.GetLength(0); ch++) //Channel Number
                    {
                        var value = new short[3] 
                        {
                            ((short)waveformHeaderData[ch, i, j]),
                            ((short)waveformHeaderData[ch, i, j + 1]),
                            ((short)waveformHeaderData[ch, i, j + 2]) 
                        };

                        if (ch == channelkey)
                        {
                            waveList.Add(value);
                        }
                    }

                }
            }
            GetChannelWaveformValues(waveList, channelkey);
        }

        /// <summary>
        /// Appends all 6144 samples of waveform i to list entry i, matching by position. Every
        /// channel's samples are read, but only channelkey's are kept.
        /// </summary>
        private void GetChannelWaveformValues(IList<short[]> waveList, int channelkey)
        {
           
            for (int channel = 0; channel < waveformvalues.GetLength(0); channel++)
            {
                for (int i = 0; i < waveformvalues.GetLength(2); i++) //Waveform number
                {
                    var values = new List<short>();
                    for (int sample = 0; sample < waveformvalues.GetLength(1); sample++) //Sample number
                    {
                        values.Add((short)waveformvalues.GetValue(channel, sample, i));
                    }
                    if (channel == channelkey)
                    {
                        // Only the entry at index i changes. Its array is replaced by a longer
                        // one: header values first, then samples.
                        for (int l = 0; l < waveList.Count; l++)
                        {
                            if (l == i)
                            {
                                var list = waveList[l].ToList();
                                list.AddRange(values);
                                waveList[l] = list.ToArray();
                            }
                        }
                        
                    }
                }
            }
        }

        //Pings the device through a port
        private bool PingIt(string comPort)
        {
            // Opens the port, sends one ping and closes the port on every path. Success means the
            // instrument answered the ping. An open failure copies the serial worker's error text,
            // and exceptions during the ping are logged and give false.
            byte[] response = new byte[12];

            //Open the serial Port
            if (!mSerialPortWorker.Open(comPort))
            {
                mLastError = mSerialPortWorker.LastError;
                mCurrentWorker.Log.AddEntry(mLastError);
                return false;
            }

            mCurrentWorker.Log.AddEntry("PingIt: Opened port: " + comPort);
            //Check for Ping
            try
            {
                if (mSerialPortWorker.SendCommand((byte)InstrumentConstants.CaptureDeviceCommandCodes.PING_DEVICE,
                                                null, 0, ref response))
                {
                    mSerialPortWorker.Close();
                    mCurrentWorker.Log.AddEntry("Port: " + comPort + " Pinged OK");

                    return true;
                }
                else
                {
                    mCurrentWorker.Log.AddEntry("Port: " + comPort + " Failed Ping");
                    mSerialPortWorker.Close();
                    return false;
                }
            }
            catch (Exception ex)
            {
                //Allow for unexpected serial port exception
                mCurrentWorker.Log.AddEntry("PingIt failed for port: " + comPort, ex);
                mSerialPortWorker.Close();
                return false;
            }
            finally
            {
                mSerialPortWorker.Close();
            }
        }

        //Opens the port with current settings
        private bool InitialiseCapture()
        {
            // Opens the configured port and empties both buffers, so the first commands of
            // DoCapture do not read stale bytes.
            if (!mSerialPortWorker.Open(mCurrentConfig.ActiveInstrumentPort))
            {
                mLastError = mSerialPortWorker.LastError;
                mCurrentWorker.Log.AddEntry("Failed to open port: " + mCurrentConfig.ActiveInstrumentPort, mLastError);
                return false;
            }

            mSerialPortWorker.FlushBuffer();
            mSerialPortWorker.IgnoreAllBufferContent();

            return true;
        }

        /// <summary>
        /// Reads the unit information block and fills the run data: firmware versions, ID words,
        /// case serial, calibration date and per-channel attenuator calibration. If the port was
        /// closed on entry, it is opened and then closed again before returning. Multi-byte fields
        /// are little-endian. For example, bytes 0x34 and 0x12 give 0x1234.
        /// </summary>
        public bool GetAssetDataFromInstrument()
        {
            UInt16 regStart;
            UInt16 regCount;
            int j;
            bool portWasClosed = false;

            byte[] assetRegData = new byte[2];
            byte[] response = new byte[60];

            if (!mSerialPortWorker.CheckPortOpen())
            {
                portWasClosed = true;

                if (!mSerialPortWorker.Open(mCurrentConfig.ActiveInstrumentPort))
                {
                    mLastError = mSerialPortWorker.LastError;
                    mCurrentWorker.Log.AddEntry(mLastError);
                    return false;
                }
            }

            // The first request expects a 60-byte reply. If it fails, a second request expects 62
            // bytes and takes the CDC version from the extra data. When the first request
            // succeeds, the version is set to the base version.
            if (!mSerialPortWorker.SendCommand((byte)InstrumentConstants.CaptureDeviceCommandCodes.GET_UNIT_INFORMATION,
                                                assetRegData, 1, ref response))
            {
                mLastError = "Failed to get asset data from Instrument";
                mCurrentWorker.Log.AddEntry(mLastError + ". Instrument may be running newer firmware, re-attempting to get asset data.");

                byte []response2 = new byte[62];
                if (!mSerialPortWorker.SendCommand((byte)InstrumentConstants.CaptureDeviceCommandCodes.GET_UNIT_INFORMATION,
                                               assetRegData, 1, ref response2))
                {
                    mCurrentWorker.Log.AddEntry(mLastError, "");
                    if (portWasClosed)
                    {
                        mSerialPortWorker.Close();
                    }
                    return false;
                }

                // The rest of the parsing uses the 62-byte reply in place of the first buffer.
                mCurrentRun.CdcVersion = GetCdcVersionNumber(response2);
                response = response2;
                mCurrentWorker.Log.AddEntry("CDC Version number: " + mCurrentRun.CdcVersion);
            }
            else
            {
                mCurrentRun.CdcVersion = Constants.CDC_BASE_VERSION.ToString();
            }

            //Get software version numbers
            mCurrentRun.FpgaCodeVersion = string.Format("{0}.{1}", response[(int)InstrumentConstants.Version.FPGA_MAJOR], response[(int)InstrumentConstants.Version.FPGA_MINOR]);
            // Versions are formatted as "major.minor" from single bytes. For example, bytes 2 and
            // 5 give "2.5".
            mCurrentRun.MicroCodeVersion = string.Format("{0}.{1}", response[(int)InstrumentConstants.Version.MICRO_MAJOR], response[(int)InstrumentConstants.Version.MICRO_MINOR]);
            

            //Read the Micro Processor Id registers
            regStart = (UInt16)InstrumentConstants.MicroProcessorIdStartIndex;
            regCount = (UInt16)InstrumentConstants.MicroProcessorIdCount;
            j = 0;
            // The loop steps two bytes at a time, so regCount counts bytes and MicroId receives
            // regCount / 2 words.
            for (int i = regStart; i < regCount + regStart; i = i + 2)
            {
                mCurrentRun.MicroId[j] = (UInt16)(response[i + 1] << InstrumentConstants.SHIFT_ONE_BYTE_LEFT | response[i]);
                j++;
            }

            //Read the FPGA system Id registers
            regStart = (UInt16)InstrumentConstants.FpgaIdStartIndex;
            regCount = (UInt16)InstrumentConstants.FpgaCount;
            j = 0;
            for (int i = regStart; i < regCount + regStart; i = i + 2)
            {
                mCurrentRun.Fpgaid[j] = (UInt16)(response[i + 1] << InstrumentConstants.SHIFT_ONE_BYTE_LEFT | response[i]);
                j++;
            }

            //Read Case serial
            mCurrentRun.CaseSerial = (UInt16)(response[(int)InstrumentConstants.Register.CASE_SERIAL_UPPER] << InstrumentConstants.SHIFT_ONE_BYTE_LEFT | response[(int)InstrumentConstants.Register.CASE_SERIAL_LOWER]);

            // Read Calibration Date
            UInt16 regCalDate = (UInt16)(response[(int)InstrumentConstants.Register.CALIBRATION_DATE_UPPER] << InstrumentConstants.SHIFT_ONE_BYTE_LEFT | response[(int)InstrumentConstants.Register.CALIBRATION_DATE_LOWER]);
            // The date is packed into one word: day in the low bits, month above it, and the year
            // above that, with CAL_DATE_BIAS added.
            UInt16 date = (UInt16)(regCalDate & InstrumentConstants.DATE_MASK);
            UInt16 month = (UInt16)((regCalDate >> InstrumentConstants.SHIFT_DATE_RIGHT) & InstrumentConstants.MONTH_MASK);
            UInt16 year = (UInt16)(((regCalDate >> InstrumentConstants.SHIFT_YEAR_RIGHT) & InstrumentConstants.YEAR_MASK) + InstrumentConstants.CAL_DATE_BIAS);
            // CalibrationDate is set only when the day and month are in range, and otherwise keeps
            // its earlier value.
            if (date > 0 && date <= (int)InstrumentConstants.DateRange.MaxDate && month > 0 && month <= (int)InstrumentConstants.DateRange.MaxMonth)
            {
                mCurrentRun.CalibrationDate = new DateTime(year, month, date);
            }
            

            //Read the attenuator calibration registers
            regStart = (UInt16)InstrumentConstants.Channel1AttenuatorCalStartIndex;
            // Each channel's calibration words are stored by gain level. CheckForExtendedCapture
            // picks one with the channel's auto gain value.
            regCount = (UInt16)InstrumentConstants.Channel1AttenuatorCalCount;
            j = 0;
            for (int i = regStart; i < regStart + regCount; i = i + 2)
            {
                mCurrentRun.Ch1Cal[j] = (UInt16)(response[i + 1] << InstrumentConstants.SHIFT_ONE_BYTE_LEFT | response[i]);
                j++;
            }

            //Read the attenuator calibration registers
            regStart = (UInt16)InstrumentConstants.Channel2AttenuatorCalStartIndex;
            regCount = (UInt16)InstrumentConstants.Channel2AttenuatorCalCount;
            j = 0;
            for (int i = regStart; i < regStart + regCount; i = i + 2)
            {
                mCurrentRun.Ch2Cal[j] = (UInt16)(response[i + 1] << InstrumentConstants.SHIFT_ONE_BYTE_LEFT | response[i]);
                j++;
            }

            //Read the attenuator calibration registers
            regStart = (UInt16)InstrumentConstants.Channel3AttenuatorCalStartIndex;
            regCount = (UInt16)InstrumentConstants.Channel3AttenuatorCalCount;
            j = 0;
            for (int i = regStart; i < regStart + regCount; i = i + 2)
            {
                mCurrentRun.Ch3Cal[j] = (UInt16)(response[i + 1] << InstrumentConstants.SHIFT_ONE_BYTE_LEFT | response[i]);
                j++;
            }

            //Read the attenuator calibration registers
            regStart = (UInt16)InstrumentConstants.Channel4AttenuatorCalStartIndex;
            regCount = (UInt16)InstrumentConstants.Channel4AttenuatorCalCount;
            j = 0;
            for (int i = regStart; i < regStart + regCount; i = i + 2)
            {
                mCurrentRun.Ch4Cal[j] = (UInt16)(response[i + 1] << InstrumentConstants.SHIFT_ONE_BYTE_LEFT | response[i]);
                j++;
            }

            // Restores the port state found on entry, so a port the caller had open stays open.
            if (portWasClosed)
            {
                mSerialPortWorker.Close();
            }
            return true;
        }

        /// <summary>
        /// The version is the byte after the first 60 bytes plus 2, as text, so 1 gives "3". This
        /// needs at least 61 bytes, which the 62-byte reply has.
        /// </summary>
        private string GetCdcVersionNumber(byte[] systemInfoResponse)
        {
            var instrumentInfoLength = 60;
            return (systemInfoResponse[instrumentInfoLength] + 2).ToString();
        }

        /// <summary>
        /// Reads the low 12 bits as a signed value. Shifting them into the top of a 16-bit word and
        /// dividing by 16 spreads the sign. For example, 0x0800 gives 0x8000, -32768 / 16 = -2048,
        /// and 0x07FF gives 2047. The division is exact because the shifted value is a multiple of
        /// 16.
        /// </summary>
        private short extendSign(ushort value)
        {
            return unchecked((short)((short)(ushort)(value << 4) / 16));
        }

        /// <summary>
        /// Disposal only closes the serial port. The graph lists and the Python wrapper are left as
        /// they are.
        /// </summary>
        public void Dispose()
        {
            mSerialPortWorker.Close();
        }

        /// <summary>
        /// The disposing argument is ignored, and the port is closed either way.
        /// </summary>
        public void Dispose(bool disposing)
        {
            mSerialPortWorker.Close();
        }

        /// <summary>
        /// A plain pair of whole-number phase and amplitude values.
        /// </summary>
        public class MeasuredEvent
        {
            public int Amplitude
            {
                get; set;
            }

            public int Phase
            {
                get; set;
            }

            public MeasuredEvent()
            {
            }

            public MeasuredEvent(int phase, int amplitude)
            {
                Phase = phase;
                Amplitude = amplitude;
            }
        }
    }
}
