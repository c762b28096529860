using System;

namespace Nautilus
{
    /// <summary>
    /// status parameter class
    /// </summary>
    public class Status_t
    {
        /// <summary>data sampling rate, unit samples/s</summary>
        public ushort sampleRate;
        /// <summary>data sampling rate of the downsampling module, unit samples/s</summary>
        public ushort downSampleRate;
        /// <summary>scaling factor, unit 1</summary>
        public ushort timeBaseParam;
        /// <summary>quality value of battery, unit %</summary>
        public ushort batteryState;
        /// <summary>status flags, unit logic</summary>
        public ushort statusFlags;
        /// <summary>internal error code, unit N/A</summary>
        public byte errorCode;
        /// <summary>received signal strength indicator, unit %</summary>
        public byte rssi;
        /// <summary>firmware version of Nautilus BPM Module, unit %</summary>
        public ushort fwVersion;

        /// <summary>
        /// Fields are printed raw; status flags are shown as a bit pattern rather than a number.
        /// </summary>
        public override string ToString()
        {
            // Convert.ToString with base 2 drops leading zeros; PadLeft restores all 16 bits so
            // flag positions line up, e.g. 5 prints as 0000000000000101.
            return "sample rate (samples/s): " + sampleRate.ToString() + "\n" +
                   "downsample rate (samples/s): " + downSampleRate.ToString() + "\n" +
                   "time base parameter: " + timeBaseParam.ToString() + "\n" +
                   "battery state (%): " + batteryState.ToString() + "\n" +
                   "status flags (None): " + Convert.ToString(statusFlags, 2).PadLeft(16, '0') + "\n" +
                   "error code (None): " + errorCode.ToString() + "\n" +
                   "RSSI (%): " + rssi.ToString() + "\n" +
                   "firmware version (%): " + fwVersion.ToString();
        }
    }
}
