/*
 * Wraps one Bluetooth LE device on Windows. It finds the device by address, opens a GATT session,
 * subscribes to scan-event, command-reply and battery notifications, and reads version strings
 * from the Device Information service. The steps must run as Init, then ConnectAsync, then
 * CreateGattSessionAsync, because each uses fields the previous one set, and the last fills the
 * service list that later lookups search. Scan notifications go into a per-device S550BLEProtocol
 * decoder and reach listeners through DataArrival once a record is complete; battery and
 * connection changes raise their own events. Commands go out through SendDataToDeviceWithResponse,
 * which parks one TaskCompletionSource that OnResponseChanged completes with the reply or a timer
 * cancels, and GetProperty and SetProperty route property IDs to these values and commands.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;
using static BleLib.BleResult;

namespace BleLib
{
    public partial class BleDevice
    {
        /// <summary>
        /// ConnectAsync matches these as substrings of the name Windows reports, to choose the
        /// device type code.
        /// </summary>
        public const string DEVICE_S550 = "Socket S550";
        public const string DEVICE_S320 = "Socket S320";

        public const string DEVICE_MANAGER = "BleDeviceManager";
        public const int MOCK_DEVICE_MANAGER_HANDLE = 0x15B38;
        public const int MOCK_DEVICE_HANDLE = 0x56CE;

        /// <summary>
        /// OnDataValueChanged uses these with DEVICE_TYPE_FUNCTION_SHIFT to pull the function field
        /// out of DeviceType; a field equal to DEVICE_TYPE_FUNCTION_SCANNER marks a scanner.
        /// </summary>
        const int DEVICE_TYPE_FUNCTION_MASK = 0x3F00;
        const int DEVICE_TYPE_FUNCTION_SCANNER = 0x0001;
        const int DEVICE_TYPE_FUNCTION_SHIFT = 8;

        /// <summary>
        /// Bit positions and bounds for the packed battery value that FormatBatteryLevel builds;
        /// BATTERY_LEVEL_CURRENT_INDEX is the byte of the GATT read that holds the percentage.
        /// </summary>
        const int BATTERY_LEVEL_CURRENT_SHIFT = 8;
        const int BATTERY_LEVEL_MIN_SHIFT = 16;
        const int BATTERY_LEVEL_MAX_SHIFT = 24;
        const int BATTERY_LEVEL_MAX = 100;
        const int BATTERY_LEVEL_MIN = 0;
        const int BATTERY_LEVEL_CURRENT_INDEX = 0;

        const int TIMEOUT_SHIFT = 8;
        const int INITIAL_INDEX = 0;
        const int INITIAL_TIMEMOUT = 0;
        /// <summary>
        /// Extra bytes appended to the power-off base commands: one byte per timer for most
        /// devices, two bytes per timer for the S320 type.
        /// </summary>
        const int POWER_OFF_TIMEOUT_TOTAL_BYTES = 2;
        const int S320_POWER_OFF_TIMEOUT_TOTAL_BYTES = 4;
        const int INITIAL_TIMEOUT_INDEX = 0;

        /// <summary>
        /// How long SendDataToDeviceWithResponse waits for a reply; when this many milliseconds
        /// pass, the timer task cancels the pending reply.
        /// </summary>
        private const int TimeoutMs = 4000;
        /// <summary>
        /// Pending reply slot. SendDataToDeviceWithResponse stores a new source here before it
        /// writes, and OnResponseChanged removes it with Interlocked.Exchange, so each source gets
        /// at most one reply. Null means no command is waiting.
        /// </summary>
        private TaskCompletionSource<byte[]> _deviceResponse = null;

        /// <summary>
        /// Init sets this, and ConnectAsync may overwrite it from the device name. Both the
        /// function bits and the exact value 0x5011C select decoding and command formats in this
        /// class.
        /// </summary>
        public int DeviceType { get; set; }
        public ulong BluetoothAddress { get; set; }
        public BluetoothDeviceId BluetoothDeviceId { get; set; }
        /// <summary>
        /// ConnectAsync fills BluetoothLEDevice and CreateGattSessionAsync fills GattSession; both
        /// are null until those steps succeed.
        /// </summary>
        public BluetoothLEDevice BluetoothLEDevice;
        public GattSession GattSession;
        public string DeviceName { get; set; }
        public string GUID { get; set; }
        public string UniqueDeviceIdentifier { get; set; }
        public string FirmwareVersion { get; set; }
        public string HardwareVersion { get; set; }
        public string SoftwareVersion { get; set; }
        /// <summary>
        /// Holds the packed battery value, not a percentage. Read the percentage as (BatteryLevel
        /// &gt;&gt; 8) &amp; 0xFF, as ShowProperties does.
        /// </summary>
        public UInt64 BatteryLevel { get; set; }
        /// <summary>
        /// Starts false; OnDeviceConnectionStatusChanged then keeps it in step with the connection
        /// status Windows reports.
        /// </summary>
        public bool IsConnected { get; set; }
        public int CaptureHandle { get; set; }

        public bool DoNotifyRemoval { get; set; }

        public event EventHandler<DataArrivalArgs> DataArrival;
        public event EventHandler<DeviceConnectedArgs> DeviceDisconnected;
        public event EventHandler<BatteryLevelChangeArgs> BatteryLevelChange;

        /// <summary>
        /// The device's service list, set by CreateGattSessionAsync. The Register, Get and Send
        /// methods search it with LINQ, so calling them before it is set throws an
        /// ArgumentNullException.
        /// </summary>
        public IReadOnlyList<GattDeviceService> GattServices;
        /// <summary>
        /// The decoder keeps state between notifications, so data left over from one notification
        /// can be completed by the next. Each device has its own decoder.
        /// </summary>
        private S550BLEProtocol mProtocol = new S550BLEProtocol();
        /// <summary>
        /// The two Register methods fill these. They stay null if setup stops earlier, which is why
        /// ShowGattStatus checks DirectEventCharacteristic before using it.
        /// </summary>
        private GattCharacteristic DirectEventCharacteristic;
        private GattCharacteristic DirectResponseCharacteristic;
        private GattCharacteristic BatteryLevelCharacteristic;


        /// <summary>
        /// Only the connection flag and the handle are set here; names, IDs and versions get their
        /// starting values in Init.
        /// </summary>
        public BleDevice()
        {
            IsConnected = false;
            CaptureHandle = 0;
        }

        /// <summary>
        /// Resets every identity and status field for a new device. BluetoothAddress is set to 0
        /// here, so the caller must assign the real address after Init and before ConnectAsync,
        /// which looks the device up by it.
        /// </summary>
        public void Init(string name, int deviceType)
        {
            Log.Debug("BleDevice - Init");
            DeviceName = name;
            DeviceType = deviceType;
            // Each call makes a new GUID, so calling Init again gives the object a different GUID.
            GUID = BleUtil.UuidToString(Guid.NewGuid());
            UniqueDeviceIdentifier = string.Empty;
            BluetoothAddress = 0;
            BatteryLevel = 0;
            FirmwareVersion = string.Empty;
            HardwareVersion = string.Empty;
            SoftwareVersion = string.Empty;
            DoNotifyRemoval = true;
        }

        /// <summary>
        /// Calls Disconnect and then drops the decoder. OnDataValueChanged reads mProtocol, so no
        /// scan notification may be handled after this call.
        /// </summary>
        public void DeInit()
        {
            Log.Debug("BleDevice - DeInit");
            Disconnect();
            mProtocol = null;
        }

        /// <summary>
        /// Resolves the address to a BluetoothLEDevice, hooks its status and name events, and sets
        /// DeviceName, BluetoothDeviceId and possibly DeviceType. It opens no GATT session;
        /// CreateGattSessionAsync does that and depends on the fields set here.
        /// </summary>
        public async Task<long> ConnectAsync()
        {
            Log.Debug("BleDevice - ConnectAsync");
            try
            {
                BluetoothLEDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(BluetoothAddress);
                if (null == BluetoothLEDevice)
                {
                    // Windows returns null when it knows no device with this address.
                    // BluetoothLEDevice is then left null and no handlers are attached.
                    return BLUETOOTH_DEVICE_NOT_FOUND;
                }

                Log.Debug("BleDevice - ConnectAsync; got device");
                // These handlers keep IsConnected and DeviceName current and raise
                // DeviceDisconnected whenever the status is not Connected.
                BluetoothLEDevice.ConnectionStatusChanged += OnDeviceConnectionStatusChanged;
                BluetoothLEDevice.NameChanged += OnDeviceNameChanged;
                // The name Windows reports replaces the one given to Init. The type check below
                // uses string.Contains, which is ordinal and case-sensitive, so a name such as
                // "socket s550" keeps the type from Init.
                DeviceName = BluetoothLEDevice.Name;
                // CreateGattSessionAsync opens its session from this ID.
                BluetoothDeviceId = BluetoothLEDevice.BluetoothDeviceId;

                // The name decides the type code used elsewhere: 0x50016 for S550 and 0x5011C for
                // S320. Any other name keeps the type given to Init.
                if (DeviceName.Contains(DEVICE_S550))
                {
                    DeviceType = 0x50016;
                }
                else if (DeviceName.Contains(DEVICE_S320))
                {
                    DeviceType = 0x5011C;
                }
                return SocketErrors.SKTSUCCESS;
            }
            catch (Exception ex)
            {
                // Any exception during the lookup or the handler setup becomes
                // FIND_SERVICES_ERROR, the same code CreateGattSessionAsync returns for its own
                // exceptions.
                Log.Error("BleDevice - ConnectAsync; Exception: " + ex.Message);
                return FIND_SERVICES_ERROR;
            }
        }

        /// <summary>
        /// Setup order matters: the session first, then the service list that each later step
        /// searches, then both notification registrations, and the property reads last. The first
        /// failure returns its code and skips the rest.
        /// </summary>
        public async Task<long> CreateGattSessionAsync(BleDevice device)
        {
            Log.Debug("BleDevice - CreateGattSessionAsync");
            // Debug.Assert runs only in debug builds. In a release build a null device throws on
            // the next line, and the catch below turns that into FIND_SERVICES_ERROR.
            Debug.Assert(device != null);

            try
            {
                // Only the device argument's BluetoothDeviceId is used. The service lookup below
                // uses this instance's BluetoothLEDevice, so ConnectAsync must already have run on
                // this instance.
                GattSession = await GattSession.FromDeviceIdAsync(device.BluetoothDeviceId);
                if (GattSession == null)
                {
                    // A null session stops setup here, and GattServices and the characteristics
                    // stay as they were.
                    return CREATE_GATT_SESSION_FAILED;
                }

                // Asks Windows to keep the link open while this session lives.
                GattSession.MaintainConnection = true;

                // The helper returns the services together with a result code; on a failed lookup
                // that code is returned and GattServices is left unchanged.
                BleResult.GattServiceListResult result = await Ble.GetGattServicesAsync(BluetoothLEDevice, true);

                if (!result.IsSuccessful())
                {
                    return result.Result;
                }

                // GattServices must be set before any Register or Get method runs, since they all
                // search this list.
                GattServices = result.GattDeviceServicesResult.Services;

                // This class's own handlers are registered, so scan data goes through mProtocol
                // and command replies go to the pending reply slot.
                long resultRegForNotification = await RegisterDataNotificationsAsync(OnDataValueChanged, OnResponseChanged);

                if (!BleResult.Success(resultRegForNotification))
                {
                    return resultRegForNotification;
                }

                // Battery notifications are set up only after the data registrations succeed.
                long resultRegForBatteryNotification = await RegisterBatteryNotificationsAsync(OnBatteryLevelChanged);
                if (!BleResult.Success(resultRegForBatteryNotification))
                {
                    return resultRegForBatteryNotification;
                }

                // Reads the current battery level and version values into this object's
                // properties.
                long resultGetProperties = await GetDevicePropertiesAsync();
                if (!BleResult.Success(resultGetProperties))
                {
                    return resultGetProperties;
                }

                return SocketErrors.SKTSUCCESS;
            }
            catch (Exception ex)
            {
                // The exceptions caught here include those from lookups in the called methods:
                // Single throws when a service is missing, and SingleOrDefault throws when a UUID
                // appears more than once.
                Serilog.Log.Error("BleDevice - CreateGattSessionAsync; Exception: " + ex.Message);
                return FIND_SERVICES_ERROR;
            }
        }

        /// <summary>
        /// Finds the S550 service and subscribes dataCallback to scan events and responseCallback
        /// to command replies.
        /// </summary>
        public async Task<long> RegisterDataNotificationsAsync(TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> dataCallback, TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> responseCallback)
        {
            Log.Debug("BleDevice - RegisterDataNotificationsAsync");

            // SingleOrDefault returns null when the service is absent, but throws
            // InvalidOperationException when it appears more than once. This method does not catch
            // that exception.
            GattDeviceService service = GattServices.SingleOrDefault(s => s.Uuid == S550.S550ServiceGuid);
            if (service == null)
            {
                Log.Error("BleDevice - RegisterDataNotificationsAsync; Error: S550.S550ServiceGuid not found in GattServices");
                return BLUETOOTH_BAD_SERVICE;
            }

            // The Ble helper returns the characteristic list together with a result code.
            GattCharacteristicListResult characteristicsResult = await BleLib.Ble.GetCharacteristicsAsync(service);
            if (!characteristicsResult.IsSuccessful())
            {
                Log.Error($"BleDevice - RegisterDataNotificationsAsync: Error: cannot get characteristics: {characteristicsResult.Result}");
                return characteristicsResult.Result;
            }

            IReadOnlyList<GattCharacteristic> characteristicsList = characteristicsResult.GattCharacteristicsResult.Characteristics;

            // The field is assigned before its null check, so a failure later in this method
            // leaves DirectEventCharacteristic set.
            DirectEventCharacteristic = characteristicsList.SingleOrDefault(c => c.Uuid == S550.DirectEventCharacteristicGuid);
            if (DirectEventCharacteristic == null)
            {
                Log.Error("BleDevice - RegisterDataNotificationsAsync; Error: S550.DirectEventCharacteristicGuid not found");
                return BLUETOOTH_BAD_CHARACTERISTIC;
            }

            DirectResponseCharacteristic = characteristicsList.SingleOrDefault(c => c.Uuid == S550.DirectResponseCharacteristicGuid);
            if (DirectResponseCharacteristic == null)
            {
                Log.Error("BleDevice - RegisterDataNotificationsAsync; Error: S550.DirectResponseCharacteristic not found");
                return BLUETOOTH_BAD_CHARACTERISTIC;
            }

            // Both registrations are tried before the check. On failure the code returned is the
            // first failed registration's.
            long result = await BleLib.Ble.RegisterForNotificationsAsync(DirectEventCharacteristic, dataCallback);
            // Response registration is attempted even when event registration has failed.
            long resultResponse = await BleLib.Ble.RegisterForNotificationsAsync(DirectResponseCharacteristic, responseCallback);
            if (!BleResult.Success(result) || !BleResult.Success(resultResponse))
            {
                Log.Error($"BleDevice - RegisterDataNotificationsAsync; Error: register for notifications failed on {DirectResponseCharacteristic.Uuid}");
                return BleResult.Success(result) ? resultResponse : result;
            }

            return SocketErrors.SKTSUCCESS;
        }

        public async Task<long> RegisterBatteryNotificationsAsync(TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> dataCallback)
        {
            Log.Debug("BleDevice - RegisterBatteryNotificationsAsync");

            // Uses the standard GATT Battery service.
            GattDeviceService service = GattServices.SingleOrDefault(s => s.Uuid == GattServiceUuids.Battery);
            if (service == null)
            {
                Log.Error("BleDevice - RegisterBatteryNotificationsAsync; Error: S550.S550ServiceGuid not found in GattServices");
                return BLUETOOTH_BAD_SERVICE;
            }

            GattCharacteristicListResult characteristicsResult = await BleLib.Ble.GetCharacteristicsAsync(service);
            if (!characteristicsResult.IsSuccessful())
            {
                Log.Error($"BleDevice - RegisterBatteryNotificationsAsync; Error: cannot get characteristics: {characteristicsResult.Result}");

                return characteristicsResult.Result;
            }
            IReadOnlyList<GattCharacteristic> characteristicsList = characteristicsResult.GattCharacteristicsResult.Characteristics;
            // GattCharacteristicUuids.BatteryLevel is the standard Battery Level characteristic.
            // Its notifications go to dataCallback, which CreateGattSessionAsync passes as
            // OnBatteryLevelChanged.
            BatteryLevelCharacteristic = characteristicsList.SingleOrDefault(c => c.Uuid == GattCharacteristicUuids.BatteryLevel);
            if (BatteryLevelCharacteristic == null)
            {
                Log.Error("BleDevice - RegisterBatteryNotificationsAsync; Error: BatteryLevelCharacteristic not found");
                return BLUETOOTH_BAD_CHARACTERISTIC;
            }

            // Success is returned whatever the registration result is.
            long result = await BleLib.Ble.RegisterForNotificationsAsync(BatteryLevelCharacteristic, dataCallback);
            return SocketErrors.SKTSUCCESS;
        }

        /// <summary>
        /// Reads battery level and then the software, firmware and hardware versions in that order.
        /// It stops at the first failed read, so later fields keep their earlier values.
        /// </summary>
        public async Task<long> GetDevicePropertiesAsync()
        {
            Log.Debug("BleDevice - GetDevicePropertiesAsync");

            // GetBatteryLevelAsync looks up the battery service with Single, which throws if the
            // service is missing; that exception is not caught here.
            BleResult.UlongResult ulResult = await GetBatteryLevelAsync();
            if (!ulResult.IsSuccessful())
            {
                return ulResult.Result;
            }
            else
            {
                // Stored in the packed form from FormatBatteryLevel, not as a plain percentage.
                BatteryLevel = ulResult.ulongValue;
                Log.Debug($"BleDevice - GetDevicePropertiesAsync; BatteryLevel: {BatteryLevel}");
            }

            // GetProperty returns SoftwareVersion for the DEVICE_REVISION ID.
            BleResult.StringResult stResult = await GetSoftwareVersionAsync();
            if (!stResult.IsSuccessful())
            {
                return stResult.Result;
            }
            SoftwareVersion = stResult.stringValue;

            // Firmware and hardware come from the same Device Information service as the software
            // version, and each lookup throws if that service is missing.
            stResult = await GetFirmwareVersionAsync();
            if (!stResult.IsSuccessful())
            {
                return stResult.Result;
            }
            FirmwareVersion = stResult.stringValue;

            stResult = await GetHardwareVersionAsync();
            if (!stResult.IsSuccessful())
            {
                return stResult.Result;
            }
            HardwareVersion = stResult.stringValue;

            return SocketErrors.SKTSUCCESS;
        }

        /// <summary>
        /// Handles notifications on DirectEventCharacteristic. The scanner flag is worked out from
        /// DeviceType on every call, so a type set by ConnectAsync applies to all later
        /// notifications.
        /// </summary>
        public void OnDataValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            // The device function sits in bits 8 to 13 of DeviceType. For 0x5011C, (0x5011C &
            // 0x3F00) >> 8 = 1, so it is treated as a scanner; for 0x50016 the same steps give 0,
            // so it is not.
            int deviceFunction = (DeviceType & DEVICE_TYPE_FUNCTION_MASK) >> DEVICE_TYPE_FUNCTION_SHIFT;
            bool isScanner = (deviceFunction == DEVICE_TYPE_FUNCTION_SCANNER) ? true : false;

            Log.Debug("BleDevice - OnDataValueChanged");
            // The notification buffer is copied into an array of exactly its length, and ReadBytes
            // fills the whole array.
            DataReader reader = DataReader.FromBuffer(args.CharacteristicValue);
            byte[] input = new byte[args.CharacteristicValue.Length];
            reader.ReadBytes(input);
            ScanDataDto ScanData;
            // The protocol object may need several notifications to build one scan, so only
            // SKTE_COMPLETE with a non-null result raises DataArrival; any other code is just
            // logged.
            long resultAdd = mProtocol.AddDecodedData(input, out ScanData, isScanner);
            if (resultAdd == SocketErrors.SKTE_COMPLETE && ScanData != null)
            {
                // Listeners get SKTSUCCESS, the decoded scan, and this device as both sender and
                // argument.
                OnDataArrival(SocketErrors.SKTSUCCESS, ScanData, this);
            }
            else
            {
                Log.Debug("BleDevice - OnDataValueChanged; " + ToMessage(resultAdd));
            }
        }

        /// <summary>
        /// Handles notifications on DirectResponseCharacteristic. It completes the waiting command
        /// instead of raising an event.
        /// </summary>
        public void OnResponseChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            Log.Debug("BleDevice - OnResponseChanged");
            DataReader reader = DataReader.FromBuffer(args.CharacteristicValue);
            byte[] input = new byte[args.CharacteristicValue.Length];
            reader.ReadBytes(input);
            // Only the command waiting in SendDataToDeviceWithResponse gets these bytes. The slot
            // is cleared after use, so a notification with no command waiting is read and then
            // dropped.
            TaskCompletionSource<byte[]> deviceResponse = Interlocked.Exchange(ref _deviceResponse, null);
            if (deviceResponse != null)
            {
                // TrySetResult does nothing if the timer has already cancelled this source, so a
                // reply that arrives after the timeout is lost.
                deviceResponse.TrySetResult(input);
            }
        }

        /// <summary>
        /// Handles Battery Level notifications. It stores BatteryLevel in the same packed layout as
        /// GetBatteryLevelAsync and then notifies listeners.
        /// </summary>
        public void OnBatteryLevelChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            Log.Debug("BleDevice - OnBatteryLevelChanged");
            DataReader reader = DataReader.FromBuffer(args.CharacteristicValue);
            byte[] readInput = new byte[args.CharacteristicValue.Length];
            reader.ReadBytes(readInput);
            // Only the first byte is used, as the battery percentage.
            ulong currentValue = readInput[0];
            // Example: a notification byte of 0x4B (75) stores 0x64004B00 here.
            BatteryLevel = FormatBatteryLevel(currentValue);
            // The event carries the packed value, not the percentage.
            OnBatteryLevelArrival(SocketErrors.SKTSUCCESS, BatteryLevel, this);
        }

        /// <summary>
        /// Runs on every connection status change of the BluetoothLEDevice hooked in ConnectAsync.
        /// </summary>
        private void OnDeviceConnectionStatusChanged(BluetoothLEDevice device, object eventArgs)
        {
            string changedTo;
            if (device.ConnectionStatus == BluetoothConnectionStatus.Connected)
            {
                changedTo = "Connected";
                IsConnected = true;
            }
            else
            {
                changedTo = "Disconnected";
                // Any status other than Connected counts as a disconnect and raises the event.
                IsConnected = false;
                // IsConnected is cleared before the event is raised, so handlers already see the
                // device as disconnected.
                OnDeviceDisconnected(SocketErrors.SKTSUCCESS, this);
            }
            Log.Debug("BleDevice - OnDeviceConnectionStatusChanged; " + changedTo);
        }

        /// <summary>
        /// Only DeviceName follows a rename. ConnectAsync chooses DeviceType from the name once,
        /// and it is not recomputed here.
        /// </summary>
        private void OnDeviceNameChanged(BluetoothLEDevice device, object eventArgs)
        {
            DeviceName = device.Name;
            Log.Debug("BleDevice - OnDeviceNameChanged; new name: " + DeviceName);
        }

        /// <summary>
        /// The ?. call makes each raise do nothing when no handler is subscribed. Every caller in
        /// this class passes this as the device.
        /// </summary>
        private void OnDataArrival(long result, ScanDataDto scanData, BleDevice device)
        {
            DataArrival?.Invoke(this, new DataArrivalArgs(result, scanData, device));
        }

        private void OnDeviceDisconnected(long result, BleDevice device)
        {
            DeviceDisconnected?.Invoke(this, new DeviceConnectedArgs(result, device));
        }

        private void OnBatteryLevelArrival(long result, ulong batteryLevel, BleDevice device)
        {
            BatteryLevelChange?.Invoke(this, new BatteryLevelChangeArgs(result, batteryLevel, device));
        }

        /// <summary>
        /// Packs the level into one value: max in bits 24-31, min in bits 16-23 and the current
        /// level in bits 8-15; bits 0-7 stay zero.
        /// </summary>
        private ulong FormatBatteryLevel(ulong currentValue)
        {
            ulong returnValue = 0;
            ulong maxValue = BATTERY_LEVEL_MAX;
            ulong minValue = BATTERY_LEVEL_MIN;
            // Worked example: currentValue 75 gives 100 << 24 = 0x64000000, 75 << 8 = 0x4B00 and 0
            // << 16 = 0, so the result is 0x64004B00, or 1677740800.
            returnValue |= (maxValue << BATTERY_LEVEL_MAX_SHIFT);
            // Every caller passes a single byte, so the current value never reaches past bits 8 to
            // 15.
            returnValue |= (currentValue << BATTERY_LEVEL_CURRENT_SHIFT);
            returnValue |= (minValue << BATTERY_LEVEL_MIN_SHIFT);
            return returnValue;
        }

        /// <summary>
        /// Reads the Battery Level characteristic directly and returns it in packed form, carrying
        /// the read's result code.
        /// </summary>
        public async Task<BleResult.UlongResult> GetBatteryLevelAsync()
        {
            Log.Debug("BleDevice - GetBatteryLevelAsync");

            // Single throws if the battery service is missing or repeated, and that exception
            // leaves this method.
            GattDeviceService service = GattServices.Single(s => s.Uuid == Ble.BatteryServiceGuid);
            BleResult.ByteResult byteResult = await Ble.GetCharacteristicBytes(service, Ble.BatteryLevelCharacteristicGuid);
            // The read's code is copied first. On failure ulongValue is not set here, which is why
            // GetDevicePropertiesAsync checks IsSuccessful before using it.
            BleResult.UlongResult ulongResult = new BleResult.UlongResult(byteResult.Result);
            if (byteResult.IsSuccessful())
            {
                // Byte 0 of a successful read is the percentage; any further bytes are ignored.
                byte currentValue = byteResult.byteValue[BATTERY_LEVEL_CURRENT_INDEX];
                ulongResult.ulongValue = FormatBatteryLevel(currentValue);
            }
            return ulongResult;
        }

        /// <summary>
        /// The three version getters share one pattern: Single on the Device Information service,
        /// which throws if that service is missing, then a string read through
        /// Ble.GetCharacteristicString for one characteristic.
        /// </summary>
        public async Task<BleResult.StringResult> GetFirmwareVersionAsync()
        {
            Log.Debug("BleDevice - GetFirmwareVersionAsync");

            GattDeviceService service = GattServices.Single(s => s.Uuid == Ble.DeviceInformationServiceGuid);
            return await Ble.GetCharacteristicString(service, Ble.FirmwareVersionCharacteristicGuid);
        }

        public async Task<BleResult.StringResult> GetSoftwareVersionAsync()
        {
            Log.Debug("BleDevice - GetSoftwareVersionAsync");

            GattDeviceService service = GattServices.Single(s => s.Uuid == Ble.DeviceInformationServiceGuid);
            return await Ble.GetCharacteristicString(service, Ble.SoftwareVersionCharacteristicGuid);
        }

        public async Task<BleResult.StringResult> GetHardwareVersionAsync()
        {
            Log.Debug("BleDevice - GetHardwareVersionAsync");

            GattDeviceService service = GattServices.Single(s => s.Uuid == Ble.DeviceInformationServiceGuid);
            return await Ble.GetCharacteristicString(service, Ble.HardwareVersionCharacteristicGuid);
        }

        /// <summary>
        /// Fills req.property with the value and type for the requested ID. Unknown IDs set
        /// SKTE_BADPARAM.
        /// </summary>
        public async Task<DordavanPropertyRequest> GetProperty(DordavanPropertyRequest req)
        {
            Log.Debug("BleDevice - GetProperty");

            // The same req object is filled in and returned. Only DEVICE_SPECIFIC,
            // POWER_MANAGEMENT and unknown IDs write req.Result; the other branches leave it as
            // the caller set it.
            switch (req.property.ID)
            {
                case S550.S550PropID.DEVICE_TYPE:
                    {
                        req.property.Type = S550.S550PropType.TYPE_ULONG;
                        req.property.Ulong = DeviceType;
                        break;
                    }
                case S550.S550PropID.DEVICE_NAME:
                    {
                        req.property.Type = S550.S550PropType.TYPE_STRING;
                        req.property.String = DeviceName;
                        break;
                    }
                case S550.S550PropID.BATTERY_LEVEL:
                    {
                        req.property.Type = S550.S550PropType.TYPE_ULONG;
                        // Reads a fresh level from the device instead of the cached BatteryLevel.
                        // If the read's task faults, reading Result inside the continuation
                        // throws, and the await passes that exception to the caller of
                        // GetProperty.
                        await this.GetBatteryLevelAsync().ContinueWith(BatteryLevelResult =>
                        {
                            // The packed battery value fits in an int because the top byte is at
                            // most 100.
                            req.property.Ulong = (int)BatteryLevelResult.Result.ulongValue;
                        });
                        break;
                    }
                case S550.S550PropID.DEVICE_REVISION:
                    {
                        req.property.Type = S550.S550PropType.TYPE_STRING;
                        // Returns the cached SoftwareVersion from GetDevicePropertiesAsync, which
                        // is empty from Init until that read succeeds.
                        req.property.String = SoftwareVersion;
                        break;
                    }
                case S550.S550PropID.DEVICE_UUID:
                    {
                        req.property.Type = S550.S550PropType.TYPE_STRING;
                        req.property.String = this.UniqueDeviceIdentifier;
                        break;
                    }
                case S550.S550PropID.BLUETOOTH_ADDRESS:
                    {
                        req.property.Type = S550.S550PropType.TYPE_BINARY;
                        // BleUtil.BluetoothAddressToBytes decides the byte layout; the log shows
                        // the bytes as dash-separated hex.
                        req.property.Array = BleUtil.BluetoothAddressToBytes(BluetoothAddress);
                        Log.Debug("BleDevice - GetProperty; BluetoothAddress as string: " + BitConverter.ToString(req.property.Array));
                        break;
                    }
                case S550.S550PropID.DEVICE_SPECIFIC:
                    {
                        req.property.Type = S550.S550PropType.TYPE_BINARY;
                        // The caller's array is sent as a raw command and then replaced by the
                        // reply, or by an empty array when no reply arrives before the timeout.
                        BleResult.ByteResult result = await this.SendDataToDeviceWithResponse(req.property.Array);
                        req.Result = result.Result;
                        req.property.Array = result.byteValue ?? new byte[0];
                        break;
                    }
                case S550.S550PropID.POWER_MANAGEMENT:
                    {
                        // The timer reply goes back untyped; the request code depends on the
                        // device type, as in SetPowerOffDeviceTimers.
                        req.property.Type = 0;

                        BleResult.ByteResult timersResult;
                        if (DeviceType == 0x5011C)
                        {
                            timersResult = await this.SendDataToDeviceWithResponse(S550BLEProtocol.GET_S320_POWER_OFF_TIMEOUTS);
                        }
                        else
                        {
                            timersResult = await this.SendDataToDeviceWithResponse(S550BLEProtocol.GET_POWER_OFF_TIMEOUTS);
                        }
                        req.Result = timersResult.Result;
                        req.property.Array = timersResult.byteValue ?? new byte[0];
                        break;
                    }
                default:
                    {
                        // For an unknown ID, Type and the value fields are left as given.
                        req.Result = SocketErrors.SKTE_BADPARAM;
                        break;
                    }
            }

            return req;
        }

        /// <summary>
        /// Like GetProperty, it changes req in place and returns it. Every branch here writes
        /// req.Result, with SKTE_BADPARAM for IDs it does not handle.
        /// </summary>
        public async Task<DordavanPropertyRequest> SetProperty(DordavanPropertyRequest req)
        {
            Log.Debug("BleDevice - SetProperty");

            switch (req.property.ID)
            {
                case S550.S550PropID.DEVICE_SPECIFIC:
                    {
                        req.property.Type = S550.S550PropType.TYPE_BINARY;
                        BleResult.ByteResult resultDeviceSpecific = await this.SendDataToDeviceWithResponse(req.property.Array);
                        req.Result = resultDeviceSpecific.Result;
                        req.property.Array = resultDeviceSpecific.byteValue ?? new byte[0];
                        break;
                    }
                case S550.S550PropID.TRIGGER_STATE:
                    {
                        req.property.Type = S550.S550PropType.TYPE_BOOL;
                        // Byte should hold one of the S550PropBoolVals codes; SetTrigger rejects
                        // any other value with SKTE_BADDATA.
                        Task<long> resultSetTrigger = SetTrigger(req.property.Byte);
                        req.Result = await resultSetTrigger;
                        break;
                    }
                case S550.S550PropID.DISCONNECT:
                    {
                        req.property.Type = S550.S550PropType.TYPE_BOOL;
                        // The property value is ignored; any DISCONNECT request sends the fixed
                        // disconnect command.
                        Task<long> resultSetDisconnect = SetDisconnect();
                        req.Result = await resultSetDisconnect;
                        break;
                    }
                case S550.S550PropID.POWER_MANAGEMENT:
                    {
                        req.property.Type = S550.S550PropType.TYPE_BINARY;
                        // The array must use the mask-plus-timers layout that
                        // SetPowerOffDeviceTimers reads.
                        Task<long> resultSetDeviceTimers = SetPowerOffDeviceTimers(req.property.Array);
                        req.Result = await resultSetDeviceTimers;
                        break;
                    }

                default:
                    {
                        req.Result = SocketErrors.SKTE_BADPARAM;
                        break;
                    }
            }

            return req;
        }

        /// <summary>
        /// Byte 4 of the command holds the trigger action and is set on every path that sends. ON
        /// and TOGGLE send the same code.
        /// </summary>
        public async Task<long> SetTrigger(byte triggerCommand)
        {
            byte[] setTriggerCommand = S550BLEProtocol.SET_TRIGGER_COMMAND;

            // An unknown value returns SKTE_BADDATA and sends nothing.
            switch (triggerCommand)
            {
                case S550.S550PropBoolVals.ON:
                case S550.S550PropBoolVals.TOGGLE:
                    setTriggerCommand[4] = 0xB2;
                    break;

                case S550.S550PropBoolVals.OFF:
                    setTriggerCommand[4] = 0xB0;
                    break;

                case S550.S550PropBoolVals.GET:
                    setTriggerCommand[4] = 0xB3;
                    break;

                default:
                    return SocketErrors.SKTE_BADDATA;
            }

            // The reply bytes are dropped. Only the write code comes back, and it is returned only
            // after the reply arrives or the timeout passes.
            BleResult.ByteResult result = await this.SendDataToDeviceWithResponse(setTriggerCommand);
            return result.Result;
        }

        /// <summary>
        /// Sends the fixed disconnect command and returns the write code after the reply or the
        /// timeout. It does not change IsConnected; the status handler updates that.
        /// </summary>
        public async Task<long> SetDisconnect()
        {
            byte[] setDisconnectCommand = S550BLEProtocol.SET_DISCONNECT_COMMAND;

            BleResult.ByteResult result = await this.SendDataToDeviceWithResponse(setDisconnectCommand);
            return result.Result;
        }

        /// <summary>
        /// Input layout: a 2-byte big-endian mask, then a 2-byte big-endian off time if the OffTime
        /// bit is set, then a 2-byte big-endian sleep time if the SleepTime bit is set. A timer
        /// whose bit is clear is sent as 0.
        /// </summary>
        public async Task<long> SetPowerOffDeviceTimers(byte[] deviceTimersArray)
        {
            // Both base commands are read here, but DeviceType decides which one is used.
            byte[] powerOffBaseCommand = S550BLEProtocol.SET_POWER_OFF_TIMEOUTS;
            byte[] s320PowerOffBaseCommand = S550BLEProtocol.SET_S320_POWER_OFF_TIMEOUTS;
            int index = 0;
            int timerIndex = 0;
            // The post-increments read the mask from bytes 0 and 1, so any timers start at index 2
            // and follow in mask order.
            int mask = (deviceTimersArray[index++] << 8) | deviceTimersArray[index++];
            short disconnectedTimeout = 0;
            short connectedTimeout = 0;

            // If the mask claims a timer that the array does not hold, the read throws
            // IndexOutOfRangeException before anything is sent.
            if ((mask & (int)S550Defs.PwrMgtMask.OffTime) == (int)S550Defs.PwrMgtMask.OffTime)
            {
                // The cast to short can make large values negative, but the bytes sent stay the
                // same: for 0x8001 the S320 path still sends 0x80 and then 0x01.
                disconnectedTimeout = (short)((deviceTimersArray[index++] << 8) | deviceTimersArray[index++]);
            }

            // With only SleepTime set, the sleep value is read from bytes 2 and 3, because no off
            // time moved the index forward.
            if ((mask & (int)S550Defs.PwrMgtMask.SleepTime) == (int)S550Defs.PwrMgtMask.SleepTime)
            {
                connectedTimeout = (short)((deviceTimersArray[index++] << 8) | deviceTimersArray[index++]);
            }

            byte[] setPowerOffCommand;

            // 0x5011C is the type ConnectAsync gives S320 devices; those take both timers as 2
            // big-endian bytes each.
            if (DeviceType == 0x5011C)
            {
                // The S320 command is the base followed by four timer bytes, off time first.
                setPowerOffCommand = new byte[s320PowerOffBaseCommand.Length + S320_POWER_OFF_TIMEOUT_TOTAL_BYTES];
                Array.Copy(s320PowerOffBaseCommand, setPowerOffCommand, s320PowerOffBaseCommand.Length);
                // Example: an off time of 300 (0x012C) is sent here as 0x01 then 0x2C.
                setPowerOffCommand[s320PowerOffBaseCommand.Length + timerIndex++] = (byte)(disconnectedTimeout >> 8);
                setPowerOffCommand[s320PowerOffBaseCommand.Length + timerIndex++] = (byte)disconnectedTimeout;
                setPowerOffCommand[s320PowerOffBaseCommand.Length + timerIndex++] = (byte)(connectedTimeout >> 8);
                setPowerOffCommand[s320PowerOffBaseCommand.Length + timerIndex++] = (byte)connectedTimeout;
            }
            else
            {
                // Other devices take one byte per timer, so only the low byte is sent; 300 would
                // go out as 0x2C.
                setPowerOffCommand = new byte[powerOffBaseCommand.Length + POWER_OFF_TIMEOUT_TOTAL_BYTES];
                Array.Copy(powerOffBaseCommand, setPowerOffCommand, powerOffBaseCommand.Length);
                // The off time goes first, then the sleep time.
                setPowerOffCommand[powerOffBaseCommand.Length + timerIndex++] = (byte)disconnectedTimeout;
                setPowerOffCommand[powerOffBaseCommand.Length + timerIndex++] = (byte)connectedTimeout;
            }

            // The reply bytes are dropped; the write code is returned after the reply or the
            // timeout.
            BleResult.ByteResult result = await this.SendDataToDeviceWithResponse(setPowerOffCommand);
            return result.Result;
        }

        /// <summary>
        /// Sends a command on the direct command characteristic and waits up to TimeoutMs for the
        /// reply that OnResponseChanged delivers.
        /// </summary>
        public async Task<BleResult.ByteResult> SendDataToDeviceWithResponse(byte[] bytes)
        {
            // The service and its characteristics are looked up again on every call instead of
            // being taken from setup.
            GattDeviceService service = GattServices.SingleOrDefault(s => s.Uuid == S550.S550ServiceGuid);
            if (service == null)
            {
                Log.Error("BleDevice - SendDataToDeviceWithResponse; Error: S550.S550ServiceGuid not found in GattServices");
                return new BleResult.ByteResult(BLUETOOTH_BAD_SERVICE);
            }

            GattCharacteristicListResult characResult = await BleLib.Ble.GetCharacteristicsAsync(service); if (!characResult.IsSuccessful())
            {
                Log.Error($"BleDevice - SendDataToDeviceWithResponse; Error: could not get characteristics for {S550.S550ServiceGuid}");
                return new BleResult.ByteResult(characResult.Result);
            }

            // Only one reply can be waited for at a time. A new call replaces _deviceResponse, and
            // the earlier caller then only ends through its own timeout.
            TaskCompletionSource<byte[]> byteResponse = new TaskCompletionSource<byte[]>();
            // The waiting slot is set before the write, so a reply that arrives at once is still
            // caught.
            _deviceResponse = byteResponse;

            // After 4000 ms the wait is cancelled. The await below then throws and the call
            // returns the write code with no reply bytes.
            Task timeoutTask = Task.Run(() =>
            {
                Thread.Sleep(TimeoutMs);
                // TrySetCanceled has no effect if a reply has already completed the source.
                byteResponse.TrySetCanceled();
            });

            // The wait below runs even when the write fails, so a failed write returns its code
            // only after a reply or the TimeoutMs timer.
            long result = await WriteCharacDataAsBytesAsync(characResult.GattCharacteristicsResult, S550.DirectCommandCharacteristicGuid, bytes);

            try
            {
                // byteValue is filled only when a reply arrived. Callers replace a null byteValue
                // with an empty array.
                var receivedBytes = await byteResponse.Task;
                return new BleResult.ByteResult(result) { byteValue = receivedBytes };
            }
            catch (Exception)
            {
                // After a timeout, the slot may still hold this cancelled source until the next
                // command replaces it or a late reply removes it.
                return new BleResult.ByteResult(result);
            }
        }

        /// <summary>
        /// Passes the service list found during setup to the Ble helper.
        /// </summary>
        public async Task ShowGattServicesAsync()
        {
            await Ble.ShowAllGattServicesAsync(GattServices);
        }

        /// <summary>
        /// Plays the lights and then the sound. Both write codes are discarded, so the caller is
        /// not told of a failure.
        /// </summary>
        public async Task PlaySuccessOrFailUiAsync(GattCharacteristicsResult characs, bool success)
        {
            await PlayLightsAsync(characs, success ? S550.S550UI.SUCCESS : S550.S550UI.FAILURE);
            await PlaySoundAsync(characs, success ? S550.S550AUDIO.SUCCESS : S550.S550AUDIO.FAILURE);
        }

        /// <summary>
        /// Writes directly to the command characteristic without setting the reply slot, so it does
        /// not wait for a reply; PlaySoundAsync does the same with the sound command.
        /// </summary>
        public async Task<long> PlayLightsAsync(GattCharacteristicsResult characs, byte uiSequence)
        {
            byte[] buf = BleUtil.SetByte(S550.PlayUiSequenceCmd, uiSequence);
            return await WriteCharacDataAsBytesAsync(characs, S550.DirectCommandCharacteristicGuid, buf);
        }
        public async Task<long> PlaySoundAsync(GattCharacteristicsResult characs, byte sound)
        {
            byte[] buf = BleUtil.SetByte(S550.PlaySoundSequenceCmd, sound);
            return await WriteCharacDataAsBytesAsync(characs, S550.DirectCommandCharacteristicGuid, buf);
        }

        /// <summary>
        /// Looks up one characteristic in characs, writes commandData to it, and returns a library
        /// result code.
        /// </summary>
        public async Task<long> WriteCharacDataAsBytesAsync(GattCharacteristicsResult characs, Guid characteristic, byte[] commandData)
        {
            long resultsCode = 0;

            try
            {
                // The characteristic must appear exactly once in characs. Any exception, including
                // a failed lookup, maps to SKTE_DOWRITE.
                GattCharacteristic targetCharacteristic = characs.Characteristics.Single(c => c.Uuid == characteristic);
                using (DataWriter writer = new DataWriter())
                {
                    writer.WriteBytes(commandData);
                    // DetachBuffer turns the written bytes into the IBuffer that the write call
                    // takes.
                    GattWriteResult result = await targetCharacteristic.WriteValueWithResultAsync(writer.DetachBuffer());

                    // A completed write returns the GATT status mapped to a library result code.
                    resultsCode = BleLib.Ble.MapGattStatus(result.Status);
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error("BleDevice - WriteCharacDataAsBytesAsync; Exception writing characteristic value: " + ex.Message);
                resultsCode = SocketErrors.SKTE_DOWRITE;
            }

            return resultsCode;
        }

        /// <summary>
        /// Decodes one fixed frame with a new decoder, with no device or connection involved, and
        /// returns the ScanData the decoder set; the check below treats null as not complete.
        /// </summary>
        public static ScanDataDto TestGetScanData()
        {
            Serilog.Log.Debug("BleDevice - TestGetScanData; ---- https://www.prospectpark.org ----");
            ScanDataDto ScanData;
            string data = "C05B002DB0C104A0030101C207046CDEAA105780C31C68747470733A2F2F7777772E70726F73706563747061726B2E6F7267";
            byte[] input = BleUtil.StringToByteArray(data);
            S550BLEProtocol mProtocol = new S550BLEProtocol();
            long resultAdd = mProtocol.AddDecodedData(input, out ScanData, false);
            if (resultAdd == SocketErrors.SKTE_COMPLETE && ScanData != null)
            {
                Serilog.Log.Debug("BleDevice - TestGetScanData; success: " + BleResult.ToMessage(resultAdd));
            }
            else
            {
                Serilog.Log.Debug("BleDevice - TestGetScanData; result: " + BleResult.ToMessage(resultAdd));
            }
            return ScanData;
        }

        /// <summary>
        /// Runs seven fixed inputs through the decoder and only logs each result code; nothing is
        /// returned.
        /// </summary>
        public void TestParsing()
        {
            Serilog.Log.Debug("BleDevice - TestParsing; ---- 2 byte length ----");
            ScanDataDto ScanData;
            string data = "C15B03B3B0C10420030101C207045A394AF75780C38203A02122232425262728292A2B2C2D2E2F303132333435363738393A3B3C3D3E3F404142434445464748494A4B4C4D4E4F505152535455565758595A5B5C5D5E5F606162636465666768696A6B6C6D6E6F707172737475767778797A7B7C7D7EC2A0C2A1C2A2C2A3C2A4C2A5C2A6C2A7C2A8C2A9C2AAC2ABC2ACC2AEC2AFC2B0C2B1C2B2C2B3C2B4C2B5C2B6C2B7C2B8C2B9C2BAC2BBC2BCC2BDC2BEC2BFC380C381C382C383C384C385C386C387C388C389C38AC38BC38CC38DC38EC38FC390C391C392C393C394C395C396C397C398C399C39AC39BC39CC39DC39EC39FC3A0C3A1C3A2C3A3C3A4C3A5C3A6C3A7C3A8C3A9C3AAC3ABC3ACC3ADC3AEC3AFC3B0C3B1C3B2C3B3C3B4C3B5C3B6C3B7C3B8C3B9C3BAC3BBC3BCC3BDC3BEC3BFC482C483C484C485C486C487C48CC48DC48EC48FC490C491C498C499C49AC49BC4B9C4BAC4BDC4BEC581C582C583C584C587C588C590C591C592C593C594C595C598C599C59AC59BC59EC59FC5A0C5A1C5A2C5A3C5A4C5A5C5AEC5AFC5B0C5B1C5B8C5B9C5BAC5BBC5BCC5BDC5BEC692CB86CB87CB98CB99CB9BCB9CCB9DE28093E28094E28098E28099E2809AE2809CE2809DE2809EE280A0E280A1E280A2E280A6E280B0E280B9E280BAE282ACE284A20A0AC2A00A0A2122232425262728292A2B2C2D2E2F303132333435363738393A3B3C3D3E3F404142434445464748494A4B4C4D4E4F505152535455565758595A5B5C5D5E5F606162636465666768696A6B6C6D6E6F707172737475767778797A7B7C7D7EC2A0C2A1C2A2C2A3C2A4C2A5C2A6C2A7C2A8C2A9C2AAC2ABC2ACC2AEC2AFC2B0C2B1C2B2C2B3C2B4C2B5C2B6C2B7C2B8C2B9C2BAC2BBC2BCC2BDC2BEC2BFC380C381C382C383C384C385C386C387C388C389C38AC38BC38CC38DC38EC38FC390C391C392C393C394C395C396C397C398C399C39AC39BC39CC39DC39EC39FC3A0C3A1C3A2C3A3C3A4C3A5C3A6C3A7C3A8C3A9C3AAC3ABC3ACC3ADC3AEC3AFC3B0C3B1C3B2C3B3C3B4C3B5C3B6C3B7C3B8C3B9C3BAC3BBC3BCC3BDC3BEC3BFC482C483C484C485C486C487C48CC48DC48EC48FC490C491C498C499C49AC49BC4B9C4BAC4BDC4BEC581C582C583C584C587C588C590C591C592C593C594C595C598C599C59AC59BC59EC59FC5A0C5A1C5A2C5A3C5A4C5A5C5AEC5AFC5B0C5B1C5B8C5B9C5BAC5BBC5BCC5BDC5BEC692CB86CB87CB98CB99CB9BCB9CCB9DE28093E28094E28098E28099E2809AE2809CE2809DE2809EE280A0E280A1E280A2E280A6E280B0E280B9E280BAE282ACE284A2";
            byte[] input = BleUtil.StringToByteArray(data);
            // Each case gets a fresh decoder, so data left over from one input cannot join the
            // next.
            S550BLEProtocol mProtocol = new S550BLEProtocol();
            long resultAdd = mProtocol.AddDecodedData(input, out ScanData, false);
            if (resultAdd == SocketErrors.SKTE_COMPLETE && ScanData != null)
            {
                Serilog.Log.Debug("BleDevice - TestParsing; success: " + BleResult.ToMessage(resultAdd));
            }
            else
            {
                Serilog.Log.Debug("BleDevice - TestParsing; result: " + BleResult.ToMessage(resultAdd));
            }

            Serilog.Log.Debug("BleDevice - TestParsing; ---- https://www.prospectpark.org ----");
            data = "C05B002DB0C104A0030101C207046CDEAA105780C31C68747470733A2F2F7777772E70726F73706563747061726B2E6F7267";
            input = BleUtil.StringToByteArray(data);
            mProtocol = new S550BLEProtocol();
            resultAdd = mProtocol.AddDecodedData(input, out ScanData, false);
            if (resultAdd == SocketErrors.SKTE_COMPLETE && ScanData != null)
            {
                Serilog.Log.Debug("BleDevice - TestParsing; success: " + BleResult.ToMessage(resultAdd));
            }
            else
            {
                Serilog.Log.Debug("BleDevice - TestParsing; result: " + BleResult.ToMessage(resultAdd));
            }

            Serilog.Log.Debug("BleDevice - TestParsing; error: message type code != data event");
            data = "C05B002DFFC104A0030101C207046CDEAA105780C31C68747470733A2F2F7777772E70726F73706563747061726B2E6F7267";
            input = BleUtil.StringToByteArray(data);
            mProtocol = new S550BLEProtocol();
            resultAdd = mProtocol.AddDecodedData(input, out ScanData, false);
            if (resultAdd == SocketErrors.SKTE_COMPLETE && ScanData != null)
            {
                Serilog.Log.Debug("BleDevice - TestParsing; success: " + BleResult.ToMessage(resultAdd));
            }
            else
            {
                Serilog.Log.Debug("BleDevice - TestParsing; result: " + BleResult.ToMessage(resultAdd));
            }

            Serilog.Log.Debug("BleDevice - TestParsing; error: data tag length set but no data");
            data = "C05B002DB0C104A0030101C207046CDEAA105780C31C";
            input = BleUtil.StringToByteArray(data);
            mProtocol = new S550BLEProtocol();
            resultAdd = mProtocol.AddDecodedData(input, out ScanData, false);
            if (resultAdd == SocketErrors.SKTE_COMPLETE && ScanData != null)
            {
                Serilog.Log.Debug("BleDevice - TestParsing; success: " + BleResult.ToMessage(resultAdd));
            }
            else
            {
                Serilog.Log.Debug("BleDevice - TestParsing; result: " + BleResult.ToMessage(resultAdd));
            }

            Serilog.Log.Debug("BleDevice - TestParsing; error: data > length");
            data = "C05B002DB0C104A0030101C207046CDEAA105780C31C68747470733A2F2F7777772E70726F73706563747061726B2E6F72677061726B2E6F7267";
            input = BleUtil.StringToByteArray(data);
            mProtocol = new S550BLEProtocol();
            resultAdd = mProtocol.AddDecodedData(input, out ScanData, false);
            if (resultAdd == SocketErrors.SKTE_COMPLETE && ScanData != null)
            {
                Serilog.Log.Debug("BleDevice - TestParsing; success: " + BleResult.ToMessage(resultAdd));
            }
            else
            {
                Serilog.Log.Debug("BleDevice - TestParsing; result: " + BleResult.ToMessage(resultAdd));
            }

            Serilog.Log.Debug("BleDevice - TestParsing; error: data < length");
            data = "C05B002DB0C104A0030101C207046CDEAA105780C31C68747470733A2F2F7777772E70726F73706563747061726B";
            input = BleUtil.StringToByteArray(data);
            mProtocol = new S550BLEProtocol();
            resultAdd = mProtocol.AddDecodedData(input, out ScanData, false);
            if (resultAdd == SocketErrors.SKTE_COMPLETE && ScanData != null)
            {
                Serilog.Log.Debug("BleDevice - TestParsing; success: " + BleResult.ToMessage(resultAdd));
            }
            else
            {
                Serilog.Log.Debug("BleDevice - TestParsing; result: " + BleResult.ToMessage(resultAdd));
            }

            Serilog.Log.Debug("BleDevice - TestParsing; error - data < length");
            // The last case passes an empty array, to see how the decoder handles no input at all.
            input = new byte[0];
            mProtocol = new S550BLEProtocol();
            resultAdd = mProtocol.AddDecodedData(input, out ScanData, false);
            if (resultAdd == SocketErrors.SKTE_COMPLETE && ScanData != null)
            {
                Serilog.Log.Debug("BleDevice - TestParsing; success: " + BleResult.ToMessage(resultAdd));
            }
            else
            {
                Serilog.Log.Debug("BleDevice - TestParsing; result: " + BleResult.ToMessage(resultAdd));
            }
        }

        /// <summary>
        /// Writes the cached properties to the debug log without reading anything from the device.
        /// </summary>
        public void ShowProperties()
        {
            Log.Debug("");
            Log.Debug("BleDevice - ShowProperties;");
            Log.Debug("BleDevice - ShowProperties; Name: " + DeviceName);
            // X12 prints the address as twelve hex digits, which covers the six bytes of a
            // Bluetooth address.
            Log.Debug($"BleDevice - ShowProperties; Bluetooth address: {BluetoothAddress:X12}");
            Log.Debug($"BleDevice - ShowProperties; Type: {DeviceType}");
            Log.Debug("BleDevice - ShowProperties; guid: " + GUID);
            Log.Debug("BleDevice - ShowProperties; UUID: " + UniqueDeviceIdentifier);
            // Unpacks the current level: for 0x64004B00, shifting right by 8 and masking with 0xFF
            // gives 75.
            Log.Debug($"BleDevice - ShowProperties; Battery level: {(BatteryLevel >> BATTERY_LEVEL_CURRENT_SHIFT) & 0xFF}%");
            Log.Debug("BleDevice - ShowProperties; Software version: " + SoftwareVersion);
            Log.Debug("BleDevice - ShowProperties; Firmware version: " + FirmwareVersion);
            Log.Debug("BleDevice - ShowProperties; Hardware version: " + HardwareVersion);
        }

        /// <summary>
        /// Logs the session status, and any exception is logged and swallowed. It contains no
        /// await, so it completes synchronously.
        /// </summary>
        public async Task ShowGattStatus()
        {
            try
            {
                Log.Debug("BleDevice - ShowGattStatus");
                if (GattSession != null)
                {
                    Log.Debug($"BleDevice - ShowGattStatus; Gatt session status: {GattSession.SessionStatus}");
                }
                if (DirectEventCharacteristic != null)
                {
                    GattSessionStatus? charStatus = DirectEventCharacteristic?.Service?.Session.SessionStatus;
                    Log.Debug($"BleDevice - ShowGattStatus; DirectEventCharacteristic status: {charStatus}");
                }
            }
            catch (Exception e)
            {
                Log.Error("BleDevice - ShowGattStatus; exception: " + e.Message);
            }
        }

        /// <summary>
        /// Payload of DataArrival. This class raises it only with SKTSUCCESS, together with the
        /// decoded scan and the device that sent it.
        /// </summary>
        public class DataArrivalArgs : EventArgs
        {
            public long result; // SUCCESS, FAIL, TIMEOUT, etc.
            public ScanDataDto scanData;
            public BleDevice device;
            public DataArrivalArgs(long result, ScanDataDto scanDataValue, BleDevice deviceValue)
            {
                this.result = result;
                scanData = scanDataValue;
                device = deviceValue;
            }
        }

        /// <summary>
        /// Used as the payload of DeviceDisconnected; every raise in this class passes SKTSUCCESS
        /// as the result.
        /// </summary>
        public class DeviceConnectedArgs : EventArgs
        {
            public long result;
            public BleDevice device;
            public DeviceConnectedArgs(long result, BleDevice theDevice)
            {
                this.result = result;
                device = theDevice;
            }
        }

        /// <summary>
        /// Payload of BatteryLevelChange; batteryLevel uses the packed layout from
        /// FormatBatteryLevel.
        /// </summary>
        public class BatteryLevelChangeArgs : EventArgs
        {
            public long result;
            public ulong batteryLevel;
            public BleDevice device;
            public BatteryLevelChangeArgs(long result, ulong batteryLevelValue, BleDevice theDevice)
            {
                this.result = result;
                batteryLevel = batteryLevelValue;
                device = theDevice;
            }
        }


    }
}
