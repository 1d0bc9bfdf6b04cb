/*
 * Translates property requests into byte commands for the device behind EchoBleDevice and turns
 * the device's scan-event packets into ScanDataDto objects. GetProperty and SetProperty switch on
 * the property ID. For each ID they either read a cached device field or call a helper that builds
 * a command from a static template, patches bytes at the index constants, sends it with
 * SendDataToDeviceWithResponse and hands back the result code. AddDecodedData keeps state across
 * calls in a TLV parser and the firstPacket flag. It strips the event header from the first
 * packet, feeds packets to the parser until an event is complete, then builds a ScanDataDto and
 * delivers it through OnDataArrival. The static helpers log packet contents and map protocol and
 * barcode ids to data source ids and display names.
 */
using Newtonsoft.Json;
using SocketMobile.Capture;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace BleLib
{
    /// <summary>
    /// Builds the Control/Reader class byte commands sent to the device, answers
    /// GetProperty/SetProperty requests, and reassembles scan events through a TLV parser. Methods
    /// fill and send a copy of the shared static command templates.
    /// </summary>
    public class EchoBleProtocol
    {
        /// <summary>
        /// Holds partial TLV state between AddDecodedData calls, so the packets of one event must
        /// arrive in order on the same instance; it is replaced by a fresh parser after each event
        /// that parses completely.
        /// </summary>
        private TLVParser parser = new TLVParser();

        /// <summary>
        /// Number of leading bytes dropped from the first packet of a scan event before TLV
        /// parsing: the four header bytes plus the message-type byte at offset 4.
        /// </summary>
        private const int INT_HEADER_AND_EVENT_LEN = 5;
        private const int MSG_TYPE = 4;
        /// <summary>
        /// Message-type value that AddDecodedData requires at offset 4 of an event's first packet;
        /// it equals ReaderHostEvents.TagData.
        /// </summary>
        private const byte DATA_EVENT = 0xB0;
        /// <summary>
        /// Keys looked up in the parser result after an event completes, written as hex strings: C1
        /// holds the data info, C2 the tag id and C3 the data value.
        /// </summary>
        public const string DATA_INFO = "C1";
        public const string TAG_ID = "C2";
        public const string DATA_VALUE = "C3";

        /// <summary>
        /// Offsets inside the C1 data-info value: byte 1 is the interface and byte 2 the data type,
        /// so C1 must hold at least 3 bytes once it is non-empty.
        /// </summary>
        private const int DATA_TYPE_INDEX = 2;
        private const int INTERFACE_TYPE_INDEX = 1;

        /// <summary>
        /// Interface byte values that choose barcode or NFC handling and forwarding in
        /// AddDecodedData; NFC_INTERFACE has the same value as Interfaces.NFC_RFID.
        /// </summary>
        private const byte BARCODE_INTERFACE = 0x81;
        private const byte NFC_INTERFACE = 0x03;

        /// <summary>
        /// Values of the class byte at offset 1 of every command and packet; ShowTagInfo,
        /// ShowMessageSummary and GetTagData accept only Reader, and most command templates use
        /// Control.
        /// </summary>
        public enum Classes
        {
            Protocol = 0,
            Control = 0x58,
            AtCrypto = 0x59,
            SamAv = 0x5A,
            Reader = 0x5B,
            DFU = 0x5D,
            Echo = 0x5E
        }

        public enum Interfaces
        {
            Unknown = 0x00,
            NFC_RFID = 0x03,
            RFID_UHF = 0x06,
            Bluetooth = 0x85
        }

        public enum NfcProtocols
        {
            Unknown = 0x00,
            NFC_A = 0x01,
            NFC_B = 0x02,
            NFC_F = 0x03,
            NVC_V = 0x04,
            Picopass = 0x10,
            Topaz = 0x11,
            EMMicro = 0x14,
            ThinFilm = 0x18,
            STMicroShortRange = 0x20,
            EPCCLass1Gen2 = 0x34,
            ASK = 0x40,
            Innovatran = 0x80
        }

        public enum ReaderHostEvents
        {
            InterfacesList = 0x8B,
            TagData = 0xB0,
            TagIndexData = 0xB1
        }

        /// <summary>
        /// Fixed byte offsets inside a reader packet, used by GetTagData and ShowTagInfo: the class
        /// at 1, the length field from 2, the message type at 4, the tag byte at 20, its length at
        /// 21 and the payload from 22.
        /// </summary>
        public enum Packet
        {
            PCB = 0,
            CLA = 1,
            LEN = 2,
            MsgType = 4,
            TagInfoProtocol = 9,
            TagInfoTemplate = 10,
            TAG = 20,
            PayLoadDataLength = 21,
            PayLoadData = 22
        }

        /// <summary>
        /// Bits of the first packet byte; ShowTagInfo tests HeaderType to choose a 4-byte instead
        /// of a 2-byte length field.
        /// </summary>
        [Flags]
        public enum PCB
        {
            Way = 0x80,
            Channel = 0x40,
            Secure = 0x20,
            HeaderType = 0x10
        }

        public enum Tags
        {
            InterfaceAndProtocols = 0x85,
            TagIndex = 0xC0,
            TagInfo = 0xC1,
            TagId = 0xC2,     // Id of the tag (UID)
            TagData = 0xC3,
            TagDetails = 0xC4
        }

        /// <summary>
        /// Bits of byte 7 of a reader packet; GetTagData tests DataIsString to choose between
        /// decoding the payload as UTF-8 text and dumping the whole packet as hex.
        /// </summary>
        [Flags]
        public enum FlagsData
        {
            DetailsIsString = 0x10,
            DataIsString = 0x20,  // if set, data is a string, otherwise binary
            Original = 0x40,
            New = 0x80
        }
        // SET_FRIENDLY_NAME_COMMAND
        public const int FRIENDLY_NAME_COMMAND_LENGTH_INDEX = 3;
        /// <summary>
        /// Subtracted from the finished command length so the length byte at offset 3 counts only
        /// the bytes after the instruction byte at offset 4.
        /// </summary>
        public const int FRIENDLY_NAME_COMMAND_HEADER_LENGTH_PLUS_ONE = 5;

        /// <summary>
        /// Offset of the instruction byte that SetTrigger overwrites in its copy of
        /// SET_TRIGGER_COMMAND.
        /// </summary>
        public const byte TRIGGER_COMMAND_INSTRUCTION_INDEX = 4;
        // { 0, CLASS_CONTROL, 0, 0, instructionByte }

        private const int TIMEOUT_SHIFT = 8;

        /// <summary>
        /// Layout used by SetPowerOffDeviceTimers. The caller's array holds a 2-byte mask at 0, the
        /// disconnected timeout at 4 and 5 and the connected timeout at 6 and 7. The S320 command
        /// appends 4 timeout bytes and the other command appends 2.
        /// </summary>
        const int INITIAL_INDEX = 0x00;
        const int INITIAL_TIMEOUT = 0x00;
        const int POWER_OFF_TIMEOUT_TOTAL_BYTES = 0x02;
        const int S320_POWER_OFF_TIMEOUT_TOTAL_BYTES = 0x04;
        const int INITIAL_TIMEOUT_INDEX = 0x00;
        const int POWER_OFF_DISCONNECTED_PARAMETER_TIMEOUT_INDEX = 0x04;
        const int POWER_OFF_CONNECTED_PARAMETER_TIMEOUT_INDEX = 0x06;

        // Byte placement indexes for GetProperty/SetProperty commands
        public const int BASE_INDEX = 0;
        /// <summary>
        /// The four theme bytes go to command offsets 7 to 10 and come from input offsets 0 to 3,
        /// in the order mask, common, NFC, barcode.
        /// </summary>
        public const int THEME_SELECTION_COMMAND_MASK_INDEX = 0x7;
        public const int THEME_SELECTION_COMMAND_COMMON_INDEX = 0x8;
        public const int THEME_SELECTION_COMMAND_NFC_INDEX = 0x9;
        public const int THEME_SELECTION_COMMAND_BARCODE_INDEX = 0xa;
        public const int THEME_SELECTION_ARRAY_MASK_INDEX = 0x0;
        public const int THEME_SELECTION_ARRAY_COMMON_INDEX = 0x1;
        public const int THEME_SELECTION_ARRAY_NFC_INDEX = 0x2;
        public const int THEME_SELECTION_ARRAY_BARCODE_INDEX = 0x3;

        // Data source command indexes
        // { 0, CLASS_READER, 0, 1, 2, dataSourceId } 
        public const int DATA_SOURCE_COMMAND_GET_SYMBOLOGY_INDEX = 0x5;
        /// <summary>
        /// Offset of the status byte in the device's reply to GET_DATA_SOURCE_COMMAND; GetProperty
        /// reads it only when the reply has at least 6 bytes.
        /// </summary>
        public const int DATA_SOURCE_COMMAND_GET_SYMBOLOGY_RESPONSE_INDEX = 0x5;
        // { 0, CLASS_READER, 0, 2, 3, status, ucid }
        public const int DATA_SOURCE_COMMAND_SET_STATUS_INDEX = 0x5;
        /// <summary>
        /// In a copy of SET_DATA_SOURCE_COMMAND the status goes at offset 5 and the data source id
        /// at offset 6.
        /// </summary>
        public const int DATA_SOURCE_COMMAND_SET_SYMBOLOGY_INDEX = 0x6;

        // Lasso commands and indexes
        public const int LASSO_STATUS_COMMAND_STATUS_RESPONSE_INDEX = 0x5;
        /// <summary>
        /// SetLassoStatus writes its status byte at offset 7, the first of the five zero bytes
        /// after the template's byte 76.
        /// </summary>
        public const int LASSO_STATUS_COMMAND_STATUS_INDEX = 0x7;
        public const int LASSO_ID_COMMAND_PAYLOAD_INDEX = 0x7;
        public const int LASSO_ID_PAYLOAD_LENGTH = 0x10;  // 16 bytes, 128 bits
        /// <summary>
        /// The 16-byte id fills offsets 7 to 22 and the 4-byte epoch starts right after it at 23,
        /// which gives the 27-byte SET_LASSO_ID_COMMAND.
        /// </summary>
        public const int LASSO_ID_COMMAND_EPOCH_INDEX = 0x17;
        public const int LASSO_ID_EPOCH_LENGTH = 0x04;  // 4 bytes Unix epoch time
        // { 0, CLASS_CONTROL, 0, 22, 136, 2, 1,
        //    {0-15 id payload}
        //    {0-3 id epoch time}
        // }

        public const int LASSO_LIFESPAN_SHIFT = 0x08;
        /// <summary>
        /// GetLassoLifespan copies four bytes from reply offset 6, so it needs a reply of at least
        /// 10 bytes.
        /// </summary>
        public const int LASSO_LIFESPAN_COMMAND_RESPONSE_INDEX = 0x6;
        public const int LASSO_LIFESPAN_LENGTH = 0x04;  // 4 bytes representing 32-bit number, max size is 2^32 seconds
        public const int LASSO_LIFESPAN_LAST_BYTE_INDEX = 0x03;
        /// <summary>
        /// SetLassoLifespan writes its four bytes at command offsets 8 to 11, after the byte at 7
        /// that the template sets to 1.
        /// </summary>
        public const int LASSO_LIFESPAN_COMMAND_LIFESPAN_INDEX = 0x08;
        public const byte LASSO_LIFESPAN_BYTE_MASK = 0xff;

        // Data confirmation device command indexes
        // { 0, CLASS_CONTROL, 0, 4, 136, 0, 1, 1, 0x00 }
        public const int DATA_CONFIRMATION_DEVICE_COMMAND_LED_INDEX = 0x8;
        /// <summary>
        /// SetDataConfirmation reads two 2-bit fields from its argument: the LED field from bits 0
        /// and 1, and the beep field from bits 2 and 3 after a shift by 2.
        /// </summary>
        public const byte DATA_CONFIRMATION_DEVICE_COMMAND_BIT_MASK = 0x03;
        public const int DATA_CONFIRMATION_DEVICE_COMMAND_BITS_SHIFT = 0x02;
        // { 0, CLASS_CONTROL, 0, 3, 136, 1, 1, 0x00 }
        public const int DATA_CONFIRMATION_DEVICE_COMMAND_BEEP_INDEX = 0x7;

        /// <summary>
        /// Command templates. Byte 0 is the PCB, byte 1 the class, bytes 2 and 3 the length and
        /// byte 4 the instruction. The length counts the bytes after byte 4;
        /// GET_POWER_OFF_TIMEOUTS, for example, has 2. Every method here that patches a template
        /// first clones it or builds a new array, so these shared arrays keep their values.
        /// </summary>
        public static readonly byte[] SET_FRIENDLY_NAME_COMMAND = { 0, (byte)Classes.Control, 0, 0, 0x82, 0x2, 68 };
        public static readonly byte[] SET_TRIGGER_COMMAND = { 0, (byte)Classes.Control, 0, 0, 0x00 };
        public static readonly byte[] SET_DISCONNECT_COMMAND = { 0, (byte)Classes.Control, 0, 0, 0xAE };
        public static readonly byte[] GET_POWER_OFF_TIMEOUTS = { 0, (byte)Classes.Control, 0, 2, 0x81, 0x2, 197 };
        public static readonly byte[] SET_POWER_OFF_TIMEOUTS = { 0, (byte)Classes.Control, 0, 5, 0x82, 0x2, 197, 0 };
        public static readonly byte[] SET_S320_POWER_OFF_TIMEOUTS = { 0, (byte)Classes.Control, 0, 7, 0x82, 0x2, 197, 0 };
        public static readonly byte[] GET_THEME_SELECTION_COMMAND = { 0, (byte)Classes.Control, 0, 2, 129, 2, 218 };
        public static readonly byte[] SET_THEME_SELECTION_COMMAND = { 0, (byte)Classes.Control, 0, 6, 136, 2, 0, 0, 0, 0, 0 };
        /// <summary>
        /// The data source commands carry 0x55 as their class byte, which is not a member of
        /// Classes.
        /// </summary>
        public static readonly byte[] GET_DATA_SOURCE_COMMAND = { 0, 0x55, 0, 1, 2, 0 };
        public static readonly byte[] SET_DATA_SOURCE_COMMAND = { 0, 0x55, 0, 2, 3, 0, 0 };
        // Lasso Commands
        // { 0, CLASS_CONTROL, 0, 2, 136, 2, 1 },
        public static readonly byte[] GET_LASSO_STATUS_COMMAND = { 0, (byte)Classes.Control, 0, 2, 136, 2, 1 };
        // { 0, CLASS_CONTROL, 0, 7, 130, 2, 76, 0, 0, 0, 0, 0 },
        public static readonly byte[] SET_LASSO_STATUS_COMMAND = { 0, (byte)Classes.Control, 0, 7, 130, 2, 76, 0, 0, 0, 0, 0 };
        // { 0, CLASS_CONTROL, 0, 22, 136, 2, 1,
        //    {0-15 id payload}
        //    {0-3 id epoch time}
        // }
        public static readonly byte[] SET_LASSO_ID_COMMAND = new byte[] { 0, (byte)Classes.Control, 0, 22, 136, 2, 1 }
            .Concat(new byte[LASSO_ID_PAYLOAD_LENGTH])
            .Concat(new byte[LASSO_ID_EPOCH_LENGTH])
            .ToArray();
        // { 0, CLASS_CONTROL, 0, 2, 129, 2, 76 },
        public static readonly byte[] GET_LASSO_LIFESPAN_COMMAND = { 0, (byte)Classes.Control, 0, 2, 129, 2, 76 };
        // { 0, CLASS_CONTROL, 0, 7, 130, 2, 76, 1, 0, 0, 0, 0 },
        public static readonly byte[] SET_LASSO_LIFESPAN_COMMAND = { 0, (byte)Classes.Control, 0, 7, 130, 2, 76, 1, 0, 0, 0, 0 };
        // { 0, CLASS_CONTROL, 0, 2, 142, 222, 173 },
        public static readonly byte[] SET_FACTORY_RESET_COMMAND = { 0, (byte)Classes.Control, 0, 2, 142, 222, 173 };
        // { 0, CLASS_CONTROL, 0, 3, 136, 7, 1 },
        public static readonly byte[] SET_SINGLE_PARTNERSHIP_RESET_COMMAND = { 0, (byte)Classes.Control, 0, 3, 136, 7, 1 };
        // { 0, CLASS_CONTROL, 0, 4, 136, 0, 1, 1, 0x00 }
        public static readonly byte[] SET_DATA_CONFIRMATION_DEVICE_LED_COMMAND = { 0, (byte)Classes.Control, 0, 4, 136, 0, 1, 1, 0x00 };
        // { 0, CLASS_CONTROL, 0, 3, 136, 1, 1, 0x00 }
        public static readonly byte[] SET_DATA_CONFIRMATION_DEVICE_BEEP_COMMAND = { 0, (byte)Classes.Control, 0, 3, 136, 1, 1, 0x00 };

        // 0, 88, 00, 02, 136, 00, 00
        public static readonly byte[] PIC_FIRMWARE_VERSION = { 0x00, (byte)Classes.Control, 00, 02, 0x88, 00, 00 };
        // 0, 88, 00, 03, 136, 00, 01, 00
        public static readonly byte[] PLAY_UI_SEQUENCE_CMD = { 0x00, (byte)Classes.Control, 00, 03, 0x88, 00, 01, 00 };
        // 0, 88, 00, 03, 136, 01, 01, 00
        public static readonly byte[] PLAY_SOUND_SEQUENCE_CMD = { 0x00, (byte)Classes.Control, 00, 03, 0x88, 01, 01, 00 };

        // ask for CHARACS
        // 0, 88, 00, 01, 32, 144
        public static readonly byte[] HARDWARE_CHARACS = { 0x00, (byte)Classes.Control, 00, 01, 0x20, 144 };
        // ask for Power State
        // 0, 88, 00, 01, 32, 187
        public static readonly byte[] POWER_STATE = { 0x00, (byte)Classes.Control, 00, 01, 0x20, 187 };
        // ask for Battery State
        // 0, 88, 00, 01, 32, 188
        public static readonly byte[] BATTERY_STATE = { 0x00, (byte)Classes.Control, 00, 01, 0x20, 188 };

        // sequences for LEDs and beeps
        public const int MAX_UI_SEQUENCES = 0x0E;   // hexadecimal
        public const int MAX_SOUND_SEQUENCES = 0x17;   // hexadecimal

        public const byte UI_SUCCESS = 0x0D;   // hexadecimal
        public const byte UI_FAILURE = 0x0C;   // hexadecimal
        public const byte SOUND_SUCCESS = 0x0F;   // hexadecimal
        public const byte SOUND_FAILURE = 0x0E;   // hexadecimal

        /// <summary>
        /// The device that every command goes through and scan data is delivered to. It stays null
        /// when the constructor gets null, and any method that reaches it then throws
        /// NullReferenceException.
        /// </summary>
        private EchoBleDevice _echoBleDevice;

        /// <summary>
        /// True while AddDecodedData waits for the first packet of a scan event. It is cleared
        /// after that packet's header is checked and stripped, and set again once the event parses
        /// completely.
        /// </summary>
        private bool firstPacket = true;

        public EchoBleProtocol(EchoBleDevice echoBleDevice = null)
        {
            if (echoBleDevice != null)
                _echoBleDevice = echoBleDevice;
        }
        /// <summary>
        /// Advances the counter in the low 4 bits of byte 0, keeps the high 4 bits, and wraps 15 to
        /// 0: 0x35 becomes 0x36 and 0x3F becomes 0x30. The array is changed in place and the same
        /// reference returned, so passing one of the shared templates would alter it for all later
        /// users.
        /// </summary>
        public static byte[] NextCommandSequence(byte[] commandBuf)       
        {
            var seqByte = commandBuf[0];
            var seqNib = seqByte & 0x0F;
            seqNib++;
            seqNib %= 16;
            commandBuf[0] = (byte)((seqByte & 0xF0) | seqNib);
            return commandBuf;
        }

        public static string GetTagData(byte[] dataArray)
        {
            // Only a Reader-class packet whose tag byte at offset 20 is TagData (0xC3) yields
            // data; every other packet gives an empty string.
            if (dataArray[(int)Packet.CLA] == (byte)Classes.Reader &&
                dataArray[(int)Packet.TAG] == (byte)Tags.TagData)
            {
                int dataLength = dataArray[(int)Packet.PayLoadDataLength];
                // The text branch decodes only the payload, which starts at offset 22 and has the
                // length given by the byte at 21. The binary branch formats the whole packet,
                // headers included, as dash-separated hex such as 00-5B-00.
                return ((FlagsData)dataArray[7]).HasFlag(FlagsData.DataIsString)
                    ? System.Text.Encoding.UTF8.GetString(dataArray,
                        (int)Packet.PayLoadData,
                        dataLength)
                    : BitConverter.ToString(dataArray);
            }
            return string.Empty;
        }

        /// <summary>
        /// Logs the class, length, message type, NFC protocol, template number and tag data of a
        /// Reader-class packet; any other class is logged as an error with a hex dump.
        /// </summary>
        public static void ShowTagInfo(byte[] dataArray)
        {
            var clss = (Classes)dataArray[(int)Packet.CLA];
            if (clss == Classes.Reader)
            {
                bool extendedPayload = ((PCB)dataArray[(int)Packet.PCB]).HasFlag(PCB.HeaderType);
                // The length field starts at offset 2 and is 4 bytes wide when the PCB HeaderType
                // bit is set, 2 bytes otherwise; one is added to the value read.
                var tagLen = 1 +
                             BleUtil.ByteLenToUint(dataArray, (int)Packet.LEN,
                                extendedPayload ? 4 : 2);
                Serilog.Log.Debug($"EchoBleProtocol - ShowTagInfo; DataDump: {BitConverter.ToString(dataArray)}");

                Serilog.Log.Debug($"EchoBleProtocol - ShowTagInfo; Reader Class tag of {tagLen} bytes");
                if (dataArray[(int)Packet.MsgType] == (byte)ReaderHostEvents.TagData)
                    Serilog.Log.Debug("EchoBleProtocol - ShowTagInfo; Payload is TagData");

                // Enum.GetName returns null for a protocol byte that has no NfcProtocols member,
                // and the log line then shows an empty name.
                string tagType = Enum.GetName(typeof(NfcProtocols), (NfcProtocols)dataArray[(int)Packet.TagInfoProtocol]);
                Serilog.Log.Debug("EchoBleProtocol - ShowTagInfo; TagType is " + tagType);

                Serilog.Log.Debug($"EchoBleProtocol - ShowTagInfo; Template #: {dataArray[(int)Packet.TagInfoTemplate]}");

                // An empty result, from a non-TagData tag or a text payload of zero length,
                // selects the unknown-tag message, which shows the tag byte in hex and the full
                // packet dump.
                var dataValue = GetTagData(dataArray);
                string dataTag = !string.IsNullOrEmpty(dataValue)
                    ? $"Data: {dataValue}"
                    : $"Unknown Tag value: {dataArray[(int)Packet.TAG]:x} ->  {BitConverter.ToString(dataArray)}";

                Serilog.Log.Debug($"EchoBleProtocol - ShowTagInfo; {dataTag}");
            }
            else
            {
                Serilog.Log.Error($"EchoBleProtocol - ShowTagInfo; Unknown Class info {clss} ->  {BitConverter.ToString(dataArray)}");
            }
        }

        /// <summary>
        /// Logs a debug dump for Reader-class packets and an error with the dump for any other
        /// class; nothing is parsed beyond the class byte.
        /// </summary>
        public static void ShowMessageSummary(byte[] dataArray)
        {
            // The class defines the device from where the data is arriving
            Serilog.Log.Debug("EchoBleProtocol - ShowMessageSummary; ---- Tag Summary ----");
            var clss = (Classes)dataArray[(int)Packet.CLA];
            if (clss == Classes.Reader)
            {
                string classString = clss == Classes.Reader ? "Reader" : "unknown";
                string tagDump = BitConverter.ToString(dataArray);
                Serilog.Log.Debug($"EchoBleProtocol - ShowMessageSummary; Response Class: {classString}");
                Serilog.Log.Debug($"EchoBleProtocol - ShowMessageSummary; DataDump: {tagDump}");
            }
            else
            {
                Serilog.Log.Error($"EchoBleProtocol - ShowMessageSummary; Response Class unknown: {clss} ->  {BitConverter.ToString(dataArray)}");
            }
        }

        /// <summary>
        /// Reads the protocol byte at offset 2 of the info array and logs it as two-digit hex with
        /// its NfcProtocols name; 0x01, for example, prints 01 and NFC_A.
        /// </summary>
        public static void ShowProtocolInfo(byte[] infoArray)
        {

            int index = 2;
            var tagId = infoArray[index];
            var tagType = Enum.GetName(typeof(NfcProtocols), (NfcProtocols)tagId);

            Serilog.Log.Debug("EchoBleProtocol - ShowProtocolInfo; ---- Tag Protocol Info ----");
            Serilog.Log.Debug("EchoBleProtocol - ShowProtocolInfo; Tag id: 0x" +
                              tagId.ToString("x2") + " tag name: " + tagType);
        }

        /// <summary>
        /// Logs the DTO's type, id and name, then its payload both as hex and as UTF-8 text. Bytes
        /// that are not valid UTF-8 show as replacement characters in the text form.
        /// </summary>
        public static void ShowScannedData(ScanDataDto scanData)
        {
            Serilog.Log.Debug("EchoBleProtocol - ShowScannedData; ---- Scanned Data----");
            string info = $"\ndata type: {scanData.DataType} " +
                        $"\ndata id: {scanData.DataId} " +
                        "\ndata name: " + scanData.DataName +
                        "\n\nData as hex string: " +
                        BleUtil.ByteToHexString(scanData.DataPayload) +
                        "\n\nData as UTF8 characters: " + System.Text.Encoding.UTF8.GetString(scanData.DataPayload);
            Serilog.Log.Debug($"EchoBleProtocol - ShowScannedData; {info}");
            Serilog.Log.Debug("EchoBleProtocol - ShowScannedData; ---- End Scanned Data----");
        }

        /// <summary>
        /// Fills req in place and returns the same object. Each handled ID first sets the
        /// property's Type and then its value, either from cached device fields or from a round
        /// trip to the device. Cases that talk to the device copy the transport result into
        /// req.Result, and IDs not handled give -15.
        /// </summary>
        public async Task<DordavanPropertyRequest> GetProperty(DordavanPropertyRequest req)
        {
            Serilog.Log.Debug("EchoBleProtocol - GetProperty");

            switch (req.property.ID)
            {
                case CaptureDeviceProperty.ID.DeviceTypeAndSubType:
                    // that property type must be a ulong
                    req.property.Type = CaptureDeviceProperty.TYPE.ULONG;
                    // GetDeviceType picks between this device and its sibling by the request's
                    // handle.
                    req.property.Ulong = GetDeviceType(req);
                    break;
                case CaptureDeviceProperty.ID.FriendlyName:
                    // that property type must be a string
                    req.property.Type = CaptureDeviceProperty.TYPE.STRING;
                    // The name, firmware version and unique identifier come from values cached on
                    // the device object; no command is sent for them.
                    req.property.String = _echoBleDevice.DeviceName;
                    break;
                case CaptureDeviceProperty.ID.BatteryLevel:
                    // that property type must be a ulong
                    req.property.Type = CaptureDeviceProperty.TYPE.ULONG;
                    // _echoBleDevice will return the battery level of the device 
                    await _echoBleDevice.GetBatteryLevelAsync().ContinueWith((batteryLevelTask => {
                        // ContinueWith runs once GetBatteryLevelAsync completes, and awaiting the
                        // continuation waits for this assignment. The ulong value is cast to int
                        // before it is stored.
                        req.property.Ulong = (int)batteryLevelTask.Result.ulongValue;
                    }));
                    break;
                case CaptureDeviceProperty.ID.FirmwareVersion:
                    // that property type must be a string
                    req.property.Type = CaptureDeviceProperty.TYPE.STRING;
                    req.property.String = _echoBleDevice.SoftwareVersion;
                    break;
                case CaptureDeviceProperty.ID.UniqueDeviceIdentifier:
                    // that property type must be a string.
                    req.property.Type = CaptureDeviceProperty.TYPE.STRING;
                    req.property.String = _echoBleDevice.UniqueDeviceIdentifier;
                    break;
                case CaptureDeviceProperty.ID.BluetoothAddress:
                    // that property type must be an array
                    req.property.Type = CaptureDeviceProperty.TYPE.ARRAY;
                    // BleUtil converts the device's Bluetooth address to bytes, and the debug line
                    // logs them as dash-separated hex.
                    req.property.Array = BleUtil.BluetoothAddressToBytes(_echoBleDevice.BluetoothAddress);
                    Serilog.Log.Debug($"EchoBleProtocol - GetProperty; BluetoothAddress as string: {BitConverter.ToString(req.property.Array)}");
                    break;

                case CaptureDeviceProperty.ID.DeviceSpecificCommand:
                    // that property type must be an array
                    req.property.Type = CaptureDeviceProperty.TYPE.ARRAY;
                    // this command, if supported by the device, will return an array with the 
                    // result of the command that was passed in the req.property.Array.
                    {
                        // Sends the caller's bytes to the device as they are and replaces them
                        // with the reply; a null reply becomes an empty array.
                        BleResult.ByteResult result = await _echoBleDevice.SendDataToDeviceWithResponse(req.property.Array);
                        req.Result = result.Result;
                        req.property.Array = result.byteValue ?? new byte[0];
                    }
                    break;
                case CaptureDeviceProperty.ID.PowerOffDeviceTimers:
                    // This property has an array type
                    req.property.Type = CaptureDeviceProperty.TYPE.ARRAY;
                    // We need to ask the device for the power off timeouts
                    {
                        // Sends the fixed power-off timeout query and returns the raw reply
                        // without parsing it.
                        BleResult.ByteResult timersResult = await _echoBleDevice.SendDataToDeviceWithResponse(GET_POWER_OFF_TIMEOUTS);
                        req.Result = timersResult.Result;
                        req.property.Array = timersResult.byteValue ?? new byte[0];
                    }
                    break;
                case CaptureDeviceProperty.ID.ThemeSelection:
                    // This property has an array type
                    req.property.Type = CaptureDeviceProperty.TYPE.ARRAY;
                    // We need to ask the device for the theme selection preferences enabled
                    {
                        // The theme reply is also returned raw; SetThemeSelection expects its
                        // input in the order mask, common, NFC, barcode.
                        BleResult.ByteResult themeSelectionResult = await _echoBleDevice.SendDataToDeviceWithResponse(GET_THEME_SELECTION_COMMAND);
                        req.Result = themeSelectionResult.Result;
                        req.property.Array = themeSelectionResult.byteValue ?? new byte[0];
                    }
                    break;
                case CaptureDeviceProperty.ID.DataSource:
                    // This property has a data source type
                    req.property.Type = CaptureDeviceProperty.TYPE.DATA_SOURCE;
                    // We need to ask the device for the active value of the data source
                    {
                        // GetDataSource returns a task, and reading its Result blocks until the
                        // reply arrives; byteValue is then checked on the finished reply.
                        var dataSourceResult = GetDataSource(req.property.DataSource);
                        // The reply must reach offset 5 to hold the status. A missing or shorter
                        // reply gives -17, whatever the transport result was.
                        if (dataSourceResult.Result.byteValue != null && dataSourceResult.Result.byteValue.Length >= 0x06)
                        {
                            // Only Status is written back; the ID in the request is the one sent
                            // in the query at offset 5.
                            req.property.DataSource.Status = dataSourceResult.Result.byteValue[DATA_SOURCE_COMMAND_GET_SYMBOLOGY_RESPONSE_INDEX];
                            req.Result = dataSourceResult.Result.Result;
                        }
                        else
                        {
                            // This code is set without reading the transport result, so a failed
                            // send and a short reply both give -17 here.
                            req.Result = -17;
                        }
                    }
                    break;
                default:
                    // Property IDs not listed give -15 without contacting the device.
                    req.Result = -15;
                    break;
            }
            return req;
        }

        /// <summary>
        /// When this device has a non-null sibling and the request's handle equals the sibling's
        /// CaptureHandle, the sibling's type is returned; every other handle gets this device's
        /// type.
        /// </summary>
        private int GetDeviceType(DordavanPropertyRequest req)
        {
            if (_echoBleDevice.HasSibling && (_echoBleDevice.SiblingDevice != null))
            {
                if (req.handle == _echoBleDevice.SiblingDevice.CaptureHandle)
                    return _echoBleDevice.SiblingDevice.DeviceType;
            }
            return _echoBleDevice.DeviceType;
        }

        /// <summary>
        /// Clones the template so the shared array stays unchanged, puts the data source id at
        /// offset 5, and returns the raw reply, which GetProperty reads at offset 5.
        /// </summary>
        public async Task<BleResult.ByteResult> GetDataSource(ICaptureDataSource dataSource)
        {
            var getDataSourceCommand = (byte[])GET_DATA_SOURCE_COMMAND.Clone();
            getDataSourceCommand[DATA_SOURCE_COMMAND_GET_SYMBOLOGY_INDEX] = (byte)dataSource.ID;
            return await _echoBleDevice.SendDataToDeviceWithResponse(getDataSourceCommand);
        }

        /// <summary>
        /// Queries the device and returns the lifespan as a 32-bit big-endian number read from
        /// reply offsets 6 to 9, together with the transport result.
        /// </summary>
        public async Task<BleResult.UlongResult> GetLassoLifespan()
        {
            BleResult.ByteResult lassoLifespanResult = await _echoBleDevice.SendDataToDeviceWithResponse(GET_LASSO_LIFESPAN_COMMAND);

            // Bytes we expect to recieve: 0 to 4 is not necessary, 5 is status response index, 6-9 will be lifespan bytes
            byte[] lifespanArray = new byte[LASSO_LIFESPAN_LENGTH];
            // A missing or short reply gives the error status, or -407 when the status is a success.
            if (lassoLifespanResult.byteValue == null || lassoLifespanResult.byteValue.Length < LASSO_LIFESPAN_COMMAND_RESPONSE_INDEX + LASSO_LIFESPAN_LENGTH)
                return new BleResult.UlongResult(lassoLifespanResult.IsSuccessful() ? BleResult.DataNoDataPayload : lassoLifespanResult.Result);
            Array.Copy(lassoLifespanResult.byteValue, LASSO_LIFESPAN_COMMAND_RESPONSE_INDEX, lifespanArray, 0, LASSO_LIFESPAN_LENGTH);

            ulong lifespan = 0;
            // Big-endian assembly: reply bytes 00 01 51 80 at offsets 6 to 9 give
            // ((0x00<<8|0x01)<<8|0x51)<<8|0x80, which is 86400.
            for (int i = 0; i < lifespanArray.Length; i++)
            {
                lifespan = (lifespan << LASSO_LIFESPAN_SHIFT) | lifespanArray[i];
            }

            var lifespanResult = new BleResult.UlongResult();
            lifespanResult.ulongValue = lifespan;
            // On success the transport result is passed back along with the value.
            lifespanResult.Result = lassoLifespanResult.Result;
            return lifespanResult;
        }

        /// <summary>
        /// Mirrors GetProperty. It sets the property's Type for each handled ID, runs the matching
        /// helper and stores that helper's result in req.Result. Unlisted IDs give -15 and send
        /// nothing.
        /// </summary>
        public async Task<DordavanPropertyRequest> SetProperty(DordavanPropertyRequest req)
        {
            Serilog.Log.Debug("EchoBleProtocol - SetProperty");

            switch (req.property.ID)
            {
                case CaptureDeviceProperty.ID.FriendlyName:
                    // that property type must be a string
                    req.property.Type = CaptureDeviceProperty.TYPE.STRING;
                    {
                        // SetFriendlyName is async, and reading its Result blocks until the device
                        // replies. The same holds for the other helpers below that are called
                        // without await.
                        var resultSetFriendlyName = SetFriendlyName(req.property.String);
                        req.Result = resultSetFriendlyName.Result;
                    }
                    break;
                case CaptureDeviceProperty.ID.DeviceSpecificCommand:
                    // that property type must be an array
                    req.property.Type = CaptureDeviceProperty.TYPE.ARRAY;
                    // this command, if supported by the device, will return an array with the  
                    // result of the command that was passed in the req.property.Array.
                    {
                        BleResult.ByteResult resultDeviceSpecific = await _echoBleDevice.SendDataToDeviceWithResponse(req.property.Array);
                        req.Result = resultDeviceSpecific.Result;
                        // As in GetProperty, the reply replaces the caller's array, and a null
                        // reply becomes an empty array.
                        req.property.Array = resultDeviceSpecific.byteValue ?? new byte[0];
                    }
                    break;
                case CaptureDeviceProperty.ID.Trigger:
                    // that property type must be a byte
                    req.property.Type = CaptureDeviceProperty.TYPE.BYTE;
                    {
                        // req.handle tells SetTrigger whether the trigger is meant for the NFC or
                        // the barcode side of a paired device.
                        var resultSetTrigger = SetTrigger(req.property.Byte, req.handle);
                        req.Result = resultSetTrigger.Result;
                    }
                    break;
                case CaptureDeviceProperty.ID.DisconnectDevice:
                    // that property type must be a byte
                    req.property.Type = CaptureDeviceProperty.TYPE.BYTE;
                    {
                        // The request's byte value is not read; any DisconnectDevice request sends
                        // the same fixed command.
                        var resultSetDisconnect = SetDisconnect();
                        req.Result = resultSetDisconnect.Result;
                    }
                    break;
                case CaptureDeviceProperty.ID.PowerOffDeviceTimers:
                    // that property type must be a byte array
                    req.property.Type = CaptureDeviceProperty.TYPE.ARRAY;
                    {
                        var resultSetDeviceTimers = SetPowerOffDeviceTimers(req.property.Array);
                        req.Result = resultSetDeviceTimers.Result;
                    }
                    break;
                case CaptureDeviceProperty.ID.ThemeSelection:
                    // that property type must be a byte array
                    req.property.Type = CaptureDeviceProperty.TYPE.ARRAY;
                    {
                        var resultSetThemeSelection = SetThemeSelection(req.property.Array);
                        req.Result = resultSetThemeSelection.Result;
                    }
                    break;
                case CaptureDeviceProperty.ID.DataSource:
                    // that property type must be data source type
                    req.property.Type = CaptureDeviceProperty.TYPE.DATA_SOURCE;
                    {
                        // Both the status and the ID of the request's data source are sent;
                        // nothing from the reply is copied back.
                        var resultSetDataSource = SetDataSource(req.property.DataSource);
                        req.Result = resultSetDataSource.Result;
                    }
                    break;
                case CaptureDeviceProperty.ID.FactoryReset:
                    // that property has no value
                    req.property.Type = CaptureDeviceProperty.TYPE.NONE;
                    {
                        // No value is read from the request; the fixed reset command is sent as it
                        // is.
                        var resultFactoryReset = SetFactoryReset();
                        req.Result = resultFactoryReset.Result;
                    }
                    break;
                case CaptureDeviceProperty.ID.DataConfirmation:
                    // that property type must be a ulong
                    req.property.Type = CaptureDeviceProperty.TYPE.ULONG;
                    {
                        // The value packs both the LED and the beep choice; SetDataConfirmation
                        // splits it into two 2-bit fields.
                        var resultDataConfirmationDevice = SetDataConfirmation(req.property.Ulong);
                        req.Result = resultDataConfirmationDevice.Result;
                    }
                    break;
                default:
                    req.Result = -15;
                    break;
            }
            return req;
        }

        /// <summary>
        /// Appends the UTF-8 bytes of the name to the 7-byte template and sets the length byte to
        /// count the bytes after the instruction byte. For a 4-byte name the command is 11 bytes
        /// long and byte 3 becomes 11 - 5 = 6.
        /// </summary>
        public async Task<long> SetFriendlyName(string friendlyName)
        {
            // the name property is a string 
            // so we need to pick the UTF8 bytes from the string
            byte[] nameBytes = System.Text.Encoding.UTF8.GetBytes(friendlyName);
            byte[] setFriendlyNameCommand = SET_FRIENDLY_NAME_COMMAND
                .Concat(nameBytes)
                .ToArray();
            setFriendlyNameCommand[FRIENDLY_NAME_COMMAND_LENGTH_INDEX] =
                (byte)(setFriendlyNameCommand.Length - FRIENDLY_NAME_COMMAND_HEADER_LENGTH_PLUS_ONE);

            BleResult.ByteResult result = await _echoBleDevice.SendDataToDeviceWithResponse(setFriendlyNameCommand);
            return result.Result;
        }

        /// <summary>
        /// Chooses the NFC or the barcode instruction for the requested trigger action and sends it
        /// in a copy of the trigger template; unsupported actions return -18 and send nothing.
        /// </summary>
        public async Task<long> SetTrigger(byte triggerCommand, long handle)
        {
            var setTriggerCommand = (byte[])SET_TRIGGER_COMMAND.Clone();

            bool isNfcDevice = false;

            // When a sibling is paired, the NFC side is chosen only when the handle is this
            // device's own CaptureHandle, and the sibling's handle gets the barcode instructions.
            // Without a usable sibling, only the UnifiedBLENFCRingSymbologyAndTag type counts as
            // NFC.
            if (_echoBleDevice.HasSibling && (_echoBleDevice.SiblingDevice != null))
            {
                if (handle == _echoBleDevice.CaptureHandle)
                    isNfcDevice = true;
            }
            else if (_echoBleDevice.DeviceType == CaptureDeviceType.MinorType.UnifiedBLENFCRingSymbologyAndTag)
            {
                isNfcDevice = true;
            }

            switch (triggerCommand)
            {
                // Both the one-shot trigger and the toggle trigger send the start-once
                // instruction; ResetSymbologyStateTrigger sends plain start, and DisableTrigger
                // sends stop.
                case CaptureDeviceProperty.Trigger.OneShotTrigger:
                case CaptureDeviceProperty.Trigger.ToggleSymbologyStateTrigger:
                    setTriggerCommand[TRIGGER_COMMAND_INSTRUCTION_INDEX] = isNfcDevice ? BleConstants.INS_NFC_START_ONE : BleConstants.Commands_Instructions_class.INS_BARCODE_START_ONE;
                    break;

                case CaptureDeviceProperty.Trigger.DisableTrigger:
                    setTriggerCommand[TRIGGER_COMMAND_INSTRUCTION_INDEX] = isNfcDevice ? BleConstants.INS_NFC_STOP : BleConstants.Commands_Instructions_class.INS_BARCODE_STOP;
                    break;

                case CaptureDeviceProperty.Trigger.ResetSymbologyStateTrigger:
                    setTriggerCommand[TRIGGER_COMMAND_INSTRUCTION_INDEX] = isNfcDevice ? BleConstants.INS_NFC_START : BleConstants.Commands_Instructions_class.INS_BARCODE_START;
                    break;

                // Any other trigger value returns -18 before anything is sent.
                default:
                    // return immediately unsuccessfully
                    return -18;
            }

            // send the final command
            BleResult.ByteResult result = await _echoBleDevice.SendDataToDeviceWithResponse(setTriggerCommand);
            return result.Result;
        }

        /// <summary>
        /// Nothing needs patching here, so the shared template is passed directly.
        /// </summary>
        public async Task<long> SetDisconnect()
        {
            BleResult.ByteResult result = await _echoBleDevice.SendDataToDeviceWithResponse(SET_DISCONNECT_COMMAND);
            return result.Result;
        }

        /// <summary>
        /// Decodes a mask and two 16-bit timeouts from the caller's array and appends them to the
        /// power-off template in one of two layouts, chosen by device type. A mask with unknown
        /// bits returns -18 without sending.
        /// </summary>
        public async Task<long> SetPowerOffDeviceTimers(byte[] deviceTimersArray)
        {
            var powerOffBaseCommand = SET_POWER_OFF_TIMEOUTS;
            var s320PowerOffBaseCommand = SET_S320_POWER_OFF_TIMEOUTS;

            int index = INITIAL_INDEX;
            int powerOffDisconnectedIndex = POWER_OFF_DISCONNECTED_PARAMETER_TIMEOUT_INDEX;
            int powerOffConnectedIndex = POWER_OFF_CONNECTED_PARAMETER_TIMEOUT_INDEX;
            int timerIndex = INITIAL_TIMEOUT_INDEX;

            // The mask is big-endian in input bytes 0 and 1; input 00 06 gives a mask of 6, which
            // selects both timeouts.
            int maskHighByte = (deviceTimersArray[index++] << TIMEOUT_SHIFT);
            int mask = maskHighByte | deviceTimersArray[index++];

            short disconnectedTimeout = INITIAL_TIMEOUT;
            short connectedTimeout = INITIAL_TIMEOUT;

            int combinedMask = 0x02 | 0x04;

            // Any mask bit other than 0x02 (disconnected) or 0x04 (connected) rejects the request.
            // A mask of 0 passes and sends both timeouts as 0.
            if ((mask & ~combinedMask) != 0)
                return -18;

            // A timeout whose bit is clear stays 0. Reading a selected timeout needs the input to
            // reach offset 5 or 7, otherwise an IndexOutOfRangeException is thrown.
            if ((mask & 0x02) == 0x02)
                disconnectedTimeout = (short)((deviceTimersArray[powerOffDisconnectedIndex++] << TIMEOUT_SHIFT) |
                                    deviceTimersArray[powerOffDisconnectedIndex]);
            if ((mask & 0x04) == 0x04)
                connectedTimeout = (short)((deviceTimersArray[powerOffConnectedIndex++] << TIMEOUT_SHIFT) |
                                    deviceTimersArray[powerOffConnectedIndex]);

            byte[] setPowerOffCommand;
            // UnifiedBLESanpShot devices take the 8-byte S320 template plus four bytes, each
            // timeout written big-endian. With timeouts of 60 and 300, the appended bytes are 00
            // 3C 01 2C.
            if (_echoBleDevice.DeviceType == CaptureDeviceType.MinorType.UnifiedBLESanpShot)
            {
                setPowerOffCommand = new byte[s320PowerOffBaseCommand.Length + S320_POWER_OFF_TIMEOUT_TOTAL_BYTES];

                Array.Copy(s320PowerOffBaseCommand, setPowerOffCommand, s320PowerOffBaseCommand.Length);

                setPowerOffCommand[s320PowerOffBaseCommand.Length + timerIndex++] = (byte)(disconnectedTimeout >> TIMEOUT_SHIFT);
                setPowerOffCommand[s320PowerOffBaseCommand.Length + timerIndex++] = (byte)(disconnectedTimeout);
                setPowerOffCommand[s320PowerOffBaseCommand.Length + timerIndex++] = (byte)(connectedTimeout >> TIMEOUT_SHIFT);
                setPowerOffCommand[s320PowerOffBaseCommand.Length + timerIndex++] = (byte)(connectedTimeout);
            }
            else
            {
                setPowerOffCommand = new byte[powerOffBaseCommand.Length + POWER_OFF_TIMEOUT_TOTAL_BYTES];

                Array.Copy(powerOffBaseCommand, setPowerOffCommand, powerOffBaseCommand.Length);

                // The cast keeps only the low 8 bits of each timeout, so 60 is sent as 0x3C and
                // 300 (0x012C) as 0x2C.
                setPowerOffCommand[powerOffBaseCommand.Length + timerIndex++] = (byte)(disconnectedTimeout);
                setPowerOffCommand[powerOffBaseCommand.Length + timerIndex++] = (byte)(connectedTimeout);
            }
            BleResult.ByteResult result = await _echoBleDevice.SendDataToDeviceWithResponse(setPowerOffCommand);
            return result.Result;
        }

        /// <summary>
        /// Needs at least 4 input bytes: mask, common, NFC and barcode. They are copied to command
        /// bytes 7 to 10 of a copy of the template.
        /// </summary>
        public async Task<long> SetThemeSelection(byte[] themeSelectionArray)
        {
            // Cloning keeps the shared template's zero bytes unchanged for later calls.
            var setThemeSelectionCommand = (byte[])SET_THEME_SELECTION_COMMAND.Clone();

            setThemeSelectionCommand[THEME_SELECTION_COMMAND_MASK_INDEX] = themeSelectionArray[THEME_SELECTION_ARRAY_MASK_INDEX];
            setThemeSelectionCommand[THEME_SELECTION_COMMAND_COMMON_INDEX] = themeSelectionArray[THEME_SELECTION_ARRAY_COMMON_INDEX];
            setThemeSelectionCommand[THEME_SELECTION_COMMAND_NFC_INDEX] = themeSelectionArray[THEME_SELECTION_ARRAY_NFC_INDEX];
            setThemeSelectionCommand[THEME_SELECTION_COMMAND_BARCODE_INDEX] = themeSelectionArray[THEME_SELECTION_ARRAY_BARCODE_INDEX];

            BleResult.ByteResult result = await _echoBleDevice.SendDataToDeviceWithResponse(setThemeSelectionCommand);
            return result.Result;
        }

        /// <summary>
        /// Clones the template, writes the status at offset 5 and the data source id at offset 6,
        /// each cast to a byte, and returns only the transport result.
        /// </summary>
        public async Task<long> SetDataSource(ICaptureDataSource dataSource)
        {
            var setDataSourceCommand = (byte[])SET_DATA_SOURCE_COMMAND.Clone();
            setDataSourceCommand[DATA_SOURCE_COMMAND_SET_STATUS_INDEX] = (byte)dataSource.Status;
            setDataSourceCommand[DATA_SOURCE_COMMAND_SET_SYMBOLOGY_INDEX] = (byte)dataSource.ID;
            BleResult.ByteResult result = await _echoBleDevice.SendDataToDeviceWithResponse(setDataSourceCommand);
            return result.Result;
        }

        /// <summary>
        /// Clones the template, puts the status byte at offset 7 and sends it; the other bytes keep
        /// their template values.
        /// </summary>
        public async Task<long> SetLassoStatus(byte lassoStatus)
        {
            var setLassoStatusCommand = (byte[])SET_LASSO_STATUS_COMMAND.Clone();
            setLassoStatusCommand[LASSO_STATUS_COMMAND_STATUS_INDEX] = lassoStatus;
            BleResult.ByteResult result = await _echoBleDevice.SendDataToDeviceWithResponse(setLassoStatusCommand);
            return result.Result;
        }

        /// <summary>
        /// Requires exactly 16 id bytes and returns -85 without sending otherwise. The id is copied
        /// to offsets 7 to 22, and the current UTC time in Unix seconds is written at offsets 23 to
        /// 26.
        /// </summary>
        public async Task<long> SetLassoId(byte[] lassoId)
        {
            if (lassoId.Length != LASSO_ID_PAYLOAD_LENGTH)
                return -85;
            byte[] setLassoIdCommand = (byte[])SET_LASSO_ID_COMMAND.Clone();
            Array.Copy(lassoId, INITIAL_INDEX, setLassoIdCommand, LASSO_ID_COMMAND_PAYLOAD_INDEX, LASSO_ID_PAYLOAD_LENGTH);

            // The cast keeps the seconds count in 32 bits to fill the 4-byte epoch field.
            int unixEpochTime = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();  // seconds from 1/1/70
            // BitConverter.GetBytes follows the host's byte order.
            byte[] epochTimeArray = BitConverter.GetBytes(unixEpochTime);
            // PC will send least significant byte on index 0...
            Array.Copy(epochTimeArray, INITIAL_INDEX, setLassoIdCommand, LASSO_ID_COMMAND_EPOCH_INDEX, LASSO_ID_EPOCH_LENGTH);

            BleResult.ByteResult result = await _echoBleDevice.SendDataToDeviceWithResponse(setLassoIdCommand);
            return result.Result;
        }

        /// <summary>
        /// Packs the value big-endian into command bytes 8 to 11. Example: 86400 becomes 00 01 51
        /// 80. A negative value is sent as its two's complement bytes.
        /// </summary>
        public async Task<long> SetLassoLifespan(int lassoLifespan)
        {
            byte[] setLassoLifespanCommand = (byte[])SET_LASSO_LIFESPAN_COMMAND.Clone();

            byte[] lassoLifespanArray = new byte[LASSO_LIFESPAN_LENGTH];
            for (int i = 0; i < LASSO_LIFESPAN_LENGTH; i++)
            {
                // Step i = 0 writes the lowest byte to index 3, and i = 3 writes the highest to
                // index 0; shifting by 8*i and masking with 0xFF picks out each byte.
                lassoLifespanArray[LASSO_LIFESPAN_LAST_BYTE_INDEX - i] = (byte)((lassoLifespan >> (LASSO_LIFESPAN_SHIFT * i)) & LASSO_LIFESPAN_BYTE_MASK);
            }

            Array.Copy(lassoLifespanArray, INITIAL_INDEX, setLassoLifespanCommand, LASSO_LIFESPAN_COMMAND_LIFESPAN_INDEX, LASSO_LIFESPAN_LENGTH);
            BleResult.ByteResult result = await _echoBleDevice.SendDataToDeviceWithResponse(setLassoLifespanCommand);
            return result.Result;
        }
        /// <summary>
        /// Sends the fixed reset template without changes and returns the transport result.
        /// </summary>
        public async Task<long> SetFactoryReset()
        {
            BleResult.ByteResult result = await _echoBleDevice.SendDataToDeviceWithResponse(SET_FACTORY_RESET_COMMAND);
            return result.Result;
        }
        /// <summary>
        /// Sends the fixed partnership reset template without changes and returns the transport
        /// result.
        /// </summary>
        public async Task<long> SetSinglePartnershipReset()
        {
            BleResult.ByteResult result = await _echoBleDevice.SendDataToDeviceWithResponse(SET_SINGLE_PARTNERSHIP_RESET_COMMAND);
            return result.Result;
        }

        /// <summary>
        /// Sends two commands, LED first and beep second, and returns the result of the last
        /// command sent. The beep command is sent only when SKTSUCCESS accepts the LED result.
        /// </summary>
        public async Task<long> SetDataConfirmation(int dataValues)
        {
            // With dataValues = 9 (binary 1001) the LED field is 9 & 3 = 1 and the beep field is
            // (9 >> 2) & 3 = 2.
            byte led = (byte)((dataValues) & DATA_CONFIRMATION_DEVICE_COMMAND_BIT_MASK);
            byte beep = (byte)((dataValues >> DATA_CONFIRMATION_DEVICE_COMMAND_BITS_SHIFT) & DATA_CONFIRMATION_DEVICE_COMMAND_BIT_MASK);
            byte ledValue = 0x00;
            // LEDOn maps to 0x02 and LEDOff to 0x03; any other field value sends 0x00.
            if (led == CaptureDeviceProperty.DataConfirmationLED.LEDOn)
            {
                ledValue = 0x02;
            }
            else if (led == CaptureDeviceProperty.DataConfirmationLED.LEDOff)
            {
                ledValue = 0x03;
            }

            byte[] setDataConfirmationLedCommand = (byte[])SET_DATA_CONFIRMATION_DEVICE_LED_COMMAND.Clone();
            setDataConfirmationLedCommand[DATA_CONFIRMATION_DEVICE_COMMAND_LED_INDEX] = ledValue;
            BleResult.ByteResult resultDataConfirmationLed = await _echoBleDevice.SendDataToDeviceWithResponse(setDataConfirmationLedCommand);
            if (SktErrors.SKTSUCCESS(resultDataConfirmationLed.Result))
            {
                byte beepValue = 0x00;
                // BeepOn maps to 0x13 and BeepOff to 0x0D; any other field value sends 0x00.
                if (beep == CaptureDeviceProperty.DataConfirmationBeep.BeepOn)
                {
                    beepValue = 0x13;
                }
                else if (beep == CaptureDeviceProperty.DataConfirmationBeep.BeepOff)
                {
                    beepValue = 0x0D;
                }
                byte[] setDataConfirmationBeepCommand = (byte[])SET_DATA_CONFIRMATION_DEVICE_BEEP_COMMAND.Clone();
                setDataConfirmationBeepCommand[DATA_CONFIRMATION_DEVICE_COMMAND_BEEP_INDEX] = beepValue;
                BleResult.ByteResult resultDataConfirmationBeep = await _echoBleDevice.SendDataToDeviceWithResponse(setDataConfirmationBeepCommand);
                return resultDataConfirmationBeep.Result;
            }

            // Reached only when the LED command failed, so that failure is returned and the beep
            // is not sent.
            return resultDataConfirmationLed.Result;
        }

        /// <summary>
        /// Takes one packet per call and returns DataParseComplete only when a whole event was
        /// parsed and its data delivered. In that case scanDataOut holds the DTO; it stays null for
        /// an empty packet, a non-event first packet, an incomplete event or a parse failure. When
        /// the event completes but lacks C1 or C3, DataNoPayload is returned.
        /// </summary>
        public long AddDecodedData(byte[] data, out ScanDataDto scanDataOut)
        {
            Serilog.Log.Debug("EchoBleProtocol - AddDecodedData");
            scanDataOut = null;
            long error = BleResult.DataParseComplete;
            //first check the packet size and data not null
            if (data.Length == 0)
                return BleResult.DataZeroLength;

            // The first packet must have at least 5 bytes for its message type at offset 4 to be
            // read.
            var dataInput = data;
            // A first packet with the wrong message type returns DataNotTagEvent and leaves
            // firstPacket true, so the next packet is again checked as a first packet.
            if (firstPacket)
            {
                // If we have not started the parser, we need to check the first event on the received bytes

                // Verify that the packet that we are receiving is a DATA_EVENT.
                // At this point, the message type of the packet must be 0xB0 (DATA_EVENT).
                if (dataInput[(int)Packet.MsgType] != DATA_EVENT)
                    return BleResult.DataNotTagEvent;

                // Remove the bytes that are not the payload in the first packet.
                // The first 5 bytes are not part of the TLV payload.
                data = BleUtil.CopyOfRange(dataInput, INT_HEADER_AND_EVENT_LEN,
                    dataInput.Length);

                firstPacket = false;
                Serilog.Log.Debug("EchoBleProtocol - AddDecodedData; first packet");
            }

            // we have a valid packet, let the TLV parser know about it.
            try
            {
                // Continuation packets go to the parser whole; only the first packet loses its
                // header.
                error = parser.IsParseDataCompleteForTLVFormat(data);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error("EchoBleProtocol - AddDecodedData; parser exception: " + ex.Message);
                // After an exception, firstPacket stays false and the same parser is kept for the
                // next call.
                error = BleResult.DataParseException;
            }

            // Any other parse result is returned as it is, and the parser keeps what it has
            // gathered for the next call.
            if (error != BleResult.DataParseComplete)
                return error;

            // Set the flag firstPacket to true again, to prepare a new context
            // and create a new Parser.
            Serilog.Log.Debug("EchoBleProtocol - AddDecodedData; data parse complete\n");
            // Resetting the flag and the parser before the payload is read means the next packet
            // starts a new event even if this one has no usable data.
            firstPacket = true;
            var result = parser.getResult();

            // Prepare a new context.
            parser = new TLVParser();

            // Each lookup yields an empty array when its key is absent, so a missing C2 leaves the
            // NFC tag id payload empty.
            byte[] dataInfoValue = BleUtil.GetValueOrEmptyBuffer(result, DATA_INFO);
            byte[] tagMetaData = BleUtil.GetValueOrEmptyBuffer(result, TAG_ID);
            byte[] dataValue = BleUtil.GetValueOrEmptyBuffer(result, DATA_VALUE);
            // Both the data info and the data value must be present; otherwise no DTO is built and
            // DataNoPayload is returned.
            if (dataInfoValue.Length != 0 && dataValue.Length != 0)
            {
                // A C1 value of xx 81 26 would mean the barcode interface with data type 0x26,
                // which GetBarcodeNameFromBarcodeId names QR Code.
                int interfaceType = dataInfoValue[INTERFACE_TYPE_INDEX];
                int tagType = dataInfoValue[DATA_TYPE_INDEX];

                ScanDataDto scanData = new ScanDataDto();
                scanData.DataType = tagType;
                scanData.DataPayload = dataValue;

                // Build up the DataDTO.  The Interface will indicate barcode or NFC
                if (interfaceType == BARCODE_INTERFACE)
                {
                    // set the tag ID
                    scanData.DataId = tagType;
                    // For barcodes the id is the data type itself. For any interface other than
                    // barcode or NFC, DataId and DataName keep their defaults.
                    scanData.DataName = GetBarcodeNameFromBarcodeId(scanData.DataId);
                }
                else if (interfaceType == NFC_INTERFACE)
                {
                    // set the tag id
                    scanData.DataId = GetDataSourceIdFromTagType(tagType);
                    // NFC protocol bytes are mapped to data source ids before naming; an unmapped
                    // protocol gets id 0.
                    scanData.DataName = GetTagNameFromDataSourceId(scanData.DataId);
                    scanData.DataTagIdPayload = tagMetaData;
                }

                scanDataOut = scanData;

                if (scanData != null)
                {
                    // We need to forward this scan event to the main device in case that 
                    // this is a secondary device.
                    if (_echoBleDevice.HasSibling && (_echoBleDevice.SiblingDevice != null))
                    {
                        // With a paired sibling, barcode data goes to the sibling's OnDataArrival
                        // and NFC data to this device. Data from any other interface is not
                        // delivered.
                        if (interfaceType == BARCODE_INTERFACE)
                        {
                            Serilog.Log.Debug($"EchoBleProtocol - AddDecodedData; Forwarding data to sibling device: {_echoBleDevice.SiblingDevice.DeviceName}");

                            _echoBleDevice.SiblingDevice.OnDataArrival(0, scanData);
                        }
                        else if (interfaceType == NFC_INTERFACE)
                        {
                            Serilog.Log.Debug($"EchoBleProtocol - AddDecodedData; Forwarding data to main device: {_echoBleDevice.DeviceName}");
                            _echoBleDevice.OnDataArrival(0, scanData);
                        }
                    }
                    else
                    {
                        // Without a usable sibling, every decoded event goes to this device.
                        _echoBleDevice.OnDataArrival(0, scanData);
                    }
                }
            }
            else
            {
                // No DTO is delivered, and scanDataOut stays null.
                error = BleResult.DataNoPayload;
            }
            // Empties the finished parser's result once its values have been read.
            result.Clear();
            return error;
        }

        /// <summary>
        /// Maps barcode ids 0x01 to 0x31 to display names; any other id gives "Unknown Tag Type".
        /// </summary>
        public static string GetBarcodeNameFromBarcodeId(int id)
        {
            string retValue = "Unknown Tag Type";
            switch (id)
            {
                case 0x01:
                    retValue = "Australia Post";
                    break;
                case 0x02:
                    retValue = "Aztec";
                    break;
                case 0x03:
                    retValue = "Bookland EAN";
                    break;
                case 0x04:
                    retValue = "British Post";
                    break;
                case 0x05:
                    retValue = "Canada Post";
                    break;
                case 0x06:
                    retValue = "Chinese 2 of 5";
                    break;
                case 0x07:
                    retValue = "Codabar";
                    break;
                case 0x08:
                    retValue = "Codablock A";
                    break;
                case 0x09:
                    retValue = "Codablock F";
                    break;
                case 0x0A:
                    retValue = "Code 11";
                    break;
                case 0x0B:
                    retValue = "Code 39";
                    break;
                case 0x0C:
                    retValue = "Code 39 Extended";
                    break;
                case 0x0D:
                    retValue = "Code 39 Trioptic";
                    break;
                case 0x0E:
                    retValue = "Code 93";
                    break;
                case 0x0F:
                    retValue = "Code 128";
                    break;
                case 0x10:
                    retValue = "DataMatrix";
                    break;
                case 0x11:
                    retValue = "Dutch Post";
                    break;
                case 0x12:
                    retValue = "EAN 8";
                    break;
                case 0x13:
                    retValue = "EAN 13";
                    break;
                case 0x14:
                    retValue = "EAN 128";
                    break;
                case 0x15:
                    retValue = "EAN 128 Irregular";
                    break;
                case 0x16:
                    retValue = "EAN 128";
                    break;
                case 0x17:
                    retValue = "EAN UCC Composite AB";
                    break;
                case 0x18:
                    retValue = "GS1 Databar";
                    break;
                case 0x19:
                    retValue = "GS1 Databar Limited";
                    break;
                case 0x1A:
                    retValue = "GS1 Databar Expanded";
                    break;
                case 0x1B:
                    retValue = "Interleaved 2 of 5";
                    break;
                case 0x1C:
                    retValue = "ISBT 128";
                    break;
                case 0x1D:
                    retValue = "Japan Post";
                    break;
                case 0x1E:
                    retValue = "Matrix 2 of 5";
                    break;
                case 0x1F:
                    retValue = "Maxi Code";
                    break;
                case 0x20:
                    retValue = "MSI";
                    break;
                case 0x21:
                    retValue = "PDF 417";
                    break;
                case 0x22:
                    retValue = "PDF 417 Micro";
                    break;
                case 0x23:
                    retValue = "Planet";
                    break;
                case 0x24:
                    retValue = "Plessey";
                    break;
                case 0x25:
                    retValue = "Postnet";
                    break;
                case 0x26:
                    retValue = "QR Code";
                    break;
                case 0x27:
                    retValue = "Standard 2 of 5";
                    break;
                case 0x28:
                    retValue = "Telepen";
                    break;
                case 0x29:
                    retValue = "TLC 39";
                    break;
                case 0x2A:
                    retValue = "UPC A";
                    break;
                case 0x2B:
                    retValue = "UPC E0";
                    break;
                case 0x2C:
                    retValue = "UPC E1";
                    break;
                case 0x2D:
                    retValue = "USPS Intelligent Mail";
                    break;
                case 0x2E:
                    retValue = "Direct Part Marking";
                    break;
                case 0x2F:
                    retValue = "Han Xin";
                    break;
                case 0x30:
                    retValue = "DotCode";
                    break;
                case 0x31:
                    retValue = "Digimarc";
                    break;
                default:
                    break;
            }
            return retValue;
        }

        /// <summary>
        /// Maps a data source id from GetDataSourceIdFromTagType to a display name; any unlisted id
        /// gives "Unknown Tag Type".
        /// </summary>
        public static string GetTagNameFromDataSourceId(int id)
        {
            string retValue = "Unknown Tag Type";
            switch (id)
            {
                case CaptureDevice.ms_H_MINOR_DEVICE_TYPE_UNIFIED_BLE_SYMBOLOGY_AND_TAG_ISO_TYPE_A0:
                    retValue = "ISO 14443 type A (at least level 3)";
                    break;
                case CaptureDevice.ms_H_MINOR_DEVICE_TYPE_UNIFIED_BLE_SYMBOLOGY_AND_TAG_ISO_TYPE_B0:
                    retValue = "ISO 14443 type B (at least level 3)";
                    break;
                case CaptureDevice.ms_H_MINOR_DEVICE_TYPE_UNIFIED_BLE_SYMBOLOGY_AND_TAG_FELICA:
                    retValue = "Felica";
                    break;
                case CaptureDevice.ms_H_MINOR_DEVICE_TYPE_UNIFIED_BLE_SYMBOLOGY_AND_TAG_ISO_15693:
                    retValue = "ISO 15693";
                    break;
                case CaptureDevice.ms_H_MINOR_DEVICE_TYPE_UNIFIED_BLE_SYMBOLOGY_AND_TAG_ICODE_SLI:
                    retValue = "NXP ICODE1";
                    break;
                case CaptureDevice.ms_H_MINOR_DEVICE_TYPE_UNIFIED_BLE_SYMBOLOGY_AND_TAG_INSIDE_SECURE_PICOTAG_TYPE2A:
                    retValue = "Inside Secure PicoTag";
                    break;
                case CaptureDevice.ms_H_MINOR_DEVICE_TYPE_UNIFIED_BLE_SYMBOLOGY_AND_TAG_INNOVISION_TOPAZ:
                    retValue = "Innovision Topaz/Jewel";
                    break;
                case CaptureDevice.ms_H_MINOR_DEVICE_TYPE_UNIFIED_BLE_SYMBOLOGY_AND_TAG_THINFILM_BARCODE:
                    retValue = "Thinfilm NFC Barcode";
                    break;
                case CaptureDevice.ms_H_MINOR_DEVICE_TYPE_UNIFIED_BLE_SYMBOLOGY_AND_TAG_STMICRO_SHORT_RANGE:
                    retValue = "ST MicroElectronics SR family";
                    break;
                case CaptureDevice.ms_H_MINOR_DEVICE_TYPE_UNIFIED_BLE_SYMBOLOGY_AND_TAG_ASK:
                    retValue = "ASK CTS256B or CTS512B";
                    break;
                case CaptureDevice.ms_H_MINOR_DEVICE_TYPE_UNIFIED_BLE_SYMBOLOGY_AND_TAG_NFCFORUM0:
                    retValue = "NFC Forum";
                    break;
                case CaptureDevice.ms_H_MINOR_DEVICE_TYPE_UNIFIED_BLE_SYMBOLOGY_AND_TAG_INNOVATRON:
                    retValue = "Innovatron Radio Protocol";
                    break;
                default:
                    break;
            }
            return retValue;
        }

        /// <summary>
        /// Maps an NFC protocol byte from C1 to a CaptureDevice data source id, and returns 0 for
        /// any protocol not listed.
        /// </summary>
        public static int GetDataSourceIdFromTagType(int tagType)
        {
            int retValue = 0;
            switch (tagType)
            {
                case (int)NfcProtocols.NFC_A:
                    retValue = CaptureDevice.ms_H_MINOR_DEVICE_TYPE_UNIFIED_BLE_SYMBOLOGY_AND_TAG_ISO_TYPE_A0;
                    break;
                case (int)NfcProtocols.NFC_B:
                    retValue = CaptureDevice.ms_H_MINOR_DEVICE_TYPE_UNIFIED_BLE_SYMBOLOGY_AND_TAG_ISO_TYPE_B0;
                    break;
                case (int)NfcProtocols.NFC_F:
                    retValue = CaptureDevice.ms_H_MINOR_DEVICE_TYPE_UNIFIED_BLE_SYMBOLOGY_AND_TAG_FELICA;
                    break;
                case (int)NfcProtocols.NVC_V:
                    retValue = CaptureDevice.ms_H_MINOR_DEVICE_TYPE_UNIFIED_BLE_SYMBOLOGY_AND_TAG_ISO_15693;
                    break;
                case (int)NfcProtocols.STMicroShortRange:
                    retValue = CaptureDevice.ms_H_MINOR_DEVICE_TYPE_UNIFIED_BLE_SYMBOLOGY_AND_TAG_STMICRO_SHORT_RANGE;
                    break;
                case (int)NfcProtocols.Picopass:
                    retValue = CaptureDevice.ms_H_MINOR_DEVICE_TYPE_UNIFIED_BLE_SYMBOLOGY_AND_TAG_INSIDE_SECURE_PICOTAG_TYPE2A;
                    break;
                case (int)NfcProtocols.Topaz:
                    retValue = CaptureDevice.ms_H_MINOR_DEVICE_TYPE_UNIFIED_BLE_SYMBOLOGY_AND_TAG_INNOVISION_TOPAZ;
                    break;
                // The raw values 0x08 and 0x4F have no NfcProtocols member but still map to ICODE
                // SLI and NFC Forum.
                case 0x08:
                    retValue = CaptureDevice.ms_H_MINOR_DEVICE_TYPE_UNIFIED_BLE_SYMBOLOGY_AND_TAG_ICODE_SLI;
                    break;
                case (int)NfcProtocols.ThinFilm:
                    retValue = CaptureDevice.ms_H_MINOR_DEVICE_TYPE_UNIFIED_BLE_SYMBOLOGY_AND_TAG_THINFILM_BARCODE;
                    break;
                case (int)NfcProtocols.ASK:
                    retValue = CaptureDevice.ms_H_MINOR_DEVICE_TYPE_UNIFIED_BLE_SYMBOLOGY_AND_TAG_ASK;
                    break;
                case 0x4F:
                    retValue = CaptureDevice.ms_H_MINOR_DEVICE_TYPE_UNIFIED_BLE_SYMBOLOGY_AND_TAG_NFCFORUM0;
                    break;
                // This case compares the protocol byte with the CaptureDevice Innovatron constant
                // itself, so a byte equal to that constant maps to itself.
                case CaptureDevice.ms_H_MINOR_DEVICE_TYPE_UNIFIED_BLE_SYMBOLOGY_AND_TAG_INNOVATRON:
                    retValue = CaptureDevice.ms_H_MINOR_DEVICE_TYPE_UNIFIED_BLE_SYMBOLOGY_AND_TAG_INNOVATRON;
                    break;
                default:
                    retValue = 0;
                    break;
            }
            return retValue;
        }
    }
}
