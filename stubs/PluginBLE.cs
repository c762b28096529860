// Stand-in for Plugin.BLE: a simulated radio with the measuring module as its device.
// BLE_STANDIN_DEVICES names the devices in range (separated by ';'); BLE_STANDIN_PACKETS names a file
// whose packets (one a line in hex, 'lost' drops the link) the module sends after
// StartUpdatesAsync, one every 20 ms.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;

namespace Plugin.BLE.Abstractions
{
    public enum DeviceState { Disconnected, Connected, Limited }
    public enum ConnectionInterval { Normal, High }
    public enum CharacteristicWriteType { Default, WithoutResponse }

    public class ConnectParameters
    {
        public ConnectParameters(bool autoConnect, bool forceBleTransport)
        {
        }
    }
}

namespace Plugin.BLE.Abstractions.Contracts
{
    public enum BluetoothState { Off, On }
    public enum ScanMode { Balanced, LowLatency }

    public interface IBluetoothLE
    {
        BluetoothState State { get; }
        IAdapter Adapter { get; }
    }

    public interface IAdapter
    {
        ScanMode ScanMode { get; set; }
        bool IsScanning { get; }
        event EventHandler<DeviceEventArgs> DeviceDiscovered;
        event EventHandler<DeviceEventArgs> DeviceConnected;
        event EventHandler<DeviceEventArgs> DeviceDisconnected;
        event EventHandler<DeviceEventArgs> DeviceConnectionLost;
        event EventHandler ScanTimeoutElapsed;
        Task StartScanningForDevicesAsync();
        Task StopScanningForDevicesAsync();
        Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters, CancellationToken cancellationToken = default);
        Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, ConnectParameters connectParameters, CancellationToken cancellationToken = default);
        Task DisconnectDeviceAsync(IDevice device);
    }

    public interface IDevice
    {
        Guid Id { get; }
        string Name { get; }
        DeviceState State { get; }
        bool UpdateConnectionInterval(ConnectionInterval interval);
        Task<IService> GetServiceAsync(Guid id);
    }

    public interface IService
    {
        Task<ICharacteristic> GetCharacteristicAsync(Guid id);
    }

    public interface ICharacteristic
    {
        byte[] Value { get; }
        event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
        Task StartUpdatesAsync();
        Task StopUpdatesAsync();
        CharacteristicWriteType WriteType { get; set; }
        bool CanWrite { get; }
        Task<bool> WriteAsync(byte[] data);
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    public class DeviceEventArgs : System.EventArgs
    {
        public IDevice Device { get; set; }
    }

    public class CharacteristicUpdatedEventArgs : System.EventArgs
    {
        public CharacteristicUpdatedEventArgs(ICharacteristic characteristic)
        {
            Characteristic = characteristic;
        }

        public ICharacteristic Characteristic { get; }
    }
}

namespace Plugin.BLE.Abstractions.Exceptions
{
    public class DeviceConnectionException : Exception
    {
        public DeviceConnectionException(string message) : base(message) { }
    }

