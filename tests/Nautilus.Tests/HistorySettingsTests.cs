/*
 * Drives the built host through HostRun for the history, tendencies, settings, export,
 * parameter-info and about/credit pages, and checks the printed view dumps and the files the host
 * writes. Seed puts a settings file and a SQLite database into the host's data folder before a
 * run, so each test starts from known users and measurements. Stream supplies module packets that
 * the host receives after a connect. Several tests call Run twice on one HostRun, so the second
 * start sees what the first stored. Strip reads the values of the last heat-map strip printed for
 * a title.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SQLite;
using Xunit;

namespace Nautilus.Tests
{
    /// <summary>Jobs 21–25: history, settings, export, parameter info, about and credits, through the host.</summary>
    public class HistorySettingsTests
    {
        const string Health120 = "02 78 50 46 00 e8 03 00 00 00 00 00 00 00 00 00 00 00 00 00"; // 120/80, HR 70, rTime 1000

        /// <summary>Stores users (IDs 1, 2, …) and measurements (userID, time, sbp, dbp, pwv) before the host starts; settings lines too.</summary>
        static void Seed(HostRun run, string settings, string[] users, params (int user, DateTime time, int sbp, int dbp, int pwv)[] rows)
        {
            // HostRun.Run sets XDG_DATA_HOME to DataHome, so this "Nautilus" folder is where the
            // host keeps its data, and External is a subfolder of it.
            string folder = Path.Combine(run.DataHome, "Nautilus");
            Directory.CreateDirectory(folder);
            // With null settings an existing settings.txt is left as it is. The export test relies
            // on this when it seeds a second time.
            if (settings != null)
                File.WriteAllText(Path.Combine(folder, "settings.txt"), settings);
            // The using block closes the database before any host process is started.
            using (var db = new SQLiteConnection(Path.Combine(folder, "UserSQLite.db3")))
            {
                // The export test seeds a second time, so these calls must also work when the
                // tables already exist.
                db.CreateTable<User>();
                db.CreateTable<Measurement>();
                // An empty array adds no users, so later rows can refer to users seeded earlier.
                foreach (string name in users)
                    db.Insert(new User { username = name });
                // Heart rate is fixed at 72, which is the hr the export test expects in the seeded
                // row.
                foreach (var r in rows)
                    db.Insert(new Measurement { userID = r.user, datetime = r.time, sbp = r.sbp, dbp = r.dbp, hr = 72, pwv = r.pwv });
            }
        }

        /// <summary>ECG/pulse packets, one each 20 ms, to hold back what follows.</summary>
        static string[] Pause(int packets) =>
            Enumerable.Range(1, packets).Select(i => HostRun.Packet(1, i, i >> 8)).ToArray();

        /// <summary>
        /// Takes the last match, so the value comes from the final show, and returns the
        /// space-separated numbers inside the brackets. The title is inserted into the pattern
        /// unescaped.
        /// </summary>
        static string Strip(string output, string title) => Regex.Matches(output, "plot: " + title + @" \[HeatMapSeries 31 points: ([^\]]*)\]").Last().Groups[1].Value;

        [Fact]
        public void History_PlotsTheUsersTimeframeGrowsWithHealthParamsAndShowsTheDemoMonth()
        {
            // One visible module. In the opening device list, item 4 is that device's connect
            // button (row 2, label 3, button 4).
            var run = new HostRun { Devices = "Nautilus A" };
            DateTime now = DateTime.Now;
            // Anna is user 1. Her reading from 10 min ago has a diastolic value of 0, and Ben's
            // reading must not appear in Anna's plot.
            Seed(run, "lastuser=1\ntimeframe=2\n", new[] { "Anna", "Ben" },
                (1, now.AddHours(-3), 110, 70, 0), (1, now.AddHours(-2), 115, 75, 0), (1, now.AddMinutes(-30), 120, 80, 0),
                (1, now.AddMinutes(-10), 125, 0, 0), (2, now.AddMinutes(-5), 130, 85, 0));
            // The 150 pause packets hold the two health packets back for about 3 s, so the first
            // show comes before them.
            run.Stream(Pause(150).Concat(new[] { Health120, "02 7a 52 46 00 d0 07 00 00 00 00 00 00 00 00 00 00 00 00 00" }).ToArray());

            // The first show comes before the health packets and the second comes after the 4 s
            // wait. In settings, tap 10 flips the example-data switch, then History's tab 2 opens
            // Tendencies.
            string output = run.Run("tap 4\nmenu 3\nshow\nwait 4\nshow\nmenu 7\ntap 10\nmenu 3\ntap 2\nshow");

            // The hour window: the point 30 min ago, and the one 2 h ago kept at the window's start.
            Assert.Contains("== \"History\" View | Anna / Systolic and diastolic blood pressure\n 1 tab: Systolic and diastolic blood pressure *\n 2 tab: Tendencies\n 3 plot: Blood Pressure [SBP 2 points, DBP 2 points]", output);
            // The two streamed readings have been added to the two seeded points.
            Assert.Contains("plot: Blood Pressure [SBP 4 points, DBP 4 points]", output);
            // Only the leading values of the final systolic strip, shown with example data on, are
            // pinned.
            Assert.StartsWith("120 125 0 117 120 140 140 0 ", Strip(output, "Systolic blood pressure"));
            Assert.StartsWith("80 85 0 77 80 100 110 0 ", Strip(output, "Diastolic blood pressure"));
            // Only the last PWV value of that strip is checked.
            Assert.EndsWith(" 1100", Strip(output, "Pulse Wave Velocity"));
        }

        [Fact]
        public void Tendencies_AverageEachFieldOverItsNonZeroValuesPerDayOldestFirst()
        {
            // No devices, so only the seeded rows feed the strips.
            var run = new HostRun();
            DateTime today = DateTime.Today;
            // Two of Anna's rows fall on yesterday: one at midnight and one a second before today.
            // Ben's row must not count.
            Seed(run, "lastuser=1\n", new[] { "Anna", "Ben" },
                (1, today.AddDays(-30).AddHours(12), 100, 60, 700),
                (1, today.AddDays(-1), 120, 0, 800), (1, today.AddSeconds(-1), 131, 80, 0),
                (2, today.AddHours(-12), 200, 150, 1200));

            // Menu 3 is History and tab 2 is Tendencies.
            string output = run.Run("menu 3\ntap 2\nshow");

            // The 31 points are one per day, oldest first. Day −30 is first, days −29 to −2 give
            // these 28 zeros, and yesterday and today follow.
            string zeros = string.Concat(Enumerable.Repeat("0 ", 28));
            // Yesterday's systolic values are 120 and 131, averaging 125.5, which is shown as 125.
            // Today has no row for Anna, so it is 0.
            Assert.Equal("100 " + zeros + "125 0", Strip(output, "Systolic blood pressure"));
            // Yesterday's diastolic 0 is skipped, leaving 80 alone.
            Assert.Equal("60 " + zeros + "80 0", Strip(output, "Diastolic blood pressure"));
            // Yesterday's PWV 0 is skipped, leaving 800.
            Assert.Equal("700 " + zeros + "800 0", Strip(output, "Pulse Wave Velocity"));
        }

        [Fact]
        public void Settings_EachSwitchAndPickerIsStoredAtOnceAndShownAfterARestart()
        {
            // The first run only sets values. The second run, after a restart, must show them.
            var run = new HostRun { Devices = "Nautilus A" };
            // The 200 packets keep data arriving, so the speed label later reads above zero.
            run.Stream(Pause(200));
            // Each pick gives an item and an index, for example item 5 index 2, which later shows
            // as Asia.
            run.Run("menu 7\ntap 3\ntap 8\ntap 10\npick 5 2\npick 12 3\npick 14 1");

            // Tap 4 connects the listed module before settings are opened. The first show comes
            // right away, the second after 1.5 s of data.
            string output = run.Run("tap 4\nmenu 7\nshow\nwait 1.5\nshow");

            // The stored switches are on and the three pickers keep their choices. The speed label
            // is still 0 just after connecting.
            Assert.Contains(" 3 switch: on\n 4 label: Region Settings\n 5 picker: Asia\n 6 label: History Settings\n 7 label: Logging on X-axis\n 8 switch: on\n"
                + " 9 label: Show/Hide example data\n10 switch: on\n11 label: Time Settings\n12 picker: day\n13 label: Graph Settings\n14 picker: Aging of BP\n15 button: Export data\n16 label: 0 kbit/s", output);
            // After the wait the speed label reads above zero.
            Assert.Matches(@"16 label: [1-9]\d* kbit/s", output);
        }

        [Fact]
        public void Export_WritesEveryUsersStoredMeasurementsAsCsv()
        {
            var run = new HostRun { Devices = "Nautilus A" };
            // Users only, no measurements.
            Seed(run, "lastuser=1\n", new[] { "Anna", "Ben" });
            // Tap 15 is Export data. The tap 8 afterwards turns logging on and is stored, so the
            // next run keeps Anna's reading.
            string empty = run.Run("menu 7\ntap 15\nwait 1\ntap 8");
            // A header-only file proves that exporting with no measurements still writes one file.
            Assert.Equal("user;time;sbp;dbp;hr\n", File.ReadAllText(Directory.GetFiles(run.External, "export_*.csv").Single()));

            // Null settings keep the stored logging switch. This adds one dated row for Ben, user
            // 2.
            Seed(run, null, new string[0], (2, new DateTime(2020, 5, 1, 8, 30, 0), 130, 85, 0));
            // The second health packet has rTime 0. The logging test shows such a reading is not
            // stored, so only the 120/80/70 reading is expected in the export.
            run.Stream(Health120, "02 7a 52 48 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00");
            string output = run.Run("tap 4\nwait 1\nmenu 7\ntap 15\nwait 1");

            // Two exports exist now. The last file name in sort order is taken as the new one.
            string csv = File.ReadAllText(Directory.GetFiles(run.External, "export_*.csv").OrderBy(f => f).Last());
            // Ben's seeded row, with hr 72 from Seed, comes before Anna's reading stored while
            // logging.
            Assert.Matches(@"^user;time;sbp;dbp;hr\nBen;2020-05-01 08:30:00;130;85;72\nAnna;\d{4}-\d\d-\d\d \d\d:\d\d:\d\d;120;80;70\n$", csv);
            // The toast pairs from both exports are checked as printed, in that order.
            Assert.Matches(@"\[toast\] Exporting data for \n\[toast\] Exported data to \n", empty + output);
        }

        [Fact]
        public void ParameterInfo_ShowsTheFourTabsWithTheirTextsAndPictures()
        {
            // Menu 8 opens the parameter page on its VT tab, and tap 4 switches to PWV.
            string output = new HostRun().Run("menu 8\nshow\ntap 4\nshow");

            Assert.Contains("== \"Parameter\" View / VT\n 1 tab: VT *\n 2 tab: SDNN\n 3 tab: AE\n 4 tab: PWV\n 5 label: Vagal Tone of Autonomic Regulation\n", output);
            Assert.Contains(" 7 image: vt1.png\n", output);
            Assert.Contains("10 image: vt2.jpg\n", output);
            Assert.Contains("== \"Parameter\" View / PWV\n 1 tab: VT\n 2 tab: SDNN\n 3 tab: AE\n 4 tab: PWV *\n", output);
            // The PWV tab shows its two pictures one after the other.
            Assert.Matches(@"image: pwv1.jpg\n *\d+ image: pwv2.png\n", output);
        }

        [Fact]
        public void About_ShowsAppAndFirmwareVersionAndTheCreditsOpenEachAddress()
        {
            var run = new HostRun { Devices = "Nautilus A" };
            // The status packet arrives after about 2 s. ProtocolTests reads the firmware version
            // little-endian from bytes 13 and 14, so 2a 01 gives 298.
            run.Stream(Pause(100).Append("03 c8 00 01 00 00 00 00 00 00 00 00 00 2a 01 00 00 00 00 00").ToArray());

            // The first about page is shown before the status packet and the second after the
            // wait. Tap 8 opens Credits. Each credit row takes four items (row, label, License,
            // Homepage), so tap 3 is the first License and tap 76 = 4 × 19 is the last row's
            // Homepage.
            string output = run.Run("tap 4\nmenu 9\nshow\nwait 3\nmenu 9\nshow\ntap 8\nshow\ntap 3\ntap 76");

            // Before any status packet, the firmware version shows 0.
            Assert.Contains(" 5 label: App Version: \n 6 label: Firmware Version: \n 7 label: 0\n 8 label: \"Credit\" View", output);
            Assert.Contains(" 6 label: Firmware Version: \n 7 label: 298\n", output);
            Assert.Contains("== \"Credit\" View\n 1 row: Acr.Support\n 2   label: Acr.Support\n 3   button: License\n 4   button: Homepage\n", output);
            // Nineteen credit rows, each with a label and both buttons.
            Assert.Equal(19, Regex.Matches(output, @"row: .*\n.*label: .*\n.*button: License\n.*button: Homepage\n").Count);
            // Each tap prints the address it opens, in tap order.
            Assert.Contains("[open] https://opensource.org/licenses/ms-pl.html\n[open] https://github.com/jamesmontemagno/SettingsPlugin\n", output);
        }
    }
}
