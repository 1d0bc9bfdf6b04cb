/*
 * Holds the fixed identifiers a Bluetooth LE client needs to find and talk to devices: service and
 * characteristic UUIDs, advertisement GUIDs, PnP ID values, and the byte codes used to build and
 * read command frames. The `const` members are copied into any assembly that uses them at compile
 * time, so changing one means rebuilding its callers. The `static` string and char fields are read
 * at run time instead. Nested classes group byte codes by frame role: class byte, interface,
 * event, instruction, socket channel, status, data item, test and DFU state.
 */
using System;
using System.Reactive.Linq;

namespace BleLib
{
    /// <summary>
    /// Members are read through the type name, for example
    /// `BleConstants.Commands_Status.STA_SUCCESS`; no instance state is involved.
    /// </summary>
    public class BleConstants
    {
        /// <summary>
        /// Human-readable names for the standard services, in the same order as their UUID fields
        /// further down.
        /// </summary>
        public const string DEVICE_INFORMATION_SERVICE_NAME = "Device Information Service";
        public const string GENERIC_ACCESS_SERVICE_NAME = "Generic Access Service";
        public const string GENERIC_ATTRIBUTE_SERVICE_NAME = "Generic Attribute Service";
        public const string TRANSMIT_POWER_SERVICE_NAME = "Transmit Power Service";
        public const string BATTERY_SERVICE_NAME = "Battery Service";

        /// <summary>
        /// These four codes differ only in the low bit pair (0xa0 to 0xa3), the same pattern as
        /// `INS_BARCODE_STOP` to `INS_BARCODE_START` (0xb0 to 0xb3) in
        /// `Commands_Instructions_class`.
        /// </summary>
        public const byte INS_NFC_STOP = 0xa0;
        public const byte INS_NFC_ONCE = 0xa1;
        public const byte INS_NFC_START_ONE = 0xa2;
        public const byte INS_NFC_START = 0xa3;

        /// <summary>
        /// Outer `SKT_` bytes share values with nested socket codes: 0x02 and 0x03 here also appear
        /// as `SKT_UI_SEQUENCE_INDEX` and `SKT_UI_SEND_LED`, so a byte alone does not identify
        /// which constant produced it.
        /// </summary>
        public const byte SKT_LASSO_SETTINGS = 0x4c;
        public const byte SKT_UI_GREEN_LED = 0x02;
        public const byte SKT_UI_RED_LED = 0x03;
        public const byte SKT_SOUND_PLAY_GOOD = 0x13;
        public const byte SKT_SOUND_PLAY_BAD = 0x0d;

        /// <summary>
        /// These are `static` fields, not `const`, so they cannot be used as `switch` case labels
        /// and any code can reassign them at run time.
        /// </summary>
        public static string FAVORITE_ANY = "*";
		public static string FAVORITE_EMPTY = "";
		/// <summary>
		/// A `char`, so it can be passed straight to `string.Split` or `string.Join` for lists
		/// built from these values.
		/// </summary>
		public static char FAVORITE_SEPARATOR = ';';
		public static string APPID_NONE = "none";

		/// <summary>
		/// A `string.Format` template that expands a 16-bit SIG short UUID into the full 128-bit
		/// form. For example, formatting with `BATTERY_LEVEL_SERVICE_UUID` ("180F") gives
		/// "0000180F-0000-1000-8000-00805F9B34FB". Short strings such as "180F" must go through
		/// this template before `new Guid(...)`, which throws `FormatException` on a four-digit
		/// value.
		/// </summary>
		public static string BLUETOOTH_BASE_FORMAT = "0000{0}-0000-1000-8000-00805F9B34FB";

		/// <summary>
		/// Parsed once when the type is initialised. `MONOFUNCTION` and `MULTIFUNCTION` differ only
		/// in their last 12 hex digits.
		/// </summary>
		public static readonly Guid D600_ADVERTISEMENT_SERVICE_UUID = new Guid("6CB501B7-96F6-4EEF-ACB1-D7535F153CF0");
        public static readonly Guid MONOFUNCTION_ADVERTISEMENT_SERVICE_UUID = new Guid("7A4385C9-F7C7-4E22-9AFD-16D68FC588CA");
        public static readonly Guid MULTIFUNCTION_ADVERTISEMENT_SERVICE_UUID = new Guid("7A4385C9-F7C7-4E22-9AFD-16D630373353");
        public static readonly Guid CCID_ADVERTISEMENT_SERVICE_UUID = new Guid("F91C914F-367C-4108-AC3E-3D30CFDD0A1A");

