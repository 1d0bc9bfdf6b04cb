// Stand-in for the WinRT Windows.Devices.Bluetooth.GenericAttributeProfile members the library calls: the
// sessions, services and characteristics of the simulated devices.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Simulation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        Success = 0,
        Unreachable = 1,
        ProtocolError = 2,
        AccessDenied = 3
    }

    public enum GattSessionStatus
    {
        Closed = 0,
        Active = 1
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        None = 0,
        Notify = 1,
        Indicate = 2
    }

    [Flags]
    public enum GattCharacteristicProperties
    {
        None = 0,
        Broadcast = 1,
        Read = 2,
        WriteWithoutResponse = 4,
        Write = 8,
        Notify = 16,
        Indicate = 32,
        AuthenticatedSignedWrites = 64,
        ExtendedProperties = 128,
        ReliableWrites = 256,
        WritableAuxiliaries = 512
    }

    public static class GattServiceUuids
    {
        public static Guid Battery { get; } = World.Uuid("180F");
    }

    public static class GattCharacteristicUuids
    {
        public static Guid BatteryLevel { get; } = World.Uuid("2A19");
    }

    public sealed class GattSession : IDisposable
    {
        readonly BluetoothLEDevice _device;

        internal GattSession(BluetoothLEDevice device)
        {
            _device = device;
        }

        /// <summary>
        /// Stored but never read, so it keeps no connection up as it does on Windows.
        /// </summary>
        public bool MaintainConnection { get; set; }

        public GattSessionStatus SessionStatus => _device.ConnectionStatus == BluetoothConnectionStatus.Connected
            ? GattSessionStatus.Active : GattSessionStatus.Closed;

        public static Task<GattSession> FromDeviceIdAsync(BluetoothDeviceId deviceId)
            => Task.FromResult(deviceId?.Device == null ? null : new GattSession(deviceId.Device));

        /// <summary>
        /// Empty: disposing leaves the device connected, unlike Windows, where closing the last
        /// session lets the connection go.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public sealed class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
        {
            Status = status;
            Services = services;
        }

        public GattCommunicationStatus Status { get; }

        public byte? ProtocolError => null;

        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public sealed class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(GattCommunicationStatus status, IReadOnlyList<GattCharacteristic> characteristics)
        {
            Status = status;
            Characteristics = characteristics;
        }

        public GattCommunicationStatus Status { get; }

        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public sealed class GattReadResult
    {
        internal GattReadResult(GattCommunicationStatus status, IBuffer value)
        {
            Status = status;
            Value = value;
        }

        public GattCommunicationStatus Status { get; }

        public IBuffer Value { get; }
    }

    public sealed class GattWriteResult
    {
        internal GattWriteResult(GattCommunicationStatus status)
        {
            Status = status;
        }

        public GattCommunicationStatus Status { get; }
    }

    public sealed class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(IBuffer value)
        {
            CharacteristicValue = value;
        }

        public IBuffer CharacteristicValue { get; }
    }

    public sealed class GattDeviceService
    {
        internal readonly BluetoothLEDevice Device;
        internal readonly IReadOnlyList<GattCharacteristic> Characteristics;

        internal GattDeviceService(BluetoothLEDevice device, ServiceSpec spec)
        {
            Device = device;
            Uuid = World.Uuid(spec.Uuid);
            Characteristics = spec.Characteristics.Select(c => new GattCharacteristic(this, c)).ToList();
        }

        public Guid Uuid { get; }

        public GattSession Session => new GattSession(Device);

        public Task<GattCharacteristicsResult> GetCharacteristicsAsync()
            => Task.FromResult(new GattCharacteristicsResult(Device.Reachability, Characteristics));
    }

    public sealed class GattCharacteristic
    {
        byte[] _value;
        bool _subscribed;

        internal GattCharacteristic(GattDeviceService service, CharacteristicSpec spec)
        {
            Service = service;
            Uuid = World.Uuid(spec.Uuid);
            _value = World.Bytes(spec.Value);
            CharacteristicProperties = spec.Properties.Aggregate(GattCharacteristicProperties.None,
                (all, p) => all | (GattCharacteristicProperties)Enum.Parse(typeof(GattCharacteristicProperties), p, true));
        }

        public GattDeviceService Service { get; }

        public Guid Uuid { get; }

        /// <summary>
        /// Always empty here; Windows returns the text of the characteristic's user description
        /// descriptor.
        /// </summary>
        public string UserDescription => "";

        public GattCharacteristicProperties CharacteristicProperties { get; }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        public Task<GattReadResult> ReadValueAsync()
        {
            var status = Check(GattCharacteristicProperties.Read);
            return Task.FromResult(new GattReadResult(status, status == GattCommunicationStatus.Success ? new ByteBuffer(_value) : null));
        }

        public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(
            GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            var status = clientCharacteristicConfigurationDescriptorValue == GattClientCharacteristicConfigurationDescriptorValue.None
                ? Service.Device.Reachability
                : Check(clientCharacteristicConfigurationDescriptorValue == GattClientCharacteristicConfigurationDescriptorValue.Notify
                    ? GattCharacteristicProperties.Notify : GattCharacteristicProperties.Indicate);
            if (status == GattCommunicationStatus.Success)
            {
                _subscribed = clientCharacteristicConfigurationDescriptorValue != GattClientCharacteristicConfigurationDescriptorValue.None;
            }
            return Task.FromResult(status);
        }

        public Task<GattWriteResult> WriteValueWithResultAsync(IBuffer value)
        {
            var status = Check(GattCharacteristicProperties.Write | GattCharacteristicProperties.WriteWithoutResponse);
            if (status == GattCommunicationStatus.Success)
            {
                Service.Device.OnWritten(((ByteBuffer)value).Bytes);
            }
            return Task.FromResult(new GattWriteResult(status));
        }

        // The device changes the value; a subscribed client hears of it while connected.
        internal void Notify(byte[] value)
        {
            _value = value;
            if (_subscribed && Service.Device.Reachability == GattCommunicationStatus.Success)
            {
                ValueChanged?.Invoke(this, new GattValueChangedEventArgs(new ByteBuffer(value)));
            }
        }

        GattCommunicationStatus Check(GattCharacteristicProperties needed) => (CharacteristicProperties & needed) == 0
            ? GattCommunicationStatus.ProtocolError : Service.Device.Reachability;
    }
}
