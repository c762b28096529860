namespace Nautilus
{
    /// <summary>
    /// health parameter class
    /// </summary>
    public class HealthParams_t
    {
        /// <summary>systolic blood pressure value</summary>
        public byte sbp;
        /// <summary>diastolic blood pressure value</summary>
        public byte dbp;
        /// <summary>heart rate, unit bpm</summary>
        public byte hr;
        /// <summary>pulse wave arrival, unit samples</summary>
        public byte pwa;
        /// <summary>rTime value, unit ms</summary>
        public uint rTime;
        /// <summary>autonomic vagal tone, unit 0.1%</summary>
        public ushort vagalTone;
        /// <summary>autonomic sympathetic nervous system, unit 0.1%</summary>
        public ushort sdnn;
        /// <summary>aortic elasticity, unit 0.1 mmHg</summary>
        public ushort artElast;
        /// <summary>pulse wave velocity, unit 0.1 m/s</summary>
        public ushort pulseWavVel;

        /// <summary>
        /// Values are printed raw in their wire units: vagal tone and SDNN 123 mean 12.3 %,
        /// artElast 85 means 8.5 mmHg, pulseWavVel 72 means 7.2 m/s.
        /// </summary>
        public override string ToString()
        {
            // No scaling is applied; vagal tone and SDNN are labelled in their tenth-percent unit.
            return "blood pressure, systolic (mm Hg): " + sbp.ToString() + "\n" +
                "blood pressure, diastolic (mm Hg): " + dbp.ToString() + "\n" +
                "heart rate (beats/min): " + hr.ToString() + "\n" +
                "pulse wave arrival (samples): " + pwa.ToString() + "\n" +
                "rTime (ms): " + rTime.ToString() + "\n" +
                "vagal tone (0.1 %): " + vagalTone.ToString() + "\n" +
                "SDNN (?) (0.1 %): " + sdnn.ToString() + "\n" +
                "arterial elasticity (?): " + artElast.ToString() + "\n" +
                "pulse wave velocity (?): " + pulseWavVel.ToString();
        }
    }
}
