// The simulated radio and devices behind the Windows Bluetooth stand-in, read from the file BLE_DEVICES_FILE
// names (default devices.json beside this assembly) and read again whenever that file changes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Radios;

namespace Windows.Simulation
{
    internal class WorldSpec
    {
        public string Radio { get; set; } = "Off";
        public List<DeviceSpec> Devices { get; set; } = new List<DeviceSpec>();
    }

    internal class DeviceSpec
    {
        public string Address { get; set; } = "0";
        public string Name { get; set; } = "";
        public string AdvertisedService { get; set; }
        public List<ServiceSpec> Services { get; set; } = new List<ServiceSpec>();
        public List<CommandSpec> Commands { get; set; } = new List<CommandSpec>();

        internal ulong BluetoothAddress => Convert.ToUInt64(Address.Replace(":", ""), 16);
    }

    internal class ServiceSpec
    {
        public string Uuid { get; set; }
        public List<CharacteristicSpec> Characteristics { get; set; } = new List<CharacteristicSpec>();
    }

    internal class CharacteristicSpec
    {
        public string Uuid { get; set; }
        public List<string> Properties { get; set; } = new List<string>();
        public string Value { get; set; } = "";
    }

    internal class CommandSpec
    {
        public string Write { get; set; } = "";
        public string Respond { get; set; }
        public List<NotifySpec> Notify { get; set; } = new List<NotifySpec>();
        public bool Disconnect { get; set; }
    }

    internal class NotifySpec
    {
        public string Characteristic { get; set; }
        public string Value { get; set; } = "";
    }

    internal static class World
    {
        const int TickMs = 200;

        // The Echo direct response characteristic, where a device answers the commands written to it.
        internal static readonly Guid ResponseUuid = new Guid("94382D3F-FD0F-4EE4-998C-046A6CDC67D6");

        static readonly string FilePath = Environment.GetEnvironmentVariable("BLE_DEVICES_FILE")
            ?? Path.Combine(Path.GetDirectoryName(typeof(World).Assembly.Location), "devices.json");
        static readonly object Lock = new object();
        static readonly List<BluetoothLEAdvertisementWatcher> Watchers = new List<BluetoothLEAdvertisementWatcher>();
        static readonly HashSet<ulong> Connected = new HashSet<ulong>();
        static WorldSpec _spec = new WorldSpec();
        static DateTime _stamp;

        static World()
        {
            Load(false);
            // A thread of its own, so a busy thread pool does not hold the world still.
            new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(TickMs);
                    Tick();
                }
            }) { IsBackground = true }.Start();
        }

        internal static RadioState RadioState => Enum.TryParse(_spec.Radio, true, out RadioState s) ? s : RadioState.Unknown;

        internal static DeviceSpec Find(ulong address) => _spec.Devices.FirstOrDefault(d => d.BluetoothAddress == address);

        internal static Guid Uuid(string uuid) => string.IsNullOrEmpty(uuid) ? Guid.Empty
            : new Guid(uuid.Length == 4 ? $"0000{uuid}-0000-1000-8000-00805F9B34FB" : uuid);

        internal static byte[] Bytes(string hex)
        {
            hex = (hex ?? "").Replace(" ", "");
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
        }

        internal static string Hex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");

        internal static void Watch(BluetoothLEAdvertisementWatcher watcher, bool started)
        {
            lock (Lock)
            {
                Watchers.Remove(watcher);
                if (started)
                {
                    Watchers.Add(watcher);
                }
            }
        }

        // A connected device stops advertising until it is disconnected.
        internal static void SetConnected(ulong address, bool connected)
        {
            lock (Lock)
            {
                if (connected)
                {
                    Connected.Add(address);
                }
                else
                {
                    Connected.Remove(address);
                }
            }
        }

        static void Load(bool raiseStateChanged)
        {
            try
            {
                var stamp = File.GetLastWriteTimeUtc(FilePath);
                var spec = JsonConvert.DeserializeObject<WorldSpec>(File.ReadAllText(FilePath));
                var before = RadioState;
                _spec = spec;
                _stamp = stamp;
                if (raiseStateChanged && RadioState != before)
                {
                    Radio.Bluetooth.RaiseStateChanged();
                }
            }
            catch (Exception)
            {
                // Missing or half-written file: keep the current world and try again on the next tick.
            }
        }

        static void Tick()
        {
            try
            {
                if (File.GetLastWriteTimeUtc(FilePath) != _stamp)
                {
                    Load(true);
                }
                if (RadioState != RadioState.On)
                {
                    return;
                }
                BluetoothLEAdvertisementWatcher[] watchers;
                DeviceSpec[] devices;
                lock (Lock)
                {
                    watchers = Watchers.ToArray();
                    devices = _spec.Devices.Where(d => !Connected.Contains(d.BluetoothAddress)).ToArray();
                }
                // Advertisements first, then the scan responses carrying the names.
                foreach (var isScanResponse in new[] { false, true })
                {
                    foreach (var device in devices)
                    {
                        foreach (var watcher in watchers)
                        {
                            watcher.Offer(device, isScanResponse);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A handler that throws must not end the simulation.
            }
        }
    }
}