        /// <summary>
        /// These hold the same values as the advertisement GUIDs above but as upper-case strings.
        /// `Guid.ToString()` returns lower case, so comparing these against it needs a
        /// case-insensitive comparison or a parse to `Guid`.
        /// </summary>
        public static string D600_DEVICE_SERVICE_UUID = "6CB501B7-96F6-4EEF-ACB1-D7535F153CF0";
        public static string ECHO_DEVICE_SERVICE_UUID = "7A4385C9-F7C7-4E22-9AFD-16D68FC588CA";
        /// <summary>
        /// Short 16-bit forms; expand them with `BLUETOOTH_BASE_FORMAT` before comparing with full
        /// 128-bit UUIDs.
        /// </summary>
        public static string BATTERY_LEVEL_SERVICE_UUID = "180F";
        public static string DEVICE_INFORMATION_SERVICE_UUID = "180A";
        public static string CCID_DEVICE_SERVICE_UUID = "F91C914F-367C-4108-AC3E-3D30CFDD0A1A";

        public static string WILDCHAR_SERVICE_UUID = "00000000-0000-0000-0000-000000000000";

        /// <summary>
        /// Standard Device Information characteristic short UUIDs, read under
        /// `DEVICE_INFORMATION_SERVICE_UUID`. Like the service short forms, they need
        /// `BLUETOOTH_BASE_FORMAT` to become full UUIDs.
        /// </summary>
        public static string MODEL_NUMBER_STRING_CHARACTERISTIC = "2A24";
		public static string SERIAL_NUMBER_CHARACTERISTIC = "2A25";
		public static string FIRMWARE_REVISION_STRING_CHARACTERISTIC = "2A26";
		public static string HARDWARE_REVISION_CHARACTERISTIC = "2A27";
		public static string SOFTWARE_REVISION_STRING_CHARACTERISTIC = "2A28";
		public static string MANUFACTURE_NAME_STRING_CHARACTERISTIC = "2A29";
		public static string PnP_ID_CHARACTERISTIC = "2A50";

		/// <summary>
		/// Short UUIDs for characteristics under `BATTERY_LEVEL_SERVICE_UUID`; the same expansion
		/// rule applies.
		/// </summary>
		public static string BATTERY_LEVEL_CHARACTERISTIC = "2A19";
		public static string BATTERY_POWER_STATE_CHARACTERISTIC = "2A1A";

        /// <summary>
        /// Already full 128-bit UUIDs, so they must not be passed through `BLUETOOTH_BASE_FORMAT`.
        /// The command, response and event characteristics are three distinct UUIDs.
        /// </summary>
        public static string OPEN_SERVICE_DIRECT_COMMAND_CHARACTERISTIC = "18227CA8-9574-4D92-850C-B55F84C6B577";
		public static string OPEN_SERVICE_DIRECT_RESPONSE_CHARACTERISTIC = "94382D3F-FD0F-4EE4-998C-046A6CDC67D6";
		public static string OPEN_SERVICE_DIRECT_EVENT_CHARACTERISTIC = "23D33996-E604-4F8B-BAF7-547944030552";

		/// <summary>
		/// Short form like the other standard services, paired with `TRANSMIT_POWER_SERVICE_NAME`.
		/// </summary>
		public static string TRANSMIT_POWER_SERVICE_UUID = "1804";

        // GAP
        public static string GENERIC_ACCESS_SERVICE_UUID = "1800";

		// GATT
		public static string GENERIC_ATTRIBUTE_SERVICE_UUID = "1801";


        #region Constants
        /// <summary>
        /// Plain `UInt16` values written in decimal. Each fits the 0 to 65535 range, so the largest
        /// shown, 63756, needs no wider type.
        /// </summary>
        public class PnPIDs
        {
            public const UInt16 S550_PNP_ID = 49159;
            public const UInt16 S370_PNP_ID = 62987;
            public const UInt16 S320_PNP_ID = 63756;
            public const UInt16 D750_PNP_ID = 10765;
            public const UInt16 XS663_PNP_ID = 42509;
        }

        /// <summary>
        /// `PCB` is 0x00. The other four class bytes are 0x55, 0x58, 0x5D and 0x5E, so each `CLA_`
        /// value is distinct within this group.
        /// </summary>
        public class Commands_Pcb
        {
            public const byte PCB = 0x00;
            public const byte CLA_BARCODE = 0x55;
            public const byte CLA_CONTROL = 0x58;
            public const byte CLA_DFU = 0x5D;
            public const byte CLA_ECHO = 0x5E;
        }

