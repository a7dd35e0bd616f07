namespace CableDataCollector
{
    /// <summary>  A collection of constant values used in the Cable Data Collector application.  </summary>
    public static class Constants
    {
        public const string MESSAGE_CAPTION = "Cable Data Collector";
        public const string CONFIG_FILENAME = "Config.xml";
        public const string USERCONFIG_FILENAME = "UserConfig.xml";
        public const string SETTINGS_FILENAME = "Settings.xml";
        public const string SETTINGS_FOLDER = "Settings";
        public const string LOG_PART_FILENAME = "log.txt";
        public const string UPDATE_IMAGES_FOLDER = "Updates";
        public const int CALIBRATION_PERIOD = 365;

        /// <summary>
        /// Gain codes step by one per 6 dB: code 0 is -12 dB, code 3 is +6 dB.
        /// </summary>
        public const byte GAIN_NEG_12DB = 0;
        public const byte GAIN_NEG_6DB = 1;
        public const byte GAIN_0DB = 2;
        public const byte GAIN_6DB = 3;

        public const int CDC_BASE_VERSION = 2;

        /// <summary>  Values that represent the level of log file detail.  </summary>
        public enum LogLevelValues
        {
            /// <summary>
            /// None is listed first so it is the value 0 an unset field holds.
            /// </summary>
            None,
            Basic,
            Verbose
        }

        /// <summary>  Values that represent the completion status of the worker.   </summary>
        public enum WorkerStatusValues
        {
            /// <summary>
            /// None (0) stands before the worker has reported any completion status.
            /// </summary>
            None,
            Cancelled,
            Failed,
            Completed,
            FailedChecks
        }

        /// <summary>  Values that represent the UserConfig element value input type.  </summary>
        public enum UserConfigInputType
        {
            /// <summary>
            /// NoType (0) is what an element gets when no input type is given.
            /// </summary>
            NoType,
            Numeric,
            Text,
            CommaSeperatedList
        }
    }
}
