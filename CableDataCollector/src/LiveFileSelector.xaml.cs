/*
 * Hosts the live file selection control and binds its XAML to the application's shared graphing
 * configuration through DataContext.
 */
using System.Windows;
using System.Windows.Controls;

namespace CableDataCollector
{
    /// <summary>
    /// Interaction logic for LiveFileSelector.xaml
    /// </summary>
    public partial class LiveFileSelector : UserControl
    {
        public LiveFileSelector()
        {
            InitializeComponent();            

            this.DataContext = App.GraphingConfig;
        }
    }
}