    public class CharacteristicReadException : Exception
    {
        public CharacteristicReadException(string message) : base(message) { }
    }
}

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        static readonly Lazy<IBluetoothLE> current = new Lazy<IBluetoothLE>(() => new SimulatedBluetoothLE());

        public static IBluetoothLE Current => current.Value;
    }

    sealed class SimulatedBluetoothLE : IBluetoothLE
    {
        public BluetoothState State => BluetoothState.On;
        public IAdapter Adapter { get; } = new SimulatedAdapter();
    }

    sealed class SimulatedAdapter : IAdapter
    {
        const int ScanTimeoutMs = 10000;
        readonly object gate = new object();
        readonly List<SimulatedDevice> inRange;
        CancellationTokenSource scan;
        volatile bool isScanning;

        public SimulatedAdapter()
        {
            string names = Environment.GetEnvironmentVariable("BLE_STANDIN_DEVICES") ?? "";
            inRange = names.Split(';').Select(n => n.Trim()).Where(n => n.Length > 0)
                .Select(n => new SimulatedDevice(this, n)).ToList();
        }

        public ScanMode ScanMode { get; set; }
        public bool IsScanning => isScanning;
        public event EventHandler<DeviceEventArgs> DeviceDiscovered;
        public event EventHandler<DeviceEventArgs> DeviceConnected;
        public event EventHandler<DeviceEventArgs> DeviceDisconnected;
        public event EventHandler<DeviceEventArgs> DeviceConnectionLost;
        public event EventHandler ScanTimeoutElapsed;

        public async Task StartScanningForDevicesAsync()
        {
            var cts = new CancellationTokenSource();
            lock (gate)
            {
                scan?.Cancel();
                scan = cts;
                isScanning = true;
            }
            // Advertisements arrive on the radio's thread, not the caller's.
            _ = Task.Run(async () =>
            {
                // As on a radio, the first advertisement comes a moment after the scan starts.
                await Task.Delay(20).ConfigureAwait(false);
                foreach (var device in inRange)
                {
                    if (cts.IsCancellationRequested)
                        return;
                    DeviceDiscovered?.Invoke(this, new DeviceEventArgs { Device = device });
                }
            });
            try
            {
                await Task.Delay(ScanTimeoutMs, cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            lock (gate)
            {
                if (scan != cts)
                    return;
                scan = null;
                isScanning = false;
            }
            ScanTimeoutElapsed?.Invoke(this, System.EventArgs.Empty);
        }

        public Task StopScanningForDevicesAsync()
        {
            lock (gate)
            {
                scan?.Cancel();
                scan = null;
                isScanning = false;
            }
            return Task.CompletedTask;
        }

        public Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!(device is SimulatedDevice simulated))
                throw new DeviceConnectionException("Device is not known to this adapter.");
            Connect(simulated);
            return Task.CompletedTask;
        }

        public Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, ConnectParameters connectParameters, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var device = inRange.FirstOrDefault(d => d.Id == deviceGuid);
            if (device == null)
                throw new DeviceConnectionException("No device with id " + deviceGuid + " in range.");
            Connect(device);
            return Task.FromResult<IDevice>(device);
        }

        public Task DisconnectDeviceAsync(IDevice device)
        {
            if (device is SimulatedDevice simulated && simulated.Disconnect())
                DeviceDisconnected?.Invoke(this, new DeviceEventArgs { Device = device });
            return Task.CompletedTask;
        }

        void Connect(SimulatedDevice device)
        {
            device.Connect();
            DeviceConnected?.Invoke(this, new DeviceEventArgs { Device = device });
        }

        internal void LinkLost(SimulatedDevice device)
        {
            if (!device.Disconnect())
                return;
            DeviceConnectionLost?.Invoke(this, new DeviceEventArgs { Device = device });
        }
    }

    sealed class SimulatedDevice : IDevice
    {
        internal static readonly Guid ServiceId = Guid.Parse("0000fe84-0000-1000-8000-00805f9b34fb");
        internal static readonly Guid NotifyId = Guid.Parse("2d30c082-f39f-4ce6-923f-3484ea480596");
        internal static readonly Guid WriteId = Guid.Parse("2d30c083-f39f-4ce6-923f-3484ea480596");

        readonly object gate = new object();
        SimulatedService service;
        volatile DeviceState state = DeviceState.Disconnected;

        public SimulatedDevice(SimulatedAdapter adapter, string name)
        {
            Adapter = adapter;
            Name = name;
            using (var md5 = MD5.Create())
                Id = new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(name)));
        }

        internal SimulatedAdapter Adapter { get; }
        public Guid Id { get; }
        public string Name { get; }
        public DeviceState State => state;

        public bool UpdateConnectionInterval(ConnectionInterval interval) => state == DeviceState.Connected;

        public Task<IService> GetServiceAsync(Guid id)
        {
            lock (gate)
                return Task.FromResult<IService>(state == DeviceState.Connected && id == ServiceId ? service : null);
        }

        public override string ToString() => Name;

        internal void Connect()
        {
            lock (gate)
            {
                if (state == DeviceState.Connected)
                    return;
                service = new SimulatedService(this);
                state = DeviceState.Connected;
            }
        }

        // Returns whether the device was connected.
        internal bool Disconnect()
        {
            SimulatedService old;
            lock (gate)
            {
                if (state != DeviceState.Connected)
                    return false;
                state = DeviceState.Disconnected;
                old = service;
                service = null;
            }
            old.Notifier.StopSending();
            return true;
        }
    }

    sealed class SimulatedService : IService
    {
        public SimulatedService(SimulatedDevice device)
        {
            Notifier = new SimulatedCharacteristic(device, notifies: true, canWrite: false);
            Writer = new SimulatedCharacteristic(device, notifies: false, canWrite: true);
        }

        internal SimulatedCharacteristic Notifier { get; }
        internal SimulatedCharacteristic Writer { get; }

        public Task<ICharacteristic> GetCharacteristicAsync(Guid id)
        {
            ICharacteristic result = id == SimulatedDevice.NotifyId ? Notifier : id == SimulatedDevice.WriteId ? Writer : null;
            return Task.FromResult(result);
        }
    }

    sealed class SimulatedCharacteristic : ICharacteristic
    {
        const int PacketIntervalMs = 20;
        readonly SimulatedDevice device;
        readonly bool notifies;
        readonly object gate = new object();
        CancellationTokenSource sending;

        public SimulatedCharacteristic(SimulatedDevice device, bool notifies, bool canWrite)
        {
            this.device = device;
            this.notifies = notifies;
            CanWrite = canWrite;
        }

        public byte[] Value { get; private set; } = new byte[0];
        public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
        public CharacteristicWriteType WriteType { get; set; }
        public bool CanWrite { get; }

        public Task StartUpdatesAsync()
        {
            if (!notifies)
                throw new InvalidOperationException("Characteristic does not notify.");
            if (device.State != DeviceState.Connected)
                throw new InvalidOperationException("Device is not connected.");
            lock (gate)
            {
                if (sending != null)
                    return Task.CompletedTask;
                List<byte[]> packets = ReadPackets();
                var cts = sending = new CancellationTokenSource();
                Task.Run(() => Send(packets, cts.Token));
            }
            return Task.CompletedTask;
        }

        public Task StopUpdatesAsync()
        {
            StopSending();
            return Task.CompletedTask;
        }

        public Task<bool> WriteAsync(byte[] data)
        {
            if (!CanWrite)
                throw new InvalidOperationException("Characteristic is not writable.");
            // Nothing goes out without a link.
            if (device.State != DeviceState.Connected)
                return Task.FromResult(false);
            Console.WriteLine("[ble] written " + string.Join(" ", data.Select(b => b.ToString("x2"))));
            return Task.FromResult(true);
        }

        internal void StopSending()
        {
            lock (gate)
            {
                sending?.Cancel();
                sending = null;
            }
        }

        async Task Send(List<byte[]> packets, CancellationToken token)
        {
            var clock = Stopwatch.StartNew();
            for (int i = 0; i < packets.Count; i++)
            {
                int wait = (i + 1) * PacketIntervalMs - (int)clock.ElapsedMilliseconds;
                try
                {
                    if (wait > 0)
                        await Task.Delay(wait, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                if (token.IsCancellationRequested || device.State != DeviceState.Connected)
                    return;
                if (packets[i] == null)
                {
                    device.Adapter.LinkLost(device);
                    return;
                }
                Value = packets[i];
                ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs(this));
            }
            lock (gate)
            {
                if (!token.IsCancellationRequested)
                    sending = null;
            }
        }

        // One packet a line in hex (spaces allowed); "lost" becomes null.
        static List<byte[]> ReadPackets()
        {
            var packets = new List<byte[]>();
            string path = Environment.GetEnvironmentVariable("BLE_STANDIN_PACKETS");
            if (string.IsNullOrEmpty(path))
                return packets;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0)
                    continue;
                if (line.Equals("lost", StringComparison.OrdinalIgnoreCase))
                {
                    packets.Add(null);
                    continue;
                }
                string hex = new string(line.Where(c => !char.IsWhiteSpace(c)).ToArray());
                var packet = new byte[hex.Length / 2];
                for (int i = 0; i < packet.Length; i++)
                    packet[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
                packets.Add(packet);
            }
            return packets;
        }
    }
}
