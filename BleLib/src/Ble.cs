/*
 * Wraps the Windows GATT client APIs for Bluetooth LE devices in static async helpers that return
 * either a long result code (0 for success, a BleResult constant otherwise) or a BleResult wrapper
 * that carries the code together with the data. The usual path starts with GetGattServicesAsync,
 * which fetches a device's services with retries. GetCharacteristicsAsync then lists one service's
 * characteristics, and the read, write and notification helpers pick one characteristic from that
 * list by UUID. GetCharacteristicString and GetCharacteristicBytes chain the listing and reading
 * steps for callers that only hold a service. Every GATT status these methods return passes
 * through MapGattStatus, and most of the helpers log exceptions with Serilog and turn them into
 * error codes instead of rethrowing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

using Serilog;


namespace BleLib
{
    /// <summary>
    /// Stateless helpers; each call works only on the device, service or characteristic objects
    /// passed to it, so the methods can be called in any order as long as their inputs come from
    /// the earlier steps.
    /// </summary>
    static class Ble
    {
        ////////////////////////////////////////////////////////////////////////////////
        //
        // Public functions
        //
        ////////////////////////////////////////////////////////////////////////////////

        public static async Task<long> RegisterForNotificationsAsync(GattCharacteristic charac, TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> characValueChanged)
        {
            // Update the characteristic to receive notifications for Indications
            GattClientCharacteristicConfigurationDescriptorValue cccdValue = GattClientCharacteristicConfigurationDescriptorValue.None;
            // The descriptor value starts at None, so a characteristic that offers neither Notify
            // nor Indicate still gets a write, and that write asks the server for no updates.
            GattCharacteristicProperties properties = charac.CharacteristicProperties;

            if (properties.HasFlag(GattCharacteristicProperties.Notify))
            {
                cccdValue = GattClientCharacteristicConfigurationDescriptorValue.Notify;
            }
            // This check runs after the Notify check and overwrites its result, so a
            // characteristic that advertises both Notify and Indicate is configured for Indicate.
            if (properties.HasFlag(GattCharacteristicProperties.Indicate))
            {
                cccdValue = GattClientCharacteristicConfigurationDescriptorValue.Indicate;
            }

            try
            {
                // BT_Code: Must write the CCCD in order for server to send indications.
                // We receive them in the ValueChanged event handler
                GattCommunicationStatus status = await charac.WriteClientCharacteristicConfigurationDescriptorAsync(cccdValue);

                // The handler is attached only after the server accepted the descriptor write. On
                // any other status the caller gets a nonzero code and no handler is subscribed.
                if (status == GattCommunicationStatus.Success)
                {
                    charac.ValueChanged += characValueChanged;
                }

                // On Success this maps to 0; otherwise the caller receives the mapped GATT error
                // code.
                return Ble.MapGattStatus(status);
            }
            catch (Exception e)
            {
                // This usually happens when a device reports  that it support indicate, but it does not actually support it
                Log.Error("Ble - RegisterForNotificationsAsync; Exception registering for Indications: " + e.Message);
                return BleResult.GattException;
            }
        }


        /// <summary>
        /// Writes raw bytes to the characteristic whose UUID matches, using a write that waits for
        /// a response. Returns 0 on success, a mapped status code, or GattWriteError if anything
        /// throws.
        /// </summary>
        public static async Task<long> WriteCharacDataAsBytesAsync
            (GattCharacteristicsResult characs,
             Guid characteristic,
             byte[] commandData)
        {
            long writeResult = 0;

            try
            {
                // Single throws when no characteristic or more than one characteristic has this
                // UUID. The catch below turns that into GattWriteError.
                GattCharacteristic charac = characs.Characteristics.Single(c => c.Uuid == characteristic);

                using (var writer = new DataWriter())
                {
                    writer.WriteBytes(commandData);

                    // BT_Code: Writes the value from the buffer to the characteristic.
                    GattWriteResult wr = await charac.WriteValueWithResultAsync(writer.DetachBuffer());

                    writeResult = Ble.MapGattStatus(wr.Status);
                }
            }
            catch (Exception e)
            {
                Log.Error("Ble - WriteCharacDataAsBytesAsync; Exception writing characteristic value: " + e.Message);
                writeResult = BleResult.GattWriteError;
            }

            return writeResult;
        }


        /// <summary>
        /// Builds on GetCharacDataAsBytesAsync. A failed read passes the byte result's error code
        /// through unchanged and leaves stringValue unset.
        /// </summary>
        public static async Task<BleResult.StringResult> GetCharacDataAsStringAsync
            (GattCharacteristicsResult characs,
             Guid characteristic)
        {
            BleResult.ByteResult byteResult = await GetCharacDataAsBytesAsync(characs, characteristic);

            // The result code is copied first, so the failure path needs no extra assignment.
            BleResult.StringResult s = new BleResult.StringResult(byteResult.Result);

            if (byteResult.IsSuccessful()) {
                if (byteResult.byteValue != null) {
                    // Encoding.ASCII turns each byte above 127 into '?', so non-ASCII payloads do
                    // not survive the round trip. For example, the bytes 0x48 0x69 decode to "Hi".
                    s.stringValue = Encoding.ASCII.GetString(byteResult.byteValue);
                    s.Result = 0L;
                } else {
                    // A successful status with a null byte array is still reported as a read
                    // error, so callers can rely on a non-null stringValue whenever the result is
                    // successful.
                    s.Result = BleResult.GattReadError;
                    Log.Error($"Ble - GetCharacDataAsBytesAsync; error: read success, no data");
                }
            }

            return s;
        }


        /// <summary>
        /// Reads the current value of the matching characteristic. byteValue is filled only when
        /// the read status is Success, and in that case it holds the whole buffer, which may be an
        /// empty array.
        /// </summary>
        public static async Task<BleResult.ByteResult> GetCharacDataAsBytesAsync
            (GattCharacteristicsResult characs,
             Guid characteristic)
        {
            BleResult.ByteResult b = new BleResult.ByteResult();

            try
            {
                // Charac Read
                // https://docs.microsoft.com/en-us/windows/uwp/devices-sensors/gatt-client
                // https://docs.microsoft.com/en-us/windows/uwp/devices-sensors/gatt-client
                GattCharacteristic charac = characs.Characteristics.Single(c => c.Uuid == characteristic);

                // BT_Code: Read the value of the characteristic.
                GattReadResult r = await charac.ReadValueAsync();

                // On a failed read, byteValue stays at whatever the new ByteResult holds, and
                // Result carries the mapped status.
                if (r.Status == GattCommunicationStatus.Success) {
                    var reader = DataReader.FromBuffer(r.Value);
                    // The array is sized from UnconsumedBufferLength before any read, so ReadBytes
                    // fills it exactly with every byte of the value.
                    b.byteValue = new byte[reader.UnconsumedBufferLength];
                    reader.ReadBytes(b.byteValue);
                }

                // The code is set from the status on both the success and failure paths; only an
                // exception overrides it with GattReadError.
                b.Result = Ble.MapGattStatus(r.Status);
            }
            catch (Exception e)
            {
                Log.Error("Ble - GetCharacDataAsBytesAsync; Exception reading characteristic value: " + e.Message);
                b.Result = BleResult.GattReadError;
            }

            return b;
        }


        /// <summary>
        /// Convenience path for callers holding only a service. It lists the characteristics again
        /// on every call, then reads and decodes the one with the given UUID.
        /// </summary>
        public static async Task<BleResult.StringResult> GetCharacteristicString(GattDeviceService service, Guid characteristic) {
            BleResult.StringResult s = new BleResult.StringResult();

            BleResult.GattCharacteristicListResult characteristicsResult = await GetCharacteristicsAsync(service);

            if (!characteristicsResult.IsSuccessful()) {
                Log.Error($"Ble - GetCharacteristicString; Error: cannot get characteristics: {characteristicsResult.Result}");
                // Propagates the listing error code so the caller can tell a listing failure from
                // a read failure.
                s.Result = characteristicsResult.Result;
                return s;
            }

            s = await GetCharacDataAsStringAsync(characteristicsResult.GattCharacteristicsResult, characteristic);

            if (!s.IsSuccessful()) {
                Log.Error($"Ble - GetCharacteristicString; Error: cannot get characteristics value: {s.Result} for UUID: {characteristic}");
            }

            return s;
        }

        /// <summary>
        /// Same flow as GetCharacteristicString but returns the raw bytes, with the same error
        /// propagation.
        /// </summary>
        public static async Task<BleResult.ByteResult> GetCharacteristicBytes(GattDeviceService service, Guid characteristic) {
            BleResult.ByteResult b = new BleResult.ByteResult();

            BleResult.GattCharacteristicListResult characteristicsResult = await GetCharacteristicsAsync(service);

            if (!characteristicsResult.IsSuccessful()) {
                Log.Error($"Ble - GetCharacteristicBytes; Error: cannot get characteristics: {characteristicsResult.Result}");
                b.Result = characteristicsResult.Result;
                return b;
            }

            b = await GetCharacDataAsBytesAsync(characteristicsResult.GattCharacteristicsResult, characteristic);

            if (!b.IsSuccessful()) {
                Log.Error($"Ble - GetCharacteristicBytes; Error: cannot get characteristics value: {b.Result} for UUID: {characteristic}");
            }

            return b;
        }

        /// <summary>
        /// Asks the device for its services with BluetoothCacheMode.Uncached, so the values are
        /// fetched from the device rather than from the system cache.
        /// </summary>
        public static async Task<BleResult.GattServiceListResult> GetGattServicesAsync(BluetoothLEDevice device, bool verbose=true) {
            BleResult.GattServiceListResult ret = new BleResult.GattServiceListResult();

            int retry;
            GattDeviceServicesResult result;

            try
            {
                // BT_Code: Get all the child services that the device exposes by Uncached.
                retry = 4;
                // The do-while makes up to five attempts. The first runs with retry at 4. While no
                // services come back, the condition checks retry and then decrements it, giving
                // attempts with retry at 3, 2, 1 and 0, and it stops once the check sees 0. A
                // non-empty list ends the loop early.
                do {
                    result = await device.GetGattServicesAsync(BluetoothCacheMode.Uncached);
                    // Logging happens only on repeat attempts (retry below 4), and the logged
                    // count is the number of retries still left.
                    if (verbose && (retry < 4)) {
                        Log.Debug($"Ble - GetGattServicesAsync; retry count: {retry}");
                        Log.Debug($"Ble - GetGattServicesAsync; service count: {result.Services.Count}");
                        Log.Debug($"Ble - GetGattServicesAsync; Status: {result.Status}, {result.ProtocolError:X2}");
                    }
                } while ((result.Services.Any()==false) && ((retry--) > 0));

                // Note: if you return the result to the caller and let the caller access
                // the service properties synchronously, it may block the UI thread because
                // it may have to fetch the values over the wire.

                ret.Result = Ble.MapGattStatus(result.Status);
                // The result of the last attempt is stored even when it still has no services. The
                // status can be Success with an empty list, so callers must check Services as well
                // as Result.
                ret.GattDeviceServicesResult = result;

            }
            catch (Exception e)
            {
                // Note that if this fails, the solution is to re-pair the devices.
                Log.Error("Ble - GetGattServicesAsync; Exception getting Gatt services: " + e.Message);
                ret.Result = BleResult.GattException;
            }

            return ret;
        }


        /// <summary>
        /// Lists a service's characteristics in one call. Result holds the mapped status, and an
        /// exception gives GattException with no GattCharacteristicsResult stored.
        /// </summary>
        public static async Task<BleResult.GattCharacteristicListResult> GetCharacteristicsAsync(GattDeviceService service) {
            BleResult.GattCharacteristicListResult ret = new BleResult.GattCharacteristicListResult();

            GattCharacteristicsResult result;

            try
            {
                // BT_Code: Get all the child characteristics of a service.
                result = await service.GetCharacteristicsAsync();

                ret.Result = Ble.MapGattStatus(result.Status);
                ret.GattCharacteristicsResult = result;

            } catch (Exception e) {
                Log.Error("Ble - GetCharacteristicAsync; Exception getting Gatt characteristic: " + e.Message);
                ret.Result = BleResult.GattException;
            }

            return ret;
        }


        /// <summary>
        /// Translates a GattCommunicationStatus into the library's long codes, with 0 meaning
        /// success to match IsSuccessful checks elsewhere.
        /// </summary>
        public static long MapGattStatus(GattCommunicationStatus status) {
            long ret;

            switch( status ) {
                case GattCommunicationStatus.Success:
                    ret = 0L;
                    break;

                case GattCommunicationStatus.Unreachable:
                    ret = BleResult.GattUnreachable;
                    break;
                
                case GattCommunicationStatus.ProtocolError:
                    ret = BleResult.GattProtocolError;
                    break;
                
                case GattCommunicationStatus.AccessDenied:
                    ret = BleResult.GattAccessDenied;
                    break;
                
                // Any status not named above, including values added to the enum later, is
                // reported as GattProtocolError.
                default:
                    ret = BleResult.GattProtocolError;
                    break;
            }

            return ret;
        }


        /// <summary>
        /// Diagnostic dump at Debug level: for each service it logs the UUID and known name, then
        /// each characteristic's UUID, user description and property flags. Exceptions from the
        /// GATT calls are not caught here and reach the caller.
        /// </summary>
        public static async Task ShowAllGattServicesAsync(IReadOnlyList<GattDeviceService> gattServices)
        {
            Log.Debug("Ble - ShowAllGattServicesAsync");

            foreach (GattDeviceService gattDeviceService in gattServices)
            {
                var serviceName = FindServiceName(gattDeviceService);
                Log.Debug($"Ble - ShowAllGattServicesAsync; Service UUID {BleUtil.UuidToString(gattDeviceService.Uuid)}, Name {serviceName}");

                // The characteristic status is not checked, so this loop assumes the
                // Characteristics list can be enumerated.
                GattCharacteristicsResult gattCharacteristicsResult = await gattDeviceService.GetCharacteristicsAsync();

                foreach (GattCharacteristic gattCharacteristic in gattCharacteristicsResult.Characteristics)
                {
                    var characteristicProperties = gattCharacteristic.CharacteristicProperties;

                    var sb = new StringBuilder();

                    if (characteristicProperties.HasFlag(GattCharacteristicProperties.Read)) sb.Append("Read,");
                    if (characteristicProperties.HasFlag(GattCharacteristicProperties.Write)) sb.Append("Write,");
                    if (characteristicProperties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse)) sb.Append("WriteNoResponse,");
                    if (characteristicProperties.HasFlag(GattCharacteristicProperties.ReliableWrites)) sb.Append("ReliableWrites,");
                    if (characteristicProperties.HasFlag(GattCharacteristicProperties.AuthenticatedSignedWrites)) sb.Append("AuthenticatedSignedWrites,");
                    if (characteristicProperties.HasFlag(GattCharacteristicProperties.WritableAuxiliaries)) sb.Append("WritableAuxiliaries,");
                    if (characteristicProperties.HasFlag(GattCharacteristicProperties.Notify)) sb.Append("Notify,");
                    if (characteristicProperties.HasFlag(GattCharacteristicProperties.Indicate)) sb.Append("Indicate,");
                    if (characteristicProperties.HasFlag(GattCharacteristicProperties.Broadcast)) sb.Append("Broadcast,");
                    if (characteristicProperties.HasFlag(GattCharacteristicProperties.ExtendedProperties)) sb.Append("ExtendedProperties,");
                    
                    // Each flag is appended with a trailing comma, and Trim removes the last one.
                    // Read plus Notify builds "Read,Notify," and logs "Read,Notify"; a
                    // characteristic with no flags logs an empty string.
                    var characteristicData = sb.ToString().Trim(',');
                    Log.Debug($"Ble - ShowAllGattServicesAsync; {BleUtil.UuidToString(gattCharacteristic.Uuid)} - {gattCharacteristic.UserDescription}: "+ characteristicData);
                }
            }
        }

        /// <summary>
        /// Matches the service UUID against five well-known short UUIDs from BleConstants. It
        /// returns an empty string when none matches.
        /// </summary>
        private static object FindServiceName(GattDeviceService gattDeviceService)
        {
            var name = string.Empty;
            var serviceId = gattDeviceService.Uuid;

            // Each comparison rebuilds the full Guid from its short constant through
            // FormatGattUuidToGuid, and the chain stops at the first match.
            if (serviceId == Ble.FormatGattUuidToGuid(BleConstants.BATTERY_LEVEL_SERVICE_UUID)) name = "Battery Service";
            else if (serviceId == Ble.FormatGattUuidToGuid(BleConstants.DEVICE_INFORMATION_SERVICE_UUID)) name = "Device Information Service";
            else if (serviceId == Ble.FormatGattUuidToGuid(BleConstants.GENERIC_ACCESS_SERVICE_UUID)) name = "Generic Access Service";
            else if (serviceId == Ble.FormatGattUuidToGuid(BleConstants.GENERIC_ATTRIBUTE_SERVICE_UUID)) name = "Generic Attribute Service";
            else if (serviceId == Ble.FormatGattUuidToGuid(BleConstants.TRANSMIT_POWER_SERVICE_UUID)) name = "Transmit Power Service";

            return name;
        }


        /// <summary>
        /// Turns a UUID string into a Guid. When isFullUuid is false, the string is treated as a
        /// short GATT UUID and placed into BleConstants.BLUETOOTH_BASE_FORMAT. Otherwise it is
        /// parsed as a complete GUID.
        /// </summary>
        public static Guid FormatGattUuidToGuid(string uuid, bool isFullUuid = false)
        {
            // Null and empty input give Guid.Empty instead of throwing, but any other malformed
            // text makes the Guid constructor throw FormatException.
            if (string.IsNullOrEmpty(uuid)) return Guid.Empty;
            
            if (isFullUuid == false)
            {
                // string.Format puts the short UUID into the format's placeholder, so the result
                // is only a valid GUID if the short value has the length and hex characters that
                // the format expects.
                var full = string.Format(BleConstants.BLUETOOTH_BASE_FORMAT, uuid);
                return new Guid(full);
            }

            return new Guid(uuid);
        }
    }
}
