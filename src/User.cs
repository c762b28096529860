/*
 * Holds one person's profile as stored by SQLite, keyed by an auto-incremented ID; the measurement
 * and blood-pressure members are marked Ignore, so they are not stored as columns. Three
 * constructors fill it with defaults, with zeros or with given values. toUserData_t packs it into
 * the byte-sized UserData_t structure that the user page sends to the device.
 */
using Plugin.Settings;
using Plugin.Settings.Abstractions;
using SQLite;
using System;
using System.Collections.Generic;

namespace Nautilus
{
    public class User
    {     
        /// <summary>
        /// Stored as int in sex; Female being 0 matches picker index 0 and becomes 1 in
        /// toUserData_t.
        /// </summary>
        public enum sex_enum
        { 
            Female = 0,
            Male
        }

        /// <summary>
        /// The gain and offset NewUserPage.calcNewArtLen estimates the arterial length with. With
        /// the default height of 180 they give 107, which is the default arterialLength of the
        /// full constructor.
        /// </summary>
        public const float ARTLEN_OFFSET_LEFT = +18.225f;
        public const float ARTLEN_GAIN_LEFT = +0.49667f;
        public const float ARTLEN_GAIN_RIGHT = +0.6000f;

        /// <summary>
        /// Defaults used by the parameterless constructor and as optional parameter values of the
        /// full constructor.
        /// </summary>
        public const string NAME_DEF = "Username";
        public const int AGE_DEF = 50;
        public const int HEIGHT_DEF = 180;
        public const int WEIGHT_DEF = 80;

        /// <summary>
        /// Assigned by SQLite on insert; the constructors leave it at 0.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int ID { get; set; }

        public string username { get; set; }

        public int age { get; set; }

        public int height { get; set; }

        public int weight { get; set; }

        public int arterialLength { get; set; }

        /// <summary>
        /// Index into sex_enum, kept as int because the picker's SelectedIndex binds to it.
        /// </summary>
        public int sex { get; set; }
    
        public bool isSmoker { get; set; }
        public bool isMedicated { get; set; }

        public bool  isCalibrated { get; set; }

        /// <summary>
        /// Free text shown after the calibrated caption on the user page; empty by default.
        /// </summary>
        public string calibrationDate { get; set; }

        //Calibration data
        public int offsetSys { get; set; }
        public int offsetDia { get; set; }
        public float gainSys { get; set; }
        public float gainDia { get; set; }

        /// <summary>
        /// Ignore keeps these members out of the table.
        /// </summary>
        [Ignore]
        public List<Measurement> measurements { get; set; }
        [Ignore]
        public BloodPressure bpRef { get; set; }
        [Ignore]
        public BloodPressure bpMedian { get; set; }

        public User()
        {
            username = NAME_DEF;
            age = AGE_DEF;
            height = HEIGHT_DEF;
            weight = WEIGHT_DEF;
            arterialLength = (int) (ARTLEN_GAIN_LEFT * height + ARTLEN_OFFSET_LEFT);
            sex = (int)sex_enum.Female;
            isCalibrated = false;
            offsetSys = 0;
            offsetDia = 0;
            gainSys = 0.0f;
            gainDia = 0.0f;
            calibrationDate = "";
            isSmoker = false;
            isMedicated = false;
        }

        /// <summary>
        /// new User("") binds to this overload rather than the full one, because C# prefers the
        /// candidate that omits no optional parameters. The device therefore receives zeros for
        /// age, height, weight and arterial length.
        /// </summary>
        public User(string username= "")
        {
            this.username = username;
            age = 0;
            height = 0;
            weight = 0;
            arterialLength = 0;
            sex = (int)sex_enum.Female;
            isCalibrated = false;
            offsetSys = 0;
            offsetDia = 0;
            gainSys = 0.0f;
            gainDia = 0.0f;
            calibrationDate = "";
            isSmoker = false;
            isMedicated = false;
        }

        /// <summary>
        /// arterialLength defaults to the literal 107 rather than being derived from the height
        /// argument, so passing a non-default height still leaves 107 unless a length is also
        /// given.
        /// </summary>
        public User(string username = NAME_DEF,
                    int age = AGE_DEF,
                    int height = HEIGHT_DEF,
                    int weight = WEIGHT_DEF,
                    int arterialLength = 107,
                    sex_enum sex = sex_enum.Female,
                    bool isCalibrated = false,
                    int offsetSys = 0,
                    int offsetDia = 0,
                    float gainSys = 0.0f,
                    float gainDia = 0.0f,
                    string calibrationDate = "",
                    bool isSmoker = false,
                    bool isMedicated = false)
        {
            this.username = username;
            this.age = age;
            this.height = height;
            this.weight = weight;
            this.arterialLength = arterialLength;
            this.sex = (int)sex;
            this.isCalibrated = isCalibrated;
            this.offsetSys = offsetSys;
            this.offsetDia = offsetDia;
            this.gainSys = gainSys;
            this.gainDia = gainDia;
            this.isSmoker = isSmoker;
            this.isMedicated = isMedicated;
            this.calibrationDate = calibrationDate;
        }

        /// <summary>
        /// Narrowing casts keep only the low bits in the default unchecked context: with byte, a
        /// height of 300 becomes 44.
        /// </summary>
        public UserData_t toUserData_t()
        {
            UserData_t ud = new UserData_t();
            ud.age = (byte)age;
            // gender adds three parts: sex plus 1, then 12 or 8 for smoker, then 48 or 32 for
            // medicated. A male smoker who is not medicated gives 1+1+12+32 = 46; a medicated
            // female non-smoker gives 0+1+8+48 = 57.
            ud.gender = (byte)(sex + 1);
            if(isSmoker)
                ud.gender += 12;
            else
                ud.gender += 8;

            if (isMedicated)
                ud.gender += 48;
            else
                ud.gender += 32;

            ud.weight = (byte)weight;
            ud.height = (byte)height;
            ud.artLen = (byte)arterialLength;
            // Offsets are narrowed to 16 bits, while the gains are copied unchanged as floats.
            ud.offSys = (Int16)offsetSys;
            ud.offDia = (Int16)offsetDia;
            ud.gainSys = gainSys;
            ud.gainDia = gainDia;

            return ud;
        }


        /// <summary>
        /// One line per stored property, covering all of them but leaving out the Ignore members.
        /// </summary>
        public override string ToString()
        {
            return "ID: " + ID.ToString() +
                   "\nUsername: " + username + 
                   "\nAge: " + age.ToString() +
                   "\nHeight: " + height.ToString() +
                   "\nWeight: " + weight.ToString() +
                   "\nArterial Length: " + arterialLength.ToString() +
                   "\nSex: " + sex.ToString() +
                   "\nIsSmoker: " + isSmoker.ToString() +
                   "\nIsMedicated: " + isMedicated.ToString() +
                   "\nIsCalibrated: " + isCalibrated.ToString() + 
                   "\noffsetSys: " + offsetSys.ToString() +
                   "\noffsetDia: " + offsetDia.ToString() +
                   "\ngainSys: " + gainSys.ToString() +
                   "\ngainDia: " + gainDia.ToString() + 
                   "\ncalibrationDate: " + calibrationDate;  
        }
    }
}
