using System;
using System.Windows;
using Microsoft.Win32;
using System.IO;

namespace CableDataCollector
{
    /// <summary>
    /// interaction logic for the import data window
    /// </summary>
    public partial class DataImportWindow : Window
    {
        private RunData _runData;
        private DataImporter _importer;

        /// <summary>
        /// The window keeps both references; choices made in the combo boxes reach the importer
        /// through the XAML bindings.
        /// </summary>
        public DataImportWindow(RunData runData, DataImporter importer)
        {
            InitializeComponent();
            _runData = runData;
            _importer = importer;
        }

        /// <summary>
        /// displays open file dialog, and imports the selected file
        /// </summary>
        /// <param name="sender">auto-generated code</param>
        /// <param name="e">auto-generated code</param>
        private void btnImportFile_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Multiselect = false;
            dlg.Title = "Select Import File";

            // set to the current or last used path
            if (String.IsNullOrEmpty(_importer.ImportFileName))
            {
                // With no earlier file, browsing starts in the application folder; otherwise it
                // starts in the last import file's folder.
                dlg.InitialDirectory = Utils.GetApplicationFolder();
            }
            else
            {
                FileInfo f = new FileInfo(_importer.ImportFileName);
                dlg.InitialDirectory = f.Directory.FullName;
            }
            dlg.Filter = "Import Files (*.csv)|*.csv|All Files (*.*)|*.*";
            dlg.ShowDialog();

            _importer.GetImportDataFromFile(dlg.FileName);

            // Customer choice is allowed only when the file yielded at least one customer.
            if (_importer.Customers.Count > 0)
            {
                cboCustomer.IsEnabled = true;
            }
            else
            {               
                cboCustomer.IsEnabled = false;
            }
        }

        /// <summary>
        /// sets the screen's datasource to _importer
        /// </summary>
        /// <param name="sender">auto-generated code</param>
        /// <param name="e">auto-generated code</param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The XAML bindings resolve against the importer, so the customer list appears only
            // once this is set.
            this.DataContext = _importer;

            // Same rule as after browsing, applied to customers already present when the window
            // opens.
            if (_importer.Customers.Count > 0)
            {
                cboCustomer.IsEnabled = true;
            }
            else
            {
                cboCustomer.IsEnabled = false;
            }
        }

        /// <summary>
        /// closes the window
        /// </summary>
        /// <param name="sender">auto-generated code</param>
        /// <param name="e">auto-generated code</param>
        void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // The choices reach the job details; setting the customer picks the circuit again, so
            // the chosen one is kept first.
            string circuit = _importer.SelectedCircuit;
            _runData.Customer = _importer.SelectedCustomer;
            _runData.CircuitID = circuit;

            // DialogResult can only be set on a window opened with ShowDialog; otherwise it
            // throws.
            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// closes the window
        /// </summary>
        /// <param name="sender">auto-generated code</param>
        /// <param name="e">auto-generated code</param>
        void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void cboCustomer_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Reads the value the SelectedItem binding wrote into the importer; locations stay
            // locked until a customer is chosen.
            if(String.IsNullOrEmpty(_importer.SelectedCustomer))
            {
                cboLocation.IsEnabled = false;
            }
            else
            {
                cboLocation.IsEnabled = true;
            }
        }

        private void cboLocation_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // OK is enabled only while a circuit is selected.
            if (String.IsNullOrEmpty(_importer.SelectedCircuit))
            {
                btnOK.IsEnabled = false;
            }
            else
            {
                btnOK.IsEnabled = true;
            }
        }
    }
}
