using System.Text;

namespace Nautilus
{
    /// <summary>
    /// The 80-character local patient identification of an EDF header, in EDF+ form: patient
    /// code, sex, birthdate and name, separated by spaces, unknown parts given as X.
    /// </summary>
    public class EDFLocalPatientIdentification
    {
        private string _text;

        public EDFLocalPatientIdentification(char[] patientIdentification)
        {
            _text = new string(patientIdentification ?? new char[0]);
        }

        public EDFLocalPatientIdentification(string name, string sex)
        {
            _text = "X " + part(sex) + " X " + part(name);
        }

        public override string ToString()
        {
            return EDFHeader.fixedLength(_text, EDFHeader.FixedLength_LocalPatientIdentification);
        }

        public string ToStringShort()
        {
            return ToString();
        }

        /// <summary>
        /// One field of the identification: spaces become '_' so the field stays one word, and
        /// characters outside printable ASCII become '_' so the header keeps one byte per character.
        /// </summary>
        private static string part(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "X";
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                sb.Append(c > ' ' && c <= '~' ? c : '_');
            }
            return sb.ToString();
        }
    }
}
