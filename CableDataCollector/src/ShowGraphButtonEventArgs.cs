using System;
using System.Windows;
using System.Xml.Serialization;

namespace CableDataCollector
{
    /// <summary>
    /// Event data for a show-graph request, carrying a single flag for its handler.
    /// </summary>
    public class ShowGraphButtonEventArgs : EventArgs
    {


        /// <summary>
        /// Gets and sets whether the graph should be shown
        /// </summary>
        public bool ShowGraph
        {
            get;
            set;
        }

    }
}
