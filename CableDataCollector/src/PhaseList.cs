using System.Collections.Generic;
using System.Linq;

namespace CableDataCollector
{
    /// <summary>
    /// One Config.Phases entry: Name is the entry as written, such as "L1,L2,L3", and Items its
    /// comma-separated phase names. Two lists with the same Name are equal.
    /// </summary>
    public class PhaseList
    {
        public PhaseList(string phases)
        {
            Name = phases;
            Items = phases.Split(',').ToList();
        }

        public string Name { get; private set; }

        public List<string> Items { get; private set; }

        public override bool Equals(object obj)
        {
            PhaseList other = obj as PhaseList;
            return other != null && other.Name == Name;
        }

        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }
    }
}
