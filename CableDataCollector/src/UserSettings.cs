/*
 * Holds the user's settings for XML serialization under a Settings root: a list of named tooltip
 * texts, a log level and a render type. SetDefaults replaces all three with values taken from a
 * Config. Each Tool property is kept out of the XML and, on every read, searches ToolTips for the
 * first entry whose Name equals a fixed key and returns that entry's ToolTip. Tooltip text
 * therefore lives only in the list, and the properties are read-only views of it.
 */
using System.Collections.Generic;
using System.Linq;

using System.Xml.Serialization;


using System.Windows.Forms;


namespace CableDataCollector {
    [XmlRoot("Settings")]
    public class UserSettings {

        /// <summary>
        /// The list is created here so a fresh instance never has a null ToolTips and SetDefaults
        /// can clear it without a check.
        /// </summary>
        public UserSettings()
        {
            ToolTips = new List<NameToolTip>();

        }

        /// <summary>
        /// Keys are matched case-sensitively and the first match wins, so a later entry with the
        /// same Name is never read by the Tool properties.
        /// </summary>
        public List<NameToolTip> ToolTips { get; set; }

        public int LogLevel { get; set; }
        public string RenderType { get; set; }

        /// <summary>
        /// Overwrites rather than merges: RenderType and LogLevel are copied from currentConfig,
        /// and ToolTips is emptied before the defaults are appended, so calling this twice leaves
        /// one copy of each default, not two.
        /// </summary>
        public void SetDefaults(Config currentConfig) {

            this.RenderType = currentConfig.RenderType;
            
            this.LogLevel = currentConfig.DefaultLogLevel;

            ToolTips.Clear();
            ToolTips.AddRange(currentConfig.DefaultToolTips);

        }

        /// <summary>
        /// Each key is the property name without its Tool prefix, so renaming a Name in the list or
        /// a property here breaks the pairing; the list is scanned from the start on every read.
        /// </summary>
        [XmlIgnoreAttribute]
        public string ToolJobNumber
        {
            get
            {
                return (from ntt in ToolTips where (ntt.Name == "JobNumber") select ntt).FirstOrDefault().ToolTip;
            }

        }

        [XmlIgnoreAttribute]
        public string ToolCustomer
        {
            get
            {
                return (from ntt in ToolTips where (ntt.Name == "Customer") select ntt).FirstOrDefault().ToolTip;
            }

        }

        [XmlIgnoreAttribute]
        public string ToolLocation
        {
            get
            {
                return (from ntt in ToolTips where (ntt.Name == "Location") select ntt).FirstOrDefault().ToolTip;
            }

        }

        [XmlIgnoreAttribute]
        public string ToolEngineer
        {
            get
            {
                return (from ntt in ToolTips where (ntt.Name == "Engineer") select ntt).FirstOrDefault().ToolTip;
            }

        }

        [XmlIgnoreAttribute]
        public string ToolWitness
        {
            get
            {
                return (from ntt in ToolTips where (ntt.Name == "Witness") select ntt).FirstOrDefault().ToolTip;
            }

        }

        /// <summary>
        /// Like every getter here, this returns whatever the matching entry holds at the time of
        /// the read, so changes to ToolTips after SetDefaults show up at once.
        /// </summary>
        [XmlIgnoreAttribute]
        public string ToolSubstationID
        {
            get
            {
                return (from ntt in ToolTips where (ntt.Name == "SubstationID") select ntt).FirstOrDefault().ToolTip;
            }

        }
        [XmlIgnoreAttribute]
        public string ToolCircuitID
        {
            get
            {
                return (from ntt in ToolTips where (ntt.Name == "CircuitID") select ntt).FirstOrDefault().ToolTip;
            }

        }

        [XmlIgnoreAttribute]
        public string ToolPhaseSelection
        {
            get
            {
                return (from ntt in ToolTips where (ntt.Name == "PhaseSelection") select ntt).FirstOrDefault().ToolTip;
            }

        }
        [XmlIgnoreAttribute]
        public string ToolChannelConfiguration
        {
            get
            {
                return (from ntt in ToolTips where (ntt.Name == "ChannelConfiguration") select ntt).FirstOrDefault().ToolTip;
            }

        }

        [XmlIgnoreAttribute]
        public string ToolPhaseList
        {
            get
            {
                return (from ntt in ToolTips where (ntt.Name == "PhaseList") select ntt).FirstOrDefault().ToolTip;
            }

        }

        [XmlIgnoreAttribute]
        public string ToolPhaseID
        {
            get
            {
                return (from ntt in ToolTips where (ntt.Name == "PhaseID") select ntt).FirstOrDefault().ToolTip;
            }
        }

        [XmlIgnoreAttribute]
        public string ToolCableType
        {
            get
            {
                return (from ntt in ToolTips where (ntt.Name == "CableType") select ntt).FirstOrDefault().ToolTip;
            }
        }
        [XmlIgnoreAttribute]
        public string ToolCableLength
        {
            get
            {
                return (from ntt in ToolTips where (ntt.Name == "CableLength") select ntt).FirstOrDefault().ToolTip;
            }

        }

