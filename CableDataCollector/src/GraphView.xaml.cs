/*
 * Window that displays the graphs; when it closes, it sets the static InstrumentReader.GrapherView
 * reference to null.
 */
using System.ComponentModel;
using System.Windows;

namespace CableDataCollector
{
    /// <summary>
    /// Interaction logic for GraphView.xaml
    /// </summary>
    public partial class GraphView : Window
    {
        public GraphView()
        {
            InitializeComponent();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            InstrumentReader.GrapherView = null;
        }
    }
}
