/*
 * Lets the user choose a phase list and a phase for each of three channels, reading and writing
 * the choices on the RunData passed to the constructor. Window_Loaded binds the window to that
 * RunData, enables the phase-list box unless the type is "Belted Cable", and shows the stored
 * channel phases. Picking a phase list, or adding one through "Other...", clears any channel phase
 * not in the new list. In "Three Phase" mode each channel pick is first checked for duplicates
 * across the three channel boxes, and only then stored back on RunData.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;

namespace CableDataCollector
{
    /// <summary>
    /// Interaction logic for ChannelConfiguration.xaml
    /// </summary>
    public partial class ChannelConfiguration : Window
    {
        /// <summary>
        /// Set once in the constructor and shared by every handler, so it must be non-null before
        /// Loaded fires.
        /// </summary>
        RunData runData;

        public ChannelConfiguration(RunData run)
        {
            this.InitializeComponent();
            this.runData = run;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            //Load Current Channel Setup to Combo Boxes
            this.DataContext = runData;

            this.cboPhaseListTPC.Items.Refresh();
            // PhaseType is matched by exact string, so any other spelling or case leaves the list
            // enabled.
            if (this.runData.CurrentConfiguration.PhaseType.Equals("Belted Cable"))
            {
                this.cboPhaseListTPC.IsEnabled = false;
            }
            else
            {
                this.cboPhaseListTPC.IsEnabled = true;
            }

            this.cboPhaseItemCh1.Text = this.runData.Ch1Phase;
            this.cboPhaseItemCh2.Text = this.runData.Ch2Phase;
            this.cboPhaseItemCh3.Text = this.runData.Ch3Phase;

        }

        private void cboPhaseListTPC_LostFocus(object sender, RoutedEventArgs e)
        {
        }

        private void cboPhaseListTPC_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            List<ComboBox> boxes = new List<ComboBox>();
            List<string> phaseChoices = new List<string>();
            PhaseList phase = (PhaseList)cboPhaseListTPC.SelectedItem;

            boxes.Add(cboPhaseItemCh1);
            boxes.Add(cboPhaseItemCh2);
            boxes.Add(cboPhaseItemCh3);

            // Snapshot of the channel phases taken before anything is cleared, so the loop below
            // tests each channel against its value on entry.
            phaseChoices.Add(runData.Ch1Phase);
            phaseChoices.Add(runData.Ch2Phase);
            phaseChoices.Add(runData.Ch3Phase);

            if (phase != null)
            {
                if (phase.Name == "Other...")
                {
                    UserConfigInputDialog input = new UserConfigInputDialog(runData.CurrentConfiguration.UserAddedConfig.PhaseNames, runData.CurrentConfiguration.Phases, "Phase Name", " in a comma seperated list (x,x,x)", null, Constants.UserConfigInputType.CommaSeperatedList);
                    input.Owner = this.Owner;

                    input.ShowDialog();

                    if (input.DialogResult == true)
                    {
                        runData.CurrentConfiguration.UserAddedConfig.BeginEdit();
                        // The name the dialog has just added is read as the last entry of
                        // PhaseNames.
                        string s = runData.CurrentConfiguration.UserAddedConfig.PhaseNames[runData.CurrentConfiguration.UserAddedConfig.PhaseNames.Count - 1];
                        PhaseList newphase = new PhaseList(s);
                        // Inserting at Count - 1 keeps "Other..." as the final item. With three
                        // lists plus "Other...", the new list goes to index 3 and "Other..." moves
                        // to 4.
                        runData.Phases.Insert(runData.Phases.Count - 1, newphase);
                        runData.CurrentConfiguration.Phases.Insert(runData.CurrentConfiguration.Phases.Count - 1, s);
                        // After the insert, Count - 2 is the new entry's index (5 items, index 3).
                        // Changing SelectedIndex raises SelectionChanged again, this time for the
                        // new list.
                        cboPhaseListTPC.SelectedIndex = runData.CurrentConfiguration.Phases.Count - 2;
                        cboPhaseListTPC.Items.Refresh();
                        runData.CurrentConfiguration.UserAddedConfig.EndEdit();
                        // This call goes on with the new phase list, not "Other...".
                        phase = (PhaseList)cboPhaseListTPC.SelectedItem;
                    }
                    else //safety
                    {
                        // A cancelled dialog clears the selection. That also raises
                        // SelectionChanged with a null item, which the null check above ignores.
                        cboPhaseListTPC.SelectedIndex = -1;
                        return;
                    }
                }
                // The list now selected, which after "Other..." is the phase list just added.
                runData.PhaseName = ((PhaseList)cboPhaseListTPC.SelectedItem).Items;
                if (runData.CurrentConfiguration.PhaseType.Equals("Single Phase"))
                {
                    cboPhaseItemCh1.IsEnabled = true;

                    // Find returns null when the stored phase is not in the chosen list. The
                    // channel is then blanked in both the box and RunData.
                    if (phase.Items.Find(item => item == runData.Ch1Phase) == null)
                    {
                        cboPhaseItemCh1.SelectedIndex = -1;
                        cboPhaseItemCh1.Text = "";
                        runData.Ch1Phase = "";
                    }
                }
                else if (runData.CurrentConfiguration.PhaseType.Equals("Three Phase"))
                {
                    cboPhaseItemCh1.IsEnabled = true;
                    cboPhaseItemCh2.IsEnabled = true;
                    cboPhaseItemCh3.IsEnabled = true;

                    // i indexes boxes and phaseChoices in parallel, and the switch maps it to the
                    // matching RunData property.
                    for (int i = 0; i < 3; i++)
                    {
                        if (phase.Items.Find(item => item == phaseChoices[i]) == null)
                        {
                            boxes[i].SelectedIndex = -1;
                            boxes[i].Text = "";
                            switch (i)
                            {
                                case 0: runData.Ch1Phase = ""; break;
                                case 1: runData.Ch2Phase = ""; break;
                                case 2: runData.Ch3Phase = ""; break;
                                default: break;
                            }
                        }
                    }
                }
                else if (runData.CurrentConfiguration.PhaseType.Equals("Belted Cable"))
                {
                    // Clearing the index re-enters this handler with a null selection, which does
                    // nothing.
                    cboPhaseListTPC.IsEnabled = false;
                    cboPhaseListTPC.SelectedIndex = -1;
                }
            }
        }

        /// <summary>
        /// Nothing is saved here, because every change was already written to RunData as it was
        /// made.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Shared by all three channel boxes, and sender is the one the user just changed.
        /// </summary>
        private void phaseChoice_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            bool error = false;

            if (runData.CurrentConfiguration.PhaseType == "Three Phase")
            {
                // Pairs are compared by ToString. For example, Ch1 and Ch3 both showing the same
                // phase set error even when Ch2 is empty.
                if (cboPhaseItemCh1.SelectedItem != null && cboPhaseItemCh2.SelectedItem != null &&
                    cboPhaseItemCh1.SelectedItem.ToString() == cboPhaseItemCh2.SelectedItem.ToString()) { error = true; }
                if (cboPhaseItemCh2.SelectedItem != null && cboPhaseItemCh3.SelectedItem != null &&
                    cboPhaseItemCh2.SelectedItem.ToString() == cboPhaseItemCh3.SelectedItem.ToString()) { error = true; }
                if (cboPhaseItemCh1.SelectedItem != null && cboPhaseItemCh3.SelectedItem != null &&
                    cboPhaseItemCh1.SelectedItem.ToString() == cboPhaseItemCh3.SelectedItem.ToString()) { error = true; }

                if (error)
                {
                    Utils.ShowError("Two or more channels selected with the same phase on, please choose another phase");
                    ComboBox dirtyCombo = (ComboBox)sender;
                    // Clearing the box that was changed re-raises this event with a null item. The
                    // remaining picks are then unique and get stored.
                    dirtyCombo.SelectedIndex = -1;
                    dirtyCombo.SelectedItem = null;
                    return;
                }

            }
            // A box with no selection leaves its RunData value untouched rather than blanking it.
            if (cboPhaseItemCh1.SelectedItem != null)
            {
                runData.Ch1Phase = cboPhaseItemCh1.SelectedItem.ToString();
            }
            if (cboPhaseItemCh2.SelectedItem != null)
            {
                runData.Ch2Phase = cboPhaseItemCh2.SelectedItem.ToString();
            }
            if (cboPhaseItemCh3.SelectedItem != null)
            {
                runData.Ch3Phase = cboPhaseItemCh3.SelectedItem.ToString();
            }
        }
    }
}
