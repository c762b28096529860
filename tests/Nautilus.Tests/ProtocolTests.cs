/*
 * Tests NautilusCom_t directly, without the host. Packets fed to receivePacket must fill the ECG
 * and pulse buffers and raise events for samples, health parameters, status and errors.
 * setStartMeasurement and setUserData must raise SendPacket with the expected 20-byte packets.
 * Error codes and texts are looked up by name.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace Nautilus.Tests
{
    public class ProtocolTests
    {
        /// <summary>
        /// Builds a 20-byte packet from the given leading bytes, with zeros after them.
        /// </summary>
        static byte[] Packet(params byte[] start)
        {
            var packet = new byte[20];
            start.CopyTo(packet, 0);
            return packet;
        }

        [Fact]
        public void ReceivedPacketsBecomeSamplesParametersStatusAndErrors()
        {
            // Both sample buffers end up holding six values, the newest ones.
            var com = new NautilusCom_t(6, 6);
            var errors = new List<NautilusComError_t>();
            EcgPulseUpdatedEventArgs samples = null;
            HealthParams_t hp = null;
            Status_t status = null;
            com.ErrorUpdated += (s, e) => errors.Add(e.error);
            com.EcgPulseUpdated += (s, e) => samples = e;
            com.HealthParamsUpdated += (s, e) => hp = e.healthParams;
            com.StatusUpdated += (s, e) => status = e.status;

            // Packet index 0x10, ECG samples 1–4, pulse samples 5–8, each as 16-bit little-endian.
            com.receivePacket(Packet(1, 0x10, 0, 0, 1, 0, 2, 0, 3, 0, 4, 0, 5, 0, 6, 0, 7, 0, 8, 0));
            // Index 0x12 skips 0x11, which must raise one packet-lost error mentioning 17 (0x11).
            // The last pulse value 10 27 is 10000.
            com.receivePacket(Packet(1, 0x12, 0, 0, 9, 0, 10, 0, 11, 0, 12, 0, 13, 0, 14, 0, 15, 0, 0x10, 0x27));
            Assert.Equal(0x12u, com.lastReceivedEcgPulsePacketIndex);
            // Of the eight ECG samples only the newest six are kept, so 1 and 2 drop out.
            Assert.Equal(new ushort[] { 3, 4, 9, 10, 11, 12 }, com.ecg);
            Assert.Equal(new ushort[] { 7, 8, 13, 14, 15, 10000 }, com.pulse);
            // ecg4 is the fourth ECG sample of the newest packet.
            Assert.Equal(12, samples.ecg4);
            var lost = Assert.Single(errors);
            Assert.False(lost.deviceSide);
            Assert.Equal("ERR_PACKET_LOST", lost.getErrorText());
            Assert.Contains("17", lost.extraInfo);

            // rTime is four bytes: 10 27 00 00 gives 10000. AE is 0x0320 = 800 and PWV is 0x02BC =
            // 700.
            com.receivePacket(Packet(2, 120, 80, 70, 30, 0x10, 0x27, 0, 0, 100, 0, 50, 0, 0x20, 3, 0xBC, 2));
            Assert.Equal(new object[] { 120, 80, 70, 30, 10000u, 100, 50, 800, 700 },
                new object[] { (int)hp.sbp, (int)hp.dbp, (int)hp.hr, (int)hp.pwa, hp.rTime, (int)hp.vagalTone, (int)hp.sdnn, (int)hp.artElast, (int)hp.pulseWavVel });
            // The raised object is the same one stored in healthParams.
            Assert.Same(hp, Assert.Single(com.healthParams));

            // No status packet yet, so the firmware version is 0.
            Assert.Equal(0, com.getFirmwareVersion());
            // Sample rate e8 03 gives 1000, and firmware bytes 23 01 give 0x123.
            com.receivePacket(Packet(3, 0xE8, 3, 200, 0, 1, 0, 90, 0, 5, 0, 7, 80, 0x23, 1));
            Assert.Equal(new object[] { 1000, 200, 90, 5, 7, 80, 0x123 },
                new object[] { (int)status.sampleRate, (int)status.downSampleRate, (int)status.batteryState, (int)status.statusFlags, (int)status.errorCode, (int)status.rssi, (int)status.fwVersion });
            Assert.Equal(0x123, com.getFirmwareVersion());

            // A type-4 device error: code 7, then text up to the zero byte. The 'x' after the zero
            // is not part of the extra info.
            com.receivePacket(Packet(4, 7, 0, (byte)'b', (byte)'a', (byte)'t', 0, (byte)'x'));
            Assert.True(errors[1].deviceSide);
            Assert.Equal(7, errors[1].errorCode);
            Assert.Equal("bat", errors[1].extraInfo);

            // Type 16 with 1 confirms the start.
            com.receivePacket(Packet(16, 1));
            Assert.True(com.startMeasureConfirmed);

            // An unrecognised packet type raises an error instead of being ignored silently.
            com.receivePacket(Packet(0x42));
            Assert.Equal("ERR_UNKNOWN_PACKET", errors[2].getErrorText());
        }

        [Fact]
        public void StartStopAndUserDataGoOutAsPackets()
        {
            var com = new NautilusCom_t(480, 480);
            var sent = new List<byte[]>();
            com.SendPacket += (s, e) => sent.Add(e.packet);

            com.setStartMeasurement(true);
            com.setStartMeasurement(false);
            // The negative offset and both float gains test byte order and sign.
            com.setUserData(new UserData_t { age = 50, gender = 41, weight = 80, height = 180, artLen = 107, offSys = -5, offDia = 300, gainSys = 1f, gainDia = -0.5f });

            Assert.Equal(Packet(0x10, 1), sent[0]);
            Assert.Equal(Packet(0x10, 0), sent[1]);
            // −5 goes out as FB FF and 300 as 2C 01. The gains are little-endian floats: 1f is 00
            // 00 80 3F and −0.5f is 00 00 00 BF.
            Assert.Equal(Packet(0x11, 50, 41, 80, 180, 107, 0xFB, 0xFF, 0x2C, 0x01, 0, 0, 0x80, 0x3F, 0, 0, 0, 0xBF), sent[2]);
        }

        [Fact]
        public void ErrorCodesComeFromIdsHeader()
        {
            // Looks up a code by name. Names that are not errors, such as ID_STATUS, give −1.
            int lost = NautilusComError_t.lookupErrorCode("ERR_PACKET_LOST");
            Assert.NotEqual(-1, lost);
            Assert.Equal(-1, NautilusComError_t.lookupErrorCode("ID_STATUS"));
            Assert.Equal("ERR_PACKET_LOST", new NautilusComError_t { errorCode = lost }.getErrorText());
            // A code without a name gets the generic text.
            Assert.Equal("ERROR: error type unknown.", new NautilusComError_t { errorCode = 999 }.getErrorText());
        }
    }
}
