/*
 * Command text sent to the meter; entries ending in '?' are queries read through SendReceive, and
 * the others are written without reading a reply.
 */
namespace HiokiManager.Devices
{
    public static class Commands3544
    {
        public const string Read = "READ?";
        public const string Fetch = "FETCH?";
        public const string FetchWithLimit = "FETCH? LIM";
        public const string MeasureResistance = ":MEAS:RES?";
        /// <summary>
        /// Used both ways: with '?' appended to read the rate, and with ' FAST', ' MED' or ' SLOW'
        /// appended to set it.
        /// </summary>
        public const string SampleRate = ":SAMPLE:RATE";
    }

    public static class StandardCommands
    {
        public const string Query = "?";
        /// <summary>
        /// Sent by Connect through Identify, and the reply is logged.
        /// </summary>
        public const string DeviceID = "*IDN?";
        public const string Reset = "*RST";
        public const string SelfTest = "*TST?";
        public const string SetOPC = "*OPC";
        public const string Wait = "*WAI";
        public const string Clear = "*CLS";
    }
}
