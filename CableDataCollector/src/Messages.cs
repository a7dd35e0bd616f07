/*
 * Collects the byte values of a packet protocol between the PC and the hardware: start and end
 * markers, destination and source bytes, response status masks, the payload offset, command codes
 * and reply lengths. Each value is const, so it is copied into calling code at compile time, and
 * changing one needs a rebuild of every assembly that uses it. The command codes fall into three
 * bands: 0x01 to 0x05 for FPGA images, 0x13 to 0x18 for microcontroller images, version and reset,
 * and 0x20 to 0x2A for capture and setup.
 */
namespace CableDataCollector
{
    /// <summary>  A collection of constant values used in the Cable Data Collector application.  </summary>
    public static class Messages
    {
        /* Bit 7 of response means success. Bit 6 of response means failure. */
        public const byte MESSAGE_SUCCESS_MASK = 0x80; // 1000 0000
        /// <summary>
        /// Test a response by ANDing it with a mask: 0xC1 &amp; 0x40 gives 0x40, so bit 6 is set,
        /// and the same byte also matches the success mask.
        /// </summary>
        public const byte MESSAGE_FAIL_MASK = 0x40; // 0100 0000

        /* Bytes to signify the start and end of a packet*/
        public const byte MESSAGE_START_BYTE = 0x3A; // :
        public const byte MESSAGE_END_BYTE = 0x2E; // .

        public const byte MESSAGE_DEST_BYTE = 0x08; // PC
        public const byte MESSAGE_SOURCE_BYTE = 0xFC; // Hardware

        /* Index at which actual 'command' starts */
        public const byte MESSAGE_PAYLOAD_START_BYTE = 5;

        /// <summary>
        /// This is an int rather than a byte because 270 is above the byte maximum of 255.
        /// </summary>
        public const int MAX_MESSAGE_LENGTH = 270;

        public const byte MESSAGE_NEW_FPGA_IMAGE = 0x01;
        public const byte MESSAGE_FPGA_IMAGE_DATA = 0x02;
        public const byte MESSAGE_FPGA_IMAGE_END = 0x03;
        public const byte MESSAGE_FPGA_IMAGE_TOGGLE_DEFAULT = 0x04;
        public const byte MESSAGE_FPGA_TEST_NON_DEFAULT = 0x05;

        public const byte MESSAGE_PING_COMMAND = 0x0A;

        // MCU iamge programming
        public const byte MESSAGE_NEW_MICRO_IMAGE = 0x13;
        public const byte MESSAGE_MICRO_IMAGE_DATA = 0x14;
        public const byte MESSAGE_MICRO_IMAGE_END = 0x15;
        public const byte MESSAGE_SET_BOOT_FLAG = 0x16;
        public const byte MESSAGE_GET_SOFTWARE_VERSION = 0x17;
        public const byte MESSAGE_MICRO_RESET = 0x18;

        public const byte MESSAGE_GET_SYSTEM_INFO = 0x20;
        public const byte MESSAGE_GET_WAVEFORM_COMMAND = 0x21;
        public const byte MESSAGE_CLEAR_WAVEFORM_BUFFER = 0x22;
        public const byte MESSAGE_ENABLE_EVENTS = 0x23;
        public const byte MESSAGE_ALC_SETUP = 0x24;
        public const byte MESSAGE_CDC_SETUP = 0x25;
        public const byte MESSAGE_GAIN_SETUP = 0x26;
        public const byte MESSAGE_SEND_COEF_COMMAND = 0x27;
        public const byte MESSAGE_AUTO_GAIN_SETUP = 0x28;
        public const byte MESSAGE_STATUS_CHECK_COMMAND = 0x29;
        public const byte MESSAGE_FSMC_READ = 0x2A;

        /// <summary>
        /// Reply lengths are bytes, so each must stay within 0 to 255.
        /// </summary>
        public const byte MESSAGE_GET_WAVEFORM_REPLY_LENGTH = 1;
        public const byte MESSAGE_GAIN_SETUP_REPLY_LENGTH = 1;
        public const byte MESSAGE_ALC_SETUP_REPLY_LENGTH = 5;
        public const byte MESSAGE_ENABLE_EVENTS_REPLY_LENGTH = 1;
        public const byte MESSAGE_PHASE_REF_REPLY_LENGTH = 0;
        public const byte MESSAGE_AUTO_GAIN_SETUP_LENGTH = 1;
        public const byte MESSAGE_STATUS_CHECK_COMMAND_LENGTH = 2;
        public const byte MESSAGE_GET_SYSTEM_INFO_LENGTH = 29;
        public const byte MESSAGE_GET_SOFTWARE_VERSION_LENGTH = 0;
        public const byte MESSAGE_FSMC_READ_REPLY_LENGTH = 0;
    }
}