        /// <summary>
        /// Only two interface codes are defined; they do not overlap each other.
        /// </summary>
        public class Commands_Interfaces
        {
            public const byte NFC = 0x03;
            public const byte BARCODE = 0x81;
        }

        /// <summary>
        /// `TAG_DATA` (0xb0) has the same value as `Commands_Instructions_class.INS_BARCODE_STOP`.
        /// Code that switches on a received byte has to know which of the two groups it is reading.
        /// </summary>
        public class Commands_Events
        {
            public const byte TAG_DATA = 0xb0;
        }

        /// <summary>
        /// Codes in this class are not unique: `INS_GET_CONTEXT` equals `INS_GET_CURRENT_MODE`
        /// (0x01) and `INS_DFU_RESET` equals `INS_GET_SYMBOLOGY` (0x02). A reverse lookup from byte
        /// to name over this class is therefore ambiguous, and a single `switch` over all members
        /// will not compile with duplicate case labels.
        /// </summary>
        public class Commands_Instructions_class
        {
            public const byte INS_GET_SCAN_ENGINE = 0x00;
            public const byte INS_GET_CURRENT_MODE = 0x01;
            public const byte INS_GET_SYMBOLOGY = 0x02;
            public const byte INS_SET_SYMBOLOGY = 0x03;
            public const byte INS_RESET_SYMBOLOGY = 0x04;
            public const byte INS_TRANSPARENT_EXCHANGE = 0x05;
            public const byte INS_SET_ALL_SYMBOLOGY = 0x06;
            public const byte INS_GET_MODE = 0x14;
            public const byte INS_GET_PIOS = 0x15;
            public const byte INS_SET_PIOS = 0x16;
            public const byte INS_GET_DATA = 0x20;
            public const byte INS_READ_FREE_REGISTER = 0x80;
            public const byte INS_READ_REGISTER = 0x81;
            public const byte INS_WRITE_REGISTER = 0x82;
            public const byte INS_LOAD_FACTORY_CONFIG = 0x83;
            public const byte INS_SAVE_FACTORY_CONFIG = 0x84;
            public const byte INS_GET_DATETIME = 0x85;
            public const byte INS_SOCKET = 0x88;
            public const byte INS_SUSPEND = 0x8c;
            public const byte INS_RESUME = 0x8d;
            public const byte INS_RESET = 0x8e;
            public const byte INS_RELOAD_CONFIG = 0x8f;
            public const byte INS_PLAY_SEQUENCE = 0x90;
            public const byte INS_SET_LIGHT = 0x97;
            public const byte INS_PLAY_SEQUENCE_STRING = 0x98;
            public const byte INS_AUTO_DIMM_LIGHT = 0x9a;
            public const byte INS_AUTO_SEQUENCES = 0x9b;
            public const byte INS_BARCODE_STOP = 0xb0;
            public const byte INS_BARCODE_ONCE = 0xb1;
            public const byte INS_BARCODE_START_ONE = 0xb2;
            public const byte INS_BARCODE_START = 0xb3;
            public const byte INS_GET_BLE_STATS = 0xaa;
            public const byte INS_CERTIFICATION_TESTS = 0xad;
            public const byte INS_REMOTE_DISCONNECT = 0xae;
            public const byte INS_SHUTDOWN = 0xaf;

            /// <summary>
            /// Reuses 0x01 and 0x02 from the top of this class; the two meanings share a byte
            /// value.
            /// </summary>
            public const byte INS_GET_CONTEXT = 0x01;
            public const byte INS_DFU_RESET = 0x02;

            /// <summary>
            /// 0x07 to 0x0a run on directly after `INS_SET_ALL_SYMBOLOGY` (0x06), and 0x17 and 0x18
            /// follow `INS_SET_PIOS` (0x16).
            /// </summary>
            public const byte INS_PUSH_TO_STORAGE = 0x07;
            public const byte INS_DUMP_STORAGE = 0x08;
            public const byte INS_CLEAR_STORAGE = 0x09;
            public const byte INS_PUSH_TO_ROM = 0x0a;
            public const byte INS_PUSH_TO_STORAGE_FAST = 0x17;
            public const byte INS_PUSH_TO_STORAGE_CANCEL = 0x18;
        }

