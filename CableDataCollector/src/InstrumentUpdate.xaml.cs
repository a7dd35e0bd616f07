using Microsoft.Win32;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CableDataCollector;

namespace CableDataCollector
{
    /// <summary>
    /// Interaction logic for InstrumentUpdate.xaml
    /// </summary>
    public partial class InstrumentUpdate : System.Windows.Window
    {
        // This is the BackgroundWorker that will manage the instanciation of the worker object
        private BackgroundWorker backgroundWorker = new BackgroundWorker();
        private InstrumentUpdateWorker iuWorker;
        private RunData runData;
        private Worker currentWorker;

        /// <summary>
        /// The update starts from the constructor, so creating this window begins writing firmware
        /// to the instrument.
        /// </summary>
        public InstrumentUpdate(RunData rundata, Worker worker, FileInfo updateFile)
        {
            InitializeComponent();
            this.runData = rundata;
            this.currentWorker = worker;
            this.Loaded += delegate { MoveFocus(new TraversalRequest(FocusNavigationDirection.Next)); };

            Utils.ShowInformation("An update has been found for your instrument. Your instrument will now be "
                                        + "updated to the latest firmware to ensure the optimum performance of the instrument. \n\n"
                                        + "Please do not disconnect the USB from the instrument or power off this computer, as it will result in the instrument being in an inderteminate state");


            iuWorker = new InstrumentUpdateWorker(backgroundWorker, this.runData, currentWorker, updateFile);

            // Create a background worker thread that ReportsProgress
            // Hook up the Do, ProgressChanged & Completed events
            backgroundWorker.WorkerReportsProgress = true;
            // With cancellation off, the worker ends only when Start returns, and the window
            // cannot be closed before then.
            backgroundWorker.WorkerSupportsCancellation = false;
            backgroundWorker.DoWork += new DoWorkEventHandler(updateWorker_DoWork);
            backgroundWorker.ProgressChanged += new ProgressChangedEventHandler(updateWorker_ProgressChanged);
            backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(updateWorker_RunWorkerCompleted);

            // Start the background worker thread
            backgroundWorker.RunWorkerAsync();
        }

        #region Worker Events

        // This is the method that does the actual work: it runs the instrument update
        void updateWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Run the start process.
            iuWorker.Start();
        }

        // This method will update the UI to reflect the progress value that is passed back
        void updateWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Progress shares one 0–200 scale. Values up to 100 drive Stage 1, and larger values
            // drive Stage 2 after subtracting 100, so 145 shows 45 on Stage 2.
            txtblStatusMsg.Text = e.UserState.ToString();
            if(e.ProgressPercentage <= 100)
            {
                prgStage1.Value = e.ProgressPercentage;
            }
            else
            {
                prgStage2.Value = (e.ProgressPercentage - 100);
            }
        }

        // This method is fired when the DoWork method is complete
        void updateWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Enabling OK is the signal OnClosing uses to let the window close.
            btnOK.IsEnabled = true;
            // An exception thrown by the update ends the work without Start's own messages.
            if (e.Error != null)
            {
                Utils.ShowError("Updating of your instrument failed. Please Contact Contoso Instruments Customer Support for assistance on this matter.\n\n" + e.Error.Message);
            }
        }

        // Handle the closing event with regards to what window we are currently in.
        protected override void OnClosing(CancelEventArgs e)
        {
            // Only close once the update has finished
            if (!btnOK.IsEnabled)
            {
                // While OK is still disabled the update is running, so every close attempt is
                // cancelled, and the Closing handler keeps the release note.
                e.Cancel = true;                
                return;
            }
            base.OnClosing(e);
        }

        #endregion

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Close this window

            // Remove release note file if already exists
            if (!string.IsNullOrEmpty(iuWorker.releaseNotePath))
            {
                // The release note was extracted into the working folder and is removed when the
                // dialog is dismissed. Only an IOException is caught, and it is logged.
                try
                {
                    File.Delete(iuWorker.releaseNotePath);
                }
                catch (IOException iox)
                {
                    currentWorker.Log.AddEntry("Unable to remove temporary release note file. " + iox.Message);
                }
            }

            this.Close();
        }

        private void btnRelNote_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(iuWorker.releaseNotePath))
            {
                // Opens the extracted text file with whatever program is associated with it.
                System.Diagnostics.Process.Start(iuWorker.releaseNotePath);
            }else
            {
                Utils.ShowInformation("No Release Note associated with this update.");
            }
        }

        /// <summary>
        /// Same cleanup as the OK button, for closes that do not come through it. File.Delete does
        /// not throw when the file is already gone.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Clean up release note file if exists
            if (!string.IsNullOrEmpty(iuWorker.releaseNotePath))
            {
                try
                {
                    File.Delete(iuWorker.releaseNotePath);
                }
                catch (IOException iox)
                {
                    currentWorker.Log.AddEntry("Unable to remove temporary release note file. " + iox.Message);
                }
            }
        }
    }
}
