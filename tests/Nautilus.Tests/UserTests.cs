/*
 * Runs scripted sessions against the users page and the user form through HostRun, then checks the
 * printed views, alerts, logged BLE writes, settings.txt and export files. AddAliceAndBob is a
 * shared prefix that stores two users. Several tests run the same HostRun twice, changing Devices
 * or streamed data between runs. The last two tests call UserValidator and User.toUserData_t
 * directly, with no host.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Nautilus.Tests
{
    /// <summary>Jobs 10 to 13: the users page and the user form, driven through the host.</summary>
    public class UserTests
    {
        // On the users page the add toolbar item is 2 with no users and 6 with one; on the form
        // 2 is the name, 4 the age, 6 the height, 10 the arterial length, 18 save, 19 delete, 20 calibrate.
        const string AddAliceAndBob = "menu 4\ntap 2\ntype 2 Alice\ntap 18\nwait 0.5\ntap 6\ntype 2 Bob\ntap 18\nwait 0.5\n";

        /// <summary>
        /// Last reads from the final occurrence of the marker, so checks see the state after the
        /// last such event. If the marker is missing, LastIndexOf gives -1 and Substring throws,
        /// which fails the test.
        /// </summary>
        static string Last(string output, string marker) => output.Substring(output.LastIndexOf(marker));
        static string After(string output, string marker) => output.Substring(output.IndexOf(marker));
        /// <summary>
        /// Between cuts from the first occurrence of 'from' up to the first 'to' after it.
        /// </summary>
        static string Between(string output, string from, string to) => After(output, from).Substring(0, After(output, from).IndexOf(to));

        [Fact]
        public void ListsUsersAndSearchSelectsOnlyAStoredName()
        {
            var run = new HostRun();
            // The unknown name is searched without a wait; Bob is searched with one before the
            // final show.
            string output = run.Run(AddAliceAndBob + "show\ntype 1 Nobody\nshow\ntype 1 Bob\nwait 1\nshow");

            string list = "2 row: Alice\n 3   label: Alice\n 4   button: ic_action_edit.png\n 5   button: ic_action_delete.png\n"
                + " 6 row: Bob\n 7   label: Bob\n 8   button: ic_action_edit.png\n 9   button: ic_action_delete.png\n10 toolbar: Add user";
            Assert.Contains("== \"User\" View\n 1 search: ()\n " + list, output);
            // an unknown name leaves the page as it was and selects no one
            Assert.Contains("== \"User\" View\n 1 search: Nobody\n " + list, output);
            Assert.Contains("== \"Measurement\" View | Bob", output);
            // Selecting Bob through search is expected to store him as lastuser=2, the same value
            // a row tap stores.
            Assert.Contains("lastuser=2", File.ReadAllText(Path.Combine(run.DataHome, "Nautilus", "settings.txt")));
        }

        [Fact]
        public void SelectingARowMakesTheUserCurrentSendsThemAndIsRememberedAtTheNextStart()
        {
            var run = new HostRun { Devices = "Nautilus A" };
            // The first taps happen before any user exists and connect to the single listed
            // device. Only the output after the last "Connected" line is checked. In it, the bytes
            // 32, 29, 50, b4 and 6b are the hex forms of 50, 41, 80, 180 and 107.
            string output = run.Run("wait 1\ntap 4\nwait 1\n" + AddAliceAndBob + "tap 6\nwait 1\nshow");

            // Bob: age 50, female non-smoker without medication (41), 80 kg, 180 cm, 107 cm
            Assert.Contains("[ble] written 11 32 29 50 b4 6b 00", Last(output, "Connected"));
            Assert.Contains("== \"Measurement\" View | Bob", output);
            Assert.Contains("lastuser=2", File.ReadAllText(Path.Combine(run.DataHome, "Nautilus", "settings.txt")));

            // With no device at all, the next run still reopens on Bob, so the stored lastuser
            // alone decides the current user.
            run.Devices = "";
            Assert.Contains("== \"Measurement\" View | Bob", run.Run("wait 1\nmenu 1\nshow"));
        }

        [Fact]
        public void FormEstimatesValidatesSavesEditsAndAsksBeforeDiscarding()
        {
            var run = new HostRun();
            // In order, the script tests the defaults, a failed save, a refused back, saving Dora,
            // editing her age to 41, a discarded rename to Eve, and calibrating without a device.
            string output = run.Run("menu 4\ntap 2\nshow\ntype 10 50\ntype 6 180\ntype 2\ntype 4 0\ntap 18\nyes\nshow\n"
                + "back\nno\nshow\ntype 2 Dora\ntype 4 40\ntap 18\nwait 0.5\nshow\n"
                + "tap 4\nshow\ntype 4 41\ntap 18\nshow\ntap 4\nshow\ntype 2 Eve\nback\nyes\nshow\n"
                + "tap 4\ntap 20\nyes");

            Assert.Contains("== \"New User\" View\n 1 label: Username\n 2 entry: Username\n 3 label: Age\n 4 entry: 50\n"
                + " 5 label: Height\n 6 entry: 180\n 7 label: Weight\n 8 entry: 80\n 9 label: Arterial length\n10 entry: 107", output);
            // one alert lists every message; the form stays, with the estimate for 180 cm
            Assert.Contains("[alert] Error: Username has to be a valid number between 1 and 999.\n'age' must not be empty.\nAge has to be between 18 and 80 years.", output);
            // Arterial length 50 is typed first and height 180 after it, yet the entry shows 107,
            // so changing the height replaces the typed length with the estimate.
            Assert.Contains(" 2 entry: ()\n 3 label: Age\n 4 entry: 0\n 5 label: Height\n 6 entry: 180\n 7 label: Weight\n 8 entry: 80\n 9 label: Arterial length\n10 entry: 107", output);
            Assert.Contains("[alert] Warning: Do you want to go back without saving your settings?", output);
            Assert.Contains("== \"User\" View\n 1 search: ()\n 2 row: Dora\n", output);
            // edit: the stored values; the change is saved over the same row; a discarded one is not
            Assert.Contains("== \"Edit User\" View\n 1 label: Username\n 2 entry: Dora\n 3 label: Age\n 4 entry: 40", output);
            Assert.Contains("== \"Edit User\" View\n 1 label: Username\n 2 entry: Dora\n 3 label: Age\n 4 entry: 41", output);
            // The list after the last warning still shows only Dora, so the discarded rename to
            // Eve never reached the store.
            Assert.Contains("== \"User\" View\n 1 search: ()\n 2 row: Dora\n 3   label: Dora\n 4   button: ic_action_edit.png\n 5   button: ic_action_delete.png\n 6 toolbar: Add user", Last(output, "[alert] Warning"));
            Assert.Contains("[alert] Error: No device connected. Please connect first.", output);
            // calibrate with a module: Dora (age 41) is sent and the calibration page opens
            run.Devices = "Nautilus A";
            output = run.Run("wait 1\ntap 4\nwait 1\nmenu 4\ntap 4\ntap 20\nwait 1\nshow");
            // Age 41 is 0x29, so the age byte now matches the gender byte.
            Assert.Contains("[ble] written 11 29 29 50 b4 6b 00", output);
            Assert.Contains("== \"Calibration\" View", output);
        }

        [Fact]
        public void DeleteRemovesTheUserAndTheirMeasurementsFromListAndForm()
        {
            var run = new HostRun();
            run.Run("menu 7\ntap 8\n" + AddAliceAndBob + "tap 10\ntype 2 Carl\ntap 18\nwait 0.5\ntap 2");
            run.Devices = "Nautilus A";
            // The streamed records arrive once the module connects and Alice is current; they
            // become the two Alice rows counted in the first export.
            run.Stream("02 78 50 3c 00 e8 03 00 00 00 00 00 00 00 00 00 00 00 00 00", "02 7a 52 3d 00 d0 07 00 00 00 00 00 00 00 00 00 00 00 00 00");
            string output = run.Run("wait 1\ntap 4\nwait 1\nmenu 7\ntap 15\nwait 1\n"
                + "menu 4\ntap 13\nyes\nwait 1\ntap 5\nno\nshow\ntap 5\nyes\nwait 1\nshow\nmenu 7\ntap 15\nwait 1\nmenu 1\nshow\n"
                + "menu 4\ntap 2\nwait 1\nmenu 4\ntap 4\ntap 19\nyes\nwait 1\nshow\nmenu 1\nshow");

            // Sorting by file name gives a fixed order. The first file must hold Alice's two rows,
            // and the second, taken after her deletion, only the header.
            string[] exports = Directory.GetFiles(run.External, "export_*.csv").OrderBy(f => f).ToArray();
            Assert.Equal(2, exports.Length);
            Assert.Equal(2, File.ReadAllLines(exports[0]).Count(l => l.StartsWith("Alice;")));
            Assert.Equal(new[] { "user;time;sbp;dbp;hr" }, File.ReadAllLines(exports[1]));

            Assert.Contains("[alert] Warning: Do you wish to delete the selected user? (Alice)", output);
            // Carl was not current: the module keeps Alice's profile
            Assert.DoesNotContain("[ble] written", Between(output, "(Carl)", "(Alice)"));
            Assert.Contains(" 1 search: ()\n 2 row: Alice\n", After(output, "(Alice)"));
            // Deleting the current user sends a profile whose only nonzero field after 11 is 29,
            // the default gender byte of 41 also seen for new User().
            Assert.Contains("[ble] written 11 00 29 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00", output);
            Assert.Contains("== \"User\" View\n 1 search: ()\n 2 row: Bob\n 3   label: Bob\n 4   button: ic_action_edit.png\n 5   button: ic_action_delete.png\n 6 toolbar: Add user", output);
            Assert.Contains("== \"Measurement\" View | no user", output);
            // Deleting the current user also clears the remembered one, stored as -1.
            Assert.Contains("lastuser=-1", File.ReadAllText(Path.Combine(run.DataHome, "Nautilus", "settings.txt")));
            // from the form, Bob being current: he is deselected and the empty profile is sent
            string form = Last(output, "[alert] Warning");
            Assert.Contains("[ble] written 11 00 29 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00", form);
            Assert.Contains("== \"User\" View\n 1 search: ()\n 2 toolbar: Add user\n", form);
            Assert.Contains("== \"Measurement\" View | no user", form);
        }

        [Fact]
        public void UserValidator_KeepsEachValueWithinItsBounds()
        {
            var validator = new UserValidator();
            Assert.True(validator.Validate(new User()).IsValid);
            // These two users sit exactly on the bounds, showing the accepted ranges: age 1 to
            // 127, height 50 to 255, weight 10 to 255, arterial length 40 to 200.
            Assert.True(validator.Validate(new User { age = 127, height = 50, weight = 10, arterialLength = 40 }).IsValid);
            Assert.True(validator.Validate(new User { age = 1, height = 255, weight = 255, arterialLength = 200 }).IsValid);
            var low = validator.Validate(new User { age = -1, height = 49, weight = 9, arterialLength = 39 });
            // One step past each lower bound fails that property alone, and the errors come in
            // this order.
            Assert.Equal(new[] { "age", "height", "weight", "arterialLength" }, low.Errors.Select(e => e.PropertyName));
            var high = validator.Validate(new User { username = null, age = 128, height = 256, weight = 256, arterialLength = 201 });
            // Distinct is needed because a property may report more than one error; a null
            // username also fails.
            Assert.Equal(new[] { "username", "age", "height", "weight", "arterialLength" }, high.Errors.Select(e => e.PropertyName).Distinct());
        }

        [Fact]
        public void ToUserData_PacksSmokerAndMedicationIntoTheGenderByteAndKeepsTheLowByte()
        {
            UserData_t data = new User { sex = (int)User.sex_enum.Male, isSmoker = true, isMedicated = true, height = 300, offsetSys = -5 }.toUserData_t();
            Assert.Equal(2 + 12 + 48, data.gender);
            // Height 300 keeps only its low byte: 300 − 256 = 44. The signed systolic offset
            // passes through unchanged.
            Assert.Equal(44, data.height);
            Assert.Equal(-5, data.offSys);
            Assert.Equal(1 + 8 + 32, new User().toUserData_t().gender);
        }
    }
}
