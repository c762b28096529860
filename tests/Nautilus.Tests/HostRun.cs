using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Nautilus.Tests
{
    /// <summary>Starts the built host as its own process, as a user would, and returns what it printed.</summary>
    public class HostRun
    {
        public readonly string DataHome = Path.Combine(Path.GetTempPath(), "nautilus-test-" + Guid.NewGuid().ToString("N"));
        public string Devices;
        public string Packets;

        public string External => Path.Combine(DataHome, "Nautilus", "external");

        /// <summary>Writes a packet file (one hex packet a line) and has the module stream it.</summary>
        public HostRun Stream(params string[] lines)
        {
            Directory.CreateDirectory(DataHome);
            Packets = Path.Combine(DataHome, "packets.txt");
            File.WriteAllLines(Packets, lines);
            return this;
        }

        /// <summary>A 20-byte packet as a line of the packet file: the bytes given, then zeros.</summary>
        public static string Packet(params int[] bytes) =>
            string.Join(" ", bytes.Concat(new int[Math.Max(0, 20 - bytes.Length)]).Select(b => (b & 0xFF).ToString("x2")));

        public string Run(string commands)
        {
            string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Nautilus.sln")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            var info = new ProcessStartInfo("dotnet", Path.Combine(root, "host", "bin", configuration, "net10.0", "Nautilus.Host.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            info.Environment["XDG_DATA_HOME"] = DataHome;
            info.Environment["BLE_STANDIN_DEVICES"] = Devices ?? "";
            info.Environment["BLE_STANDIN_PACKETS"] = Packets ?? "";
            using (var process = Process.Start(info))
            {
                var error = process.StandardError.ReadToEndAsync();
                process.StandardInput.WriteLine(commands.Replace("\r", ""));
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                if (!process.WaitForExit(120000))
                    process.Kill();
                return output + error.Result;
            }
        }
    }
}
