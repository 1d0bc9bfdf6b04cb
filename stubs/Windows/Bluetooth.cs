// Stand-in for the WinRT Windows.Devices.Bluetooth and Windows.Devices.Bluetooth.Advertisement members the
// library calls: the adapter, the simulated LE devices and the advertisement watchers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Radios;
using Windows.Foundation;
using Windows.Simulation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothError
    {
        Success = 0,
        RadioNotAvailable = 1,
        ResourceInUse = 2,
        DeviceNotConnected = 3,
        OtherError = 4,
        DisabledByPolicy = 5,
        NotSupported = 6,
        DisabledByUser = 7,
        ConsentRequired = 8,
        TransportNotSupported = 9
    }

    public enum BluetoothCacheMode
    {
        Cached = 0,
        Uncached = 1
    }

    public enum BluetoothConnectionStatus
    {
        Disconnected = 0,
        Connected = 1
    }

    public sealed class BluetoothAdapter
    {
        /// <summary>
        /// Always true here, whatever the machine; on Windows it reports whether the adapter can
        /// take the central role.
        /// </summary>
        public bool IsCentralRoleSupported => true;

        /// <summary>
        /// Always gives an adapter, even with the radio off; Windows gives null when the machine
        /// has no Bluetooth adapter.
        /// </summary>
        public static Task<BluetoothAdapter> GetDefaultAsync() => Task.FromResult(new BluetoothAdapter());
    }

    public sealed class BluetoothDeviceId
    {
        internal readonly BluetoothLEDevice Device;

        internal BluetoothDeviceId(BluetoothLEDevice device)
        {
            Device = device;
        }

        /// <summary>
        /// Built from the address text as the devices file writes it; a Windows device id also
        /// carries the local adapter's address.
        /// </summary>
        public string Id => "BluetoothLE#" + Device.Spec.Address;

        public override string ToString() => Id;
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        internal readonly DeviceSpec Spec;
        internal readonly IReadOnlyList<GattDeviceService> Services;

        BluetoothLEDevice(DeviceSpec spec)
        {
            Spec = spec;
            BluetoothDeviceId = new BluetoothDeviceId(this);
            Services = spec.Services.Select(s => new GattDeviceService(this, s)).ToList();
        }

        public string Name => Spec.Name;

        public BluetoothDeviceId BluetoothDeviceId { get; }

        public BluetoothConnectionStatus ConnectionStatus { get; private set; }

        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        // The simulated devices keep their names.
        public event TypedEventHandler<BluetoothLEDevice, object> NameChanged
        {
            add { }
            remove { }
        }

        internal GattCommunicationStatus Reachability => ConnectionStatus == BluetoothConnectionStatus.Connected
            ? GattCommunicationStatus.Success : GattCommunicationStatus.Unreachable;

        public static Task<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            var spec = World.RadioState == RadioState.On ? World.Find(bluetoothAddress) : null;
            return Task.FromResult(spec == null ? null : new BluetoothLEDevice(spec));
        }

        // Discovering the services connects to the device.
        public Task<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode)
        {
            // cacheMode is ignored and the status is always Success, while on Windows an uncached
            // discovery of a device out of reach reports Unreachable.
            SetConnectionStatus(BluetoothConnectionStatus.Connected);
            return Task.FromResult(new GattDeviceServicesResult(GattCommunicationStatus.Success, Services));
        }

        public void Dispose()
        {
            ConnectionStatusChanged = null;
            SetConnectionStatus(BluetoothConnectionStatus.Disconnected);
        }

        internal void SetConnectionStatus(BluetoothConnectionStatus status)
        {
            if (status == ConnectionStatus)
            {
                return;
            }
            ConnectionStatus = status;
            World.SetConnected(Spec.BluetoothAddress, status == BluetoothConnectionStatus.Connected);
            ConnectionStatusChanged?.Invoke(this, null);
        }

        // Looks the written bytes up in the device's commands (as the file holds them now) and plays the
        // answer: the response, then each notification, then the dropped connection.
        internal void OnWritten(byte[] value)
        {
            var hex = World.Hex(value);
            var command = World.Find(Spec.BluetoothAddress)?.Commands
                .FirstOrDefault(c => string.Equals(c.Write.Replace(" ", ""), hex, StringComparison.OrdinalIgnoreCase));
            if (command == null)
            {
                return;
            }
            // On a thread of its own, like a device answering over the air, whatever the thread pool is doing.
            Task.Factory.StartNew(() =>
            {
                if (command.Respond != null)
                {
                    Characteristic(World.ResponseUuid)?.Notify(World.Bytes(command.Respond));
                }
                foreach (var notify in command.Notify)
                {
                    Characteristic(World.Uuid(notify.Characteristic))?.Notify(World.Bytes(notify.Value));
                }
                if (command.Disconnect)
                {
                    SetConnectionStatus(BluetoothConnectionStatus.Disconnected);
                }
            }, TaskCreationOptions.LongRunning);
        }

        GattCharacteristic Characteristic(Guid uuid) => Services.SelectMany(s => s.Characteristics).FirstOrDefault(c => c.Uuid == uuid);
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode
    {
        Passive = 0,
        Active = 1
    }

    public enum BluetoothLEAdvertisementWatcherStatus
    {
        Created = 0,
        Started = 1,
        /// <summary>
        /// Windows also has Stopping (2), which Stop passes through before Stopped; here Stop goes
        /// straight to Stopped and raises the event at once.
        /// </summary>
        Stopped = 3,
        Aborted = 4
    }

    public sealed class BluetoothLEAdvertisement
    {
        public IList<Guid> ServiceUuids { get; } = new List<Guid>();

        public string LocalName { get; set; } = "";
    }

    public sealed class BluetoothLEAdvertisementBytePattern
    {
        public byte DataType { get; set; }

        public IBuffer Data { get; set; } = new ByteBuffer(new byte[0]);
    }

    public sealed class BluetoothLEAdvertisementFilter
    {
        public BluetoothLEAdvertisement Advertisement { get; } = new BluetoothLEAdvertisement();

        public IList<BluetoothLEAdvertisementBytePattern> BytePatterns { get; } = new List<BluetoothLEAdvertisementBytePattern>();
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        internal BluetoothLEAdvertisementReceivedEventArgs(ulong address, BluetoothLEAdvertisement advertisement, bool isScanResponse)
        {
            BluetoothAddress = address;
            Advertisement = advertisement;
            IsScanResponse = isScanResponse;
        }

        public ulong BluetoothAddress { get; }

        public BluetoothLEAdvertisement Advertisement { get; }

        public bool IsScanResponse { get; }
    }

    public sealed class BluetoothLEAdvertisementWatcherStoppedEventArgs
    {
        internal BluetoothLEAdvertisementWatcherStoppedEventArgs(BluetoothError error)
        {
            Error = error;
        }

        public BluetoothError Error { get; }
    }

    public sealed class BluetoothLEAdvertisementWatcher
    {
        const byte CompleteLocalName = 0x09;

        public BluetoothLEScanningMode ScanningMode { get; set; }

        public BluetoothLEAdvertisementFilter AdvertisementFilter { get; } = new BluetoothLEAdvertisementFilter();

        public BluetoothLEAdvertisementWatcherStatus Status { get; private set; }

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs> Stopped;

        public void Start()
        {
            if (World.RadioState != RadioState.On)
            {
                Status = BluetoothLEAdvertisementWatcherStatus.Aborted;
                Stopped?.Invoke(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs(BluetoothError.RadioNotAvailable));
                return;
            }
            Status = BluetoothLEAdvertisementWatcherStatus.Started;
            World.Watch(this, true);
        }

        public void Stop()
        {
            var before = Status;
            Status = BluetoothLEAdvertisementWatcherStatus.Stopped;
            World.Watch(this, false);
            if (before == BluetoothLEAdvertisementWatcherStatus.Started)
            {
                Stopped?.Invoke(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs(BluetoothError.Success));
            }
        }

        // An advertisement reaches a watcher whose service filter holds the device's service; a scan
        // response reaches a watcher whose byte patterns ask for a complete local name the device's matches.
        internal void Offer(DeviceSpec device, bool isScanResponse)
        {
            if (Status != BluetoothLEAdvertisementWatcherStatus.Started)
            {
                return;
            }
            var advertisement = new BluetoothLEAdvertisement();
            // ScanningMode is never read, so scan responses arrive in Passive mode too; a passive
            // Windows watcher receives none.
            if (isScanResponse)
            {
                var name = Encoding.UTF8.GetBytes(device.Name);
                // The stub's pattern has no offset and is matched only against the start of the
                // name; any other data type never matches.
                if (!AdvertisementFilter.BytePatterns.Any(p => p.DataType == CompleteLocalName
                    && name.Take((int)p.Data.Length).SequenceEqual(((ByteBuffer)p.Data).Bytes)))
                {
                    return;
                }
                advertisement.LocalName = device.Name;
            }
            else
            {
                var service = World.Uuid(device.AdvertisedService);
                // An empty service list lets no advertisement through here, while a Windows
                // watcher with an empty filter reports every advertisement.
                if (!AdvertisementFilter.Advertisement.ServiceUuids.Contains(service))
                {
                    return;
                }
                advertisement.ServiceUuids.Add(service);
            }
            Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs(device.BluetoothAddress, advertisement, isScanResponse));
        }
    }
}
