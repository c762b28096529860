using System.Collections.Generic;

namespace Nautilus
{
    /// <summary>
    /// One EDF signal: its header fields and its 16-bit samples.
    /// </summary>
    public class EDFSignal
    {
        public int IndexNumber { get; set; }
        public string Label { get; set; }
        public string PhysicalDimension { get; set; }
        public double PhysicalMinimum { get; set; }
        public double PhysicalMaximum { get; set; }
        public int DigitalMinimum { get; set; }
        public int DigitalMaximum { get; set; }
        public int NumberOfSamplesPerDataRecord { get; set; }
        public List<ushort> values { get; set; } = new List<ushort>();
    }
}
