/*
 * Drives the app through HostRun with scripted commands, then checks its printed views and the
 * SQLite user file under DataHome. The first test runs twice on the same HostRun. The first run
 * creates Anna. Two measurements are then written straight into the database. The second run must
 * open on Anna's Measurement view and list only the Nautilus device.
 */
using System;
using System.IO;
using SQLite;
using Xunit;

namespace Nautilus.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartReloadsLastUserWithMeasurementsThenListsNautilusDevices()
        {
            var run = new HostRun { Devices = "Nautilus A;Other C" };
            run.Run("menu 4\ntap 2\ntype 2 Anna\ntap 18\nshow\ntap 2");
            using (var db = new SQLiteConnection(Path.Combine(run.DataHome, "Nautilus", "UserSQLite.db3")))
            {
                int id = db.Table<User>().Where(u => u.username == "Anna").First().ID;
                // Two rows, with SBP 120 and 125, are what the History view later reports as 2
                // points each for SBP and DBP.
                foreach (int sbp in new[] { 120, 125 })
                    db.Insert(new Measurement(id, new HealthParams_t { sbp = (byte)sbp, dbp = 80, hr = 60 }, DateTime.Now.AddSeconds(-5)));
            }

            string output = run.Run("show\nback\nshow\nmenu\nmenu 3\nshow");

            // Cutting the output at the device list header keeps the label checks to that section,
            // so "Other C" appearing elsewhere would not matter.
            string devices = output.Substring(output.IndexOf("== Available Devices"));
            Assert.Contains("label: Nautilus A", devices);
            Assert.DoesNotContain("Other C", devices);
            Assert.Contains("== \"Measurement\" View | Anna", output);
            Assert.Contains(" 9 \"About\" View", output);
            Assert.Contains("== \"History\" View | Anna", output);
            Assert.Matches(@"SBP 2 points, DBP 2 points", output);
        }

        [Fact]
        public void MenuEntryPutsItsPageOnScreen()
        {
            string output = new HostRun().Run("menu 7\nshow\nmenu 8\nshow");

            Assert.Contains("== \"Settings\" View", output);
            Assert.Contains("button: Export data", output);
            Assert.Contains("tab: VT *", output);
        }
    }
}
