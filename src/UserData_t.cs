namespace Nautilus
{
    /// <summary>
    /// user data class
    /// </summary>
    public class UserData_t
    {
        /// <summary>age of user, unit years</summary>
        public byte age;
        /// <summary>gender of user, unit 1: female, 0: male</summary>
        public byte gender;
        /// <summary>weight of user, unit kilogram</summary>
        public byte weight;
        /// <summary>height of user, unit centimeter</summary>
        public byte height;
        /// <summary>arterial length of user, 100 mm</summary>
        public byte artLen;
        /// <summary>systolic offset of user calibration process, unit mmHg</summary>
        public short offSys;
        /// <summary>diastolic offset of user calibration process, unit mmHg</summary>
        public short offDia;
        /// <summary>systolic gain of user calibration process, unit 1</summary>
        public float gainSys;
        /// <summary>diastolic gain of user calibration process, unit 1</summary>
        public float gainDia;
    }
}
