namespace Nautilus
{
    /// <summary>
    /// A procedure event of a recording: its time in ms since the recording start and its code,
    /// stored in the FIF file as one printable ASCII character.
    /// </summary>
    public class FIFEvent
    {
        public enum eventCode : uint
        {
            startRM = 'a',
            stopRM = 'b',
            startCalib = 'c',
            stopCalib = 'd',
            start2PCalib = 'e',
            stop2PCalib = 'f',
            calibInvalidSBP = 'g',
            calibInvalidDBP = 'h'
        }

        public uint StartTime { get; set; }
        public uint Code { get; set; }

        public FIFEvent(uint time, eventCode code)
        {
            StartTime = time;
            Code = (uint)code;
        }
    }
}
