using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CableDataCollector.ConfigurationObjects;

namespace CableDataCollector
{
    /// <summary>
    /// Interaction logic for EquipmentDetails.xaml, the main view of the job details. It binds to
    /// the RunData that Main sets as DataContext.
    /// </summary>
    public partial class EquipmentDetails : UserControl
    {
        private const string OtherEntry = "Other...";

        public EquipmentDetails()
        {
            InitializeComponent();
        }

        private RunData Run
        {
            get { return DataContext as RunData; }
        }

        /// <summary>
        /// Brings the view up to date after the Settings dialog changed the configuration: its
        /// lists may have lost entries, and a new root folder changes the planned capture.
        /// </summary>
        public void Refresh()
        {
            cboVoltage.Items.Refresh();
            cboCableType.Items.Refresh();
            if (Run != null)
            {
                Run.RefreshPlannedCaptureNumberAndFileName();
            }
        }

        /// <summary>
        /// A capture needs a phase type, a supply frequency and the labels, so the first entry of
        /// each list stands until the user picks another.
        /// </summary>
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (Run == null)
            {
                return;
            }

            Config config = Run.CurrentConfiguration;
            config.PhaseType = string.IsNullOrEmpty(config.PhaseType) ? config.PhaseTypes.First() : config.PhaseType;
            config.SourceFrequency = string.IsNullOrEmpty(config.SourceFrequency) ? config.SourceFrequencies.First() : config.SourceFrequency;
            config.CableLengthUnit = string.IsNullOrEmpty(config.CableLengthUnit) ? config.CableLengthUnits.First() : config.CableLengthUnit;
            config.WitnessFacilityLabelName = string.IsNullOrEmpty(config.WitnessFacilityLabelName) ? config.WitnessFacilityLabelNames.First() : config.WitnessFacilityLabelName;
        }

        private void btnChannelConfiguration_Click(object sender, RoutedEventArgs e)
        {
            ChannelConfiguration channelConfiguration = new ChannelConfiguration(Run);
            channelConfiguration.Owner = Window.GetWindow(this);
            channelConfiguration.ShowDialog();
        }

        /// <summary>
        /// "Other..." asks for a new voltage in kV, which goes into the user's configuration and
        /// into the voltage list before its last entry.
        /// </summary>
        private void cboVoltage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!OtherEntry.Equals(cboVoltage.SelectedItem))
            {
                return;
            }

            Config config = Run.CurrentConfiguration;
            UserConfigInputDialog input = new UserConfigInputDialog(config.UserAddedConfig.Voltages, config.Voltages, "Voltage", null, "kV", Constants.UserConfigInputType.Numeric);
            input.Owner = Window.GetWindow(this);

            if (input.ShowDialog() == true)
            {
                config.UserAddedConfig.BeginEdit();
                string voltage = config.UserAddedConfig.Voltages.Last();
                config.Voltages.Insert(config.Voltages.Count - 1, voltage);
                config.UserAddedConfig.SortVoltageList(config.Voltages);
                cboVoltage.Items.Refresh();
                cboVoltage.SelectedItem = voltage;
                config.UserAddedConfig.EndEdit();
            }
            else
            {
                cboVoltage.SelectedItem = e.RemovedItems.Count > 0 ? e.RemovedItems[0] : null;
            }
        }

        /// <summary>
        /// "Other..." asks for a new cable type name. The new type takes the noise level that the
        /// configuration gives "Other...".
        /// </summary>
        private void cboCableType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CableType other = cboCableType.SelectedItem as CableType;
            if (other == null || other.Name != OtherEntry)
            {
                return;
            }

            Config config = Run.CurrentConfiguration;
            List<string> added = new List<string>();
            UserConfigInputDialog input = new UserConfigInputDialog(added, config.CableTypes.Select(cableType => cableType.Name).ToList(), "Cable Type", null, null, Constants.UserConfigInputType.Text);
            input.Owner = Window.GetWindow(this);

            if (input.ShowDialog() == true)
            {
                config.UserAddedConfig.BeginEdit();
                CableType cableType = new CableType { Name = added.Last(), NoiseLevel = other.NoiseLevel };
                config.UserAddedConfig.CableTypes.Add(cableType);
                config.CableTypes.Insert(config.CableTypes.Count - 1, cableType);
                cboCableType.Items.Refresh();
                cboCableType.SelectedItem = cableType;
                config.UserAddedConfig.EndEdit();
            }
            else
            {
                cboCableType.SelectedItem = e.RemovedItems.Count > 0 ? e.RemovedItems[0] : null;
            }
        }
    }
}
