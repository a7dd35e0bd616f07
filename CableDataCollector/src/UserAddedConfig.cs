/*
 * Keeps user-added lists of voltages, cable types and phase names, and raises change notifications
 * when an edit makes any of them longer. EndEdit compares each list's count with the count it
 * recorded last time, stores the new count, and notifies only for lists that grew. IsChanged is
 * cleared by BeginEdit and set by a notification. SortVoltageList puts a voltage list in numeric
 * order in place.
 */
using CableDataCollector.ConfigurationObjects;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace CableDataCollector
{
    public class UserAddedConfig : INotifyPropertyChanged, IEditableObject
    {
        public List<string> Voltages { get; set; }
        public List<CableType> CableTypes { get; set; }
        public List<string> PhaseNames { get; set; }

        /// <summary>
        /// These start at zero, so the first EndEdit reports every list that is not empty.
        /// </summary>
        private int previousVoltagesCount;
        private int previousCableTypesCount;
        private int previousPhaseNamesCount;

        public UserAddedConfig()
        {

        }

        private void NotifyPropertyChanged(string info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
                // IsChanged becomes true only when a handler is attached, because it is set inside
                // the null check.
                IsChanged = true;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsChanged { get; set; }

        public void BeginEdit()
        {
            IsChanged = false;
        }

        public void EndEdit()
        {
            // All three lists must be set before EndEdit runs, because their Count is read
            // directly.
            if (Voltages.Count > previousVoltagesCount)
            {
                previousVoltagesCount = Voltages.Count;
                NotifyPropertyChanged("Voltages");
            }
            else if (Voltages.Count < previousVoltagesCount)
            {
                previousVoltagesCount = Voltages.Count;
            }

            if (CableTypes.Count > previousCableTypesCount)
            {
                previousCableTypesCount = CableTypes.Count;
                NotifyPropertyChanged("CableTypes");
            }
            else if (CableTypes.Count < previousCableTypesCount)
            {
                previousCableTypesCount = CableTypes.Count;
            }

            if (PhaseNames.Count > previousPhaseNamesCount)
            {
                previousPhaseNamesCount = PhaseNames.Count;
                NotifyPropertyChanged("PhaseNames");
            }
            else if (PhaseNames.Count < previousPhaseNamesCount)
            {
                previousPhaseNamesCount = PhaseNames.Count;
            }
        }

        public void CancelEdit()
        {
        }

        public void SortVoltageList(List<string> list)
        {
            List<float> newListF = new List<float>();
            string s = "";
            int i = 0;

            foreach (string voltage in list)
            {
                if (voltage != "Other...")
                {
                    // Drops the two-character unit suffix, so "11.0kV" becomes "11.0", which is
                    // then parsed with the current culture.
                    s = voltage.Remove(voltage.Length - 2, 2);
                    newListF.Add(float.Parse(s, System.Globalization.CultureInfo.CurrentCulture));
                }
            }

            newListF.Sort();
            // For example, ["33.0kV", "Other...", "11.0kV"] parses to [33, 11], sorts to [11, 33],
            // and is rewritten as ["11.0kV", "33.0kV", "Other..."].
            foreach (float voltageF in newListF)
            {
                // Sorted values overwrite from index 0, and the Other entry goes after them.
                list[i] = voltageF.ToString("F1") + "kV";
                i++;
            }
            // This is skipped when the list has no "Other..." entry, because the sorted values
            // then fill every slot.
            if (i < list.Count)
            {
                list[i] = "Other...";
            }
        }
    }
}
