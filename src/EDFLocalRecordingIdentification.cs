namespace Nautilus
{
    /// <summary>
    /// The 80-character local recording identification of an EDF header. Once any of the
    /// recording fields is set, it reads "Startdate X " followed by code, technician and
    /// equipment; until then it is the text it was built from.
    /// </summary>
    public class EDFLocalRecordingIdentification
    {
        private string _text;

        public EDFLocalRecordingIdentification(char[] recordingIdentification)
        {
            _text = new string(recordingIdentification ?? new char[0]);
        }

        public string RecordingCode { get; set; }
        public string RecordingTechnician { get; set; }
        public string RecordingEquipment { get; set; }

        public override string ToString()
        {
            string text = _text;
            if (RecordingCode != null || RecordingTechnician != null || RecordingEquipment != null)
            {
                text = "Startdate X " + RecordingCode + RecordingTechnician + RecordingEquipment;
            }
            return EDFHeader.fixedLength(text, EDFHeader.FixedLength_LocalRecordingIdentifiaction);
        }
    }
}
