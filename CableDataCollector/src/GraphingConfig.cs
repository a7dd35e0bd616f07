/*
 * Chart view model that builds waveform and phase series for one of three channels from static
 * lists. The lists come from Worker when IsFromFile is true and from InstrumentReader otherwise.
 * The three ChannelNEnabled flags act as mutually exclusive options. Turning one on sets
 * ChannelSelection, whose setter rebuilds WaveformData through SetSeries and PhaseData through
 * SetPhase. Set IsFromFile before picking a channel, because both builders read it on each call to
 * choose their source. Every change is reported through PropertyChanged so bound charts and
 * controls refresh.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Collections.Generic;
using Abt.Controls.SciChart;
using Abt.Controls.SciChart.Model.DataSeries;
using Abt.Controls.SciChart.Numerics;
using Abt.Controls.SciChart.Visuals.PointMarkers;
using Abt.Controls.SciChart.Visuals.RenderableSeries;
using System.Windows.Media;

namespace CableDataCollector
{
    public class GraphingConfig : INotifyPropertyChanged
    {
        #region ChartData
        private const int MarkerSize = 1;

        /// <summary>
        /// One marker instance is shared by every line and scatter series: a 1×1 ellipse with no
        /// stroke.
        /// </summary>
        private static readonly BasePointMarker Marker = new EllipsePointMarker()
        {
            Width = MarkerSize,
            Height = MarkerSize,
            MinHeight = MarkerSize,
            MaxHeight = MarkerSize,
            MinWidth = MarkerSize,
            MaxWidth = MarkerSize,
            StrokeThickness = 0
        };
        private int _channelSelection = 0;
        public int ChannelSelection
        {
            get
            {
                return _channelSelection;
            }
            // Only 1, 2 and 3 rebuild the charts; any other value, such as the initial 0, is
            // stored and reported but leaves both collections as they are.
            set
            {
                _channelSelection = value;
                OnPropertyChanged("ChannelSelection");
                if (value == 1)
                {
                    SetSeries(1);
                    SetPhase(1);
                }
                if (value == 2)
                {
                    SetSeries(2);
                    SetPhase(2);
                }
                if (value == 3)
                {
                    SetSeries(3);
                    SetPhase(3);
                }
            }
        }

        private bool _channel1Enabled;
        public bool Channel1Enabled
        {
            get { return _channel1Enabled; }
            // Setting false only notifies. Setting true selects this channel and then clears the
            // other two; those false assignments return early, so they never recurse back into
            // this setter. The explicit OnPropertyChanged calls repeat notifications the setters
            // already raised, so each property is reported twice.
            set { _channel1Enabled = value;
                  OnPropertyChanged("Channel1Enabled");
                  if (value == false) { return; }
                  ChannelSelection = 1;
                  OnPropertyChanged("ChannelSelection");
                  Channel2Enabled = false;
                  OnPropertyChanged("Channel2Enabled");
                  Channel3Enabled = false;
                  OnPropertyChanged("Channel3Enabled"); }
        }
        
        private bool _channel2Enabled;
        public bool Channel2Enabled
        {
            get { return _channel2Enabled; }
            set { _channel2Enabled = value;
                  OnPropertyChanged("Channel2Enabled");
                  if (value == false) { return; }
                  ChannelSelection = 2;
                  OnPropertyChanged("ChannelSelection");
                  Channel1Enabled = false;
                  OnPropertyChanged("Channel1Enabled");
                  Channel3Enabled = false;
                  OnPropertyChanged("Channel3Enabled"); }
        }
        
        private bool _channel3Enabled;
        public bool Channel3Enabled
        {
            get { return _channel3Enabled; }
            set { _channel3Enabled = value;
                  OnPropertyChanged("Channel3Enabled");
                  if (value == false) { return; }
                  ChannelSelection = 3;
                  OnPropertyChanged("ChannelSelection");
                  Channel1Enabled = false;
                  OnPropertyChanged("Channel1Enabled");
                  Channel2Enabled = false;
                  OnPropertyChanged("Channel2Enabled"); }
        }

        /// <summary>
        /// Each read gives a new series, so every waveform on every instance is drawn by its own
        /// series, all with this style and palette.
        /// </summary>
        private static FastLineRenderableSeries RenderableSeries => new FastLineRenderableSeries
        {
            PaletteProvider = new WaveformPaletteProvider(),
            BorderBrush = Brushes.White,
            PointMarker = Marker,
            ResamplingMode = ResamplingMode.MinMaxWithClustering,
            StrokeThickness = 1
        };

        
        /// <summary>
        /// Returns a new scatter series on each access. It uses the bubble palette and the shared
        /// marker for the phase/amplitude plot.
        /// </summary>
        private static XyScatterRenderableSeries Scatter => new XyScatterRenderableSeries()
        {
            PaletteProvider = new BubblePaletteProvider(),
            BorderBrush = Brushes.White,
            PointMarker = Marker,
            ResamplingMode = ResamplingMode.MinMaxWithClustering,
            StrokeThickness = 1
        };

        /// <summary>
        /// Both collections stay null until SetSeries or SetPhase first runs, or, for WaveformData,
        /// until IsFromFile is set to true. Clear leaves a null collection null.
        /// </summary>
        public ObservableCollection<IChartSeriesViewModel> WaveformData { get; private set; }
        public ObservableCollection<IChartSeriesViewModel> PhaseData { get; private set; }

        public void SetPhase(int channel)
        {
            // Starts as an empty list, so a channel outside 1–3 yields an empty scatter series
            // instead of a null reference.
            var data = new List<double[]>(); 
            if (IsFromFile)
            {
                switch (channel)
                {
                    case 1:
                        data = Worker._channel1PhaseAndAmplituseData;
                        break;
                    case 2:
                        data = Worker._channel2PhaseAndAmplituseData;
                        break;
                    case 3:
                        data = Worker._channel3PhaseAndAmplituseData;
                        break;
                }
            }
            else
            {
                switch (channel)
                {
                    case 1:
                        data = InstrumentReader._channel1PhaseAndAmplituseData;
                        break;
                    case 2:
                        data = InstrumentReader._channel2PhaseAndAmplituseData;
                        break;
                    case 3:
                        data = InstrumentReader._channel3PhaseAndAmplituseData;
                        break;
                }
            }

            
            if (PhaseData == null)
            {
                PhaseData = new ObservableCollection<IChartSeriesViewModel>();
            }

            if (PhaseData.Any())
            {
                PhaseData.Clear();
            }

            // Unsorted data is accepted because points are appended in list order, and their x
            // values need not increase.
            var series = new XyDataSeries<double, double> { AcceptsUnsortedData = true };
            // Each entry supplies x from index 0 and y from index 1; an entry shorter than two
            // elements throws.
            foreach(var val in data)
            {
                series.Append(val[0], val[1]);
            }
            PhaseData.Add(new ChartSeriesViewModel(series, Scatter));
            // The collection is created only on the first call, so this notification lets bindings
            // pick up the new instance as well as the changed contents.
            OnPropertyChanged("PhaseData");
        }

        public void SetSeries(int channel)
        {

            // An empty default means a channel outside 1–3 clears the waveform chart and adds
            // nothing.
            var waveData = new List<short[]>(); 
            if (IsFromFile)
            {
                switch (channel)
                {
                    case 1:
                        waveData = Worker._channel1WaveList;
                        break;
                    case 2:
                        waveData = Worker._channel2WaveList;
                        break;
                    case 3:
                        waveData = Worker._channel3WaveList;
                        break;
                }
            }
            else
            {
                switch (channel)
                {
                    case 1:
                        waveData = InstrumentReader._channel1WaveList;
                        break;
                    case 2:
                        waveData = InstrumentReader._channel2WaveList;
                        break;
                    case 3:
                        waveData = InstrumentReader._channel3WaveList;
                        break;
                }
            }

            if (WaveformData == null)
            {
                WaveformData = new ObservableCollection<IChartSeriesViewModel>();
            }

            if (WaveformData.Any())
            {
                WaveformData.Clear();
            }

            // Each short array becomes its own line series, overlaid on the same chart.
            foreach (var arrayofshorts in waveData)
            {
                List<short> ListOfShorts = arrayofshorts.ToList();
                // The first three values are dropped before plotting; an array with fewer than
                // three elements makes RemoveAt throw.
                for (int i = 0; i < 3; i++)
                {
                    ListOfShorts.RemoveAt(0);
                }
                var data = ListOfShorts.ToArray();
                // X is the sample index after the dropped values. For example, {h0, h1, h2, 10,
                // 20, 30} plots (0,10), (1,20), (2,30).
                short counter = 0;
                var series = new XyDataSeries<short, short>();
                foreach (var val in data)
                {
                    series.Append(counter, val);
                    counter++;
                }
                WaveformData.Add(new ChartSeriesViewModel(series, RenderableSeries));
            }
            OnPropertyChanged("WaveformData");
        }

        /// <summary>
        /// Empties both charts in place without raising PropertyChanged, since the collection
        /// instances stay the same.
        /// </summary>
        public void Clear()
        {
            if (PhaseData != null)
            {
                PhaseData.Clear();
            }
            if (WaveformData != null)
            {
                WaveformData.Clear();
            }
        }
        #endregion

        #region ProgressStatus
        private string _progress = "Capturing Data...";
        public string Progress
        {
            get { return _progress; }
            set { _progress = value; OnPropertyChanged("Progress"); }
        }
        #endregion

        #region DataType
        private bool _isfromfile = false;
        public bool IsFromFile
        {
            get { return _isfromfile; }
            // Setting true immediately rebuilds only the waveform chart, from Worker's channel 1
            // list. Phase data and ChannelSelection are left untouched, and no change notification
            // is raised for this property.
            set { _isfromfile = value; if (value == true) { SetSeries(1); } }
        }
        #endregion

        #region AccessControl
        private bool _isgraphingenabled = false;
        public bool IsGraphingEnabled
        {
            get { return _isgraphingenabled; }
            set { _isgraphingenabled = value; OnPropertyChanged("IsGraphingEnabled"); }
        }
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The handler is copied to a local so that an unsubscribe between the null check and
            // the call cannot leave a null delegate to invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if( handler != null )
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
