namespace Nautilus
{
    /// <summary>
    /// A blood pressure value at a time in ms since the recording start, stored in the FIF file.
    /// </summary>
    public class Calibration
    {
        public uint time;
        public uint sbp;
        public uint dbp;

        public Calibration(uint time, uint sbp, uint dbp)
        {
            this.time = time;
            this.sbp = sbp;
            this.dbp = dbp;
        }
    }
}
