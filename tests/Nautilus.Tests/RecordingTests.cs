/*
 * Runs the host's recording page against streamed packets and checks the EDF and FIF files it
 * writes, the manual-step medians, the live view and which readings logging stores. Stream builds
 * a start confirmation followed by ECG/pulse packets numbered from 1000, and inserts extra packets
 * after chosen indices. Every sample is computed by Sample, so file contents can be predicted from
 * packet indices. FifRecords walks the FIF records after the header. Most tests use a first run to
 * add the user and a second run to record.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Nautilus.Tests
{
    /// <summary>Jobs 14–17 (recording, manual steps, live view, logging) driven through the host.</summary>
    public class RecordingTests
    {
        // Adds Anna (male) on the users page and selects her; the next start reloads her.
        const string NewUser = "menu 4\ntap 2\ntype 2 Anna\npick 12 1\ntap 18\ntap 2\n";
        // At a start without a stored device: connect the module, then open the recording page.
        const string Connect = "tap 4\nwait 1\nmenu 2\n";

        /// <summary>
        /// Cycles through 0–999: index 1000, k = 2 gives 4002 % 1000 = 2.
        /// </summary>
        static int Sample(int index, int k) => (index * 4 + k) % 1000;

        /// <summary>
        /// Type 1 with a three-byte index, then four ECG values (6000 + s) and four pulse values
        /// (5500 + 2s), each 16-bit little-endian.
        /// </summary>
        static string EcgPulse(int index)
        {
            var bytes = new List<int> { 1, index, index >> 8, index >> 16 };
            for (int k = 0; k < 4; k++)
                bytes.AddRange(new[] { 6000 + Sample(index, k), (6000 + Sample(index, k)) >> 8 });
            for (int k = 0; k < 4; k++)
                bytes.AddRange(new[] { 5500 + 2 * Sample(index, k), (5500 + 2 * Sample(index, k)) >> 8 });
            return HostRun.Packet(bytes.ToArray());
        }

        /// <summary>
        /// rTime fills four little-endian bytes. The remaining fields are fixed.
        /// </summary>
        static string Health(int sbp, int dbp, int hr, int rTime) =>
            HostRun.Packet(2, sbp, dbp, hr, 30, rTime, rTime >> 8, rTime >> 16, rTime >> 24, 100, 0, 50, 0, 80, 0, 70, 0, 0, 0, 0);

        /// <summary>Start confirmed, then ECG/pulse packets 1000, 1001, … each followed by what `after` gives for it.</summary>
        static string[] Stream(int count, Func<int, IEnumerable<string>> after)
        {
            // The start confirmation comes first.
            var lines = new List<string> { HostRun.Packet(0x10, 1) };
            for (int index = 1000; index < 1000 + count; index++)
            {
                lines.Add(EcgPulse(index));
                lines.AddRange(after(index));
            }
            return lines.ToArray();
        }

        /// <summary>
        /// Splits the output at each line beginning with "== " and drops the text before the first
        /// one.
        /// </summary>
        static string[] Shows(string output) => Regex.Split(output, "^== ", RegexOptions.Multiline).Skip(1).ToArray();

        /// <summary>
        /// Header fields are fixed-width ASCII padded with spaces, so trimming gives the value.
        /// </summary>
        static string Ascii(byte[] file, int at, int length) => Encoding.ASCII.GetString(file, at, length).Trim();

        /// <summary>The FIF records after the header: control byte, first 4-byte value, then the next two bytes.</summary>
        static List<int[]> FifRecords(byte[] fif)
        {
            // Payload length per control byte. Any other control byte throws, which would fail the
            // test.
            var sizes = new Dictionary<int, int> { [0x80] = 8, [0x81] = 16, [0x82] = 5, [0x83] = 6, [0x84] = 6 };
            var records = new List<int[]>();
            // Records start after the header, 256 + signals × 128 bytes (512 for two signals).
            // Each record advances by one control byte plus its payload.
            for (int at = 256 + int.Parse(Ascii(fif, 252, 4)) * 128; at < fif.Length; at += 1 + sizes[fif[at]])
                records.Add(new[] { fif[at], BitConverter.ToInt32(fif, at + 1), fif[at + 5], fif[at + 6] });
            return records;
        }

        /// <summary>
        /// Exactly one recording with this extension must exist.
        /// </summary>
        static string Recording(HostRun run, string extension) => Directory.GetFiles(Path.Combine(run.External, "edf"), "*" + extension).Single();

        [Fact]
        public void RecordWritesEdfAndFifOfTheStreamedPackets()
        {
            // Health parameters every 25 packets, for the beat 30 packets earlier: some arrive
            // while recording with an rTime from before the start.
            var run = new HostRun { Devices = "Nautilus A" }.Stream(Stream(250, i => i % 25 == 24 ? new[] { Health(100 + i % 1000 / 25, 70, 60, (i - 30) * 20) } : new string[0]));

            // Starting a recording without a user must only warn and create no edf folder. NewUser
            // is then added for the next run.
            string noUser = run.Run("menu 2\ntap 3\nyes\nshow\n" + NewUser);
            Assert.Contains("[alert] Warning: Please choose user (OK)", noUser);
            Assert.Contains("button: start rec\n", Shows(noUser)[0]);
            Assert.False(Directory.Exists(Path.Combine(run.External, "edf")));

            // Tap 3 starts recording. After 6 s, the first tap 4 (stop) is refused with "no" and
            // the second is confirmed.
            string output = run.Run(Connect + "tap 3\nshow\nwait 6\ntap 4\nno\nshow\ntap 4\nyes\nwait 1\nshow\n");
            string[] shows = Shows(output);
            Assert.Contains("[toast] Start recording", output);
            Assert.Contains("button: start rec (disabled)\n", shows[0]);
            Assert.Contains("button: stop rec\n", shows[0]);
            Assert.Contains("button: Start\n", shows[0]);
            Assert.Contains("button: stop rec\n", shows[1]);
            Assert.Contains("button: stop rec (disabled)\n", shows[2]);

            string edfPath = Recording(run, ".edf");
            string stem = Path.GetFileNameWithoutExtension(edfPath);
            // The file name is the user name and the start time.
            Assert.Matches(@"^Anna_\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d$", stem);
            DateTime start = DateTime.ParseExact(stem.Substring(5), "yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
            byte[] edf = File.ReadAllBytes(edfPath);
            // Anna was picked as male, and that shows in the patient field.
            Assert.StartsWith("X M X Anna ", Ascii(edf, 8, 80) + " ");
            // The EDF start date and time match the time in the file name.
            Assert.Equal(start.ToString("dd.MM.yyHH.mm.ss", CultureInfo.InvariantCulture), Ascii(edf, 168, 16));
            // EDF header size: 256 + 2 signals × 256 = 768.
            Assert.Equal("768", Ascii(edf, 184, 8));
            Assert.Equal("2", Ascii(edf, 252, 4));
            // 200 samples per record for both signals, so each record is 2 × 200 × 2 = 800 bytes.
            Assert.Equal("200", Ascii(edf, 688, 8));
            Assert.Equal("200", Ascii(edf, 696, 8));
            int records = int.Parse(Ascii(edf, 236, 8));
            // The file holds whole records only.
            Assert.Equal(768 + records * 800, edf.Length);
            // The first recorded packet, from its first ECG sample; the stream ends at packet 1249.
            int first = 1000 + (BitConverter.ToUInt16(edf, 768 + 400) - 6000) / 4;
            // Four samples per packet up to the stream's end. Integer division below means a
            // partly filled last record is not written.
            int samples = (1250 - first) * 4;
            Assert.Equal(samples / 200, records);
            for (int n = 0; n < records * 200; n++)
            {
                // Sample n lies in record n / 200 at position n % 200.
                int at = 768 + n / 200 * 800 + n % 200 * 2;
                Assert.Equal(5500 + 2 * Sample(first + n / 4, n % 4), BitConverter.ToUInt16(edf, at));
                Assert.Equal(6000 + Sample(first + n / 4, n % 4), BitConverter.ToUInt16(edf, at + 400));
            }

            byte[] fif = File.ReadAllBytes(Path.ChangeExtension(edfPath, ".fif"));
            int signals = int.Parse(Ascii(fif, 252, 4));
            // The FIF header is 256 + signals × 128 bytes.
            Assert.Equal((256 + signals * 128).ToString(), Ascii(fif, 184, 8));
            Assert.StartsWith("X M X Anna ", Ascii(fif, 8, 80) + " ");
            List<int[]> fifRecords = FifRecords(fif);
            // A health packet after index i carries rTime (i − 30) × 20 ms. It is kept when that
            // beat is not before first − 1, and is stored relative to it. For example, i = 1049
            // gives sbp 100 + 49 / 25 = 101.
            var expected = Enumerable.Range(first, 1250 - first).Where(i => i % 25 == 24 && i - 30 >= first - 1)
                .Select(i => $"{(i - 30 - (first - 1)) * 20} {100 + i % 1000 / 25}");
            Assert.Equal(expected, fifRecords.Where(r => r[0] == 0x81).Select(r => $"{r[1]} {r[2]}"));
            // The first control record is at 0 ms and the last at packets × 20 ms.
            Assert.Equal(new[] { 0x80, 0 }, fifRecords.First().Take(2));
            Assert.Equal(new[] { 0x80, samples / 4 * 20 }, fifRecords.Last().Take(2));
        }

        [Fact]
        public void StepsShowAndRecordTheMedianOfTheLast20Seconds()
        {
            // Burst A: one old reading outside the 20 s window, two with a 0 to skip, three valid
            // (odd count); burst B adds three more (even count, the middle pair averaged).
            var burstA = new[] { Health(99, 99, 60, 1000), Health(140, 90, 60, 23510), Health(0, 60, 60, 23520), Health(120, 70, 60, 23530), Health(100, 0, 60, 23540), Health(131, 81, 60, 23550) };
            var burstB = new[] { Health(150, 100, 60, 27010), Health(110, 60, 60, 27020), Health(160, 120, 60, 27030) };
            // Burst A follows packet 1175 and burst B packet 1350. A run without streaming first
            // adds Anna.
            var run = new HostRun { Devices = "Nautilus A" }.Stream(Stream(450, i => i == 1175 ? burstA : i == 1350 ? burstB : new string[0]));
            run.Run(NewUser);

            // Recording starts, then two steps are made with tap 10 and tap 11 about 4 s apart.
            // Recording then stops with confirmation.
            string output = run.Run(Connect + "tap 3\ntap 10\nwait 4\ntap 11\nshow\ntap 10\nwait 4\ntap 11\nwait 2\nshow\ntap 4\nyes\nwait 1\n");
            string[] shows = Shows(output);
            Assert.Contains("label: 131 / 81\n", shows[0]);
            // The step shows two times, one above the other.
            Assert.Matches(@"label: \d\d:\d\d:\d\d\n *\d+ label: \d\d:\d\d:\d\d\n", shows[0]);
            Assert.Contains("label: 135 / 85\n", shows[1]);
            Match countdown = Regex.Match(shows[1], @"slider: (\d+)\n *\d+ label: (\d+) s\n");
            Assert.InRange(int.Parse(countdown.Groups[1].Value), 1, 4);
            // Slider value plus the seconds label must sum to 90, and the slider must be between 1
            // and 4.
            Assert.Equal(90, int.Parse(countdown.Groups[1].Value) + int.Parse(countdown.Groups[2].Value));

            List<int[]> records = FifRecords(File.ReadAllBytes(Recording(run, ".fif")));
            int[][] events = records.Where(r => r[0] == 0x82).ToArray();
            int[][] calculated = records.Where(r => r[0] == 0x83).ToArray();
            // Step events alternate 'a' and 'b'.
            Assert.Equal("abab", new string(events.Select(e => (char)e[2]).ToArray()));
            // The 4 s wait between the step taps, allowing 1 s either side.
            Assert.InRange(events[1][1] - events[0][1], 3000, 5000);
            Assert.Equal(new[] { "131 81", "135 85" }, calculated.Select(c => $"{c[2]} {c[3]}"));
            // Each median record follows its 'b' event within 20 ms.
            Assert.InRange(calculated[0][1] - events[1][1], 0, 20);
            Assert.InRange(calculated[1][1] - events[3][1], 0, 20);
        }

        [Fact]
        public void LiveViewShowsHeartRateBpValidityAndSignals()
        {
            // 120/80/72 every 25 packets from 1050 to 1200, then 0/80/250 at 1260, then 118/78/66
            // every 25 packets from 1400.
            var run = new HostRun { Devices = "Nautilus A" }.Stream(Stream(700, i =>
                i % 25 == 0 && i >= 1050 && i <= 1200 ? new[] { Health(120, 80, 72, i * 20) } : i == 1260 ? new[] { Health(0, 80, 250, i * 20) }
                : i % 25 == 0 && i >= 1400 ? new[] { Health(118, 78, 66, i * 20) } : new string[0]));
            // Before a user is chosen, the page has no user.
            Assert.StartsWith("\"Recording\" View | no user\n", Shows(run.Run("menu 2\nshow\n" + NewUser))[0]);

            string png = Path.Combine(run.DataHome, "canvas");
            // then to the calibration page and back: the live view goes on
            string output = run.Run(Connect + $"wait 1.5\nshow\nsave 1 {png}1.png\nsave 2 {png}2.png\nwait 3\nshow\nsave 1 {png}3.png\nsave 2 {png}4.png\n"
                + $"tap 16\nwait 0.5\nback\nwait 3\nshow\nsave 1 {png}5.png\nwait 0.5\nsave 1 {png}6.png\n");
            string[] shows = Shows(output);
            Assert.StartsWith("\"Recording\" View | Anna\n", shows[0]);
            Assert.Matches(@"label: SBP - PP \(mmHg\) is valid.\n *\d+ label: 72\n", shows[0]);
            // SBP 0 makes the reading invalid, and HR stays 72 instead of 250.
            Assert.Matches(@"label: SBP \(mmHg\) is invalid.\n *\d+ label: 72\n", shows[1]);
            Assert.NotEqual(File.ReadAllBytes(png + "1.png"), File.ReadAllBytes(png + "3.png"));
            Assert.NotEqual(File.ReadAllBytes(png + "2.png"), File.ReadAllBytes(png + "4.png"));
            Assert.StartsWith("\"Recording\" View | Anna\n", shows[2]);
            Assert.Matches(@"label: HR\n(.*\n)*? *\d+ label: 66\n", shows[2]);
            Assert.NotEqual(File.ReadAllBytes(png + "5.png"), File.ReadAllBytes(png + "6.png"));
        }

        [Fact]
        public void LoggingStoresMeasurementsOnlyWhileOn()
        {
            // Readings at 1–3 s (one without rTime) while logging is on, at 7–8 s after it is off.
            var readings = new Dictionary<int, string> { [1050] = Health(101, 71, 61, 21000), [1100] = Health(102, 72, 62, 22000), [1150] = Health(103, 73, 63, 23000), [1160] = Health(109, 79, 69, 0), [1350] = Health(104, 74, 64, 27000), [1400] = Health(105, 75, 65, 28000) };
            // Adds the readings at their packet indices to the stream.
            var run = new HostRun { Devices = "Nautilus A" }.Stream(Stream(450, i => readings.TryGetValue(i, out string r) ? new[] { r } : new string[0]));
            // The first run adds Anna and turns logging on with settings tap 8.
            run.Run(NewUser + "menu 7\ntap 8\n");

            // Logging is switched off after 4.5 s. The live plot still shows all five readings
            // with rTime, but not the one at 1160.
            string live = run.Run("tap 4\nmenu 7\nwait 4.5\ntap 8\nwait 5\nmenu 3\nshow\n");
            Assert.Contains("plot: Blood Pressure [SBP 5 points, DBP 5 points]", live);

            // No module on restart, so History shows only what was stored.
            run.Devices = "";
            string restarted = run.Run("menu 7\ntap 15\nwait 1\nmenu 3\nshow\n");
            // Only the three readings taken while logging was on were stored.
            Assert.Contains("plot: Blood Pressure [SBP 3 points, DBP 3 points]", restarted);
            string[] rows = File.ReadAllLines(Directory.GetFiles(run.External, "export_*.csv").Single()).Skip(1).ToArray();
            // Compares sbp, dbp and hr, the columns after user and time.
            Assert.Equal(new[] { "101;71;61", "102;72;62", "103;73;63" }, rows.Select(r => string.Join(";", r.Split(';').Skip(2))));
            Assert.All(rows, r => Assert.StartsWith("Anna;", r));
        }
    }
}
