/*
 * Builds small EDF and FIF files in memory and checks their header text and record bytes at fixed
 * offsets. Each test fills an EDFFile or FIFFile through Header and addSignal, plus addAnnotations
 * for EDF, and sets the record count where the test needs it. It then compares Header.ToString()
 * by substring position and getSignalBytes() by byte index. Samples are counting values, so a
 * value read back shows which signal and position it came from, and multi-byte values are expected
 * little-endian.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;

namespace Nautilus.Tests
{
    public class FileFormatTests
    {
        /// <summary>
        /// Gives count values from start upward; the cast to ushort means start + count must stay
        /// within 65535.
        /// </summary>
        static List<ushort> Samples(int count, int start) => Enumerable.Range(start, count).Select(i => (ushort)i).ToList();

        [Fact]
        public void EdfHeaderAndRecordsHoldPulseThenEcgPerSecond()
        {
            var edf = new EDFFile();
            edf.Header.StartDateTime = new DateTime(2026, 3, 4, 15, 6, 7);
            edf.Header.PatientIdentification = new EDFLocalPatientIdentification("Anna Maria", "F");
            edf.Header.RecordingIdentification.RecordingEquipment = "X NautilusApp";
            edf.addSignal(new EDFSignal { Label = "pulse_finger", NumberOfSamplesPerDataRecord = 200, DigitalMaximum = 16383, values = Samples(450, 0) });
            edf.addSignal(new EDFSignal { Label = "ECG", NumberOfSamplesPerDataRecord = 200, PhysicalDimension = "mV", values = Samples(450, 1000) });
            // Integer division gives 2 records, so only samples 0 to 399 of each 450-sample signal
            // are expected in the data.
            edf.Header.NumberOfDataRecords = 450 / 200;
            edf.Header.DurationOfDataRecordInSeconds = 1f;

            string header = edf.Header.ToString();
            // EDF has a 256-character fixed header plus 256 characters per signal: 256 + 2 × 256 =
            // 768.
            Assert.Equal(256 + 2 * 256, header.Length);
            Assert.Equal("0", header.Substring(0, 8).Trim());
            Assert.Contains("F", header.Substring(8, 80).Split(' '));
            Assert.Contains("Anna_Maria", header.Substring(8, 80));
            Assert.Contains("NautilusApp", header.Substring(88, 80));
            // The date is dd.MM.yy and the time HH.mm.ss, followed by the header size 768 padded
            // to 8 characters.
            Assert.Equal("04.03.2615.06.07768     ", header.Substring(168, 24));
            Assert.Equal("2", header.Substring(236, 8).Trim());
            Assert.Equal("1", header.Substring(244, 8).Trim());
            Assert.Equal("2   ", header.Substring(252, 4));
            Assert.Equal("pulse_finger    ECG             ", header.Substring(256, 32));
            // Per-signal fields are stored field by field for all signals. Label, transducer,
            // dimension, four limits and prefiltering take 216 characters per signal, so with 2
            // signals samples per record starts at 256 + 432.
            Assert.Equal("200     200     ", header.Substring(256 + 2 * 216, 16));

            byte[] data = edf.getSignalBytes().ToArray();
            // 2 records × 2 signals × 200 samples × 2 bytes = 1600.
            Assert.Equal(2 * 400 * 2, data.Length);
            // Record one holds pulse samples 0 to 199 at bytes 0 to 399, then ECG from 1000 at
            // byte 400. Record two starts at byte 800 with pulse 200 and ends with ECG 1000 + 399
            // = 1399.
            Assert.Equal(199, BitConverter.ToUInt16(data, 398));
            Assert.Equal(1000, BitConverter.ToUInt16(data, 400));
            Assert.Equal(200, BitConverter.ToUInt16(data, 800));
            Assert.Equal(1399, BitConverter.ToUInt16(data, 1598));
        }

        [Fact]
        public void EdfAnnotationsHoldTheirWholeTextInTheFirstOfSeveralRecords()
        {
            var edf = new EDFFile();
            edf.addSignal(new EDFSignal { Label = "pulse_finger", NumberOfSamplesPerDataRecord = 200, values = Samples(400, 0) });
            string title = new string('x', 300);
            edf.addAnnotations(new List<EDFAnnotation> { new EDFAnnotation { StartTime = 0.5, Duration = 1, Title = title }, new EDFAnnotation { StartTime = 1.5, Duration = 2, Title = title } });
            edf.Header.NumberOfDataRecords = 2;

            byte[] data = edf.getSignalBytes().ToArray();
            // addAnnotations is expected to add the annotation signal as the second signal, after
            // the pulse.
            int n = edf.Header.Signals[1].NumberOfSamplesPerDataRecord;
            Assert.Equal(2 * (200 + n) * 2, data.Length);
            // Record one's 2n annotation bytes must hold the empty time-keeping entry "+0" and
            // then both whole 300-character entries. The trailing zeros are trimmed and one
            // terminating zero is added back.
            Assert.Equal("+0\x14\x14\0+0.5\x15" + "1\x14" + title + "\x14\0+1.5\x15" + "2\x14" + title + "\x14\0", Encoding.UTF8.GetString(data, 400, 2 * n).TrimEnd('\0') + "\0");
            // Record two starts at 2 × (200 + n) bytes, with pulse sample 200.
            Assert.Equal(200, BitConverter.ToUInt16(data, 4 * (200 + n) / 2));
            // Record two's annotation area, after its 400 pulse bytes, must be all zeros.
            Assert.All(data.Skip(2 * (200 + n) + 400), b => Assert.Equal(0, b));
        }

        [Fact]
        public void FifHeaderAndTaggedRecordsFollowTheSignalGroups()
        {
            var fif = new FIFFile();
            fif.Header.StartDateTime = new DateTime(2026, 3, 4, 15, 6, 7);
            fif.Header.PatientIdentification = new EDFLocalPatientIdentification("Anna", "M");
            fif.addSignal(new FIFSignal { Label = "system_time", NumberOfBytes = 0, MissingValueOrTimeMode = "abs", values = new List<uint> { 0, 5000 } });
            fif.addSignal(new FIFSignal { Label = "apptime", NumberOfBytes = 4, values = new List<uint> { 0, 5100 } });
            fif.addSignal(new FIFSignal { Label = "R_time", NumberOfBytes = 0, MissingValueOrTimeMode = "abs", values = new List<uint> { 1000, 2000 } });
            fif.addSignal(new FIFSignal { Label = "SBP", NumberOfBytes = 1, MissingValueOrTimeMode = "0", values = new List<uint> { 120, 121 } });
            fif.addSignal(new FIFSignal { Label = "vagal_tone", NumberOfBytes = 2, values = new List<uint> { 300, 301 } });
            fif.addSignal(new FIFSignal { Label = "procevent_time", NumberOfBytes = 0, MissingValueOrTimeMode = "abs", values = new List<uint> { 40 } });
            fif.addSignal(new FIFSignal { Label = "procevent_code", NumberOfBytes = 1, values = new List<uint> { (uint)FIFEvent.eventCode.startRM } });

            string header = fif.Header.ToString();
            // FIF has a 256-character fixed header plus 128 characters per signal: 256 + 7 × 128.
            Assert.Equal(256 + 7 * 128, header.Length);
            Assert.StartsWith("FIF-1   ", header);
            Assert.Contains("Anna", header.Substring(8, 80));
            Assert.Equal("04.03.2615.06.07", header.Substring(168, 16));
            Assert.Equal("7   ", header.Substring(252, 4));
            Assert.Equal("system_time", header.Substring(256, 16).Trim());

            // Each time signal, with NumberOfBytes 0, opens a group tagged 128, 129 and 130 in
            // turn. A record is the tag, then each value little-endian: 4 bytes for times,
            // otherwise its NumberOfBytes. The expected order is system_time at 0, both R_time
            // records (1000 is E8 03, 300 is 2C 01), the event at 40, then system_time 5000 with
            // apptime 5100.
            var expected = new List<byte> { 128, 0, 0, 0, 0, 0, 0, 0, 0 };
            expected.AddRange(new byte[] { 129, 0xE8, 3, 0, 0, 120, 0x2C, 1, 129, 0xD0, 7, 0, 0, 121, 0x2D, 1 });
            expected.AddRange(new byte[] { 130, 40, 0, 0, 0, (byte)FIFEvent.eventCode.startRM });
            expected.AddRange(new byte[] { 128, 0x88, 0x13, 0, 0, 0xEC, 0x13, 0, 0 });
            Assert.Equal(expected, fif.getSignalBytes());
            // The event code must be printable ASCII, so it reads back as one character.
            Assert.InRange((int)FIFEvent.eventCode.startRM, 32, 126);
        }
    }
}
