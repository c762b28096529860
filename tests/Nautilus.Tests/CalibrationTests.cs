using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Nautilus.Tests
{
    /// <summary>Jobs 18 to 20: the calibration pages, driven through the host.</summary>
    public class CalibrationTests
    {
        // Connect on the devices page (shown at start), then menu 4 (users) → add → name → save → select.
        const string ConnectThenUser = "tap 4\nmenu 4\ntap 2\ntype 2 Anna\ntap 18\nwait 0.5\ntap 2\nwait 0.5\n";
        // From the calibration page: single point (button 4) with the median present, cuff 120/80.
        const string SinglePoint = "tap 4\ntap 12\ntap 12\nwait 2\ntap 12\ntype 9 120\ntype 11 80\ntap 12\nwait 0.5\n";
        // User data as sent: age 50, gender 41, weight 80, height 180, arterial length 107, then offsets and gains.
        const string Anna = "[ble] written 11 32 29 50 b4 6b ";
        const string Neutral = Anna + "00 00 00 00 00 00 80 3f 00 00 80 3f";
        const string SinglePointSent = Anna + "08 00 04 00 00 00 80 3f 00 00 80 3f";

        // ECG/pulse packets (one every 20 ms), numbered on from `first`; they only let time pass.
        static IEnumerable<string> Ecg(int first, int count) => Enumerable.Range(first, count).Select(i => HostRun.Packet(1, i, i >> 8, i >> 16));

        // Five health-parameter packets, their rTime a second apart from t ms.
        static IEnumerable<string> Health(int sbp, int dbp, int t) =>
            Enumerable.Range(0, 5).Select(i => t + 1000 * i).Select(r => HostRun.Packet(2, sbp, dbp, 70, 50, r, r >> 8, r >> 16));

        static int Count(string output, string text) => Regex.Matches(output, Regex.Escape(text)).Count;

        // The recording's FIF file: its event codes, then its calculated values [sbp/dbp].
        static string Fif(HostRun run)
        {
            byte[] d = File.ReadAllBytes(Directory.GetFiles(Path.Combine(run.External, "edf"), "*.fif").Single());
            var sizes = new Dictionary<int, int> { [128] = 8, [129] = 16, [130] = 5, [131] = 6, [132] = 6 };
            var s = new StringBuilder();
            for (int p = 256 + 128 * int.Parse(Encoding.ASCII.GetString(d, 252, 4)); p < d.Length; p += 1 + sizes[d[p]])
                if (d[p] == 130)
                    s.Append((char)d[p + 5]);
                else if (d[p] == 131)
                    s.Append($"[{d[p + 5]}/{d[p + 6]}]");
            return s.ToString();
        }

        [Fact]
        public void CalibrationPageShowsUserAndStateAndChecksModuleUserAndSinglePoint()
        {
            var run = new HostRun { Devices = "Nautilus A" };
            // Not connected; then a restart, where the devices page comes up again, to connect.
            string output = run.Run("menu 6\nshow\ntap 4\nyes") +
                run.Run("tap 4\nmenu 6\ntap 4\nyes\ntap 5\nyes\nmenu 4\ntap 2\ntype 2 Anna\ntap 18\nwait 0.5\ntap 2\nwait 0.5\nmenu 6\nshow\ntap 5\nyes");

            Assert.Contains("label: Current user:no user\n 3 label: Not calibrated", output);
            Assert.Contains("[alert] Warning: No device connected. Please connect first.", output);
            Assert.Equal(2, Count(output, "[alert] Warning: Please choose user"));
            Assert.Contains("label: Current user:Anna\n 3 label: Not calibrated", output);
            Assert.Contains("[alert] Warning: Please perform a single point calibration", output);
        }

        [Fact]
        public void SinglePointRejectsABadReadingThenCalibratesStoresAndSends()
        {
            var run = new HostRun { Devices = "Nautilus A" };
            run.Stream(Ecg(0, 200).Concat(Health(112, 76, 1000)).Concat(Ecg(200, 5)).ToArray());
            // Recording page → start rec → toolbar calibrate (starts a step) → single point;
            // the health parameters come 4 s after connecting, after the recording started.
            string output = run.Run(ConnectThenUser +
                "menu 2\ntap 3\ntap 16\ntap 4\ntap 12\nshow\ntap 12\nwait 5\ntap 12\nshow\ntype 9 300\ntype 11 80\ntap 12\nyes\n" +
                "type 9 120\ntap 12\nwait 0.5\nshow\nback\ntap 4\nyes\nwait 1");

            Assert.Contains("entry: (mmHg) (disabled)", output);
            Assert.Contains(" 9 entry: (mmHg)\n10 label: DBP\n11 entry: (mmHg)\n12 button: next", output);
            Assert.Contains("[alert] Error: Measured BP: 112 / 76\n\nEntered BP: 300 / 80\nSystolic blood pressure has to be between", output);
            int neutral = output.IndexOf(Neutral), zeroed = output.LastIndexOf(Anna + "00 00 00 00 00 00 00 00 00 00 00 00");
            Assert.True(neutral > 0 && zeroed > neutral);
            Assert.True(output.IndexOf(SinglePointSent) > zeroed);
            Assert.Contains("== \"Calibration\" View\n 1 label: Calibration Info\n 2 label: Current user:Anna\n 3 label: Calibrated on " + DateTime.Now.ToString("d"), output);
            Assert.Equal("acdb[112/76]", Fif(run));

            // A restart (and the user's page) show the stored calibration; two point still needs a single point in this run.
            output = run.Run("wait 1\nmenu 6\nshow\ntap 5\nyes\nmenu 4\ntap 4\nshow");
            Assert.Contains(SinglePointSent, output);
            Assert.Equal(2, Count(output, "label: Calibrated on " + DateTime.Now.ToString("d")));
            Assert.Contains("[alert] Warning: Please perform a single point calibration", output);
        }

        [Fact]
        public void TwoPointKeepsAFailingPressureAndComputesTheOther()
        {
            var run = new HostRun { Devices = "Nautilus A" };
            // Medians: 112/76 at once, 60/40 (fails BPValidator) after 10 s, 140/96 after 20 s.
            run.Stream(Ecg(0, 5).Concat(Health(112, 76, 1000)).Concat(Ecg(5, 500)).Concat(Health(60, 40, 30000))
                .Concat(Ecg(505, 500)).Concat(Health(140, 96, 60000)).Concat(Ecg(1005, 5)).ToArray());
            string output = run.Run(ConnectThenUser + "menu 6\n" + SinglePoint +
                "menu 2\ntap 3\ntap 16\ntap 5\ntap 12\ntap 12\nwait 7\ntap 12\ntype 9 150\ntype 11 90\ntap 12\nwait 0.5\n" +
                "tap 5\ntap 12\ntap 12\nwait 7\ntap 12\ntype 9 180\ntype 11 90\ntap 12\nwait 0.5\nback\ntap 4\nyes\nwait 1");

            Assert.Contains(SinglePointSent, output);
            // SBP: gain (180 − 120) / (140 − 8 − 112) = 3 fails, keeps offset 8, gain 1;
            // DBP: gain (90 − 80) / (96 − 4 − 76) = 0.625, offset 90 − 60 = 30.
            Assert.Contains(Anna + "08 00 1e 00 00 00 80 3f 00 00 20 3f", output);
            Assert.Equal(2, Count(output.Substring(output.IndexOf(SinglePointSent)), "[ble] written 11"));
            Assert.Equal(2, Count(output, "[toast] Calibration invalid"));
            Assert.Equal("aefghbefg[60/40][140/96]", Fif(run));
            Assert.Contains(Anna + "08 00 1e 00 00 00 80 3f 00 00 20 3f", run.Run("wait 1"));
        }

        [Fact]
        public void TwoPointChecksDifferencesSignsAndDiastolicNegativeGain()
        {
            var run = new HostRun { Devices = "Nautilus A" };
            run.Stream(Ecg(0, 5).Concat(Health(112, 76, 1000)).Concat(Ecg(5, 300)).Concat(Health(140, 96, 30000)).Concat(Ecg(305, 5)).ToArray());
            // After 120/80 on 112/76 (offsets 8/4) the median 140/96 gives differences 20 (SBP) and 16 (DBP).
            // 129/40: SBP differs by 9 from 120, DBP gain −40/16 = −2.5 is out; neither changes.
            // 100/60: SBP's differences have opposite signs; DBP gain −20/16 = −1.25 is in, offset 60 + 120.
            // Text and an empty entry read as 0: both invalid, nothing changes.
            string output = run.Run(ConnectThenUser + "menu 6\n" + SinglePoint +
                "tap 5\ntap 12\ntap 12\nwait 5\ntap 12\ntype 9 129\ntype 11 40\ntap 12\nwait 0.5\n" +
                "tap 5\ntap 12\ntap 12\ntap 12\ntype 9 100\ntype 11 60\ntap 12\nwait 0.5\n" +
                "tap 5\ntap 12\ntap 12\ntap 12\ntype 9 abc\ntype 11\ntap 12\nwait 0.5\nshow");

            Assert.Equal(3, Count(output, "[toast] Calibration invalid"));
            Assert.DoesNotContain("[exception]", output);
            Assert.Contains("== \"Calibration\" View", output.Substring(output.LastIndexOf("[toast]")));
            Assert.Equal(2, Count(output.Substring(output.IndexOf(SinglePointSent)), "[ble] written 11"));
            Assert.Contains(Anna + "08 00 b4 00 00 00 80 3f 00 00 a0 bf", output);
        }

        [Fact]
        public void CalibValidatorNamesTheDifferenceThatFails()
        {
            var bp = new BloodPressure(120, 80);
            // systolic: dx and dy of opposite signs; diastolic: a negative gain passes, a dx under 10 does not
            var systolic = new CalibValidator(EnumBloodPressure.systolic).Validate(new CalibrationStruct(bp, 1.2f, 20, -24));
            var diastolic = new CalibValidator(EnumBloodPressure.diastolic).Validate(new CalibrationStruct(bp, -1.2f, 5, -24));

            Assert.Equal(new[] { "dx" }, systolic.Errors.Select(e => e.PropertyName));
            Assert.Equal(new[] { "dx" }, diastolic.Errors.Select(e => e.PropertyName));
        }
    }
}