        /// <summary>
        /// Values are small and reused across sub-groups: 0x00 alone names a channel index, the UI
        /// channel, the UI version request, the sound volume setter, the theme selection and the
        /// scan engine trigger. Each value only makes sense alongside the channel it is sent with.
        /// </summary>
        public class Commands_Instructions_socket
        {
            //socket
            public const byte SKT_CHANNEL_INDEX = 0x00;
            /// <summary>
            /// The index values give byte positions: with `SKT_CHANNEL_INDEX` 0 and
            /// `SKT_SUB_CHANNEL_INDEX` 1, the value indexes named below (0x02) point at the byte
            /// after those two.
            /// </summary>
            public const byte SKT_SUB_CHANNEL_INDEX = 0x01;

            //ui socket
            public const byte SKT_UI_CHANNEL = 0x00;
            /// <summary>
            /// `SKT_UI_SEQUENCE_INDEX` (0x02) sits between `SKT_UI_PLAY_SEQ` (0x01) and
            /// `SKT_UI_SEND_LED` (0x03) in value, even though it is an index and not an operation
            /// code.
            /// </summary>
            public const byte SKT_UI_GET_VERSION = 0x00;
            public const byte SKT_UI_PLAY_SEQ = 0x01;
            public const byte SKT_UI_SEND_LED = 0x03;
            public const byte SKT_UI_SEQUENCE_INDEX = 0x02;

            //sound
            public const byte SKT_SOUND_CHANNEL = 0x01;
            /// <summary>
            /// `SKT_SOUND_VOLUME_INDEX` and `SKT_SOUND_PLAY_VALUE_INDEX` are both 2, so the volume
            /// and the play value occupy the same byte position.
            /// </summary>
            public const byte SKT_SOUND_SET_VOLUME = 0x00;
            public const byte SKT_SOUND_VOLUME_INDEX = 0x02;
            public const byte SKT_SOUND_PLAY = 0x01;
            public const byte SKT_SOUND_PLAY_VALUE_INDEX = 0x02;

            //using the socket for configuration
            public const byte SKT_CONFIG_CHANNEL = 0x03;
            /// <summary>
            /// Defined for `SKT_CONFIG_CHANNEL` (0x03).
            /// </summary>
            public const byte SKT_CONFIG_THEME_SELECTION = 0x00;

            //using the socket for lasso profiles
            public const byte SKT_LASSO_CONFIG_CHANNEL = 0x02;
            /// <summary>
            /// 0x01 here is the same value as `SKT_SOUND_CHANNEL` and `SKT_SUB_CHANNEL_INDEX`.
            /// </summary>
            public const byte SKT_LASSO_CHANNEL = 0x01;

            //using the socket for test
            public const byte SKT_TEST_CHANNEL = 0x05;

            //using the scan engine
            public const byte SKT_SCAN_ENGINE_TRIGGER = 0x00;

            //using the socket for partnership
            public const byte SKT_PARTNERSHIP_CHANNEL = 0x7;
            /// <summary>
            /// Paired with `SKT_PARTNERSHIP_CHANNEL` (0x7), written without a leading zero, unlike
            /// the other codes.
            /// </summary>
            public const byte SKT_PARTNERSHIP_RESET = 0x1;
        }


        /// <summary>
        /// Success is 0x00. The low errors run 0x01 to 0x08, the high group runs 0xf0 to 0xff, and
        /// two codes sit outside both ranges.
        /// </summary>
        public class Commands_Status
        {
            /// <summary>
            /// Checking only against `STA_SUCCESS` treats every other byte as non-success,
            /// including `STA_NO_NEED` (0x06) and `STA_FOLLOWING` (0xff).
            /// </summary>
            public const byte STA_SUCCESS = 0x00;
            public const byte STA_ERR_UNKNOWN_INSTRUCTION = 0x01;
            public const byte STA_ERR_WRONG_LENGTH = 0x02;
            public const byte STA_ERR_WRONG_PARAMETER = 0x03;
            public const byte STA_ERR_EXECUTION_FAILED = 0x04;
            public const byte STA_ERR_FLASH = 0x05;
            public const byte STA_NO_NEED = 0x06;
            public const byte STA_WRONG_ID = 0x07;
            public const byte STA_NOT_ENABLED = 0x08;
            /// <summary>
            /// Names repeat across ranges with different values, for example `STA_ERR_WRONG_LENGTH`
            /// (0x02) and `STA_WRONG_LENGTH` (0xf4). A status-to-text mapping must list both.
            /// </summary>
            public const byte STA_TIME_EXTENTION_REQUEST = 0xf0;
            public const byte STA_LOCKED = 0xf1;
            public const byte STA_WRONG_DATA = 0xf2;
            public const byte STA_WRONG_PARAMETERS = 0xf3;
            public const byte STA_WRONG_LENGTH = 0xf4;
            public const byte STA_INS_NOT_SUPPORTED = 0xf5;
            public const byte STA_AUTHENTICATION = 0xf6;
            public const byte STA_PROTOCOL = 0xf7;
            public const byte STA_OVERFLOW = 0xf8;
            public const byte STA_INTERNAL = 0xf9;
            public const byte STA_CLA_NOT_SUPPORTED = 0xfa;
            public const byte STA_DEVICE_BUSY = 0xfb;
            public const byte STA_CANCELLED = 0xfc;
            public const byte STA_DENIED = 0xfd;
            public const byte STA_EXECUTION_FAILED = 0xfe;
            public const byte STA_FOLLOWING = 0xff;

