/*
 * Wraps one Bluetooth LE peripheral on Windows and drives it through connection, GATT setup,
 * notifications and commands. ConnectAsync resolves the device from BluetoothAddress and stores
 * BluetoothLEDevice and BluetoothDeviceId. CreateGattSessionAsync then opens the session, fills
 * GattServices, subscribes to the vendor event and response characteristics and the standard
 * battery level, and reads device information; every later lookup depends on GattServices. Event
 * notifications go to the shared EchoBleProtocol decoder. Response notifications complete the
 * single pending TaskCompletionSource that SendDataToDeviceWithResponse awaits. Battery and
 * disconnect notifications raise events on this object and, when HasSibling is set, on a sibling
 * that shares the same decoder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;
using Serilog;

using static BleLib.BleConstants;
using System.Threading;

// https://docs.microsoft.com/en-us/uwp/api/windows.devices.bluetooth?view=winrt-19041
// https://docs.microsoft.com/en-us/windows/uwp/devices-sensors/
// https://docs.microsoft.com/en-us/uwp/api/windows.devices.bluetooth.genericattributeprofile.gattsession?view=winrt-19041
// https://docs.microsoft.com/en-us/uwp/api/Windows.Devices.Bluetooth.Advertisement.BluetoothLEAdvertisementPublisher
namespace BleLib
{
    public partial class EchoBleDevice
    {
        public const string DEVICE_MANAGER = "BleDeviceManager";
        private const int DEFAULT_ZERO_VALUE = 0;
        public const int MOCK_DEVICE_MANAGER_HANDLE = 88888;
        public const int MOCK_DEVICE_HANDLE = 22222;

        // Battery level data format
        private const int BATTERY_LEVEL_CURRENT_SHIFT = 8;
        /// <summary>
        /// With the current-level shift of 8, these place min at bits 16-23 and max at bits 24-31
        /// of the packed value built by FormatBatteryLevel, leaving bits 0-7 zero.
        /// </summary>
        private const int BATTERY_LEVEL_MIN_SHIFT = 16;
        private const int BATTERY_LEVEL_MAX_SHIFT = 24;

        /// <summary>
        /// Max and min are fixed into every packed battery value; only the current level comes from
        /// the device, taken from byte 0 of the characteristic value.
        /// </summary>
        private const int BATTERY_LEVEL_MAX = 100;
        private const int BATTERY_LEVEL_MIN = 0;
        private const int BATTERY_LEVEL_CURRENT_INDEX = 0;

        /// <summary>
        /// FormatPnpId combines bytes 3 and 4 of the PnP ID characteristic into the 16-bit product
        /// id stored in PnpId.
        /// </summary>
        private const int PNP_PRODUCT_ID_LSB_INDEX = 3;
        private const int PNP_PRODUCT_ID_MSB_INDEX = 4;
        private const int PNP_PRODUCT_ID_SHIFT = 8;
                
        /// <summary>
        /// How long SendDataToDeviceWithResponse waits for a response notification before
        /// cancelling its completion source.
        /// </summary>
        private const int TIMEOUT_MS = 4000;

        #region Properties                
        /// <summary>
        /// Holds a BleDeviceType value as an int: 0 after Init, ECHO_SIBLING for a sibling, and
        /// otherwise derived from PnpId at the end of GetDevicePropertiesAsync.
        /// </summary>
        public int DeviceType { get; set; }
        
        /// <summary>
        /// ConnectAsync resolves the device from this address, so it must be set after Init, which
        /// resets it to 0. ShowProperties prints it as 12 hex digits.
        /// </summary>
        public ulong BluetoothAddress { get; set; }

        /// <summary>
        /// Written by ConnectAsync; CreateGattSessionAsync opens the session from the id of the
        /// device it is given.
        /// </summary>
        public BluetoothDeviceId BluetoothDeviceId { get; set; }

        public string DeviceName { get; set; }
        
        /// <summary>
        /// A fresh random value on every Init and for every sibling, so a main device and its
        /// sibling never share it.
        /// </summary>
        public string GUID { get; set; }

        public string UniqueDeviceIdentifier { get; set; }
        
        public string FirmwareVersion { get; set; }

        public string HardwareVersion { get; set; }
        
        public string SoftwareVersion { get; set; }
        
        /// <summary>
        /// A packed value rather than a plain percentage; see FormatBatteryLevel. ShowProperties
        /// recovers the percentage with a shift of 8 and a mask of 0xFF.
        /// </summary>
        public ulong BatteryLevel{ get; set; }

        /// <summary>
        /// Only the product id part of the PnP ID characteristic, as assembled by FormatPnpId.
        /// </summary>
        public ushort PnpId { get; set; }

        /// <summary>
        /// Set true or false by the connection status handler and cleared by Disconnect;
        /// ConnectAsync itself does not set it.
        /// </summary>
        public bool IsConnected { get; set; } = false;

        /// <summary>
        /// Copied unchanged to a sibling; no other member of this class assigns it.
        /// </summary>
        public int CaptureHandle { get; set; } = 0;

        /// <summary>
        /// Init sets it to true and a sibling copies it from the main device.
        /// </summary>
        public bool DoNotifyRemoval { get; set; } 

        /// <summary>
        /// Gates forwarding of battery and disconnect events to SiblingDevice;
        /// GetDeviceTypeFromPnpId sets it when the product id is NATURE.
        /// </summary>
        public bool HasSibling { get; set; } 

        /// <summary>
        /// Raised only through OnDataArrival, which is internal and is not called by the
        /// notification handlers of this class.
        /// </summary>
        public event EventHandler<DataArrivalArgs> DataArrival;

        /// <summary>
        /// Raised for every connection status other than Connected, and also on the sibling when
        /// HasSibling is set.
        /// </summary>
        public event EventHandler<DeviceConnectedArgs> DeviceDisconnected;

        /// <summary>
        /// Carries the packed battery value, not a plain percentage.
        /// </summary>
        public event EventHandler<BatteryLevelChangeArgs> BatteryLevelChange;
        
        /// <summary>
        /// Assigned only by InitializeSiblingFromMain; a second call replaces the previous sibling.
        /// </summary>
        public EchoBleDevice SiblingDevice { get; private set; }

        /// <summary>
        /// Will hold a result and minimal decoded background data to get the waiting thread out of a WaitOne loop.
        /// Otherwise the background processes could take a while to finish and the current calling thread will be blocked.
        /// </summary>
        private TaskCompletionSource<byte[]> _deviceResponse;

        /// <summary>
        /// Created by ConnectAsync and released by Disconnect. CreateGattSessionAsync passes this
        /// field to Ble.GetGattServicesAsync, so ConnectAsync must have run on the same instance
        /// first.
        /// </summary>
        public BluetoothLEDevice BluetoothLEDevice;
        /// <summary>
        /// Opened by CreateGattSessionAsync and disposed and cleared by Disconnect.
        /// </summary>
        public GattSession GattSession;
        /// <summary>
        /// Found by RegisterDataNotificationsAsync; ShowGattStatus reads the session status through
        /// it.
        /// </summary>
        GattCharacteristic DirectEventCharacteristic;
        /// <summary>
        /// Found by RegisterDataNotificationsAsync; its notifications go to the response handler
        /// that completes _deviceResponse.
        /// </summary>
        GattCharacteristic DirectResponseCharacteristic;
        /// <summary>
        /// Found by RegisterBatteryNotificationsAsync; its notifications go to the battery level
        /// handler.
        /// </summary>
        GattCharacteristic BatteryLevelCharacteristic;
        /// <summary>
        /// Filled by CreateGattSessionAsync. Each service lookup below runs a LINQ query over it,
        /// so calling them before a session exists throws ArgumentNullException on the null source.
        /// </summary>
        public IReadOnlyList<GattDeviceService> GattServices;

        /// <summary>
        /// Decoder for event notifications. Created in the constructor, shared by reference with a
        /// sibling, and cleared by DeInit.
        /// </summary>
        internal EchoBleProtocol mProtocol;

        #endregion Properties

        #region Public Methods
        /// <summary>
        /// The protocol gets this device at construction. Identity fields stay at their defaults
        /// until Init is called, so GUID is null before Init.
        /// </summary>
        public EchoBleDevice()
        {
            mProtocol = new EchoBleProtocol(this);
        }

        /// <summary>
        /// Resets identity and version fields only; connection objects, IsConnected, PnpId,
        /// CaptureHandle and BluetoothDeviceId keep their values.
        /// </summary>
        public void Init()
        {
            Log.Debug($"EchoBleDevice - Init");
            DeviceName = string.Empty;                        
            DeviceType = DEFAULT_ZERO_VALUE;
            GUID = BleUtil.UuidToString(Guid.NewGuid());
            UniqueDeviceIdentifier = string.Empty;
            BluetoothAddress = 0;
            BatteryLevel = 0;
            
            FirmwareVersion = string.Empty;
            HardwareVersion = string.Empty;
            SoftwareVersion = string.Empty;

            DoNotifyRemoval = true;
            HasSibling = false;
        }

        /// <summary>
        /// Creates a sibling device from the main device
        /// </summary>        
        /// <param name="mainDevice"></param>
        public static void InitializeSiblingFromMain(EchoBleDevice mainDevice)
        {
            // The sibling shares the main device's decoder but has no BluetoothLEDevice, GATT
            // session or services of its own, and no version strings or PnpId. It receives battery
            // and disconnect events only when the main device forwards them.
            Log.Debug($"EchoBleDevice - {nameof(InitializeSiblingFromMain)}");
            // Create new device - it should not have all capabilities of the main device
            // only issue basic capabilities that are needed for sync and transfer operation
            var siblingDevice = new EchoBleDevice()
            {
                CaptureHandle = mainDevice.CaptureHandle,
                DeviceName = mainDevice.DeviceName,
                DeviceType = (int)BleDeviceType.ECHO_SIBLING,
                GUID = BleUtil.UuidToString(Guid.NewGuid()),
                UniqueDeviceIdentifier = mainDevice.UniqueDeviceIdentifier,
                BluetoothAddress = mainDevice.BluetoothAddress,
                BatteryLevel = mainDevice.BatteryLevel,

                DoNotifyRemoval = mainDevice.DoNotifyRemoval,
                HasSibling = mainDevice.HasSibling,
                mProtocol = mainDevice.mProtocol,
                IsConnected = mainDevice.IsConnected
            };

            // HasSibling was copied into the sibling at creation, but forwarding checks the main
            // device's HasSibling at the time each event arrives.
            mainDevice.SiblingDevice = siblingDevice;
            Log.Debug($"EchoBleDevice - {nameof(InitializeSiblingFromMain)}; Created sibling with device type: {siblingDevice.DeviceType}");
        }

        /// <summary>
        /// The protocol is cleared only after disconnecting, so a data notification arriving until
        /// then still finds it in OnDataValueChanged.
        /// </summary>
        public void DeInit()
        {
            Log.Debug($"EchoBleDevice - DeInit");

            Disconnect();

            // Only this device's reference is cleared; a sibling created from it still holds the
            // same protocol object.
            mProtocol = null;
        }

        /// <summary>
        /// Creates a gatt session for communication with the remote device.
        /// Will set main supported gatt services and characteristics being 
        /// both the DirectEventCharacteristic and the DirectResponseCharacteristic.
        /// The first one for receiving raw data events, the second for receiving responses to commands
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        public async Task<long> CreateGattSessionAsync(EchoBleDevice device)
        {
            // Runs the setup steps in order: session, service discovery, data notifications,
            // battery notifications, property reads. It returns the first failing step's code and
            // leaves the earlier state in place. Any exception, including one thrown by the Single
            // lookups in the property getters, becomes GattException, and GattSession may already
            // be set at that point.
            Log.Debug($"EchoBleDevice - {nameof(CreateGattSessionAsync)}");            
            Debug.Assert(device != null);            

            try
            {
                // The session comes from the argument's id, while the services below come from
                // this instance's BluetoothLEDevice, so in practice the argument is the device
                // that was connected.
                GattSession = await GattSession.FromDeviceIdAsync(device.BluetoothDeviceId);

                if (GattSession == null)
                {
                    return BleResult.NoGattSession;
                }

                // Maintain connection to the device always. This is necessary to have uninterrupted communication between host and device.
                GattSession.MaintainConnection = true;

                // GattServices is assigned only after this call succeeds; on failure it keeps
                // whatever value it had before.
                BleResult.GattServiceListResult result = await Ble.GetGattServicesAsync(BluetoothLEDevice, true);
                if (!result.IsSuccessful())
                {
                    return result.Result;
                }
                GattServices = result.GattDeviceServicesResult.Services;

                // register for data notifications
                var registerDataResult = await RegisterDataNotificationsAsync(OnDataValueChanged, OnResponseChanged);
                // The handlers registered are this instance's own methods. A failure here returns
                // before battery registration is attempted.
                if (!BleResult.Success(registerDataResult))
                {
                    return registerDataResult;
                }

                var registerBatteryResult = await RegisterBatteryNotificationsAsync(OnBatteryLevelChanged);
                if (!BleResult.Success(registerBatteryResult))
                {
                    return registerBatteryResult;
                }

                // Needs GattServices and both notification registrations in place; it also sets
                // DeviceType, and HasSibling for NATURE devices.
                var currentDevicePropertyResult = await GetDevicePropertiesAsync();
                if (!BleResult.Success(currentDevicePropertyResult))
                {
                    return currentDevicePropertyResult;
                }
            }
            catch (Exception e)
            {
                Log.Error($"EchoBleDevice - {nameof(CreateGattSessionAsync)}; Exception: {e.Message}");
                return BleResult.GattException;
            }

            return BleResult.BLE_RESULT_SUCCESS;
        }

        /// <summary>
        /// Resolves the device object and attaches its status and name handlers but opens no GATT
        /// session; CreateGattSessionAsync must follow.
        /// </summary>
        public async Task<long> ConnectAsync()
        {
            Log.Debug($"EchoBleDevice - {nameof(ConnectAsync)}");

            try
            {
                // A null result means no device could be resolved for that address and is reported
                // as NoBleDevice.
                BluetoothLEDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(this.BluetoothAddress);
                if (BluetoothLEDevice == null)
                    return BleResult.NoBleDevice;

                Log.Debug($"EchoBleDevice - {nameof(ConnectAsync)}; got device {BluetoothLEDevice.Name}");

                // Both handlers are detached in Disconnect from the same object they were attached
                // to.
                BluetoothLEDevice.ConnectionStatusChanged += OnDeviceConnectionStatusChanged;
                BluetoothLEDevice.NameChanged += OnDeviceNameChanged;
                DeviceName = BluetoothLEDevice.Name;
                // Stored here for CreateGattSessionAsync to open the session from.
                BluetoothDeviceId = BluetoothLEDevice.BluetoothDeviceId;                                                                
            }
            catch (Exception e)
            {
                Log.Error($"EchoBleDevice - {nameof(ConnectAsync)}; Exception: {e.Message}");
                return BleResult.GattException;                
            }

            return BleResult.BLE_RESULT_SUCCESS;
        }

        /// <summary>
        /// Releases the GATT session and the device and detaches the device handlers.
        /// </summary>
        public long Disconnect()
        {
            // A second call finds both fields null and only clears IsConnected again. No
            // DeviceDisconnected event is raised by this method.
            Log.Debug($"EchoBleDevice - {nameof(Disconnect)}");
            GattSession?.Dispose();
            GattSession = null;
            if (BluetoothLEDevice != null)
            {
                // Handlers are detached before Dispose, so a status change caused by releasing the
                // device does not reach OnDeviceConnectionStatusChanged.
                BluetoothLEDevice.ConnectionStatusChanged -= OnDeviceConnectionStatusChanged;
                BluetoothLEDevice.NameChanged -= OnDeviceNameChanged;
                BluetoothLEDevice.Dispose();
                BluetoothLEDevice = null;
            }
            IsConnected = false;
            return BleResult.BLE_RESULT_SUCCESS;
        }

        #endregion Public Methods

        #region Gatt Characteristics
        /// <summary>
        /// Registers for events with:
        /// Direct event characteristics - used for receiving asynchronous raw data events
        /// Direct response characteristics - used for receiving responses to user commands
        /// </summary>        
        /// <returns></returns>
        public async Task<long> RegisterDataNotificationsAsync(TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> dataCallback,
            TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> responseCallback)
        {
            // Finds the vendor service by its full 128-bit UUID, then both of its characteristics,
            // and subscribes to them. SingleOrDefault throws InvalidOperationException if the UUID
            // matches more than once; that exception is caught by CreateGattSessionAsync.
            Log.Debug($"EchoBleDevice - {nameof(RegisterDataNotificationsAsync)}");

            // get services
            var service = GattServices.SingleOrDefault(s => s.Uuid == Ble.FormatGattUuidToGuid(ECHO_DEVICE_SERVICE_UUID, isFullUuid: true));
            if (service == null)
            {
                Log.Error($"EchoBleDevice - {nameof(RegisterDataNotificationsAsync)}; Error: {ECHO_DEVICE_SERVICE_UUID} not found in {nameof(GattServices)}");
                return BleResult.BLE_RESULT_NO_SERVICE;
            }            
            
            // Get all the characteristics for this  service
            var characteristicsResult = await Ble.GetCharacteristicsAsync(service);
            if(!characteristicsResult.IsSuccessful())
            {
                Log.Error($"EchoBleDevice - {nameof(RegisterDataNotificationsAsync)}; Error: cannot get characteristics: {characteristicsResult.Result}");
                return characteristicsResult.Result;
            }

            // The characteristic fields are overwritten on every call, so the latest registration
            // decides which objects ShowGattStatus inspects.
            var characteristicsList = characteristicsResult.GattCharacteristicsResult.Characteristics;

            // Sanity check - if null we have something wrong
            DirectEventCharacteristic = characteristicsList.SingleOrDefault(c => c.Uuid == Ble.FormatGattUuidToGuid(OPEN_SERVICE_DIRECT_EVENT_CHARACTERISTIC, isFullUuid: true));
            // Both characteristics are located before either subscription, so a missing one
            // returns without subscribing to anything.
            if (DirectEventCharacteristic == null) 
            {
                Log.Error($"EchoBleDevice - {nameof(RegisterDataNotificationsAsync)}; Error: {OPEN_SERVICE_DIRECT_EVENT_CHARACTERISTIC} not found");
                return BleResult.BLE_RESULT_NO_CHARACTERISTIC;
            }

            DirectResponseCharacteristic = characteristicsList.SingleOrDefault(c => c.Uuid == Ble.FormatGattUuidToGuid(OPEN_SERVICE_DIRECT_RESPONSE_CHARACTERISTIC, isFullUuid: true));
            if (DirectResponseCharacteristic == null)
            {
                Log.Error($"EchoBleDevice - {nameof(RegisterDataNotificationsAsync)}; Error: {OPEN_SERVICE_DIRECT_RESPONSE_CHARACTERISTIC} not found");
                return BleResult.BLE_RESULT_NO_CHARACTERISTIC;
            }

            // The event subscription is made first, then the response subscription; the second is
            // attempted even if the first failed.
            var result = await Ble.RegisterForNotificationsAsync(DirectEventCharacteristic, dataCallback);
            var resultResponse = await Ble.RegisterForNotificationsAsync(DirectResponseCharacteristic, responseCallback);
            // Both registrations are always attempted. If either fails, the code of the first
            // failed registration is returned.
            if (!BleResult.Success(result) || !BleResult.Success(resultResponse))
            {
                Log.Error($"EchoBleDevice - {nameof(RegisterDataNotificationsAsync)}; Error: register for notifications failed on {DirectResponseCharacteristic.Uuid}");
                return BleResult.Success(result) ? resultResponse : result;
            }

            return BleResult.BLE_RESULT_SUCCESS;
        }

        public async Task<long> RegisterBatteryNotificationsAsync(TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> dataCallback)
        {
            Log.Debug($"EchoBleDevice - {nameof(RegisterBatteryNotificationsAsync)}");

            // get services
            var service = GattServices.SingleOrDefault(s => s.Uuid == GattServiceUuids.Battery);
            // The battery service is matched against the platform's standard Battery UUID rather
            // than a formatted short UUID.
            if (service == null)
            {
                Log.Error($"EchoBleDevice - {nameof(RegisterBatteryNotificationsAsync)}; Error: {ECHO_DEVICE_SERVICE_UUID} not found in {nameof(GattServices)}");
                return BleResult.BLE_RESULT_NO_SERVICE;
            }

            // Get all the characteristics for this  service
            var characteristicsResult = await Ble.GetCharacteristicsAsync(service);
            if (!characteristicsResult.IsSuccessful())
            {
                Log.Error($"EchoBleDevice - {nameof(RegisterBatteryNotificationsAsync)}; Error: cannot get characteristics: {characteristicsResult.Result}");
                return characteristicsResult.Result;
            }

            var characteristicsList = characteristicsResult.GattCharacteristicsResult.Characteristics;

            // The battery level characteristic is matched against the platform's standard
            // BatteryLevel UUID.
            BatteryLevelCharacteristic = characteristicsList.SingleOrDefault(c => c.Uuid == GattCharacteristicUuids.BatteryLevel);
            if (BatteryLevelCharacteristic == null)
            {
                Log.Error($"EchoBleDevice - {nameof(RegisterBatteryNotificationsAsync)}; Error: BatteryLevelCharacteristic not found");
                return BleResult.BLE_RESULT_NO_CHARACTERISTIC;
            }

            // The registration code is returned as is, so success here ends the battery setup.
            return await Ble.RegisterForNotificationsAsync(BatteryLevelCharacteristic, dataCallback);
        }

        /// <summary>
        /// Event handler for main data messages
        /// Will route the message to the device protocol decoder
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public void OnDataValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            // Copies the notification into a byte array of exactly the buffer's length and hands
            // it to the decoder. The decode result is only logged; no error reaches a caller from
            // here.
            Log.Debug($"EchoBleDevice - {nameof(OnDataValueChanged)}");

            DataReader reader = DataReader.FromBuffer(args.CharacteristicValue);
            var value = new byte[args.CharacteristicValue.Length];
            reader.ReadBytes(value);

            // Send the data to the Protocol Manager for processing
            long result = mProtocol.AddDecodedData(value, out ScanDataDto scanData);
            // ScanDataDto is formatted through its ToString for the log entry.
            Log.Debug($"EchoBleDevice - {nameof(OnDataValueChanged)}; Result: {BleResult.ToMessage(result)}, Decoded Data: {scanData}");
        }

        /// <summary>
        /// Event handler for response messages, those sent by the device as a response of host command.
        /// These are also raw data but treated as a response EchoStatus
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public void OnResponseChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            Log.Debug($"EchoBleDevice - {nameof(OnResponseChanged)}");

            // A notification that arrives while no request is waiting finds a null field and is
            // dropped. After a timeout the cancelled source is still in the field, so a late
            // response takes it, TrySetResult returns false, and the bytes are discarded.
            DataReader reader = DataReader.FromBuffer(args.CharacteristicValue);
            var value = new byte[args.CharacteristicValue.Length];
            reader.ReadBytes(value);

            // Set the data response to unblock the calling method to read the raw data; the waiter
            // is taken and cleared in one step, so a request publishing a new one is not cleared.
            Interlocked.Exchange(ref _deviceResponse, null)?.TrySetResult(value);
        }

        /// <summary>
        /// Event handler for battery level changes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public void OnBatteryLevelChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            // Unpacks byte 0 of the notification into the packed BatteryLevel and raises
            // BatteryLevelChange on this device, then on the sibling if one is linked. An empty
            // notification value throws IndexOutOfRangeException.
            Log.Debug($"EchoBleDevice - {nameof(OnBatteryLevelChanged)}");

            DataReader reader = DataReader.FromBuffer(args.CharacteristicValue);
            var value = new byte[args.CharacteristicValue.Length];
            reader.ReadBytes(value);

            var currentValue = value[BATTERY_LEVEL_CURRENT_INDEX];
            // Notifications and GetBatteryLevelAsync both write this property, so the most recent
            // of the two decides its value.
            BatteryLevel = FormatBatteryLevel(currentValue);

            // Forward battery level change event to capture layer, and SDK clients
            OnBatteryLevelArrival(BleResult.BLE_RESULT_SUCCESS, BatteryLevel);

            // Both conditions are needed, because HasSibling can be true for a NATURE device
            // before any sibling has been created.
            if (HasSibling && SiblingDevice != null)
            {
                Log.Debug($"EchoBleDevice - {nameof(OnBatteryLevelChanged)}; Forwarding battery level change event to sibling device: " + SiblingDevice.DeviceName);
                SiblingDevice.OnBatteryLevelArrival(BleResult.BLE_RESULT_SUCCESS, BatteryLevel);
            }
        }
        #endregion // Gatt Characteristics

        #region Event Handlers
        /// <summary>
        /// Event called whenever the device changes connection state
        /// No need to manage the state explicitly since the Disconnect method checks for this automatically
        /// </summary>
        /// <param name="device"></param>
        /// <param name="eventArgs"></param>        
        private void OnDeviceConnectionStatusChanged(BluetoothLEDevice device, object eventArgs)
        {
            // Treats every status other than Connected as a disconnect, so each such notification
            // raises DeviceDisconnected again. The handler does not release the device; Disconnect
            // does that.
            Log.Debug($"EchoBleDevice - {nameof(OnDeviceConnectionStatusChanged)}; Device: " + device.Name);
            string statusText;
            if (device.ConnectionStatus == BluetoothConnectionStatus.Connected)
            {
                statusText = "Connected";
                IsConnected = true;
            }
            else
            {
                statusText = "Disconnected";
                IsConnected = false;
                // Forward device disconnect event to capture layer, and SDK clients
                OnDeviceDisconnected(BleResult.BLE_RESULT_SUCCESS);

                // The sibling raises its own DeviceDisconnected with itself as sender, so its
                // subscribers see the sibling object.
                if (HasSibling && SiblingDevice != null)
                {
                    Log.Debug($"EchoBleDevice - {nameof(OnDeviceConnectionStatusChanged)}; Forwarding disconnect event to sibling device: " + SiblingDevice.DeviceName);
                    SiblingDevice.OnDeviceDisconnected(BleResult.BLE_RESULT_SUCCESS);   
                }               
            }
            Log.Debug($"EchoBleDevice - {nameof(OnDeviceConnectionStatusChanged)}; Status: " + statusText);
        }

        /// <summary>
        /// Event called whenever the device changes its friendly name
        /// </summary>
        /// <param name="device"></param>
        /// <param name="eventArgs"></param>
        private void OnDeviceNameChanged(BluetoothLEDevice device, object eventArgs)
        {
            // Replaces DeviceName with the platform's current name, which ConnectAsync also used
            // as the initial value.
            DeviceName = device.Name;
            Log.Debug($"EchoBleDevice - {nameof(OnDeviceNameChanged)}; new name: " + DeviceName);
        }

        #endregion Event Handlers

        #region Event notifiers
        /// <summary>
        /// These raise their events with this object as sender; with no subscribers the
        /// null-conditional invoke does nothing.
        /// </summary>
        internal void OnDataArrival(long result, ScanDataDto scanData)
        {
            // Internal so other code in the assembly can deliver decoded scan data through this
            // device's event.
            DataArrival?.Invoke(this, new DataArrivalArgs(result, scanData));
        }

        private void OnDeviceDisconnected(long result)
        {
            DeviceDisconnected?.Invoke(this, new DeviceConnectedArgs(result));
        }

        /// <summary>
        /// Private, but callable on the sibling from the main device, because access is checked per
        /// class, not per instance.
        /// </summary>
        private void OnBatteryLevelArrival(long result, ulong batteryLevel)
        {
            BatteryLevelChange?.Invoke(this, new BatteryLevelChangeArgs(result, batteryLevel));
        }
        #endregion

        #region Device Properties
        /// <summary>
        /// Packs a percentage into a 64-bit value. Example with current 75 (0x4B): 0x64 &lt;&lt; 24
        /// = 0x64000000, 0x4B &lt;&lt; 8 = 0x4B00, min 0 &lt;&lt; 16 = 0, so the result is
        /// 0x64004B00 (1677740800). The fields do not overlap, so the order of the ORs does not
        /// matter.
        /// </summary>
        private ulong FormatBatteryLevel(ulong currentValue)
        {
            ulong batteryLevel = 0;
            ulong max = BATTERY_LEVEL_MAX;
            ulong min = BATTERY_LEVEL_MIN;

            // A current value above 255 would spill into the min field; callers pass a single
            // byte, so it stays within bits 8-15.
            batteryLevel = batteryLevel | (max << BATTERY_LEVEL_MAX_SHIFT);
            batteryLevel = batteryLevel | (currentValue << BATTERY_LEVEL_CURRENT_SHIFT);
            batteryLevel = batteryLevel | (min << BATTERY_LEVEL_MIN_SHIFT);

            return batteryLevel;
        }

        /// <summary>
        /// Builds the little-endian product id with the byte at index 3 as the low byte and index 4
        /// as the high byte. Example: bytes [.., .., .., 0x34, 0x12] give 0x1234. Input shorter than
        /// 5 bytes throws IndexOutOfRangeException.
        /// </summary>
        private ushort FormatPnpId(byte[] pnpId)
        {
            // C# shift binds tighter than |, so the second step ORs in (byte 4 << 8) and does not
            // shift the partial result.
            ushort productId = 0;
            productId = (ushort)(productId | pnpId[PNP_PRODUCT_ID_LSB_INDEX]);
            productId = (ushort)(productId | pnpId[PNP_PRODUCT_ID_MSB_INDEX] << PNP_PRODUCT_ID_SHIFT);
            
            return productId;
        }

        /// <summary>
        /// Reads battery, software, firmware and hardware versions, then the PnP id, in that order,
        /// and stops at the first failure. Properties read before the failure stay updated, later
        /// ones keep their old values, and DeviceType changes only if every read succeeds.
        /// </summary>
        public async Task<long> GetDevicePropertiesAsync()
        {
            Log.Debug($"EchoBleDevice - {nameof(GetDevicePropertiesAsync)}");

            var batteryLevelResult = await GetBatteryLevelAsync();
            if (!batteryLevelResult.IsSuccessful()) 
                return batteryLevelResult.Result;

            BatteryLevel = batteryLevelResult.ulongValue;
            Log.Debug($"EchoBleDevice - {nameof(GetDevicePropertiesAsync)}; BatteryLevel: {BatteryLevel}");            

            var softwareVersionResult = await GetSoftwareVersionAsync();
            if (!softwareVersionResult.IsSuccessful()) 
                return softwareVersionResult.Result;                                        
            SoftwareVersion = softwareVersionResult.stringValue;

            var firmwareVersionResult = await GetFirmwareVersionAsync();
            if (!firmwareVersionResult.IsSuccessful())
                return firmwareVersionResult.Result;            
            FirmwareVersion = firmwareVersionResult.stringValue;

            var hardwareVersionResult = await GetHardwareVersionAsync();
            if (!hardwareVersionResult.IsSuccessful()) 
                return hardwareVersionResult.Result;            
            HardwareVersion = hardwareVersionResult.stringValue;

            var pnpIdResult = await GetPnpIdAsync();
            if (!pnpIdResult.IsSuccessful()) 
                return pnpIdResult.Result;            
            PnpId = pnpIdResult.ushortValue;

            // Besides returning the type, this call sets HasSibling to true for NATURE devices.
            DeviceType = GetDeviceTypeFromPnpId();

            return BleResult.BLE_RESULT_SUCCESS;
        }

        /// <summary>
        /// Reads the battery level in a GATT characteristic format for the current battery level (0-100%)
        /// </summary>        
        public async Task<BleResult.UlongResult> GetBatteryLevelAsync()
        {
            Log.Debug($"EchoBleDevice - {nameof(GetBatteryLevelAsync)}");
            // Single throws InvalidOperationException when the service is missing or repeated;
            // this method does not catch it. The short 16-bit UUID is expanded by
            // Ble.FormatGattUuidToGuid.
            var service = GattServices.Single(s => s.Uuid == Ble.FormatGattUuidToGuid(BATTERY_LEVEL_SERVICE_UUID, isFullUuid: false));
            var byteResult = await Ble.GetCharacteristicBytes(service, Ble.FormatGattUuidToGuid(BATTERY_LEVEL_CHARACTERISTIC, isFullUuid: false));
            // The read's result code is carried over; ulongValue is set only on success and
            // otherwise keeps its default.
            var ulongResult = new BleResult.UlongResult(byteResult.Result);
            if(byteResult.IsSuccessful())
            {
                // An empty byte value throws IndexOutOfRangeException here.
                var currentValue = byteResult.byteValue[BATTERY_LEVEL_CURRENT_INDEX];
                ulongResult.ulongValue = FormatBatteryLevel(currentValue);
            }            
            return ulongResult;
        }

        public async Task<BleResult.StringResult> GetFirmwareVersionAsync()
        {
            Log.Debug($"EchoBleDevice - {nameof(GetFirmwareVersionAsync)}");
            // Each version getter looks up the device information service again and returns the
            // string read for its own characteristic.
            var service = GattServices.Single(s => s.Uuid == Ble.FormatGattUuidToGuid(DEVICE_INFORMATION_SERVICE_UUID, isFullUuid: false));
            return await Ble.GetCharacteristicString(service, Ble.FormatGattUuidToGuid(FIRMWARE_REVISION_STRING_CHARACTERISTIC, isFullUuid: false));            
        }        

        public async Task<BleResult.StringResult> GetSoftwareVersionAsync()
        {
            Log.Debug($"EchoBleDevice - {nameof(GetSoftwareVersionAsync)}");
            var service = GattServices.Single(s => s.Uuid == Ble.FormatGattUuidToGuid(DEVICE_INFORMATION_SERVICE_UUID, isFullUuid: false));
            return await Ble.GetCharacteristicString(service, Ble.FormatGattUuidToGuid(SOFTWARE_REVISION_STRING_CHARACTERISTIC, isFullUuid: false));
        }

        public async Task<BleResult.StringResult> GetHardwareVersionAsync()
        {
            Log.Debug($"EchoBleDevice - {nameof(GetHardwareVersionAsync)}");
            var service = GattServices.Single(s => s.Uuid == Ble.FormatGattUuidToGuid(DEVICE_INFORMATION_SERVICE_UUID, isFullUuid: false));
            return await Ble.GetCharacteristicString(service, Ble.FormatGattUuidToGuid(HARDWARE_REVISION_CHARACTERISTIC, isFullUuid: false));
        }

        public async Task<BleResult.UshortResult> GetPnpIdAsync()
        {
            Log.Debug($"EchoBleDevice - {nameof(GetPnpIdAsync)}");
            var service = GattServices.Single(s => s.Uuid == Ble.FormatGattUuidToGuid(DEVICE_INFORMATION_SERVICE_UUID, isFullUuid: false));
            // The raw bytes are reduced to the product id only; the other PnP ID fields are not
            // kept.
            var byteResult = await Ble.GetCharacteristicBytes(service, Ble.FormatGattUuidToGuid(PnP_ID_CHARACTERISTIC, isFullUuid: false));
            var ushortResult = new BleResult.UshortResult(byteResult.Result);
            if (byteResult.IsSuccessful())
            {
                // Runs only on a successful read, so a failed read leaves ushortValue at its
                // default.
                ushortResult.ushortValue = FormatPnpId(byteResult.byteValue);
            }
            return ushortResult;
        }

        /// <summary>
        /// Determine the device type from it's Product Id
        /// </summary>
        public int GetDeviceTypeFromPnpId()
        {
            // Any product id not listed, including 0 before a PnP read, gives ECHO. Example: PnpId
            // 0x0A03 matches NATURE, so the result is NATURE and HasSibling becomes true.
            var resultType = (int)BleDeviceType.ECHO;
            switch (PnpId)
            {
                case (int)BlePnPProductId.IMAGR4:
                    resultType = (int)BleDeviceType.IMAGR;
                    break;
                case (int)BlePnPProductId.IMAGR6:
                    resultType = (int)BleDeviceType.IMAGR6;
                    break;
                case (int)BlePnPProductId.NATURE:
                    resultType = (int)BleDeviceType.NATURE;
                    // HasSibling is only ever set true here, never back to false, so a later call
                    // with another id keeps it set.
                    HasSibling = true;
                    break;
                case (int)BlePnPProductId.Moose4:
                    resultType = (int)BleDeviceType.Moose4;
                    break;
            }            
            return resultType;
        }

        /// <summary>
        /// The caller supplies the characteristic list. The command goes to the direct command
        /// characteristic and the method returns the write status without waiting for a response
        /// notification.
        /// </summary>
        public async Task<long> PlayLightsAsync(GattCharacteristicsResult characs, byte uiSequence)
        {
            var buf = BleUtil.SetByte(EchoBleProtocol.PLAY_UI_SEQUENCE_CMD, uiSequence);
            return await WriteCharacDataAsBytesAsync(characs, OPEN_SERVICE_DIRECT_COMMAND_CHARACTERISTIC, buf);
        }

        /// <summary>
        /// Same path as PlayLightsAsync, with the sound command and value.
        /// </summary>
        public async Task<long> PlaySoundAsync(GattCharacteristicsResult characs, byte sound)
        {
            var buf = BleUtil.SetByte(EchoBleProtocol.PLAY_SOUND_SEQUENCE_CMD, sound);
            return await WriteCharacDataAsBytesAsync(characs, OPEN_SERVICE_DIRECT_COMMAND_CHARACTERISTIC, buf);
        }
        #endregion // Device Properties

        #region Byte data
        /// <summary>
        /// Will send a byte array as an internal command to the device
        /// and it will return a byte array which should be internally decoded as a EchoStatus (raw response)
        /// This is the most complete command execution
        /// </summary>        
        public async Task<BleResult.ByteResult> SendDataToDeviceWithResponse(byte[] bytes)
        {
            // Execute the command
            var service = GattServices.SingleOrDefault(s => s.Uuid == Ble.FormatGattUuidToGuid(ECHO_DEVICE_SERVICE_UUID, isFullUuid: true));
            // A missing vendor service is reported in the result instead of being thrown.
            if (service == null)
            {
                Log.Error($"EchoBleDevice- SendDataToDevice; Error: {ECHO_DEVICE_SERVICE_UUID} not found in {nameof(GattServices)}");
                return new BleResult.ByteResult(BleResult.BLE_RESULT_NO_SERVICE);
            }
            // Characteristics are fetched again on every call rather than taken from the fields
            // set at registration.
            var characResult = await Ble.GetCharacteristicsAsync(service);
            if (!characResult.IsSuccessful())
            {
                Log.Error($"EchoBleDevice - SendDataToDevice; Error: could not get characteristics for {ECHO_DEVICE_SERVICE_UUID}");
                return new BleResult.ByteResult(characResult.Result);
            }

            // The waiter is published before the write, so a response notification that arrives
            // right after the write finds it. A second concurrent call replaces the first waiter,
            // and the first then ends only by its timeout.
            var byteResponse = new TaskCompletionSource<byte[]>();
            _deviceResponse = byteResponse;

            // Blocks a thread-pool thread for 4000 ms and then cancels. If the response already
            // arrived, TrySetCanceled has no effect.
            var timeoutTask = Task.Run(() =>
            {
                Thread.Sleep(TIMEOUT_MS);
                byteResponse.TrySetCanceled();
            });

            // The write status is not checked before waiting, so a failed write still waits for a
            // response or the timeout, and the result carries the write's failure code.
            var result = await WriteCharacDataAsBytesAsync(characResult.GattCharacteristicsResult, OPEN_SERVICE_DIRECT_COMMAND_CHARACTERISTIC, bytes);

            try
            {
                // On success the result carries the write's code together with the response bytes.
                var receivedBytes = await byteResponse.Task;
                return new BleResult.ByteResult(result) { byteValue = receivedBytes };
            }
            catch(Exception)
            {
                // Timeout cancellation surfaces here as an exception; the result then has the
                // write code but no byteValue set.
                return new BleResult.ByteResult(result);
            }            
        }

        /// <summary>
        /// Writes a byte array to the given characteristic
        /// </summary>        
        /// <param name="characteristic"></param>
        /// <param name="commandData"></param>
        public async Task<long> WriteCharacDataAsBytesAsync(GattCharacteristicsResult characs, string characteristic, byte[] commandData)
        {
            // Sends raw bytes to the characteristic whose full UUID matches and maps the GATT
            // status to a result code. A missing or repeated characteristic makes Single throw,
            // and that is reported as a write failure.
            try
            {
                var charac = characs.Characteristics.Single(c => c.Uuid == Ble.FormatGattUuidToGuid(characteristic, isFullUuid: true));
                // Send the command
                using (var writer = new DataWriter())
                {
                    writer.WriteBytes(commandData);
                    // DetachBuffer hands the written bytes to the write; the writer is disposed
                    // only after the write has completed.
                    GattWriteResult result = await charac.WriteValueWithResultAsync(writer.DetachBuffer());
                    return Ble.MapGattStatus(result.Status);
                }
            }
            catch (Exception e)
            {
                Log.Error($"EchoBleDevice - {nameof(WriteCharacDataAsBytesAsync)}; Exception writing characteristic value: {e.Message}");
                return BleResult.BLE_RESULT_WRITE_CHARACTERISTIC_FAILURE;
            }
        }
        #endregion // Byte data

        #region Test
        public async Task TestPlaySuccessOrFailUiAsync(GattCharacteristicsResult characs, bool success)
        {
            // Lights are played before the sound, and the sound is sent only after the lights
            // write has finished; both results are ignored.
            await PlayLightsAsync(characs, success ? EchoBleProtocol.UI_SUCCESS : EchoBleProtocol.UI_FAILURE);
            await PlaySoundAsync(characs, success ? EchoBleProtocol.SOUND_SUCCESS : EchoBleProtocol.SOUND_FAILURE);
        }
        /// <summary>
        /// Will split a hex string into a byte where each two characters is one byte
        /// Then it will pass the data into the command read
        /// </summary>
        /// <returns></returns>
        public static ScanDataDto TestGetScanData()
        {
            // Decodes a fixed sample with a fresh protocol and a throwaway device, so no live
            // device's decoder state is touched. scanData is returned whatever the result code
            // was.
            Log.Debug($"EchoBleDevice - TestGetScanData; ---- https://www.prospectpark.org ----");
            ScanDataDto scanData;

            String hexString = "C05B002DB0C104A0030101C207046CDEAA105780C31C68747470733A2F2F7777772E70726F73706563747061726B2E6F7267";
            byte[] bytes = BleUtil.StringToByteArray(hexString);
            // The throwaway device is never connected and has no handlers attached.
            var protocol = new EchoBleProtocol(new EchoBleDevice());
            long result = protocol.AddDecodedData(bytes, out scanData);
            if (result == BleResult.BLE_RESULT_IMAGE_SLICE && scanData != null)
            {
                Log.Debug($"EchoBleDevice - {nameof(TestGetScanData)}; success: {BleResult.ToMessage(result)}");
            }
            else
            {
                Log.Debug($"EchoBleDevice - {nameof(TestGetScanData)}; result: {BleResult.ToMessage(result)}");
            }

            // May be null when decoding did not produce scan data.
            return scanData;
        }

        /// <summary>
        /// Tests data input commands - invalid and valid samples
        /// </summary>
        public void TestParsing()
        {
            // Runs seven fixed inputs through the decoder and only logs each result; nothing is
            // asserted. Each case builds a new protocol, so partial state left by one case cannot
            // affect the next.
            Log.Debug($"EchoBleDevice - TestParsing; ---- 2 byte length ----");
            ScanDataDto scanData;

            String dataString = "C15B03B3B0C10420030101C207045A394AF75780C38203A02122232425262728292A2B2C2D2E2F303132333435363738393A3B3C3D3E3F404142434445464748494A4B4C4D4E4F505152535455565758595A5B5C5D5E5F606162636465666768696A6B6C6D6E6F707172737475767778797A7B7C7D7EC2A0C2A1C2A2C2A3C2A4C2A5C2A6C2A7C2A8C2A9C2AAC2ABC2ACC2AEC2AFC2B0C2B1C2B2C2B3C2B4C2B5C2B6C2B7C2B8C2B9C2BAC2BBC2BCC2BDC2BEC2BFC380C381C382C383C384C385C386C387C388C389C38AC38BC38CC38DC38EC38FC390C391C392C393C394C395C396C397C398C399C39AC39BC39CC39DC39EC39FC3A0C3A1C3A2C3A3C3A4C3A5C3A6C3A7C3A8C3A9C3AAC3ABC3ACC3ADC3AEC3AFC3B0C3B1C3B2C3B3C3B4C3B5C3B6C3B7C3B8C3B9C3BAC3BBC3BCC3BDC3BEC3BFC482C483C484C485C486C487C48CC48DC48EC48FC490C491C498C499C49AC49BC4B9C4BAC4BDC4BEC581C582C583C584C587C588C590C591C592C593C594C595C598C599C59AC59BC59EC59FC5A0C5A1C5A2C5A3C5A4C5A5C5AEC5AFC5B0C5B1C5B8C5B9C5BAC5BBC5BCC5BDC5BEC692CB86CB87CB98CB99CB9BCB9CCB9DE28093E28094E28098E28099E2809AE2809CE2809DE2809EE280A0E280A1E280A2E280A6E280B0E280B9E280BAE282ACE284A20A0AC2A00A0A2122232425262728292A2B2C2D2E2F303132333435363738393A3B3C3D3E3F404142434445464748494A4B4C4D4E4F505152535455565758595A5B5C5D5E5F606162636465666768696A6B6C6D6E6F707172737475767778797A7B7C7D7EC2A0C2A1C2A2C2A3C2A4C2A5C2A6C2A7C2A8C2A9C2AAC2ABC2ACC2AEC2AFC2B0C2B1C2B2C2B3C2B4C2B5C2B6C2B7C2B8C2B9C2BAC2BBC2BCC2BDC2BEC2BFC380C381C382C383C384C385C386C387C388C389C38AC38BC38CC38DC38EC38FC390C391C392C393C394C395C396C397C398C399C39AC39BC39CC39DC39EC39FC3A0C3A1C3A2C3A3C3A4C3A5C3A6C3A7C3A8C3A9C3AAC3ABC3ACC3ADC3AEC3AFC3B0C3B1C3B2C3B3C3B4C3B5C3B6C3B7C3B8C3B9C3BAC3BBC3BCC3BDC3BEC3BFC482C483C484C485C486C487C48CC48DC48EC48FC490C491C498C499C49AC49BC4B9C4BAC4BDC4BEC581C582C583C584C587C588C590C591C592C593C594C595C598C599C59AC59BC59EC59FC5A0C5A1C5A2C5A3C5A4C5A5C5AEC5AFC5B0C5B1C5B8C5B9C5BAC5BBC5BCC5BDC5BEC692CB86CB87CB98CB99CB9BCB9CCB9DE28093E28094E28098E28099E2809AE2809CE2809DE2809EE280A0E280A1E280A2E280A6E280B0E280B9E280BAE282ACE284A2";
            byte[] bytes = BleUtil.StringToByteArray(dataString);

            // The first input uses the two-byte length form named in the log line above.
            var protocol = new EchoBleProtocol(new EchoBleDevice());
            long result;
            result = protocol.AddDecodedData(bytes, out scanData);
            if (result == BleResult.BLE_RESULT_IMAGE_SLICE && scanData != null)
            {
                Log.Debug($"EchoBleDevice - {nameof(TestParsing)}; success: {BleResult.ToMessage(result)}");
            }
            else
            {
                Log.Debug($"EchoBleDevice - {nameof(TestParsing)}; result: {BleResult.ToMessage(result)}");
            }

            Log.Debug($"EchoBleDevice - {nameof(TestParsing)}; ---- https://www.prospectpark.org ----");
            dataString = "C05B002DB0C104A0030101C207046CDEAA105780C31C68747470733A2F2F7777772E70726F73706563747061726B2E6F7267";
            bytes = BleUtil.StringToByteArray(dataString);
            protocol = new EchoBleProtocol(new EchoBleDevice());
            result = protocol.AddDecodedData(bytes, out scanData);
            if (result == BleResult.BLE_RESULT_IMAGE_SLICE && scanData != null)
            {
                Log.Debug($"EchoBleDevice - {nameof(TestParsing)}; success: {BleResult.ToMessage(result)}");
            }
            else
            {
                Log.Debug($"EchoBleDevice - {nameof(TestParsing)}; result: {BleResult.ToMessage(result)}");
            }

            Log.Debug($"EchoBleDevice - {nameof(TestParsing)}; error: message type code != data event");
            // Identical to the previous input except one byte, B0 in the earlier input and FF
            // here.
            dataString = "C05B002DFFC104A0030101C207046CDEAA105780C31C68747470733A2F2F7777772E70726F73706563747061726B2E6F7267";
            bytes = BleUtil.StringToByteArray(dataString);
            protocol = new EchoBleProtocol(new EchoBleDevice());
            result = protocol.AddDecodedData(bytes, out scanData);
            if (result == BleResult.BLE_RESULT_IMAGE_SLICE && scanData != null)
            {
                Log.Debug($"EchoBleDevice - {nameof(TestParsing)}; success: {BleResult.ToMessage(result)}");
            }
            else
            {
                Log.Debug($"EchoBleDevice - {nameof(TestParsing)}; result: {BleResult.ToMessage(result)}");
            }

            Log.Debug($"EchoBleDevice - {nameof(TestParsing)}; error: data tag length set but no data");
            // The same input cut off at the end of the header, with no data bytes after it.
            dataString = "C05B002DB0C104A0030101C207046CDEAA105780C31C";
            bytes = BleUtil.StringToByteArray(dataString);
            protocol = new EchoBleProtocol(new EchoBleDevice());
            result = protocol.AddDecodedData(bytes, out scanData);
            if (result == BleResult.BLE_RESULT_IMAGE_SLICE && scanData != null)
            {
                Log.Debug($"EchoBleDevice - {nameof(TestParsing)}; success: {BleResult.ToMessage(result)}");
            }
            else
            {
                Log.Debug($"EchoBleDevice - {nameof(TestParsing)}; result: {BleResult.ToMessage(result)}");
            }

            Log.Debug($"EchoBleDevice - {nameof(TestParsing)}; error: data > length");
            // The same input with extra bytes appended after the data.
            dataString = "C05B002DB0C104A0030101C207046CDEAA105780C31C68747470733A2F2F7777772E70726F73706563747061726B2E6F72677061726B2E6F7267";
            bytes = BleUtil.StringToByteArray(dataString);
            protocol = new EchoBleProtocol(new EchoBleDevice());
            result = protocol.AddDecodedData(bytes, out scanData);
            if (result == BleResult.BLE_RESULT_IMAGE_SLICE && scanData != null)
            {
                Log.Debug($"EchoBleDevice - {nameof(TestParsing)}; success: {BleResult.ToMessage(result)}");
            }
            else
            {
                Log.Debug($"EchoBleDevice - {nameof(TestParsing)}; result: {BleResult.ToMessage(result)}");
            }

            Log.Debug($"EchoBleDevice - {nameof(TestParsing)}; error: data < length");
            // The same input with its trailing bytes removed.
            dataString = "C05B002DB0C104A0030101C207046CDEAA105780C31C68747470733A2F2F7777772E70726F73706563747061726B";
            bytes = BleUtil.StringToByteArray(dataString);
            protocol = new EchoBleProtocol(new EchoBleDevice());
            result = protocol.AddDecodedData(bytes, out scanData);
            if (result == BleResult.BLE_RESULT_IMAGE_SLICE && scanData != null)
            {
                Log.Debug($"EchoBleDevice - {nameof(TestParsing)}; success: {BleResult.ToMessage(result)}");
            }
            else
            {
                Log.Debug($"EchoBleDevice - {nameof(TestParsing)}; result: {BleResult.ToMessage(result)}");
            }

            Log.Debug($"EchoBleDevice - {nameof(TestParsing)}; error - data < length");
            // An empty array, to check the decoder on zero-length input.
            bytes = new byte[0];
            protocol = new EchoBleProtocol(new EchoBleDevice());
            result = protocol.AddDecodedData(bytes, out scanData);
            if (result == BleResult.BLE_RESULT_IMAGE_SLICE && scanData != null)
            {
                Log.Debug($"EchoBleDevice - {nameof(TestParsing)}; success: {BleResult.ToMessage(result)}");
            }
            else
            {
                Log.Debug($"EchoBleDevice - {nameof(TestParsing)}; result: {BleResult.ToMessage(result)}");
            }
        }
        #endregion

        #region Utility
        /// <summary>
        /// Forwards GattServices as it stands, so before a session exists the helper receives null.
        /// </summary>
        public async Task ShowGattServicesAsync()
        {
            await Ble.ShowAllGattServicesAsync(GattServices);
        }

        public void ShowProperties()
        {
            // Logs the identity, versions and battery level for diagnostics; it changes no state.
            Log.Debug($"EchoBleDevice - {nameof(ShowProperties)};");
            Log.Debug($"EchoBleDevice - {nameof(ShowProperties)}; Name: {DeviceName}");            
            Log.Debug($"EchoBleDevice - {nameof(ShowProperties)}; Bluetooth address: {BluetoothAddress:X12}");
            Log.Debug($"EchoBleDevice - {nameof(ShowProperties)}; Type: {DeviceType}");
            Log.Debug($"EchoBleDevice - {nameof(ShowProperties)}; guid: {GUID}");            
            Log.Debug($"EchoBleDevice - {nameof(ShowProperties)}; UUID: {UniqueDeviceIdentifier}");
            // Example: a BatteryLevel of 0x64004B00 shifted right by 8 gives 0x64004B, and masking
            // with 0xFF leaves 0x4B, logged as 75%.
            Log.Debug($"EchoBleDevice - {nameof(ShowProperties)}; Battery level: {(BatteryLevel >> BATTERY_LEVEL_CURRENT_SHIFT) & 0xFF}%");
            Log.Debug($"EchoBleDevice - {nameof(ShowProperties)}; Software version: {SoftwareVersion}");
            Log.Debug($"EchoBleDevice - {nameof(ShowProperties)}; Firmware version: {FirmwareVersion}");
            Log.Debug($"EchoBleDevice - {nameof(ShowProperties)}; Hardware version: {HardwareVersion}");
        }

        /// <summary>
        /// Exceptions from reading the session status are logged, not rethrown, so this call does
        /// not fail.
        /// </summary>
        public async Task ShowGattStatus()
        {
            try
            {
                Log.Debug($"EchoBleDevice - {nameof(ShowGattStatus)}");
                if (GattSession != null)
                {
                    Log.Debug($"EchoBleDevice - {nameof(ShowGattStatus)}; Gatt session status: {GattSession.SessionStatus}");
                }

                if (DirectEventCharacteristic != null)
                {
                    // Reads the status through the characteristic's owning service, so it reports
                    // the session the characteristic belongs to.
                    var charStatus = DirectEventCharacteristic?.Service?.Session.SessionStatus;
                    Log.Debug($"EchoBleDevice - {nameof(ShowGattStatus)}; DirectEventCharacteristic status: {charStatus}");
                }
            }
            catch(Exception e)
            {
                Log.Error($"EchoBleDevice - {nameof(ShowGattStatus)}; exception: {e.Message}");
            }
        }
        #endregion // Utility

        #region EventArgs and Delegates
        /// <summary>
        /// Public fields, filled once in the constructor and not changed by this class afterwards.
        /// </summary>
        public class DataArrivalArgs : EventArgs
        {
            public long result;
            public ScanDataDto scanData;

            public DataArrivalArgs(long result, ScanDataDto scanDataValue)
            {
                this.result = result;
                scanData = scanDataValue;
            }
        }

        /// <summary>
        /// Despite its name, it is used for the disconnect event; the result passed in this class
        /// is BLE_RESULT_SUCCESS.
        /// </summary>
        public class DeviceConnectedArgs : EventArgs
        {
            public long result;

            public DeviceConnectedArgs(long result)
            {
                this.result = result;
            }
        }

        /// <summary>
        /// batteryLevel is the packed value; subscribers unpack the percentage from bits 8-15.
        /// </summary>
        public class BatteryLevelChangeArgs : EventArgs
        {
            public long result;
            public ulong batteryLevel;

            public BatteryLevelChangeArgs(long result, ulong batteryLevelValue)
            {
                this.result = result;
                this.batteryLevel = batteryLevelValue;
            }
        }
        #endregion // EventArgs and Delegates
    }

    /// <summary>
    /// Stored as an int in DeviceType; the 0 set by Init matches none of these values.
    /// </summary>
    public enum BleDeviceType
    {
        ECHO = 1,
        ECHO_SIBLING = 2,
        IMAGR = 3,
        IMAGR6 = 4,
        NATURE = 5,
        Moose4 = 6
    }

    /// <summary>
    /// Product ids read from the PnP ID characteristic, within 16 bits.
    /// </summary>
    public enum BlePnPProductId
    {
        /// <summary>
        /// GetDeviceTypeFromPnpId compares PnpId against these values after casting them to int.
        /// </summary>
        IMAGR4 = 0x0A01,
        IMAGR6 = 0x0A02,
        NATURE = 0x0A03,
        Moose4 = 0x0A04
    }
}
