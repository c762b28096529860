/*
 * Builds a fixed-width text header from general fields and a list of signal descriptions. Setters
 * trim or space-pad values to their widths through getFixedLengthString. ToString concatenates the
 * general fields and then nine fixed-width fields per signal. It throws unless the result is 256
 * characters plus 128 per entry in Signals. The written signal count comes from NumberOfSignals,
 * which is set from Signals.Count only at construction, so callers that add signals must set it
 * themselves.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Nautilus
{
    public class FIFHeader
    {
        public FIFHeader()
        {
            initializeFIFHeader();
        }

        /// <summary>
        /// Signals is created before NumberOfSignals is read from its count, so the count starts at
        /// 0.
        /// </summary>
        private void initializeFIFHeader()
        {
            Signals = new List<FIFSignal>();

            Version = VERSION_DEFAULT;
            // Both identification objects start as all-space strings of exactly the lengths their
            // property setters demand.
            _PatientInformation = new EDFLocalPatientIdentification(getFixedLengthString(string.Empty, EDFHeader.FixedLength_LocalPatientIdentification).ToCharArray());
            _RecordingInformation = new EDFLocalRecordingIdentification(getFixedLengthString(string.Empty, EDFHeader.FixedLength_LocalRecordingIdentifiaction).ToCharArray());
            // DateTime.MinValue gives "01.01.01" as the start date and "00.00.00" as the start
            // time, in the same 24-hour "HH" format as the StartDateTime setter.
            StartDateFIF = DateTime.MinValue.ToString("dd.MM.yy");
            StartTimeFIF = DateTime.MinValue.ToString("HH.mm.ss");
            // Going through the properties also refreshes the cached fixed-width strings; Reserved
            // "" becomes 44 spaces.
            NumberOfBytes = 1024;
            Reserved = "";
            MinusOne = -1;
            Zero = 0;
            NumberOfSignals = Signals.Count;
        }

        private bool _isEDFPlus;
        public bool IsEDFPlus
        {
            get
            {
                return _isEDFPlus;
            }
        }

        private string _Version = VERSION_DEFAULT;
        public string Version
        {
            get
            {
                return _Version;
            }
            set
            {
                _Version = getFixedLengthString(value, FixedLength_Version);
            }
        }
        private EDFLocalPatientIdentification _PatientInformation;

        public EDFLocalPatientIdentification PatientIdentification
        {
            get
            {
                return _PatientInformation;
            }
            set
            {
                // Only the length of the text form is checked; a null value throws
                // NullReferenceException here rather than FormatException.
                if (value.ToString().Length != EDFHeader.FixedLength_LocalPatientIdentification)
                    throw new FormatException("Patient Information must be " + EDFHeader.FixedLength_LocalPatientIdentification + " characters fixed length");

                _PatientInformation = value;
            }
        }

        private EDFLocalRecordingIdentification _RecordingInformation;

        public EDFLocalRecordingIdentification RecordingIdentification
        {
            get
            {
                return _RecordingInformation;
            }
            set
            {
                if (value.ToString().Length != EDFHeader.FixedLength_LocalRecordingIdentifiaction)
                    throw new FormatException("Recording Information must be " + EDFHeader.FixedLength_LocalRecordingIdentifiaction + " characters fixed length");

                _RecordingInformation = value;
            }
        }

        public string StartDateFIF { get; private set; }
        public string StartTimeFIF { get; private set; }

        private DateTime _StartDateTime;

        public DateTime StartDateTime
        {
            get
            {
                return _StartDateTime;
            }
            set
            {
                // Both strings are 8 characters: two-digit day, month and year, and hours, minutes
                // and seconds, each separated by dots.
                StartDateFIF = value.ToString("dd.MM.yy");
                StartTimeFIF = value.ToString("HH.mm.ss");
                _StartDateTime = value;
            }
        }

        private int _NumberOfBytes = 0;
        private string _NumberOfBytesFixedLengthString = "0";
        public int NumberOfBytes
        {
            get
            {
                return _NumberOfBytes;
            }
            set
            {
                _NumberOfBytes = value;
                // The padded string is cached here, but ToString pads the number again and does
                // not read this field; the same holds for MinusOne, Zero and NumberOfSignals.
                _NumberOfBytesFixedLengthString = getFixedLengthString(Convert.ToString(value), FixedLength_NumberOfBytes);
            }
        }

        private string _Reserved;
        public string Reserved
        {
            get
            {
                return _Reserved;
            }
            set
            {
                _Reserved = getFixedLengthString(value, FixedLength_Reserved);
            }
        }

        private int _MinusOne = -1;
        private string _MinusOneFixedLengthString = "-1";
        public int MinusOne
        {
            get
            {
                return _MinusOne;
            }
            set
            {
                _MinusOne = value;
                _MinusOneFixedLengthString = getFixedLengthString(Convert.ToString(value), FixedLength_MinusOne);
            }
        }

        private int _Zero = 0;
        private string _ZeroFixedLengthString = "-1";
        public int Zero
        {
            get
            {
                return _Zero;
            }
            set
            {
                _Zero = value;
                _ZeroFixedLengthString = getFixedLengthString(Convert.ToString(value), FixedLength_Zero);
            }
        }

        private int _NumberOfSignals;
        private string _NumberOfSignalsFixedLengthString = "0";
        public int NumberOfSignals
        {
            get
            {
                return _NumberOfSignals;
            }
            set
            {
                _NumberOfSignals = value;
                _NumberOfSignalsFixedLengthString = getFixedLengthString(Convert.ToString(value), FixedLength_NumberOfSignals);
            }
        }

        public List<FIFSignal> Signals { get; set; }

        private static string VERSION_DEFAULT = "FIF-1   ";

        /// <summary>
        /// Null is treated as empty, shorter input is padded on the right with spaces and longer
        /// input is cut. "FIF-1" at length 8 gives "FIF-1   ", "12345" at length 4 gives "1234",
        /// and -1 at length 8 is "-1" followed by six spaces, so numbers come out left-aligned.
        /// </summary>
        private string getFixedLengthString(string input, int length)
        {
            if ((input ?? "").Length <= length)
                return (input ?? "").PadRight(length);
            else
                return (input ?? "").Substring(0, length);
        }

        /// <summary>
        /// Copies length characters from startPoint into a new array; Array.Copy throws if header
        /// holds fewer than startPoint + length characters.
        /// </summary>
        private char[] getFixedLengthCharArrayFromHeader(char[] header, int startPoint, int length)
        {
            char[] chArray = new char[length];
            Array.Copy(header, startPoint, chArray, 0, length);
            return chArray;
        }

        private StringBuilder _strHeader = new StringBuilder(string.Empty);

        /// <summary>
        /// The known fixed widths add up to 96 characters: 8 version, 8 date, 8 time, 8 byte count,
        /// 44 reserved, 8 and 8 for MinusOne and Zero, and 4 signal count. The two identification
        /// strings must therefore add up to 160 for the 256 check to pass.
        /// </summary>
        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder(string.Empty);
            stringBuilder.Append(getFixedLengthString(Version, FixedLength_Version));
            stringBuilder.Append(PatientIdentification.ToStringShort());
            stringBuilder.Append(RecordingIdentification.ToString());
            stringBuilder.Append(StartDateFIF);
            stringBuilder.Append(StartTimeFIF);
            stringBuilder.Append(getFixedLengthString(Convert.ToString(NumberOfBytes), FixedLength_NumberOfBytes));
            stringBuilder.Append(Reserved);
            stringBuilder.Append(getFixedLengthString(Convert.ToString(MinusOne), FixedLength_MinusOne));
            stringBuilder.Append(getFixedLengthString(Convert.ToString(Zero), FixedLength_Zero));
            stringBuilder.Append(getFixedLengthString(Convert.ToString(NumberOfSignals), FixedLength_NumberOfSignals));
            // Each signal adds 16 + 40 + 8 + 4 × 12 + 8 + 8 = 128 characters; null text fields
            // become all spaces.
            foreach (FIFSignal signal in Signals)
            {
                stringBuilder.Append(getFixedLengthString(signal.Label, 16));
                stringBuilder.Append(getFixedLengthString(signal.AdditionalInformation, 40));
                stringBuilder.Append(getFixedLengthString(signal.PhysicalDimension, 8));
                stringBuilder.Append(getFixedLengthString(Convert.ToString(signal.PhysicalMinimum), 12));
                stringBuilder.Append(getFixedLengthString(Convert.ToString(signal.PhysicalMaximum), 12));
                stringBuilder.Append(getFixedLengthString(Convert.ToString(signal.DigitalMinimum), 12));
                stringBuilder.Append(getFixedLengthString(Convert.ToString(signal.DigitalMaximum), 12));
                stringBuilder.Append(getFixedLengthString(Convert.ToString(signal.NumberOfBytes), 8));
                stringBuilder.Append(getFixedLengthString(signal.MissingValueOrTimeMode, 8));
            }
            // The expected length uses Signals.Count, whereas the count written above comes from
            // NumberOfSignals.
            if (stringBuilder.ToString().ToCharArray().Length != 256 + Signals.Count * 128)
            {
                throw new InvalidOperationException("Header Length must be equal to (256 characters + (number of signals) * 128 ).  Header length=" +
                    stringBuilder.ToString().ToCharArray().Length + "  Header=" +
                    stringBuilder.ToString());
            }
            // Keeps the last header that passed the length check; a failed check throws before
            // this and leaves the previous one in place.
            _strHeader = stringBuilder;
            return stringBuilder.ToString();
        }

        private static int FixedLength_Version = 8;

        public static int FixedLength_StartDateEDF = 8;

        public static int FixedLength_StartTimeEDF = 8;

        public static int FixedLength_NumberOfBytes = 8;

        public static int FixedLength_Reserved = 44;

        public static int FixedLength_MinusOne = 8;

        public static int FixedLength_Zero = 8;

        public static int FixedLength_NumberOfSignals = 4;
    }

    /// <summary>
    /// One channel's description. FIFHeader.ToString writes the fields from Label onward in
    /// declaration order; values is not part of the header.
    /// </summary>
    public class FIFSignal
    {
        private StringBuilder _strSignal = new StringBuilder(string.Empty);

        public FIFSignal()
        {
        }

        public List<uint> values { get; set; }

        public string Label { get; set; }

        public string AdditionalInformation { get; set; }

        public string PhysicalDimension { get; set; }

        public int PhysicalMinimum { get; set; }

        public uint PhysicalMaximum { get; set; }

        public int DigitalMinimum { get; set; }

        public uint DigitalMaximum { get; set; }

        public int NumberOfBytes { get; set; }

        public string MissingValueOrTimeMode { get; set; }
    }
}
