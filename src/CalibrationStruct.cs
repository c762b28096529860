namespace Nautilus
{
    /// <summary>
    /// Input checked by CalibValidator: the cuff reference, the computed gain and the two
    /// differences (measured dx, reference dy) the gain was computed from.
    /// </summary>
    public class CalibrationStruct
    {
        public BloodPressure bpRef;
        public float gain;
        public float dx;
        public float dy;

        public CalibrationStruct(BloodPressure bpRef, float gain, float dx, float dy)
        {
            this.bpRef = bpRef;
            this.gain = gain;
            this.dx = dx;
            this.dy = dy;
        }
    }
}
