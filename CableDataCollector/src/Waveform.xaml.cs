/*
 * A chart user control bound to the application-wide graphing configuration, plus two SciChart
 * palette providers that pick each point's colour from its value.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Abt.Controls.SciChart.Visuals;
using Abt.Controls.SciChart.Visuals.Annotations;
using Abt.Controls.SciChart.Visuals.Axes;
using Abt.Controls.SciChart.Visuals.RenderableSeries;
using Abt.Controls.SciChart.Visuals.PointMarkers;

namespace CableDataCollector
{
	/// <summary>
	/// Interaction logic for Waveform.xaml
	/// </summary>
	public partial class Waveform : UserControl
	{
		public Waveform()
		{
			InitializeComponent();
			// Set after InitializeComponent so the XAML bindings resolve against
			// App.GraphingConfig, one object shared by every Waveform instance.
			this.DataContext = App.GraphingConfig;
		}
	}

	internal class WaveformPaletteProvider : PaletteProviderBase
	{
		public override Nullable<Color> GetColor(IRenderableSeries series, double xValue, double yValue)
		{
			return Colors.White;
		}
	}

	internal class BubblePaletteProvider : PaletteProviderBase
	{
		/// <summary>
		/// Phase chart points are coloured by the polarity of their amplitude.
		/// </summary>
		public override Nullable<Color> GetColor(IRenderableSeries series, double xValue, double yValue)
		{
			// Zero counts as positive here, so -0.3 gives DeepSkyBlue while 0 and 0.3 give Orange.
			return yValue < 0 ? Colors.DeepSkyBlue : Colors.Orange;
		}
	}
}
