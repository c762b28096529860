/*
 * Exercises the module link through the host: device discovery, the start, stop and user-data
 * packets written on connect and disconnect, reconnecting to the stored device at start, live
 * data, the measurement page's values and the painted signals. The helpers build 20-byte packet
 * lines for HostRun.Stream: Hp for health parameters, Ecg for sample packets, and Pause for
 * repeated status packets. Labels reads three labels from a page's last dump. Tests that call Run
 * twice rely on the host storing user and device between starts.
 */
using System;
using System.IO;
using SkiaSharp;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Nautilus.Tests
{
    public class ModuleLinkTests
    {
        /// <summary>
        /// Only names starting with Nautilus are expected on the device page, so Other C must never
        /// be listed.
        /// </summary>
        const string Devices = "Nautilus A;Nautilus B;Other C";
        const string AddUser = "menu 4\ntap 2\ntap 18\ntap 2\n";   // default user, saved and selected
        /// <summary>
        /// Menu 5 is the device page, where item 7 is the second row's connect button (rows at 2
        /// and 5, each followed by a label and a button).
        /// </summary>
        const string ConnectB = "menu 5\ntap 7\n";

        /// <summary>
        /// Little-endian, low byte first: 1000 gives [232, 3]. HostRun.Packet masks each value to a
        /// byte.
        /// </summary>
        static int[] U16(int v) => new[] { v & 0xFF, v >> 8 };

        /// <summary>
        /// Type 2, then sbp, dbp, hr and a fixed 50. rTime follows as four bytes (its low 16 bits,
        /// then zeros), then VT, SDNN, AE and PWV as 16-bit values, which is the layout
        /// ProtocolTests decodes. That is 17 bytes, padded to 20.
        /// </summary>
        static string Hp(int sbp, int dbp, int hr, int vt, int sdnn = 50, int ae = 1000, int pwv = 800, int rTime = 1000) =>
            HostRun.Packet(new[] { 2, sbp, dbp, hr, 50 }.Concat(U16(rTime)).Concat(U16(0)).Concat(U16(vt)).Concat(U16(sdnn)).Concat(U16(ae)).Concat(U16(pwv)).ToArray());

        // index i: four ECG samples around 6209 (the painter's zero line), four pulse samples around 6000
        static string Ecg(int i) => HostRun.Packet(new[] { 1, i & 0xFF, i >> 8, 0 }
            .Concat(Enumerable.Range(4 * i, 4).SelectMany(n => U16(6209 + (int)(150 * Math.Sin(n / 16.0)))))
            .Concat(Enumerable.Range(4 * i, 4).SelectMany(n => U16(6000 + (int)(450 * Math.Sin(n / 32.0))))).ToArray());

        // A repeated line is dropped by the app, so repeats of one status packet let time pass.
        static string[] Pause(int packets) => Enumerable.Repeat(HostRun.Packet(3), packets).ToArray();

        /// <summary>
        /// Finds the last dump of the page, skips its header and items 1–5, and returns the text of
        /// items 6–8. Substring(10) drops the item number and the "label: " prefix, as in " 7
        /// label: ".
        /// </summary>
        static string[] Labels(string output, string page) =>
            output.Substring(output.LastIndexOf("== " + page)).Split('\n').Skip(6).Take(3).Select(l => l.Substring(10).Trim()).ToArray();

        [Fact]
        public void DevicesPageListsEachNautilusOnceAndRefreshRescans()
        {
            // There are three dumps: at start, after tap 8 (refresh), and after reopening the
            // page.
            string output = new HostRun { Devices = Devices }.Run("show\ntap 8\nshow\nmenu 5\nshow");

            Assert.Equal(3, Regex.Matches(output, "== Available Devices").Count);
            // Every dump lists A before B, then the refresh toolbar.
            Assert.Equal(3, Regex.Matches(output, @"row: Nautilus A\n.*label: Nautilus A\n.*button: connect\n.*row: Nautilus B\n.*label: Nautilus B\n.*button: connect\n.*toolbar: refresh").Count);
            Assert.DoesNotContain("Other C", output);
        }

        [Fact]
        public void ConnectSendsStartAndUserDataAndRemembersTheDevice()
        {
            var run = new HostRun { Devices = Devices };
            // The user's name and age are typed and one switch is set. Tap 18 saves and tap 2
            // selects before connecting to B.
            string output = run.Run("menu 4\ntap 2\ntype 2 Anna\ntype 4 42\ntap 14\ntap 18\ntap 2\n" + ConnectB + "wait 0.5\nshow");

            // age 42, gender 1 (female) + 12 (smoker) + 32 (not medicated), weight 80, height 180, arterial length 107, offsets and gains 0
            Assert.Matches(@"\[ble\] written 10 01( 00){18}\n(.*\n)*\[ble\] written 11 2a 2d 50 b4 6b( 00){14}\n", output);
            // After connecting, the measurement page opens for the selected user.
            Assert.Contains("[success] Connected to Nautilus B!", output);
            Assert.Contains("== \"Measurement\" View | Anna", output);
            // The stored device id is expected to be a Guid made from the MD5 hash of the device
            // name. MD5 gives exactly 16 bytes.
            Guid b = new Guid(MD5.HashData(Encoding.UTF8.GetBytes("Nautilus B")));
            Assert.Contains("lastguid=" + b, File.ReadAllText(Path.Combine(run.DataHome, "Nautilus", "settings.txt")));
        }

        [Fact]
        public void DisconnectSendsStopDropsTheLinkAndRescans()
        {
            // On a fresh start tap 7 connects B. On the device page, tap 4 is the step that must
            // disconnect it.
            string output = new HostRun { Devices = Devices }.Run("tap 7\nmenu 5\nshow\ntap 4\nwait 0.5\nshow");

            Assert.Matches(@"row: Nautilus B\n.*label: Nautilus B\n.*button: disconnect\n", output);
            // The stop packet is written before the disconnect toast.
            Assert.Matches(@"\[ble\] written 10 00( 00){18}\n\[toast\] Disconnected from Nautilus B!", output);
            // After the disconnect, both devices are offered for connecting again, which shows the
            // rescan.
            Assert.Matches(@"row: Nautilus A\n.*\n.*button: connect\n.*row: Nautilus B\n.*\n.*button: connect\n", output.Substring(output.IndexOf("Disconnected from")));
        }

        [Fact]
        public void StartReconnectsToTheLastDeviceOrSaysItIsNotFound()
        {
            var run = new HostRun { Devices = Devices };
            // The first run stores the default user and device B.
            run.Run(AddUser + ConnectB);

            // No commands connect here: the start itself reconnects.
            string output = run.Run("wait 0.5\nshow");
            Assert.Contains("[progress] Connecting, last device", output);
            // The user packet carries the default user's values: 50, 41, 80, 180, 107, as in
            // ProtocolTests' setUserData.
            Assert.Matches(@"\[ble\] written 10 01( 00){18}\n\[ble\] written 11 32 29 50 b4 6b( 00){14}\n\[success\] Connected to Nautilus B!", output);
            Assert.Contains("== \"Measurement\" View | Username", output);
            Assert.DoesNotContain("Available Devices", output);

            // The stored device B is no longer visible, so the start must fail without writing and
            // fall back to the device list.
            run.Devices = "Nautilus A";
            output = run.Run("wait 0.5\nshow");
            Assert.Contains("[error] Could not find any Nautilus device.", output);
            Assert.DoesNotContain("[ble] written", output);
            Assert.Matches(@"== Available Devices\n.*\n.*row: Nautilus A\n", output);
        }

        [Fact]
        public void LiveDataGivesFirmwareSpeedAndMeasurementsUntilTheLinkIsLost()
        {
            var run = new HostRun { Devices = Devices };
            // The packet is sent twice. The host drops the identical repeat, so the plot gains
            // only two points.
            string hp2 = Hp(125, 82, 71, 100, rTime: 2000);
            // Start confirmation, a status packet with firmware 263 in bytes 13–14, health packets
            // and 151 sample packets, then "lost" to end the link.
            run.Stream(new[] { HostRun.Packet(0x10, 1), HostRun.Packet(new[] { 3, 200, 0, 4, 0, 0, 0, 90, 0, 0, 0, 0, 60 }.Concat(U16(263)).ToArray()), Hp(120, 80, 70, 100), Ecg(0), hp2, hp2 }
                .Concat(Enumerable.Range(1, 150).Select(Ecg)).Append("lost").ToArray());

            // Settings shows the speed, About shows the firmware version, and History shows the
            // plot.
            string output = run.Run(AddUser + ConnectB + "menu 7\nwait 1.5\nshow\nmenu 9\nshow\nmenu 3\nshow\nwait 2");

            Assert.Matches(@"label: [1-9]\d* kbit/s", output);
            Assert.Matches(@"label: Firmware Version: \n.*label: 263\n", output);
            Assert.Contains("SBP 2 points, DBP 2 points", output);   // the repeat added none
            // Losing the link gives this toast and not the disconnect message.
            Assert.Contains("[toast] Connection to Nautilus device lost.Nautilus B!", output);
            Assert.DoesNotContain("Disconnected from", output);
        }

        [Fact]
        public void MeasurementPageShowsPlausibleNewestValuesThenPlaceholders()
        {
            // valid, then one failing the vagal tone check (HR passes), then a 19-byte packet that would pass all
            string[] packets = Pause(25).Append(Hp(120, 80, 70, 100)).Concat(Pause(25)).Append(Hp(130, 85, 75, 0))
                .Append(Hp(140, 90, 99, 100).Substring(0, 56)).ToArray();

            // No user is selected. Items 6–8 keep their prompts, but HR shows the latest 75.
            string output = new HostRun { Devices = Devices }.Stream(packets).Run("tap 7\nwait 2\nshow");
            Assert.Equal(new[] { "Select", "User", "75" }, Labels(output, "\"Measurement\" View | no user"));

            // Same packets with a user: one show after 2 s, another after 4 more seconds.
            output = new HostRun { Devices = Devices }.Stream(packets).Run(AddUser + ConnectB + "wait 2\nshow\nwait 4\nshow");
            // Everything before the last dump, so Labels reads the earlier measurement page.
            string first = output.Substring(0, output.LastIndexOf("== "));
            // SBP and DBP come from the last plausible packet, 120/80, while HR follows the newer
            // 75.
            Assert.Equal(new[] { "120", "80", "75" }, Labels(first, "\"Measurement\" View | Username"));
            // Once no new plausible packet arrives, all three show placeholders.
            Assert.Equal(new[] { "Display", "Display", "Display" }, Labels(output, "\"Measurement\" View | Username"));
        }

        [Fact]
        public void SignalsAreDrawnAndScaleMarkersFollowTheAverages()
        {
            var run = new HostRun { Devices = Devices };
            // 200 sample packets, with a health packet after every index where i % 20 == 5, which
            // is ten in all. Each rTime differs, so none is dropped as a repeat.
            run.Stream(Enumerable.Range(0, 200).SelectMany(i => i % 20 == 5 ? new[] { Ecg(i), Hp(120, 80, 70, 100, 100, 2100, 1300, 1000 + i) } : new[] { Ecg(i) }).ToArray());
            // The folder must exist before the host saves PNGs into it.
            Directory.CreateDirectory(run.DataHome);
            string[] names = { "ecg", "pulse", "vt", "sdnn", "ae", "pwv" };
            // Item numbers of the six canvases on the measurement page, in the same order as
            // names.
            int[] items = { 1, 2, 11, 13, 16, 18 };
            string png(string name) => Path.Combine(run.DataHome, name + ".png");
            // Tap 7 connects B. After 3 s each canvas is saved by its item number.
            run.Run("tap 7\nwait 3\n" + string.Concat(names.Select((n, i) => $"save {items[i]} {png(n)}\n")));

            // trace in the band between the padding lines, across nearly the whole width (the sweep blanks 15 px)
            SKBitmap ecg = SKBitmap.Decode(png("ecg")), pulse = SKBitmap.Decode(png("pulse"));
            // Counts columns 0–359 that have at least one matching pixel in rows 41–86.
            int traced(SKBitmap bitmap, Func<SKColor, bool> colour) => Enumerable.Range(0, 360).Count(x => Enumerable.Range(41, 46).Any(y => colour(bitmap.GetPixel(x, y))));
            // Red ECG and blue pulse traces must cover between 330 and 360 columns.
            Assert.InRange(traced(ecg, p => p.Red > 200 && p.Green < 100 && p.Blue < 100), 330, 360);
            Assert.InRange(traced(pulse, p => p.Blue > 200 && p.Red < 100 && p.Green < 100), 330, 360);

            // Mean x of the near-black pixels (R + G + B below 60) in row 7, which is taken as the
            // marker position.
            double marker(string name) { SKBitmap bitmap = SKBitmap.Decode(png(name)); return Enumerable.Range(0, bitmap.Width).Where(x => { SKColor p = bitmap.GetPixel(x, 7); return p.Red + p.Green + p.Blue < 60; }).Average(); }
            // VT and SDNN of 100 keep their averages at 100 of 200: mid-scale; AE and PWV at the top climb from their seeds
            Assert.InRange(marker("vt"), 77, 80);
            Assert.InRange(marker("sdnn"), 77, 80);
            // AE (2100) and PWV (1300) put the marker within a wide range right of mid-scale.
            Assert.InRange(marker("ae"), 90, 157);
            Assert.InRange(marker("pwv"), 90, 157);
        }
    }
}
