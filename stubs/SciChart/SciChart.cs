// Stand-in for the SciChart chart renderer (namespaces Abt.Controls.SciChart...), which no package
// registry here serves. It holds only the members that the Cable Data Collector calls, keeps the
// series and points it is given so that the program's graphing code runs, and draws nothing. The
// licence key is kept as given and unlocks nothing.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Abt.Controls.SciChart.Model.DataSeries;
using Abt.Controls.SciChart.Numerics;
using Abt.Controls.SciChart.Visuals.Annotations;
using Abt.Controls.SciChart.Visuals.Axes;
using Abt.Controls.SciChart.Visuals.PointMarkers;
using Abt.Controls.SciChart.Visuals.RenderableSeries;

[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "Abt.Controls.SciChart.Visuals")]
[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "Abt.Controls.SciChart.Visuals.Axes")]

namespace Abt.Controls.SciChart
{
    /// <summary>One series of a chart: its points and the style they are drawn in.</summary>
    public interface IChartSeriesViewModel
    {
        IDataSeries DataSeries { get; }
        IRenderableSeries RenderSeries { get; }
    }

    public class ChartSeriesViewModel : IChartSeriesViewModel
    {
        public ChartSeriesViewModel(IDataSeries dataSeries, IRenderableSeries renderSeries)
        {
            DataSeries = dataSeries;
            RenderSeries = renderSeries;
        }

        public IDataSeries DataSeries { get; }
        public IRenderableSeries RenderSeries { get; }
    }
}

namespace Abt.Controls.SciChart.Model.DataSeries
{
    public interface IDataSeries
    {
        int Count { get; }
    }

    /// <summary>Keeps every point appended to it, in the order appended.</summary>
    public class XyDataSeries<TX, TY> : IDataSeries where TX : IComparable
    {
        public List<TX> XValues { get; } = new List<TX>();
        public List<TY> YValues { get; } = new List<TY>();

        /// <summary>When false, an x value below the last one appended is refused.</summary>
        public bool AcceptsUnsortedData { get; set; }

        public int Count => XValues.Count;

        public void Append(TX x, TY y)
        {
            if (!AcceptsUnsortedData && Count > 0 && x.CompareTo(XValues[Count - 1]) < 0)
            {
                throw new InvalidOperationException("Data appended out of x order to a series that does not accept unsorted data.");
            }

            XValues.Add(x);
            YValues.Add(y);
        }
    }
}

namespace Abt.Controls.SciChart.Numerics
{
    public enum ResamplingMode
    {
        None,
        MinMaxWithClustering
    }
}

namespace Abt.Controls.SciChart.Visuals
{
    /// <summary>A chart: its axes and the series bound to it. It draws nothing.</summary>
    public class SciChartSurface : Control
    {
        public static readonly DependencyProperty SeriesSourceProperty = DependencyProperty.Register(
            "SeriesSource", typeof(ObservableCollection<IChartSeriesViewModel>), typeof(SciChartSurface));

        public static string RuntimeLicenseKey { get; private set; }

        public static void SetRuntimeLicenseKey(string key)
        {
            RuntimeLicenseKey = key;
        }

        public NumericAxis XAxis { get; set; }
        public NumericAxis YAxis { get; set; }

        public ObservableCollection<IChartSeriesViewModel> SeriesSource
        {
            get { return (ObservableCollection<IChartSeriesViewModel>)GetValue(SeriesSourceProperty); }
            set { SetValue(SeriesSourceProperty, value); }
        }
    }
}

namespace Abt.Controls.SciChart.Visuals.Axes
{
    public class NumericAxis : Control
    {
    }
}

namespace Abt.Controls.SciChart.Visuals.Annotations
{
    /// <summary>Chooses the colour of each point of a series; null leaves the series' own colour.</summary>
    public abstract class PaletteProviderBase
    {
        public abstract Color? GetColor(IRenderableSeries series, double xValue, double yValue);
    }
}

namespace Abt.Controls.SciChart.Visuals.PointMarkers
{
    public abstract class BasePointMarker
    {
        public double Width { get; set; }
        public double Height { get; set; }
        public double MinWidth { get; set; }
        public double MinHeight { get; set; }
        public double MaxWidth { get; set; }
        public double MaxHeight { get; set; }
        public double StrokeThickness { get; set; }
    }

    public class EllipsePointMarker : BasePointMarker
    {
    }
}

namespace Abt.Controls.SciChart.Visuals.RenderableSeries
{
    /// <summary>How a series is drawn.</summary>
    public interface IRenderableSeries
    {
        PaletteProviderBase PaletteProvider { get; set; }
        Brush BorderBrush { get; set; }
        BasePointMarker PointMarker { get; set; }
        ResamplingMode ResamplingMode { get; set; }
        int StrokeThickness { get; set; }
    }

    public class FastLineRenderableSeries : IRenderableSeries
    {
        public PaletteProviderBase PaletteProvider { get; set; }
        public Brush BorderBrush { get; set; }
        public BasePointMarker PointMarker { get; set; }
        public ResamplingMode ResamplingMode { get; set; }
        public int StrokeThickness { get; set; }
    }

    /// <summary>Points drawn unjoined; it keeps the same style as a line series.</summary>
    public class XyScatterRenderableSeries : FastLineRenderableSeries
    {
    }
}
