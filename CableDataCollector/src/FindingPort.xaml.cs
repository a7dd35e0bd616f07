using System.Windows;

namespace CableDataCollector
{
    /// <summary>
    /// Interaction logic for FindingPort.xaml, shown while Main scans the ports for the instrument.
    /// </summary>
    public partial class FindingPort : Window
    {
        public FindingPort()
        {
            InitializeComponent();
        }
    }
}
