using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;

namespace Nautilus
{
    /// <summary>
    /// The protocol of the Nautilus BPM module. Packets have 20 bytes, byte 0 is the packet id
    /// from the embedded ids.h, fields are little-endian and unused bytes are 0. Received packets
    /// are decoded into the public lists and raised as events; packets to the module are raised
    /// through SendPacket for the radio to write.
    /// </summary>
    public class NautilusCom_t : NautilusCom_i
    {
        private const int PACKET_LENGTH = 20;

        private static readonly Dictionary<string, int> ids = ResourceLoader.GetEmbeddedResourceList(typeof(NautilusCom_t).GetTypeInfo().Assembly, "ids.h");
        private static readonly int ID_ECG_PULSE = ids["ID_ECG_PULSE"];
        private static readonly int ID_HEALTH_PARAMS = ids["ID_HEALTH_PARAMS"];
        private static readonly int ID_STATUS = ids["ID_STATUS"];
        private static readonly int ID_ERROR = ids["ID_ERROR"];
        private static readonly int ID_START_MEASUREMENT = ids["ID_START_MEASUREMENT"];
        private static readonly int ID_USER_DATA = ids["ID_USER_DATA"];

        #region Events
        public event EventHandler<SendPacketEventArgs> SendPacket;
        public event EventHandler<HealthParamsUpdatedEventArgs> HealthParamsUpdated;
        public event EventHandler<EcgPulseUpdatedEventArgs> EcgPulseUpdated;
        public event EventHandler<StatusUpdatedEventArgs> StatusUpdated;
        public event EventHandler<ErrorUpdatedEventArgs> ErrorUpdated;
        #endregion

        /// <summary>received ECG samples, oldest first, at most the constructor's ecg count</summary>
        public List<ushort> ecg = new List<ushort>();
        /// <summary>received pulse samples, oldest first, at most the constructor's pulse count</summary>
        public List<ushort> pulse = new List<ushort>();
        /// <summary>received health parameters since the last reset</summary>
        public List<HealthParams_t> healthParams = new List<HealthParams_t>();
        /// <summary>index of the last ECG/pulse packet received</summary>
        public uint lastReceivedEcgPulsePacketIndex = 0;
        /// <summary>true once the module confirmed a start of measurement</summary>
        public bool startMeasureConfirmed = false;
        /// <summary>kilobits per second received, over the last whole second or more</summary>
        public int kbps = 0;

        public float cumulative_VT = 0;
        public float cumulative_SDNN = 0;
        public float cumulative_AE = 0;
        public float cumulative_PWV = 0;

        private readonly int maxEcgCount;
        private readonly int maxPulseCount;
        private Status_t status;
        private bool ecgPulseReceived = false;
        private long bytesInWindow = 0;
        private readonly Stopwatch window = new Stopwatch();

        /// <param name="maxEcgCount">most ECG samples kept, the oldest are dropped first</param>
        /// <param name="maxPulseCount">most pulse samples kept, the oldest are dropped first</param>
        public NautilusCom_t(int maxEcgCount, int maxPulseCount)
        {
            this.maxEcgCount = maxEcgCount;
            this.maxPulseCount = maxPulseCount;
        }

        /// <summary>firmware version from the last status packet, 0 before any</summary>
        public ushort getFirmwareVersion()
        {
            Status_t s = status;
            return s == null ? (ushort)0 : s.fwVersion;
        }

        public void resetHealthParams()
        {
            lock (healthParams)
            {
                healthParams.Clear();
            }
            cumulative_VT = 0;
            cumulative_SDNN = 0;
            cumulative_AE = 0;
            cumulative_PWV = 0;
        }

        public void setStartMeasurement(bool start)
        {
            byte[] packet = new byte[PACKET_LENGTH];
            packet[0] = (byte)ID_START_MEASUREMENT;
            packet[1] = (byte)(start ? 1 : 0);
            SendPacket?.Invoke(this, new SendPacketEventArgs { packet = packet });
        }

        public void setUserData(UserData_t userData)
        {
            byte[] packet = new byte[PACKET_LENGTH];
            packet[0] = (byte)ID_USER_DATA;
            packet[1] = userData.age;
            packet[2] = userData.gender;
            packet[3] = userData.weight;
            packet[4] = userData.height;
            packet[5] = userData.artLen;
            putUInt16(packet, 6, (ushort)userData.offSys);
            putUInt16(packet, 8, (ushort)userData.offDia);
            putFloat(packet, 10, userData.gainSys);
            putFloat(packet, 14, userData.gainDia);
            SendPacket?.Invoke(this, new SendPacketEventArgs { packet = packet });
        }

        /// <summary>
        /// Decodes one packet from the module. Called from the radio's thread.
        /// </summary>
        public void receivePacket(byte[] packet)
        {
            countBytes(packet.Length);

            int id = packet[0];
            if (id == ID_ECG_PULSE)
            {
                receiveEcgPulse(packet);
            }
            else if (id == ID_HEALTH_PARAMS)
            {
                receiveHealthParams(packet);
            }
            else if (id == ID_STATUS)
            {
                receiveStatus(packet);
            }
            else if (id == ID_ERROR)
            {
                receiveError(packet);
            }
            else if (id == ID_START_MEASUREMENT)
            {
                if (packet[1] == 1)
                {
                    startMeasureConfirmed = true;
                }
            }
            else
            {
                raiseError(NautilusComError_t.lookupErrorCode("ERR_UNKNOWN_PACKET"), false, "unknown packet id " + id);
            }
        }

