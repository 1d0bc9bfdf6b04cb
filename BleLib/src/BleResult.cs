/*
 * Defines the library's numeric result codes and the result carriers built on them. Codes are
 * Int64 values where zero or positive means success and any negative value is an error; Success,
 * ResultType.IsSuccessful and AsyncResult.Success all apply that same sign test. ToMessage turns a
 * code into text, MapBluetoothError converts a platform BluetoothError into the -62x range, and
 * MapBleToCapture collapses every error into one code for another consumer. The nested ResultType
 * subclasses pair a code with a typed payload, so a method can return both at once.
 */
using System;
using System.Linq;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace BleLib
{
    public class BleResult
    {
        /// <summary>
        /// Codes are grouped by hundreds: -2xx for device and availability, -1xx for GATT, -4xx for
        /// data decoding, -5xx for discovery and -6xx for values mapped from BluetoothError.
        /// ToMessage has a case for each named code.
        /// </summary>
        public const Int64 NoBleDevice = -202;             // No BLE device
        public const Int64 BleNotAvailable = -203;         // This system is unable to discover BLE devices
        public const Int64 NoBluetooth = -204;             // Bluetooth not available on this system.
        public const Int64 BleWatcherAborted = -205;       // BLE watcher abandonded the scan

        public const Int64 NoGattSession = -103;            // No Gatt Session established
        public const Int64 GattProtocolError = -104;        // GattProtocolError
        public const Int64 GattAccessDenied = -105;         // GattAccessDenied
        public const Int64 GattUnreachable = -106;          // GattUnreachable
        public const Int64 Gatt550UuidNotFound = -107;      // Gatt 550 service UUID Not Found
        public const Int64 GattDirectEventCharacteristicNotFound = -108;   // Gatt Direct Event Characteristic Not Found
        public const Int64 GattException = -109;            // Gatt Exception on read or write
        public const Int64 GattReadError = -110;            // Gatt Read Error
        public const Int64 GattWriteError = -111;           // Gatt Write Error

        public const Int64 DataParseIncomplete = -401;      // Decoded data is incomplete
        public const Int64 DataZeroLength = -402;           // Decoded data Zero Length
        /// <summary>
        /// Although it is named as a completion, the value is negative, so Success and IsSuccessful
        /// report it as a failure; BLE_RESULT_IMAGE_SLICE shares this value.
        /// </summary>
        public const Int64 DataParseComplete = -403;        // Decoded data is complete
        public const Int64 DataParseException = -404;       // Data Parse Exception
        public const Int64 DataNotTagEvent = -405;          // Data not tag event data
        public const Int64 DataNoPayload = -406;            // Data no payload
        public const Int64 DataNoDataPayload = -407;        // Data no data payload

        public const Int64 AutoDiscoveryInProgress = -519;  // Auto Discovery in progress
        public const Int64 DiscoveryException = -520;       // Device Discovery Exception

        public const Int64 BluetoothRadioNotAvailable = -620;       // Bluetooth radio could not be found.
        public const Int64 BluetoothResourceInUse = -621;           // Another operation is currently in progress.
        public const Int64 BluetoothDeviceNotConnected = -622;      // Communication error with the paired Bluetooth device.
        public const Int64 BluetoothOtherError = -623;              // Another error ocurred.
        public const Int64 BluetoothDisabledByPolicy = -624;        // Bluetooth has been disabled by policy.
        public const Int64 BluetoothNotSupported = -625;            // Bluetooth is disabled by the hardware card.
        public const Int64 BluetoothDisabledByUser = -626;          // Bluetooth has been disabled by the user.
        public const Int64 BluetoothConsentRequired = -627;         // Application may not perform this action without explicit consent from the user.
        public const Int64 BluetoothTransportNotSupported = -628;   // Bluetooth transport is not supported.

        /// <summary>
        /// These aliases reuse existing values, so they have no cases of their own in ToMessage and
        /// print the message of the code they alias; for example, BLE_RESULT_NO_SERVICE gives the
        /// text for -107.
        /// </summary>
        public const Int64 BLE_RESULT_SUCCESS = 0;
        public const Int64 BLE_RESULT_NO_SERVICE = Gatt550UuidNotFound;
        public const Int64 BLE_RESULT_NO_CHARACTERISTIC = GattDirectEventCharacteristicNotFound;
        public const Int64 BLE_RESULT_WRITE_CHARACTERISTIC_FAILURE = GattWriteError;
        public const Int64 BLE_RESULT_IMAGE_SLICE = DataParseComplete;
      
        /// <summary>
        /// Every positive code, and any negative code not listed, falls to the default branch,
        /// which embeds the number; for example, 5 gives "Result code unknown - result: 5".
        /// </summary>
        public static string ToMessage(Int64 result)
        {
            string message;

            switch (result)
            {
                case 0: message = "Success"; break;

                case NoBleDevice: message = "Cannot get device from Bluetooth address"; break;
                case NoGattSession: message = "Cannot create Gatt session from device id"; break;
                case GattProtocolError: message = "GattProtocolError"; break;
                case GattAccessDenied: message = "GattAccessDenied"; break;
                case GattUnreachable: message = "GattUnreachable"; break;
                case Gatt550UuidNotFound: message = "Gatt 550 service UUID Not Found"; break;
                case GattDirectEventCharacteristicNotFound: message = "Gatt Direct Event Characteristic Not Found"; break;
                case GattException: message = "Gatt Exception"; break;
                case GattReadError: message = "Gatt Read Error"; break;
                case GattWriteError: message = "Gatt Write Error"; break;

                case DataParseIncomplete: message = "Decoded data incomplete"; break;
                case DataZeroLength: message = "Decoded data zero length"; break;
                case DataParseComplete: message = "Decoded data parsing complete"; break;
                case DataParseException: message = "Data parsing exception"; break;
                case DataNotTagEvent: message = "Data not tag event data"; break;
                case DataNoPayload: message = "Data missing info or data payload"; break;
                case DataNoDataPayload: message = "Data no data payload"; break;

                case BleNotAvailable: message = "BLE not available"; break;
                case NoBluetooth: message = "Bluetooth not available on this system"; break;
                case AutoDiscoveryInProgress: message = "Auto Discovery in progress"; break;
                case DiscoveryException: message = "Device discovery exception"; break;
                case BleWatcherAborted: message = "BLE watcher aborted scan"; break;

                case BluetoothRadioNotAvailable: message = "BluetoothRadioNotAvailable"; break;
                case BluetoothResourceInUse: message = "BluetoothResourceInUse"; break;
                case BluetoothDeviceNotConnected: message = "BluetoothDeviceNotConnected"; break;
                case BluetoothOtherError: message = "BluetoothOtherError"; break;
                case BluetoothDisabledByPolicy: message = "BluetoothDisabledByPolicy"; break;
                case BluetoothNotSupported: message = "BluetoothNotSupported"; break;
                case BluetoothDisabledByUser: message = "BluetoothDisabledByUser"; break;
                case BluetoothConsentRequired: message = "BluetoothConsentRequired"; break;
                case BluetoothTransportNotSupported: message = "BluetoothTransportNotSupported"; break;

                default: message = string.Format("Result code unknown - result: {0}", result); break;
            }

            return message;
        }

        /// <summary>
        /// Only the sign is checked, so 0 and every positive value count as success.
        /// </summary>
        public static Boolean Success(Int64 result)
        {
            return (result >= 0);
        }

        /// <summary>
        /// Each named BluetoothError maps to one -62x code; for example, DisabledByUser gives -626.
        /// OtherError and any value not listed fall through to BluetoothOtherError (-623), so the
        /// result is 0 only for Success.
        /// </summary>
        public static  Int64 MapBluetoothError(BluetoothError error)
        {
            Int64 result = 0;
            switch (error)
            {
                case BluetoothError.Success:
                    result = 0;
                    break;
                case BluetoothError.ConsentRequired:
                    result = BluetoothConsentRequired;
                    break;
                case BluetoothError.DeviceNotConnected:
                    result = BluetoothDeviceNotConnected;
                    break;
                case BluetoothError.DisabledByPolicy:
                    result = BluetoothDisabledByPolicy;
                    break;
                case BluetoothError.DisabledByUser:
                    result = BluetoothDisabledByUser;
                    break;
                case BluetoothError.NotSupported:
                    result = BluetoothNotSupported;
                    break;
                case BluetoothError.RadioNotAvailable:
                    result = BluetoothRadioNotAvailable;
                    break;
                case BluetoothError.ResourceInUse:
                    result = BluetoothResourceInUse;
                    break;
                case BluetoothError.TransportNotSupported:
                    result = BluetoothTransportNotSupported;
                    break;
                case BluetoothError.OtherError:
                default:
                    result = BluetoothOtherError;
                    break;
            }

            return result;
        }

        // Map the BLE error to something that Capture.ERR will understand
        public static Int64 MapBleToCapture(Int64 bleError)
        {
            // Non-negative values pass through unchanged and every negative code becomes -38, so
            // the specific cause is lost; for example, -107 and -626 both return -38.
            Int64 result = bleError;

            if (bleError < 0)
            {
                result = -38;
            }

            return result;
        }

        /// <summary>
        /// Base carrier for a result code. Result starts at 0, so a freshly made instance already
        /// counts as successful until a code is set.
        /// </summary>
        public class ResultType
        {
            // A negative value is an error
            // A zero value or positive value is a success
            public Int64 Result = 0;

            public ResultType()
            {

            }
            public ResultType(Int64 resultValue)
            {
                this.Result = resultValue;
            }

            public bool IsSuccessful()
            {
                return (this.Result >= 0);
            }

            public string ShowMessage()
            {
                return BleResult.ToMessage(this.Result);
            }

            /// <summary>
            /// Returns the same instance so a method can set and return in one statement. The
            /// declared type is ResultType, so calling it on a subclass such as ByteResult gives
            /// back the base type, and a cast is needed to reach the payload field.
            /// </summary>
            public ResultType Set(Int64 resultValue)
            {
                this.Result = resultValue;
                return this;
            }
        }

        /// <summary>
        /// Holds the platform service query result next to the library code; the field stays null
        /// until a caller assigns it.
        /// </summary>
        public class GattServiceListResult : BleResult.ResultType
        {
            public GattDeviceServicesResult GattDeviceServicesResult = null;
        }

        public class GattCharacteristicListResult : BleResult.ResultType
        {
            public GattCharacteristicsResult GattCharacteristicsResult = null;
        }

        // ByteResult
        public class ByteResult : BleResult.ResultType
        {
            public byte[] byteValue; 

            public ByteResult() : base()
            {
                this.byteValue = null;
            }

            /// <summary>
            /// byteValue is never assigned here, so it stays null, the same as with the default
            /// constructor.
            /// </summary>
            public ByteResult(Int64 resultValue) : base(resultValue)
            {
            }
        }

        // Return string type results
        public class StringResult : BleResult.ResultType
        {
            public string stringValue;

            public StringResult() : base()
            {
                this.stringValue = string.Empty;
            }

            /// <summary>
            /// Unlike the default constructor, this one leaves stringValue null rather than empty,
            /// so callers cannot rely on a non-null string.
            /// </summary>
            public StringResult(Int64 resultValue) : base(resultValue)
            {
            }
        }

        /// <summary>
        /// ulongValue here, and ushortValue below, are 0 under either constructor, since an
        /// unassigned numeric field defaults to zero.
        /// </summary>
        public class UlongResult : BleResult.ResultType
        {
            public UInt64 ulongValue;

            public UlongResult() : base()
            {
                this.ulongValue = 0;
            }

            public UlongResult(Int64 resultValue) : base(resultValue)
            {
            }
        }

        public class UshortResult : BleResult.ResultType
        {
            public UInt16 ushortValue;

            public UshortResult() : base()
            {
                this.ushortValue = 0;
            }

            public UshortResult(Int64 resultValue) : base(resultValue)
            {
            }
        }

        /// <summary>
        /// A single static result shared by every caller in the process. Success reads whatever was
        /// written last, and the starting value of 0 counts as success.
        /// </summary>
        public static class AsyncResult
        {
            public static Int64 result = 0;

            public static Boolean Success()
            {
                return (result >= 0);
            }

        }

    }
}
