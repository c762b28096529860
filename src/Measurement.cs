using System;
using SQLite;

namespace Nautilus
{
    /// <summary>
    /// One stored set of health values of a user, a row of the Measurement table.
    /// </summary>
    public class Measurement
    {
        [PrimaryKey, AutoIncrement]
        public int ID { get; set; }

        public int userID { get; set; }

        public DateTime datetime { get; set; }

        public int sbp { get; set; }
        public int dbp { get; set; }
        public int hr { get; set; }
        /// <summary>pulse wave velocity, unit 0.1 m/s</summary>
        public int pwv { get; set; }
        /// <summary>arterial elasticity, unit 0.1 mmHg</summary>
        public int ae { get; set; }
        /// <summary>vagal tone, unit 0.1%</summary>
        public int vt { get; set; }
        public int sdnn { get; set; }

        public Measurement()
        {
        }

        public Measurement(int userID, HealthParams_t hp, DateTime datetime)
        {
            this.userID = userID;
            this.datetime = datetime;
            sbp = hp.sbp;
            dbp = hp.dbp;
            hr = hp.hr;
            pwv = hp.pulseWavVel;
            ae = hp.artElast;
            vt = hp.vagalTone;
            sdnn = hp.sdnn;
        }
    }
}
