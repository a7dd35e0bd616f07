/*
 * Exposes one lazily created GraphingConfig shared through App.GraphingConfig, and registers the
 * chart library's runtime license key when the application object is constructed.
 */
namespace CableDataCollector
{
    using System.Windows;
    using Abt.Controls.SciChart.Visuals;

    public partial class App
    {
        private static GraphingConfig _graphingConfig;

        public static GraphingConfig GraphingConfig =>
            _graphingConfig ?? (_graphingConfig = new GraphingConfig());

        public App()
        {
            SciChartSurface.SetRuntimeLicenseKey("<SCICHART-LICENSE-KEY-PLACEHOLDER>");
        }
    }
}
