/*
 * Holds the header fields, and ToString turns them into text, with fixedLength padding or cutting
 * each field to its width. The general part adds up to 256 characters (8+80+80+8+8+8+44+8+8+4),
 * and each signal adds another 256 (16+80+8×5+80+8+32), so two signals give 768. ToString writes
 * NumberOfBytes and NumberOfSignalsInDataRecord exactly as they are set and does not derive them
 * from Signals. The constructor's starting values, no signals and 256 bytes, agree only while the
 * list is empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Nautilus
{
    /// <summary>
    /// The header of an EDF file. ToString gives it as the fixed-width text EDF expects: 256
    /// characters of general fields, then 256 per signal, laid out field by field across all
    /// signals.
    /// </summary>
    public class EDFHeader
    {
        /// <summary>
        /// Width of the patient identification field. It is used both for the constructor's blank
        /// value and by ToString.
        /// </summary>
        public static int FixedLength_LocalPatientIdentification = 80;
        public static int FixedLength_LocalRecordingIdentifiaction = 80;

        public EDFHeader()
        {
            Signals = new List<EDFSignal>();
            // Both identifications start as 80 spaces.
            PatientIdentification = new EDFLocalPatientIdentification(new string(' ', FixedLength_LocalPatientIdentification).ToCharArray());
            RecordingIdentification = new EDFLocalRecordingIdentification(new string(' ', FixedLength_LocalRecordingIdentifiaction).ToCharArray());
            NumberOfBytes = 256;
        }

        public EDFLocalPatientIdentification PatientIdentification { get; set; }
        public EDFLocalRecordingIdentification RecordingIdentification { get; set; }
        public DateTime StartDateTime { get; set; }
        public int NumberOfBytes { get; set; }
        public int NumberOfDataRecords { get; set; }
        public double DurationOfDataRecordInSeconds { get; set; }
        public int NumberOfSignalsInDataRecord { get; set; }
        public List<EDFSignal> Signals { get; set; }

        public override string ToString()
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            StringBuilder sb = new StringBuilder();
            // The version field, written as 0.
            sb.Append(fixedLength("0", 8));
            sb.Append(fixedLength(PatientIdentification.ToString(), FixedLength_LocalPatientIdentification));
            sb.Append(fixedLength(RecordingIdentification.ToString(), FixedLength_LocalRecordingIdentifiaction));
            // The date is written as day.month.two-digit year and the time as hour.minute.second,
            // both with dots under the invariant culture.
            sb.Append(fixedLength(StartDateTime.ToString("dd.MM.yy", inv), 8));
            sb.Append(fixedLength(StartDateTime.ToString("HH.mm.ss", inv), 8));
            sb.Append(fixedLength(NumberOfBytes.ToString(inv), 8));
            // 44 reserved characters, written blank.
            sb.Append(fixedLength("", 44));
            sb.Append(fixedLength(NumberOfDataRecords.ToString(inv), 8));
            // A fraction is written as the invariant culture formats it and then cut to 8
            // characters. 0.1 stays 0.1, while 1/3 becomes 0.333333.
            sb.Append(fixedLength(DurationOfDataRecordInSeconds.ToString(inv), 8));
            sb.Append(fixedLength(NumberOfSignalsInDataRecord.ToString(inv), 4));

            // Each per-signal field is written for every signal before the next field starts: all
            // the labels first, then all the transducer fields, and so on.
            foreach (EDFSignal s in Signals) sb.Append(fixedLength(s.Label, 16));
            // The 80-character transducer field, left blank for every signal.
            foreach (EDFSignal s in Signals) sb.Append(fixedLength("", 80));
            foreach (EDFSignal s in Signals) sb.Append(fixedLength(s.PhysicalDimension, 8));
            foreach (EDFSignal s in Signals) sb.Append(fixedLength(s.PhysicalMinimum.ToString(inv), 8));
            foreach (EDFSignal s in Signals) sb.Append(fixedLength(s.PhysicalMaximum.ToString(inv), 8));
            foreach (EDFSignal s in Signals) sb.Append(fixedLength(s.DigitalMinimum.ToString(inv), 8));
            foreach (EDFSignal s in Signals) sb.Append(fixedLength(s.DigitalMaximum.ToString(inv), 8));
            // The 80-character prefiltering field, also left blank.
            foreach (EDFSignal s in Signals) sb.Append(fixedLength("", 80));
            foreach (EDFSignal s in Signals) sb.Append(fixedLength(s.NumberOfSamplesPerDataRecord.ToString(inv), 8));
            // 32 reserved characters per signal end the header.
            foreach (EDFSignal s in Signals) sb.Append(fixedLength("", 32));

            return sb.ToString();
        }

        /// <summary>
        /// Pads with spaces on the right or cuts to exactly length characters; null gives spaces.
        /// </summary>
        internal static string fixedLength(string input, int length)
        {
            // fixedLength("ECG", 8) gives ECG followed by five spaces. fixedLength("123456789", 8)
            // gives 12345678.
            input = input ?? "";
            return input.Length <= length ? input.PadRight(length) : input.Substring(0, length);
        }
    }
}
