using System;

namespace Nautilus
{
    /// <summary>Eventhandler-Arguments for ECG and pulse values updated.</summary>
    public class EcgPulseUpdatedEventArgs : EventArgs
    {
        /// <summary>ecg channel 1, unit mV</summary>
        public UInt16 ecg1;
        /// <summary>ecg channel 2, unit mV</summary>
        public UInt16 ecg2;
        /// <summary>ecg channel 3, unit mV</summary>
        public UInt16 ecg3;
        /// <summary>ecg channel 4, unit mV</summary>
        public UInt16 ecg4;
        /// <summary>pulse channel 1: downsampled</summary>
        public UInt16 pulse1;
        /// <summary>pulse channel 2: short distance pulse</summary>
        public UInt16 pulse2;
        /// <summary>pulse channel 3: full scale pulse</summary>
        public UInt16 pulse3;
        /// <summary>pulse channel 4: downsampled, reversed</summary>
        public UInt16 pulse4;
    }
}
