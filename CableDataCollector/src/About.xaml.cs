using System;
using System.Reflection;
using System.Windows;

namespace CableDataCollector
{
    /// <summary>
    /// Interaction logic for About.xaml: the software version and the instrument's asset data,
    /// which Main reads again before showing this window.
    /// </summary>
    public partial class About : Window
    {
        public About(RunData runData, Worker worker)
        {
            InitializeComponent();

            Version myVers = Assembly.GetExecutingAssembly().GetName().Version;
            tbVersion.Text = $"version {myVers.Major}.{myVers.Minor}.{myVers.Build}";

            // Bound once shown, so the asset data read after this constructor is what appears.
            Loaded += (sender, e) => DataContext = runData;
        }
    }
}