        [XmlIgnoreAttribute]
        public string ToolSampleRate
        {
            get
            {
                return (from ntt in ToolTips where (ntt.Name == "SampleRate") select ntt).FirstOrDefault().ToolTip;
            }

        }

        [XmlIgnoreAttribute]
        public string ToolRemoteEnd
        {
            get
            {
                return (from ntt in ToolTips where (ntt.Name == "RemoteEnd") select ntt).FirstOrDefault().ToolTip;
            }

        }

        /// <summary>
        /// XmlIgnoreAttribute keeps these get-only properties out of the serialized settings, so
        /// only ToolTips, LogLevel and RenderType are written.
        /// </summary>
        [XmlIgnoreAttribute]
        public string ToolVoltage
        {
            get
            {
                return (from ntt in ToolTips where (ntt.Name == "Voltage") select ntt).FirstOrDefault().ToolTip;
            }

        }

        [XmlIgnoreAttribute]
        public string ToolSwitchPosition
        {
            get
            {
                return (from ntt in ToolTips where (ntt.Name == "SwitchPosition") select ntt).FirstOrDefault().ToolTip;
            }

        }

        [XmlIgnoreAttribute]
        public string ToolNotes
        {
            get
            {
                return (from ntt in ToolTips where (ntt.Name == "Notes") select ntt).FirstOrDefault().ToolTip;
            }

        }

        [XmlIgnoreAttribute]
        public string ToolCaptureNumber
        {
            get
            {
                return (from ntt in ToolTips where (ntt.Name == "CaptureNumber") select ntt).FirstOrDefault().ToolTip;
            }

        }

        [XmlIgnoreAttribute]
        public string ToolCaptureDate
        {
            get
            {
                return (from ntt in ToolTips where (ntt.Name == "CaptureDate") select ntt).FirstOrDefault().ToolTip;
            }

        }

        [XmlIgnoreAttribute]
        public string ToolStart
        {
            get
            {
                return (from ntt in ToolTips where (ntt.Name == "Start") select ntt).FirstOrDefault().ToolTip;
            }

        }

        [XmlIgnoreAttribute]
        public string ToolSettings
        {
            get
            {
                return (from ntt in ToolTips where (ntt.Name == "Settings") select ntt).FirstOrDefault().ToolTip;
            }

        }

        [XmlIgnoreAttribute]
        public string ToolAbout
        {
            get
            {
                return (from ntt in ToolTips where (ntt.Name == "About") select ntt).FirstOrDefault().ToolTip;
            }

        }

        [XmlIgnoreAttribute]
        public string ToolMaxSampleLength
        {
            get
            {
                return (from ntt in ToolTips where (ntt.Name == "MaxSampleLength") select ntt).FirstOrDefault().ToolTip;
            }

        }


        /// <summary>
        /// LicenceArea through Clear use the same lookup; the key string must equal the stored Name
        /// exactly, so an entry named "licencearea" would not match here.
        /// </summary>
        [XmlIgnoreAttribute]
        public string ToolLicenceArea
        {
            get
            {
                return (from ntt in ToolTips where (ntt.Name == "LicenceArea") select ntt).FirstOrDefault().ToolTip;
            }
        }

        [XmlIgnoreAttribute]
        public string ToolPrimarySubstation
        {
            get
            {
                return (from ntt in ToolTips where (ntt.Name == "PrimarySubstation") select ntt).FirstOrDefault().ToolTip;
            }
        }

        [XmlIgnoreAttribute]
        public string ToolFeederName
        {
            get
            {
                return (from ntt in ToolTips where (ntt.Name == "FeederName") select ntt).FirstOrDefault().ToolTip;
            }
        }

        [XmlIgnoreAttribute]
        public string ToolFeederNumber
        {
            get
            {
                return (from ntt in ToolTips where (ntt.Name == "FeederNumber") select ntt).FirstOrDefault().ToolTip;
            }
        }

        [XmlIgnoreAttribute]
        public string ToolRfctType
        {
            get
            {
                return (from ntt in ToolTips where (ntt.Name == "RfctType") select ntt).FirstOrDefault().ToolTip;
            }
        }

        [XmlIgnoreAttribute]
        public string ToolRemoteEndId
        {
            get
            {
                return (from ntt in ToolTips where (ntt.Name == "RemoteEndId") select ntt).FirstOrDefault().ToolTip;
            }
        }

        [XmlIgnoreAttribute]
        public string ToolImport
        {
            get
            {
                return (from ntt in ToolTips where (ntt.Name == "Import") select ntt).FirstOrDefault().ToolTip;
            }
        }

        /// <summary>
        /// A new tooltip needs both an entry in ToolTips with its key and a getter of this form
        /// using the same key.
        /// </summary>
        [XmlIgnoreAttribute]
        public string ToolClear
        {
            get
            {
                return (from ntt in ToolTips where (ntt.Name == "Clear") select ntt).FirstOrDefault().ToolTip;
            }
        }
    }

}
