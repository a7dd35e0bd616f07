namespace CableDataCollector
{
    /// <summary>  The command codes, reply layout and values that InstrumentReader uses to talk to the instrument.  </summary>
    public static class InstrumentConstants
    {
        /// <summary>
        /// The command codes of the capture device, as Messages names them.
        /// </summary>
        public enum CaptureDeviceCommandCodes : byte
        {
            PING_DEVICE = Messages.MESSAGE_PING_COMMAND,
            GET_UNIT_INFORMATION = Messages.MESSAGE_GET_SYSTEM_INFO,
            GET_WAVEFORM = Messages.MESSAGE_GET_WAVEFORM_COMMAND,
            START_EVENT_CAPTURE = Messages.MESSAGE_ENABLE_EVENTS,
            SET_CDC_FEATURE = Messages.MESSAGE_CDC_SETUP,
            APF_COEFFICIENTS = Messages.MESSAGE_SEND_COEF_COMMAND,
            GET_CDC_STATUS = Messages.MESSAGE_STATUS_CHECK_COMMAND
        }

        /// <summary>
        /// The unit information reply is (29 + 1) * 2 = 60 bytes: the four version bytes, the
        /// micro processor ID (six words), the FPGA ID (four words), the case serial and
        /// calibration date words, then four attenuator calibration words for each channel.
        /// </summary>
        public enum Version
        {
            FPGA_MAJOR = 0,
            FPGA_MINOR = 1,
            MICRO_MAJOR = 2,
            MICRO_MINOR = 3
        }

        public const int MicroProcessorIdStartIndex = 4;
        public const int MicroProcessorIdCount = 12;
        public const int FpgaIdStartIndex = 16;
        public const int FpgaCount = 8;

        public enum Register
        {
            CASE_SERIAL_LOWER = 24,
            CASE_SERIAL_UPPER = 25,
            CALIBRATION_DATE_LOWER = 26,
            CALIBRATION_DATE_UPPER = 27
        }

        public const int Channel1AttenuatorCalStartIndex = 28;
        public const int Channel1AttenuatorCalCount = 8;
        public const int Channel2AttenuatorCalStartIndex = 36;
        public const int Channel2AttenuatorCalCount = 8;
        public const int Channel3AttenuatorCalStartIndex = 44;
        public const int Channel3AttenuatorCalCount = 8;
        public const int Channel4AttenuatorCalStartIndex = 52;
        public const int Channel4AttenuatorCalCount = 8;

        /// <summary>
        /// The calibration date word: day in bits 0 to 4, month in bits 5 to 8 and the year since
        /// CAL_DATE_BIAS in bits 9 to 15.
        /// </summary>
        public const int DATE_MASK = 0x1F;
        public const int SHIFT_DATE_RIGHT = 5;
        public const int MONTH_MASK = 0x0F;
        public const int SHIFT_YEAR_RIGHT = 9;
        public const int YEAR_MASK = 0x7F;
        public const int CAL_DATE_BIAS = 2000;

        public enum DateRange
        {
            MaxDate = 31,
            MaxMonth = 12
        }

        public const int BYTE_MASK = 0xFF;
        public const int SHIFT_ONE_BYTE_LEFT = 8;
        public const int SHIFT_ONE_BYTE_RIGHT = 8;
        public const int SHIFT_ONE_NIBBLE_LEFT = 4;
        public const int SHIFT_ONE_NIBBLE_RIGHT = 4;
        public const int UPPER_NIBBLE = 0xF0;
        public const int LOWER_NIBBLE = 0x0F;

        /// <summary>
        /// Samples are 12 bits: bit 11 is the sign, and a negative sample gets the top four bits
        /// set to become a 16-bit value.
        /// </summary>
        public const int NIBBLE_CMP = 0x0800;
        public const int EXTEND_SIGN = 0xF000;
        public const int BASE_16 = 16;

        /// <summary>
        /// A waveform comes as WaveformBlockCount blocks of 1152 bytes, each block as
        /// MaxPacketCount packets of 32 data bytes.
        /// </summary>
        public const int MaxChannelCount = 3;
        public const int WaveformBlockCount = 8;
        public const int MaxPacketCount = 36;

        /// <summary>  Waits in milliseconds.  </summary>
        public enum Timeout
        {
            DEFAULT = 20,
            CLEAR_WAVEFORM = 100,
            GET_WAVEFORM = 100
        }

        public const string SampleRate_40MHz = "40MHz";
        public const string SampleRate_80MHz = "80MHz";
        public const string SampleRate_160MHz = "160MHz";
        public const string SourceFrequency_50Hz = "50Hz";
        public const string SourceFrequency_60Hz = "60Hz";

        public enum SourceFrequencyCode : byte
        {
            Frequency50Hz = 0,
            Frequency60Hz = 1
        }

        /// <summary>
        /// The trigger source that captures events only, with no waveform trigger channel.
        /// </summary>
        public const int OnEventChannel = 0;

        /// <summary>
        /// A sensor check reading at or below this value means an RFCT is connected.
        /// </summary>
        public const int RFCTDetectTreshold = 0;

        /// <summary>  Filter file tags, in lower case because they are matched against the lowered line.  </summary>
        public const string NumberOfTapsTag = "number of taps";
        public const string CoefDataTag = "coefdata";
    }
}