            /// <summary>
            /// 0xa8 and 0xd7 fall outside both the low and the 0xf0 to 0xff ranges, so a range
            /// check alone would miss them.
            /// </summary>
            public const byte STA_ALREADY_PAIRED = 0xa8;
            public const byte STA_INVALID_VALUE = 0xd7;
        }

        /// <summary>
        /// Data item identifiers; values are sparse, with gaps such as 0x14 to 0x16 unused.
        /// </summary>
        public class Commands_Instructions_cla_data
        {
            /// <summary>
            /// From 0x00 to 0x13 the codes run without gaps.
            /// </summary>
            public const byte DATA_COMPLETE_DEVICE_NAME = 0x00;
            public const byte DATA_VENDOR_NAME = 0x01;
            public const byte DATA_PRODUCT_NAME = 0x02;
            public const byte DATA_SERIAL_NUMBER = 0x03;
            public const byte DATA_USB_DEVICE_IDENTIFIER = 0x04;
            public const byte DATA_PRODUCT_VERSION_STRING = 0x05;
            public const byte DATA_FIRMWARE_REVISION_STRING = 0x06;
            public const byte DATA_IDENTIFICATION_FIRMWARE = 0x07;
            public const byte DATA_BUILD_INFO_USER_NAME = 0x08;
            public const byte DATA_BUILD_INFO_DATE_TIME = 0x09;
            public const byte DATA_ETHERNET_ADDRESS = 0x0a;
            public const byte DATA_BLUETOOTH_ADDRESS = 0x0b;
            public const byte DATA_BLUETOOTH_DEVICE_NAME = 0x0c;
            public const byte DATA_DEVICE_UNIQUE_IDENTIFIER = 0x0d;
            public const byte DATA_CONFIGURATION_IDENTIFIER_STRING = 0x0e;
            public const byte DATA_HARDWARE_REFERENCE = 0x0f;
            public const byte DATA_NFC_RFID_HF_LIBRARY_VERSION = 0x10;
            public const byte DATA_SMART_CARD_LIBRARY_VERSION = 0x11;
            public const byte DATA_BLUETOOTH_LIBRARY_VERSION = 0x12;
            public const byte DATA_NETWORK_LIBRARY_VERSION = 0x13;
            public const byte DATA_KERNEL_VERSION = 0x17;
            public const byte DATA_NETWORK_STACK_NAME = 0x1b;
            public const byte DATA_KERNEL_NAME = 0x1f;
            public const byte DATA_ANTENNA_DAUGHTER_BOARD_FIRMWARE_VERSION = 0x20;
            public const byte DATA_ANTENNA_DAUGHTER_BOARD_HARDWARE_VERSION = 0x21;
            public const byte DATA_ANTENNA_DAUGHTER_BOARD_CONFIGURATION = 0x22;
            public const byte DATA_ANTENNA_DAUGHTER_BOARD_SEQUENCE_PACK = 0x23;
            public const byte DATA_NFC_RFID_HF_CHIPSET_NAME = 0x30;
            public const byte DATA_NFC_RFID_HF_CHIPSET_VERSION = 0x31;
            public const byte DATA_SMARTCARD_CHIPSET_NAME = 0x32;
            public const byte DATA_BLUETOOTH_CHIPSET_NAME = 0x34;
            public const byte DATA_BLUETOOTH_CHIPSET_VERSION = 0x35;
            public const byte DATA_BARCODE_SCANNER_REVISION = 0x36;
            public const byte DATA_MCU_NAME = 0x3f;
            public const byte DATA_ORIGINAL_VENDOR_NAME = 0x41;
            public const byte DATA_ORIGINAL_PRODUCT_NAME = 0x42;
            public const byte DATA_DETECTED_VARIANT_NAME = 0x43;
            public const byte DATA_ORIGINAL_ETHERNET_ADDRESS = 0x4a;
            public const byte DATA_ORIGINAL_BLUETOOTH_ADDRESS = 0x4b;
            public const byte DATA_MAIN_OPERATING_PROFILE_NAME = 0x50;
            public const byte DATA_USB_PROFILE_NAME = 0x51;
            public const byte DATA_BLUETOOTH_PROFILE_NAME = 0x52;
            public const byte DATA_NETWORK_PROFILE_NAME = 0x53;
            public const byte DATA_CURRENT_IPV4_ADDRESS = 0x59;
            /// <summary>
            /// From 0x80 up, several codes repeat a lower code plus 0x80: `DATA_SERIAL_NUMBER_RAW`
            /// (0x83) matches `DATA_SERIAL_NUMBER` (0x03), and `DATA_ETHERNET_ADDRESS_RAW_VALUE`
            /// (0x8a) matches `DATA_ETHERNET_ADDRESS` (0x0a). The names suggest a string and a raw
            /// form of the same item, but the pattern does not hold for every code.
            /// </summary>
            public const byte DATA_PC_SC_CCID_SLOTS_COUNT = 0x80;
            public const byte DATA_PC_SC_DRIVER_IDENTIFIED = 0x81;
            public const byte DATA_SERIAL_NUMBER_RAW = 0x83;
            public const byte DATA_USB_DEVICE_IDENTIFIER_RAW = 0x84;
            public const byte DATA_PRODUCT_VERSION = 0x85;
            public const byte DATA_DIRECT_PROTOCOL_ECC_PUBLIC_KEY = 0x88;
            public const byte DATA_ETHERNET_ADDRESS_RAW_VALUE = 0x8a;
            public const byte DATA_BLUETOOTH_ADDRESS_RAW_VALUE = 0x8b;
            public const byte DATA_BLUETOOTH_SDK_VERSION = 0x8c;
            public const byte DATA_DEVICE_UNIQUE_IDENTIFIER_16_BYTES = 0x8d;
            public const byte DATA_CONFIGURATION_IDENTIFIER = 0x8e;
            public const byte DATA_HARDWARE_CHARACTERISTICS = 0x90;
            public const byte DATA_ANTENNA_DAUGHTER_BOARD_CONFIGURATION_RAW = 0xa2;
            public const byte DATA_BOOTLOAD_FLAGS = 0xb0;
            public const byte DATA_RUNNING_FIRMWARE_ID = 0xb1;
            public const byte DATA_FACTORY_SETTINGS_ID = 0xb2;
            public const byte DATA_BARCODE_SCANNER_CAPABILITIES = 0xb6;
            public const byte DATA_USB_STATE = 0xb8;
            public const byte DATA_BLUETOOTH_STATE = 0xb9;
            public const byte DATA_NETWORK_STATE = 0xba;
            public const byte DATA_POWER_STATE = 0xbb;
            public const byte DATA_BATTERY_STATE = 0xbc;
            public const byte DATA_DEVICE_STATE = 0xbf;
            public const byte DATA_ORIGINAL_ETHERNET_ADDRESS_RAW = 0xca;
            public const byte DATA_ORIGINAL_BLUETOOTH_ADDRESS_RAW = 0xcb;
        }

        /// <summary>
        /// Values 0x03 to 0x05 are not defined, so `CMD_START_CERTIFICATION_TX_TEST` is 0x06 rather
        /// than the next number after RX.
        /// </summary>
        public class Commands_Test
        {
            public const byte CMD_STOP_CERTIFICATION_TEST = 0x00;
            public const byte CMD_CERTIFICATION_RESULT_TEST = 0x01;
            public const byte CMD_START_CERTIFICATION_RX_TEST = 0x02;
            public const byte CMD_START_CERTIFICATION_TX_TEST = 0x06;

        }

        /// <summary>
        /// Only two states are defined, 0x01 and 0x02; 0x00 has no name here.
        /// </summary>
        public class Commands_State_dfu
        {
            public const byte STATE_DFU_START = 0x01;
            public const byte STATE_DFU_CONTINUE = 0x02;
        }
        #endregion Constants
    }
}
