/*
 * Lets the user edit a Config object in place, bound as the window's data context, and also change
 * the current RunData. The constructor starts an edit on the config and fills in missing default
 * filter paths from the application's Filters folder. Browse buttons update the root folder and
 * the two filter paths. OK checks the settings before closing. Cancel rolls the edit back. A
 * separate button deletes the user customisation file and strips its voltages, cable types and
 * phases from both the config and the run.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Linq;
using Microsoft.Win32;
using CableDataCollector.ConfigurationObjects;
using System.Collections.Generic;

namespace CableDataCollector
{
    /// <summary>
    /// Interaction logic for Settings.xaml
    /// </summary>

    public partial class Settings : Window
    {
        /// <summary>
        /// Config being edited; the constructor opens the edit with BeginEdit, and Cancel reverts
        /// it with CancelEdit.
        /// </summary>
        Config mConfig;
        /// <summary>
        /// Run data whose channel phase assignments and phase list are changed when user-added
        /// phases are removed.
        /// </summary>
        RunData mRun;

        public Settings(Config currentConfig, RunData run)
        {
            InitializeComponent();
            mConfig = currentConfig;
            mRun = run;
            //Need to make a copy of the config for the settings window, so that changes don't get adopted prematurely
            mConfig.BeginEdit();
            // Once loaded, focus moves to the first focusable element so keyboard input starts in
            // the form.
            Loaded += (sender, e) => { MoveFocus(new TraversalRequest(FocusNavigationDirection.Next)); };


            // The scan runs when either filter slot is empty, and it can reassign both slots. A
            // name containing "500KHz" fills Filter1 and one containing "1.8MHz" fills Filter2. If
            // several files match, the last one enumerated wins.
            if(mConfig.Filter1FileName.Length == 0 || mConfig.Filter2FileName.Length == 0)
            {
                DirectoryInfo di = new DirectoryInfo(Utils.GetApplicationFolder() + "\\Filters");
                if (di.Exists)
                {
                    FileInfo[] rgFiles = di.GetFiles("*.coe");
                    foreach (FileInfo fi in rgFiles)
                    {
                        // Because of the else-if, a name containing both markers only fills
                        // Filter1.
                        if (fi.Name.Contains("500KHz"))
                        {
                            mConfig.Filter1FileName = fi.FullName;
                        }
                        else if (fi.Name.Contains("1.8MHz"))
                        {
                            mConfig.Filter2FileName = fi.FullName;
                        }
                    }
                }
                // Also reached when the Filters folder does not exist, since the slots then keep
                // their earlier values.
                if(string.IsNullOrEmpty(mConfig.Filter1FileName) || string.IsNullOrEmpty(mConfig.Filter2FileName))
                {
                    Utils.ShowError("One or more of the default filters are not present. If you do not wish to use the default filters, please select other filters to use, otherwise please try re-installing the application or contact Northwind Product Support \n\nProduct Support: +44 (0)100 000 0000\nproduct-support@northwind.example", MessageBoxButton.OK);
                }
            }
            
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Assigning the context at load makes every binding target the config under edit.
            this.DataContext = mConfig;
        }

        private void btnRoot_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog();
            fbd.SelectedPath = mConfig.RootFolder;
            // The dialog result is not checked. If the user cancels, SelectedPath keeps the preset
            // root, so the root is reassigned unchanged.
            fbd.ShowDialog();
            if (!String.IsNullOrEmpty(fbd.SelectedPath))
            {
                mConfig.RootFolder = fbd.SelectedPath;

                // Paths longer than 50 characters switch the text block to right-to-left flow;
                // shorter ones restore left-to-right.
                if(mConfig.RootFolder.Length > 50)
                {
                    txtbRootFolder.FlowDirection = FlowDirection.RightToLeft;
                }
                else
                {
                    txtbRootFolder.FlowDirection = FlowDirection.LeftToRight;
                }
            }
        }

        private void btnFilter1_Click(object sender, RoutedEventArgs e)
        {
            mConfig.Filter1FileName = HandleFilterFileNames(mConfig.Filter1FileName);
        }

        private void btnFilter2_Click(object sender, RoutedEventArgs e)
        {
            mConfig.Filter2FileName = HandleFilterFileNames(mConfig.Filter2FileName);
        }

        /// <summary>
        /// Returns the chosen file, or the passed-in name when no file was picked. The dialog opens
        /// in the application's Filters folder when no filter is set, otherwise in the folder of
        /// the current filter.
        /// </summary>
        private String HandleFilterFileNames(String filterFileName)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Multiselect = false;
            ofd.Title = "Select Filter File";
            if (String.IsNullOrEmpty(filterFileName))
            {
                ofd.InitialDirectory = Utils.GetApplicationFolder() + @"\Filters\";
            }
            else
            {
                FileInfo fi = new FileInfo(filterFileName);
                ofd.InitialDirectory = fi.Directory.FullName;
            }
            ofd.Filter = "Filter Files (*.coe)|*.coe|All Files (*.*)|*.*";
            ofd.ShowDialog();
            if (!String.IsNullOrEmpty(ofd.FileName))
            {
                return ofd.FileName;
            }
            else
            {
                return filterFileName;
            }
        }


        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Each rejection marks the event handled and returns before DialogResult is set, so
            // the window stays open for correction.
            if (!mConfig.AreLocationsValid) { e.Handled = true; Utils.ShowError("The settings are invalid. Please correct or Cancel."); return; }
            if (mConfig.Filter1FileName == mConfig.Filter2FileName) { if (Utils.ShowQuestion("The Filter files are the same. Continue?",MessageBoxButton.YesNo) == MessageBoxResult.No) { e.Handled = true; return; } }
            mConfig.InvokePropertyChangedEvent(); //Makes the balloons move
            DialogResult = true;
            
            Close();
        }

        /// <summary>
        /// With no pending changes the window closes at once. If the user answers No to the prompt,
        /// it stays open and the edit remains active.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            if(mConfig.IsChanged)
            {
                if (Utils.ShowQuestion("You will lose any changes to the settings, continue?", MessageBoxButton.YesNo, MessageBoxResult.Yes) == MessageBoxResult.Yes)
                {
                    mConfig.CancelEdit();
                    Close();
                }
            }
            else
            {
                Close();
            }
        }

        private void btnRemoveUserCustom_Click(object sender, RoutedEventArgs e)
        {
            var ctList = new List<CableType>();
            var voltList = new List<String>();
            var phaseList = new List<String>();

            // The path is built as root folder, then settings folder, then user config file name,
            // joined by backslashes.
            string userfilename = string.Format(@"{0}\{1}\{2}", mConfig.RootFolder, Constants.SETTINGS_FOLDER, Constants.USERCONFIG_FILENAME);

            if (Utils.ShowWarning("This will remove all user added customised values for Voltages and Cable Types. Are you sure you want to do this?", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // All in-memory removal sits inside this check, so when the file is absent nothing
                // is removed from the config or the run.
                if (File.Exists(userfilename))
                {
                    try
                    {
                        // If the delete fails, the error is shown and the exception is rethrown,
                        // which leaves all lists untouched.
                        File.Delete(userfilename);
                    }
                    catch (Exception)
                    {
                        Utils.ShowError("Could not remove " + userfilename, MessageBoxButton.YesNo);
                        throw;
                    }

                    // Matches are gathered first and removed in a second loop, because removing
                    // items while enumerating the same collection would break the foreach.
                    foreach (String v in mConfig.Voltages)
                    {
                        if (mConfig.UserAddedConfig.Voltages.Contains(v))
                        {
                            voltList.Add(v);
                        }
                    }

                    foreach (String v in voltList)
                    {
                        mConfig.Voltages.Remove(v);
                    }

                    foreach (CableType cableType in mConfig.CableTypes)
                    {
                        if (mConfig.UserAddedConfig.CableTypes.Contains(cableType))
                        {
                            ctList.Add(cableType);
                        }
                    }

                    foreach (CableType cableType in ctList)
                    {
                        mConfig.CableTypes.Remove(cableType);
                    }

                    foreach (String p in mConfig.Phases)
                    {
                        if (mConfig.UserAddedConfig.PhaseNames.Contains(p))
                        {
                            phaseList.Add(p);
                        }
                    }

                    foreach (String p in phaseList)
                    {
                        // Each user phase entry is a comma-separated set of names. It is compared
                        // position by position with the run's first three phase names.
                        string[] parts = p.Split(',');

                        // If the run uses this phase set, only the first channel (checked 1, 2, 3)
                        // whose phase appears in the set is cleared, because of the else-if chain.
                        // For example, if both Ch1 and Ch2 use names from the set, only Ch1Phase
                        // is cleared.
                        if (mRun.PhaseName[0] == parts[0] && mRun.PhaseName[1] == parts[1] && mRun.PhaseName[2] == parts[2])
                        {
                            if (parts.Contains(mRun.Ch1Phase))
                            {
                                mRun.Ch1Phase = "";
                            }
                            else if (parts.Contains(mRun.Ch2Phase))
                            {
                                mRun.Ch2Phase = "";
                            }
                            else if (parts.Contains(mRun.Ch3Phase))
                            {
                                mRun.Ch3Phase = "";
                            }
                        }
                        mConfig.Phases.Remove(p);
                        PhaseList phaseToRemove = new PhaseList(p);
                        // The run's phase list is searched with a new PhaseList built from the
                        // same string.
                        mRun.Phases.Remove(phaseToRemove);
                    }

                    // The user-added lists are emptied after the matching entries are removed, and
                    // EndEdit then commits the cleared user configuration.
                    mConfig.UserAddedConfig.Voltages.RemoveRange(0, mConfig.UserAddedConfig.Voltages.Count);
                    mConfig.UserAddedConfig.CableTypes.RemoveRange(0, mConfig.UserAddedConfig.CableTypes.Count);
                    mConfig.UserAddedConfig.PhaseNames.RemoveRange(0, mConfig.UserAddedConfig.PhaseNames.Count);
                    mConfig.UserAddedConfig.EndEdit();
                    Utils.ShowInformation("Removed Successfully", MessageBoxButton.OK);
                }
            }
        }
    }
}
