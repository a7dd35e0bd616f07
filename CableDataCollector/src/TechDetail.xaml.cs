using System.Windows;
using System.Windows.Controls;

namespace CableDataCollector
{
    /// <summary>
    /// Interaction logic for TechDetail.xaml
    /// </summary>
    public partial class TechDetail : UserControl
    {
        /// <summary>
        /// Holds only the customer combobox, whose items are the imported customers.
        /// </summary>
        public TechDetail()
        {
            InitializeComponent();
        }
    }
}
