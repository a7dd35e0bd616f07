/*
 * Loads comma-separated rows into DataImportObject records and lets the user narrow them through a
 * chain of selections: customer, primary substation, feeder, circuit and remote end. Each Selected
 * setter filters by the choices above it, raises PropertyChanged for the next list, writes a
 * default for the next level into the shared RunData and assigns the next Selected property, so
 * one assignment can cascade to the bottom. At the end AssignChosenValues copies the matching
 * row's remaining fields into RunData. GetImportDataFromFile must run first, because every list is
 * computed from ImportObjects.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using CableDataCollector.ConfigurationObjects;


namespace CableDataCollector
{
    public class DataImporter : INotifyPropertyChanged
    {
        /// <summary>
        /// Header-to-property map from the caller; each entry's Header is matched against the
        /// file's first line, and its Variable names a DataImportObject property.
        /// </summary>
        private List<DataImportFieldMapping> _fieldMap;
        /// <summary>
        /// Shared run record that receives the per-level defaults and the matched row's values.
        /// </summary>
        private RunData _runData;
        /// <summary>
        /// Placeholder written for a level with several options; each Selected setter accepts it,
        /// so the cascade still runs below it.
        /// </summary>
        private const string selectValueText = "<Please select a value>";

        public List<DataImportObject> ImportObjects { get; private set; }

        private string _selectedCustomer;
        public string SelectedCustomer
        {
            get
            {
                return _selectedCustomer;
            }
            set
            {
                // Stored before the check, so even a rejected value changes what
                // PrimarySubstations filters by; only a known customer, the placeholder, or an
                // empty string after an import continues the cascade.
                _selectedCustomer = value;
                if (Customers.Contains(_selectedCustomer) || value == selectValueText ||
                    (value == "" && this.ValuesImported))
                {
	                NotifyPropertyChanged("PrimarySubstations");
	                // One substation is taken outright, several give the placeholder, none gives
	                // an empty string. For example, a customer with substations S1 and S2 gets the
	                // placeholder; once that is passed down, no row matches it, so feeder, circuit
	                // and remote end become empty strings and AssignChosenValues clears the row
	                // fields.
	                if (PrimarySubstations.Count == 1)
	                {
		                _runData.PrimarySubstation = PrimarySubstations.FirstOrDefault();
	                }
	                else if (PrimarySubstations.Count > 1)
	                {
		                _runData.PrimarySubstation = selectValueText;
	                }
	                else
	                {
		                _runData.PrimarySubstation = "";
	                }

	                // Reads the value back from RunData and hands it to the next level, which
	                // repeats the same check and defaulting one level lower.
	                SelectedSubstation = _runData.PrimarySubstation;
                }
            }
        }

        private string _selectedSubstation;
        public string SelectedSubstation
        {
            get { return _selectedSubstation; }
            set
            {
                _selectedSubstation = value;
                if (PrimarySubstations.Contains(_selectedSubstation) || value == selectValueText ||
                    (value == "" && this.ValuesImported))
                {
	                NotifyPropertyChanged("Feeders");
	                if (Feeders.Count == 1)
	                {
		                _runData.FeederName = Feeders.FirstOrDefault();
	                }
	                else if (Feeders.Count > 1)
	                {
		                _runData.FeederName = selectValueText;
	                }
	                else
	                {
		                _runData.FeederName = "";
	                }

	                SelectedFeeder = _runData.FeederName;
                }
            }
        }

        private string _selectedFeeder;
        public string SelectedFeeder
        {
            get { return _selectedFeeder; }
            set
            {
                _selectedFeeder = value;
                if (Feeders.Contains(_selectedFeeder) || value == selectValueText ||
                    (value == "" && this.ValuesImported))
                {
                    NotifyPropertyChanged("Circuits");
                    if (Circuits.Count == 1)
                    {
	                    _runData.CircuitID = Circuits.FirstOrDefault();
                    }
                    else if (Circuits.Count > 1)
                    {
	                    _runData.CircuitID = selectValueText;
                    }
                    else
                    {
	                    _runData.CircuitID = "";
                    }

                    SelectedCircuit = _runData.CircuitID;
                }
            }
        }

        private string _selectedCircuit;
        public string SelectedCircuit
        {
            get { return _selectedCircuit; }
            set
            {
                _selectedCircuit = value;
                if (Circuits.Contains(_selectedCircuit) || value == selectValueText ||
                    (value == "" && this.ValuesImported))
                {
	                NotifyPropertyChanged("RemoteEnds");
	                if (RemoteEnds.Count == 1)
	                {
		                _runData.RemoteEnd = RemoteEnds.FirstOrDefault();
	                }
	                else if (RemoteEnds.Count > 1)
	                {
		                _runData.RemoteEnd = selectValueText;
	                }
	                else
	                {
		                _runData.RemoteEnd = "";
	                }

	                SelectedRemoteEnd = _runData.RemoteEnd;
                }
            }
        }

        private string _selectedRemoteEnd;
        public string SelectedRemoteEnd
        {
            get { return _selectedRemoteEnd; }
            set
            {
                _selectedRemoteEnd = value;
                // The last level has no list below it; an accepted value triggers the copy of the
                // matched row's details into RunData.
                if (RemoteEnds.Contains(_selectedRemoteEnd) || value == selectValueText ||
                    (value == "" && this.ValuesImported))
                {
	                this.AssignChosenValues();
                }
            }
        }

        public List<string> Customers
        {
            get
            {
                // Every list is recomputed from ImportObjects on each read, filtered by all
                // selections above it and deduplicated; nothing is cached.
                return this.ImportObjects.Select(o => o.Customer).Distinct().ToList();
            }
        }

        public List<string> PrimarySubstations
        {
            get
            {
                return this.ImportObjects.Where(c => c.Customer == this.SelectedCustomer).Select(o => o.PrimarySubstation).Distinct().ToList();
            }
        }

        public List<string> Feeders
        {
            get
            {
                return this.ImportObjects.Where(c => c.Customer == this.SelectedCustomer).Where(o => o.PrimarySubstation == this.SelectedSubstation).Select(o => o.FeederName).Distinct().ToList();
            }
        }

        public List<string> Circuits
        {
            get
            {
                return this.ImportObjects.Where(c => c.Customer == this.SelectedCustomer).Where(o => o.PrimarySubstation == this.SelectedSubstation).Where(o => o.FeederName == this.SelectedFeeder).Select(o => o.CircuitId).Distinct().ToList();
            }
        }

        public List<string> RemoteEnds
        {
            get
            {
                return this.ImportObjects.Where(c => c.Customer == this.SelectedCustomer).Where(o => o.PrimarySubstation == this.SelectedSubstation).Where(o => o.FeederName == this.SelectedFeeder).Where(o => o.CircuitId == this.SelectedCircuit).Select(o => o.RemoteEnd).Distinct().ToList();
            }
        }

        private string _importFileName;
        public string ImportFileName
        {
            get { return _importFileName; }
            set
            {
                _importFileName = value;
                NotifyPropertyChanged("ImportFileName");
            }
        }

        /// <summary>
        /// Set true at the end of each import and never reset by this class; until then an empty
        /// selection stops the cascade.
        /// </summary>
        public bool ValuesImported { get; set; }

        public DataImporter(List<DataImportFieldMapping> fieldMap, RunData runData)
        {
            ImportObjects = new List<DataImportObject>();
            this._fieldMap = fieldMap;
            this._runData = runData;
            this.ValuesImported = false;
        }

        private void NotifyPropertyChanged(string info)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void GetImportDataFromFile(string filename)
        {
            this.ImportFileName = filename;
            // Replaces earlier rows instead of appending. The first line must be the header, so an
            // empty file throws when lines[0] is read; every later line, blank ones included,
            // becomes a row.
            this.ImportObjects = new List<DataImportObject>();
            var lines = ReadLinesFromFile(filename);
            var fieldIndices = this.GetFieldIndices(lines[0], this._fieldMap);
            for (var i = 1; i < lines.Count(); i++)
            {
                this.ImportObjects.Add(this.GetImportDataFromLine(lines[i], fieldIndices));
            }
            NotifyPropertyChanged("Customers");
            NotifyPropertyChanged("ImportFileName");
           
			// Only the run data's customer is defaulted here: one customer is taken outright,
			// while zero or several give the placeholder.
			if (this.Customers.Count == 1)
			{
				this._runData.Customer = this.Customers.FirstOrDefault();
			}
			else
			{
				this._runData.Customer = selectValueText;
			}
            // Set after the notifications, so on a first import any handler reacting to them still
            // sees false.
            this.ValuesImported = true;
		}

        private DataImportObject GetImportDataFromLine(string line, Dictionary<string, int> fieldIndices)
        {
            // Split on every comma with no quote handling or trimming. Each property named in
            // fieldIndices receives the text at its column; unmapped properties stay null, and a
            // row shorter than a mapped column index throws.
            var lineFields = line.Split(',');
            var importObject = new DataImportObject();
            foreach (var p in importObject.GetType()
                .GetProperties())
            {
                if (fieldIndices.ContainsKey(p.Name))
                {
                    p.SetValue(importObject, lineFields[fieldIndices[p.Name]]);
                }
            }
            return importObject;
        }

        private Dictionary<string, int> GetFieldIndices(string headerLine, List<DataImportFieldMapping> fieldMap)
        {
            var fieldIndices = new Dictionary<string, int>();
            var fields = headerLine.Split(',');
            for (var i = 0; i < fields.Count(); i++)
            {
                // Headers match case-insensitively after trimming, using the first mapping with
                // that header; unmapped headers are skipped, and two headers mapped to the same
                // property make Add throw ArgumentException.
                var header = fields[i].Trim().ToLower();
                var classProperty = fieldMap.Where(x => x.Header.Trim().ToLower() == header).Select(x => x.Variable).FirstOrDefault();
                if (!string.IsNullOrEmpty(classProperty))
                {
                    fieldIndices.Add(classProperty, i);
                }
            }
            return fieldIndices;
        }

        private void AssignChosenValues()
        {
            // Takes the first row matching all five selections; with no match, such as a level
            // holding the placeholder, the ten text fields are emptied and the cable type reset to
            // a new CableType.
            var importObject = this.ImportObjects.Where(o => o.Customer == this.SelectedCustomer).Where(o => o.PrimarySubstation == this.SelectedSubstation).Where(o => o.FeederName == this.SelectedFeeder).Where(o => o.CircuitId == this.SelectedCircuit).Where(o => o.RemoteEnd == this.SelectedRemoteEnd).FirstOrDefault();
            if (importObject == null)
            {
                this._runData.CableLength = "";
                this._runData.CableType = new CableType();
                this._runData.Location = "";
                this._runData.FeederNumber = "";
                this._runData.LicenceArea = "";
                this._runData.RemoteEndId = "";
                this._runData.RfctType = "";
                this._runData.SubstationID = "";
                this._runData.Voltage = "";
                this._runData.WitnessFacilityName = "";
                this._runData.JobNumber = "";
            }
            else
            {
                this._runData.CableLength = importObject.CableLength;
                this._runData.CableType = this.GetCableType(importObject.CableType, _runData.CurrentConfiguration.CableTypes);
                this._runData.FeederNumber = importObject.FeederNumber;
                this._runData.LicenceArea = importObject.LicenceArea;
                this._runData.Location = importObject.Location;
                this._runData.RemoteEndId = importObject.RemoteEndId;
                this._runData.RfctType = importObject.RfctType;
                this._runData.SubstationID = importObject.SubstationId;
                this._runData.Voltage = importObject.Voltage;
                this._runData.WitnessFacilityName = importObject.WitnessFacility;
                this._runData.JobNumber = importObject.JobNumber;
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on Name with the first match winning; an unknown name yields
        /// a new CableType rather than null.
        /// </summary>
        private CableType GetCableType(string name, List<CableType> cableTypes)
        {
            foreach (var cableType in cableTypes)
            {
                if (cableType.Name == name)
                    return cableType;
            }
            return new CableType();
        }

        private List<string> ReadLinesFromFile(string filename)
        {
            var lines = new List<string>();
            using (var reader = new StreamReader(filename))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    lines.Add(line);
                }
            }
            return lines;
        }
    }

    /// <summary>
    /// One parsed row; every property is a string, which GetImportDataFromLine relies on when it
    /// sets values through reflection.
    /// </summary>
    public class DataImportObject
    {
        public string LicenceArea { get; set; }
        public string PrimarySubstation { get; set; }
        public string FeederName { get; set; }
        public string FeederNumber { get; set; }
        public string RfctType { get; set; }
        public string SubstationId { get; set; }
        public string Customer { get; set; }
        public string Location { get; set; }
        public string WitnessFacility { get; set; }
        public string CableLength { get; set; }
        public string CableType { get; set; }
        public string CircuitId { get; set; }
        public string RemoteEnd { get; set; }
        public string RemoteEndId { get; set; }
        public string Voltage { get; set; }
        public string JobNumber { get; set; }
    }
}
