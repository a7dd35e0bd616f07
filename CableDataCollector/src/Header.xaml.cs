/*
 * A header control that shows the running assembly's version and opens a web page when its logo is
 * clicked.
 */
using System;
using System.Reflection;
using System.Windows.Controls;

namespace CableDataCollector
{
    /// <summary>
    /// Interaction logic for Header.xaml
    /// </summary>
    public partial class Header : UserControl
    {
        public Header()
        {
            InitializeComponent();

            Version myVers = Assembly.GetExecutingAssembly().GetName().Version;
            tbVersion.Text = $"version {myVers.Major}.{myVers.Minor}.{myVers.Build}";
        }

        private void imgEALogo_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Hands the web address to the shell, which opens it in the default handler.
            System.Diagnostics.Process.Start("http://www.vendor.example");
        }
    }
}
