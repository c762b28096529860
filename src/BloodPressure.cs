using System;

namespace Nautilus
{
    /// <summary>
    /// Blood pressure information class
    /// </summary>
    public class BloodPressure
    {
        /// <summary>systolic blood pressure value</summary>
        public int systolic;
        /// <summary>diastolic blood pressure value</summary>
        public int diastolic;

        /// <summary>constructor for blood pressure value construction from integers</summary>
        /// <param name="sys">systolic blood pressure</param>
        /// <param name="dia">diastolic blood pressure</param>
        public BloodPressure(int sys = 0, int dia = 0)
        {
            // Values are stored as given; no range check is made here, so zero means "not set"
            // only by convention of the caller.
            systolic = sys;
            diastolic = dia;
        }

        /// <summary>constructor for blood pressure value construction from doubles</summary>
        /// <param name="sys">systolic blood pressure</param>
        /// <param name="dia">diastolic blood pressure</param>
        public BloodPressure(double sys = 0.0, double dia = 0.0)
        {
            // Math.Round uses banker's rounding by default, so 120.5 becomes 120 and 121.5 becomes
            // 122.
            systolic = (int)Math.Round(sys);
            diastolic = (int)Math.Round(dia);
        }

        /// <summary>
        /// Two lines, systolic first, for direct display in a label.
        /// </summary>
        public override string ToString()
        {
            return "SYS: " + systolic.ToString() + "\n" + "DIA: " + diastolic.ToString();
        }
    }
}
