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
        /// Holds only the customer combobox, which gets no items here.
        /// </summary>
        public TechDetail()
        {
            InitializeComponent();
        }
    }
}