        private void receiveEcgPulse(byte[] packet)
        {
            uint index = (uint)(packet[1] | (packet[2] << 8) | (packet[3] << 16));
            if (ecgPulseReceived)
            {
                // The index has 24 bits, so after 0xFFFFFF the next one is 0.
                uint expected = (lastReceivedEcgPulsePacketIndex + 1) & 0xFFFFFF;
                if (index != expected)
                {
                    raiseError(NautilusComError_t.lookupErrorCode("ERR_PACKET_LOST"), false, "expected packet index " + expected + ", received " + index);
                }
            }
            ecgPulseReceived = true;
            lastReceivedEcgPulsePacketIndex = index;

            EcgPulseUpdatedEventArgs args = new EcgPulseUpdatedEventArgs
            {
                ecg1 = getUInt16(packet, 4),
                ecg2 = getUInt16(packet, 6),
                ecg3 = getUInt16(packet, 8),
                ecg4 = getUInt16(packet, 10),
                pulse1 = getUInt16(packet, 12),
                pulse2 = getUInt16(packet, 14),
                pulse3 = getUInt16(packet, 16),
                pulse4 = getUInt16(packet, 18)
            };

            append(ecg, maxEcgCount, args.ecg1, args.ecg2, args.ecg3, args.ecg4);
            append(pulse, maxPulseCount, args.pulse1, args.pulse2, args.pulse3, args.pulse4);

            EcgPulseUpdated?.Invoke(this, args);
        }

        /// <summary>Adds the samples, dropping the oldest beyond max.</summary>
        private static void append(List<ushort> list, int max, params ushort[] samples)
        {
            lock (list)
            {
                list.AddRange(samples);
                if (list.Count > max)
                    list.RemoveRange(0, list.Count - max);
            }
        }

        private void receiveHealthParams(byte[] packet)
        {
            HealthParams_t hp = new HealthParams_t
            {
                sbp = packet[1],
                dbp = packet[2],
                hr = packet[3],
                pwa = packet[4],
                rTime = getUInt32(packet, 5),
                vagalTone = getUInt16(packet, 9),
                sdnn = getUInt16(packet, 11),
                artElast = getUInt16(packet, 13),
                pulseWavVel = getUInt16(packet, 15)
            };
            lock (healthParams)
            {
                healthParams.Add(hp);
            }
            HealthParamsUpdated?.Invoke(this, new HealthParamsUpdatedEventArgs { healthParams = hp });
        }

        private void receiveStatus(byte[] packet)
        {
            Status_t s = new Status_t
            {
                sampleRate = getUInt16(packet, 1),
                downSampleRate = getUInt16(packet, 3),
                timeBaseParam = getUInt16(packet, 5),
                batteryState = getUInt16(packet, 7),
                statusFlags = getUInt16(packet, 9),
                errorCode = packet[11],
                rssi = packet[12],
                fwVersion = getUInt16(packet, 13)
            };
            status = s;
            StatusUpdated?.Invoke(this, new StatusUpdatedEventArgs { status = s });
        }

        private void receiveError(byte[] packet)
        {
            int code = getUInt16(packet, 1);
            int end = 3;
            while (end < packet.Length && packet[end] != 0)
                end++;
            string extraInfo = Encoding.ASCII.GetString(packet, 3, end - 3);
            raiseError(code, true, extraInfo);
        }

        private void raiseError(int errorCode, bool deviceSide, string extraInfo)
        {
            NautilusComError_t error = new NautilusComError_t
            {
                errorCode = errorCode,
                deviceSide = deviceSide,
                datetime = DateTime.Now,
                extraInfo = extraInfo
            };
            ErrorUpdated?.Invoke(this, new ErrorUpdatedEventArgs { error = error });
        }

        /// <summary>
        /// Counts received bytes; once a second or more has passed since the window started, kbps
        /// becomes the window's bytes as kilobits per elapsed second and a new window starts.
        /// </summary>
        private void countBytes(int count)
        {
            if (!window.IsRunning)
                window.Start();
            bytesInWindow += count;
            double seconds = window.Elapsed.TotalSeconds;
            if (seconds >= 1)
            {
                kbps = (int)Math.Round(bytesInWindow * 8 / 1000.0 / seconds);
                bytesInWindow = 0;
                window.Restart();
            }
        }

        private static ushort getUInt16(byte[] p, int i)
        {
            return (ushort)(p[i] | (p[i + 1] << 8));
        }

        private static uint getUInt32(byte[] p, int i)
        {
            return (uint)(p[i] | (p[i + 1] << 8) | (p[i + 2] << 16) | (p[i + 3] << 24));
        }

        private static void putUInt16(byte[] p, int i, ushort value)
        {
            p[i] = (byte)(value & 0xFF);
            p[i + 1] = (byte)(value >> 8);
        }

        private static void putFloat(byte[] p, int i, float value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            if (!BitConverter.IsLittleEndian)
                Array.Reverse(bytes);
            Array.Copy(bytes, 0, p, i, 4);
        }
    }
}
