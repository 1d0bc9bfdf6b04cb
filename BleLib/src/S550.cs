using System;
using System.Linq;
using System.Text;
using Serilog;

namespace BleLib
{
    /// <summary>
    /// Class S550 is a collection of specific constants and methods useful to
    /// exchange messages with a S550-based Bluetooth device.
    /// The name S550 comes from the model the BLR was first based on.
    /// </summary>
    public class S550
    {
        // Control service
        public static readonly Guid S550ServiceGuid = new Guid("7a4385c9-f7c7-4e22-9afd-16d68fc588ca");
        public static readonly string ControlServiceGuidString = S550ServiceGuid.ToString();

        // Direct service
        public static readonly Guid D600ServiceGuid = new Guid("6CB501B7-96F6-4EEF-ACB1-D7535F153CF0");
        // direct command characteristic
        // write to this characteristic to send commands
        public static readonly Guid DirectCommandCharacteristicGuid = new Guid("18227CA8-9574-4D92-850C-B55F84C6B577");
        // direct response characteristic
        // for any commands the client sends the host service will respond on this characteristic
        public static readonly Guid DirectResponseCharacteristicGuid = new Guid("94382D3F-FD0F-4EE4-998C-046A6CDC67D6");
        // direct event characteristic
        // the direct service can generate asynchronous events on this characteristic
        public static readonly Guid DirectEventCharacteristicGuid = new Guid("23d33996-e604-4f8b-baf7-547944030552");

        /// <summary>
        /// These values are the CLA byte at offset 1; the parsing and logging methods only handle
        /// messages whose class is Reader.
        /// </summary>
        public enum Classes
        {
            Protocol = 0,

            Control = 0x58,

            // read/write notification
            AtCrypto = 0x59,

            // Host send data to SAM AV, and receive its response. effectively a path through
            // for datablock between host and SAM AV. only support 7xN ATR format by now.
            SamAv = 0x5A,

            // do reader specific, mostof them are ISO standard.
            Reader = 0x5B,

            DFU = 0x5D,
            Echo = 0x5E,
        }
        /// <summary>
        /// These values appear at offset 4 (MsgType); S550BLEProtocol requires TagData (0xB0) on
        /// the first packet of a scan event.
        /// </summary>
        public enum ReaderHostEvents
        {
            InterfacesList = 0x8B,
            TagData = 0xB0,
            TagIndexData = 0xB1
        }

        // Reader Proxy Message Format
        public enum Packet
        {
            /// <summary>
            /// Members are byte offsets into a reader message, not field values. They are fixed, so
            /// they match the 2-byte LEN layout.
            /// </summary>
            PCB = 0,
            CLA = 1,
            LEN = 2,
            MsgType = 4,               // message type of the packets
            TagInfoProtocol = 9,       // tag type of the tag
            TagInfoTemplate = 10,      // the template number
            /// <summary>
            /// GetTagData expects 0xC3 at this offset, followed by the length byte at 0x15 and the
            /// payload from 0x16.
            /// </summary>
            TAG = 0x14,
            PayLoadDataLength = 0x15,  // payload data length
            PayLoadData = 0x16         // payload data
        }

        // Reader Proxy Message Tags
        public enum Tags
        {
            /// <summary>
            /// S550BLEProtocol looks up TLV entries by the hex text of these bytes, "C1" and "C3".
            /// </summary>
            InterfaceAndProtocols = 0x85, // return available interface type and reader type
            TagIndex = 0xC0,           // tag index to search

            TagInfo = 0xC1,            // return the tag type status. could be tag type name, tech level or tag detected

            TagId = 0xC2,              // tag id information
            TagData = 0xC3,            // tag data information
            TagDetails = 0xC4,         // tag data details information
        }


        public enum NfcProtocols
        {
            Unknown = 0x00,
            NFC_A = 0x01,
            NFC_B = 0x02,
            NFC_F = 0x03,
            NVC_V = 0x04, // veritcal
            Picopass = 0x10,
            Topaz = 0x11,
            EMMicro = 0x14,
            ThinFilm = 0x18,
            STMicroShortRange = 0x20,
            EPCCLass1Gen2 = 0x34,
            ASK = 0x40,
            Innovatran = 0x80
        }

        /// <summary>
        /// The low nibble of this byte is the sequence number that NextCommandSequence advances.
        /// </summary>
        [Flags]
        public enum PCB
        {
            // bit 7: way; host set 1 else set 0
            Way = 0x80,
            // bit 6: channel; always set to 2 to talk to the BlueTooth service
            Channel = 0x40,
            // bit 5: secure; not supported
            Secure = 0x20,
            // bit 4: header type; [0] extended
            HeaderType = 0x10,
            // bit 3: for the header type;
            // bit 2: for the header type;
            // bit 1: for the embedded communication channel;
            // bit 0: for the embedded communication channel;
        }
        public const int MaxUiSequences = 14;
        public const int MaxSoundSequences = 23;

        // some useful resources to manipulate from the app
        // 0x00, 0x58, 0x00, 0x02, 0x88, 0x00, 0x00 => PIC firmware version
        public static readonly byte[] PicFirmwareVersion = { 0x00, 0x58, 0x00, 0x02, 0x88, 0x00, 0x00 };
        public const byte UiSuccess = 0x0D;
        public const byte UiFailure = 0x0C;
        public const byte SoundSuccess = 0x0F;
        public const byte SoundFailure = 0x0E;

        // 0x00, 0x58, 0x00, 0x03, 0x88, UI Index (top), UI Index (bottom), (1 to play once, 0 to play infinite)
        public static readonly byte[] PlayUiSequenceCmd = { 0x00, 0x58, 0x00, 0x03, 0x88, 0x00, 0x01, 0x00 };
        // 0x00, 0x58, 0x00, 0x03, 0x88, 0x01, Sound Index, (1 to play once, 0 to play infinite)
        public static readonly byte[] PlaySoundSequenceCmd = { 0x00, 0x58, 0x00, 0x03, 0x88, 0x01, 0x01, 0x00 };
        // 0x00, 0x58, 0x00, 0x01, 0x20, 0x90 => RFID Hardware information
        public static readonly byte[] HardwareCharacs = { 0x00, 0x58, 0x00, 0x01, 0x20, 0x90 };
        // 0x00, 0x58, 0x00, 0x01, 0x20, 0xBB => Power-Management Power State ?
        public static readonly byte[] PowerState = { 0x00, 0x58, 0x00, 0x01, 0x20, 0xBB };
        // 0x00, 0x58, 0x00, 0x01, 0x20, 0xBC => Power-Management Battery State
        public static readonly byte[] BatteryState = { 0x00, 0x58, 0x00, 0x01, 0x20, 0xBC };

        public enum Interfaces
        {
            Unknown = 0,

            NFC_RFID = 0x03,
            RFID_UHF = 0x06,
            Bluetooth = 0x85
        } // 0=None, 3=NFC/RFID, 6=RFID UHF (not supported by S550), 0x85=BlueTooth

        /// <summary>
        /// Bit flags read from offset 7 by GetTagData; only DataIsString changes how the payload is
        /// rendered.
        /// </summary>
        [Flags]
        public enum FlagsData
        {
            DetailsIsString = 0x10,
            DataIsString = 0x20,
            Original = 0x40,
            New = 0x80
        }

        /// <summary>
        /// Advances the 4-bit sequence number in the first byte and writes it back into the same
        /// array, which is also returned. Example: 0x43 becomes 0x44 and 0x4F wraps to 0x40,
        /// keeping the upper nibble. An empty array throws IndexOutOfRangeException.
        /// </summary>
        public static byte[] NextCommandSequence(byte[] commandBuf)
        {
            // bits 5-6-7 Channel and bit 4 HeaderType are not touched
            // the sequence number is in the first byte first nibble (4 bits)
            // so we need to change these values
            byte b = commandBuf[0];
            // Modulo 16 keeps the counter in 0..15, so 15 wraps to 0 instead of carrying into the
            // flag bits.
            int i = ((b & 0x0F) + 1) % 16; // move to the next increment in the nibble
                                           // replace the old sequence number with the new one
            commandBuf[0] = (byte)((b & 0xF0) | i);

            return commandBuf;
        }

        /**
         * Get the the data payload.
         * @param dataArray data
         * @returnthe data payload
         */
        public static string GetTagData(byte[] dataArray)
        {
            // check this is an TagData message
            // [2] = maxiframe; [3] = miniframe
            if (dataArray[(int)Packet.CLA] != (byte)S550.Classes.Reader || dataArray[(int)Packet.TAG] != (byte)Tags.TagData) return string.Empty;

            // Offset 21 holds the payload length and the payload starts at offset 22; if 22 plus
            // this length runs past the array end, GetString throws ArgumentOutOfRangeException.
            int length = dataArray[(int)Packet.PayLoadDataLength];

            // When DataIsString is clear, the whole message is returned as dash-separated hex,
            // header bytes included, not just the payload.
            return ((S550.FlagsData)dataArray[7]).HasFlag(S550.FlagsData.DataIsString)
                ? Encoding.UTF8.GetString(dataArray, (int)Packet.PayLoadData, length)
                : BitConverter.ToString(dataArray);
        }

        /// <summary>
        ///Display the Tag Info
        /// </summary>
        /// <param name="dataArray"></param>
        public static void ShowTagInfo(byte[] dataArray)
        {
            // LEN is over 2 bytes or 4bytes, depending on the PCB
            // we then need to determine the correct offset for MsgType

            // Payload is not present  for Response when PCB header type is 8 bit wide
            Classes cla = (Classes)dataArray[(int)Packet.CLA];
            if (cla == Classes.Reader)
            {
                // 8 bit if false
                bool headerTypeSelect = ((S550.PCB)dataArray[(int)Packet.PCB]).HasFlag(S550.PCB.HeaderType);
                // LEN starts at offset 2 and is 2 bytes wide, or 4 when the HeaderType bit is set.
                // The added 1 only affects the logged size.
                uint len = 1 + BleUtil.ByteLenToUint(dataArray, (int)Packet.LEN, headerTypeSelect ? 4 : 2);
                string tagDumpVerbose = BitConverter.ToString(dataArray);

                Log.Debug("S550 - ShowTagInfo; DataDump: " + tagDumpVerbose);
                Log.Debug($"S550 - ShowTagInfo; Reader Class tag of {len} bytes");

                // Tag found
                if (dataArray[(int)Packet.MsgType] == (byte)S550.ReaderHostEvents.TagData)
                    Log.Debug("S550 - ShowTagInfo; Payload is TagData");

                // Offset 9 is read whatever the MsgType is, so for other message types the logged
                // tag type is whatever byte sits there. Enum.GetName returns null for values with
                // no member.
                var nfcProtocol = (S550.NfcProtocols)dataArray[(int)Packet.TagInfoProtocol];
                var tagType = Enum.GetName(typeof(NfcProtocols), nfcProtocol);
                Log.Debug("S550 - ShowTagInfo; TagType is " + tagType);
                Log.Debug($"S550 - ShowTagInfo; Template #: {dataArray[(int)Packet.TagInfoTemplate]}");

                // An empty result means the class or the 0xC3 tag check failed, which selects the
                // "Unknown Tag value" log below with the byte at offset 0x14 in hex.
                string tagValue = S550.GetTagData(dataArray);

                Log.Debug(!string.IsNullOrEmpty(tagValue)
                    ? "S550 - ShowTagInfo; Data: " + tagValue
                    : $"S550 - ShowTagInfo; Unknown Tag value: {dataArray[(int)Packet.TAG]:x} ->  {BitConverter.ToString(dataArray)}");
            }
            else
            {
                Log.Error($"S550 - ShowTagInfo; Unknown Class info {cla} ->  {BitConverter.ToString(dataArray)}");
            }
        }

        /**
         * Display the Tag message summary
         * @param dataArray tag info
         */
        public static void ShowMessageSummary(byte[] dataArray)
        {
            string tagClass;
            Log.Debug("S550 - ShowMessageSummary; ---- Tag Summary ----");
            Classes cla = (Classes)dataArray[(int)Packet.CLA];
            if (cla == Classes.Reader)
            {
                // Inside this branch the class is always Reader, so this always yields "Reader".
                tagClass = cla == Classes.Reader ? "Reader" : "unknown";
                var tagDumpVerbose = BitConverter.ToString(dataArray);

                Log.Debug("S550 - ShowMessageSummary; Response Class: " + tagClass);
                Log.Debug("S550 - ShowMessageSummary; DataDump: " + tagDumpVerbose);
            }
            else
            {
                Log.Error($"S550 - ShowMessageSummary; Response Class unknown: {cla} ->  {BitConverter.ToString(dataArray)}");
            }
        }

        /**
         * Display Protocol Info
         * @param infoArray info
         */
        public static void ShowProtocolInfo(byte[] infoArray)
        {
            // In this info array the protocol byte sits at offset 2, not at
            // Packet.TagInfoProtocol.
            int index = 2;
            byte tagType = infoArray[index];
            var nfcProtocol = (S550.NfcProtocols)tagType;
            var protocolType = Enum.GetName(typeof(NfcProtocols), nfcProtocol);
            Log.Debug("S550 - ShowProtocolInfo; ---- Tag Protocol Info ----");
            Log.Debug("S550 - ShowProtocolInfo; Tag id: 0x" + tagType.ToString("x2") + " tag name: " + protocolType);

        }

        /// <summary>
        /// use this method to validate correct parsing of the scanned data
        /// </summary>
        /// <param name="scanData"></param>
        public static void ShowScannedData(ScanDataDto scanData)
        {
            Log.Debug("S550 - ShowScannedData; ---- Scanned Data----");
            // DataPayload must be non-null, since Encoding.UTF8.GetString throws
            // ArgumentNullException on null.
            var info = $"\ndata type: {scanData.DataType} "
                        + $"\ndata id: {scanData.DataId} "
                        + "\ndata name: " + scanData.DataName
                        + "\n\nData as hex string: " + BleUtil.ByteToHexString(scanData.DataPayload)
                        + "\n\nData as UTF8 characters: " + Encoding.UTF8.GetString(scanData.DataPayload);
            Log.Debug("S550 - ShowScannedData; " + info);
            Log.Debug("S550 - ShowScannedData; ---- End Scanned Data----");
        }

        /// <summary>
        /// Maps symbology ids 1 to 49 to display names; any other id yields "Unknown Tag Type".
        /// </summary>
        public static string getBarcodeNameFromBarcodeId(int id)
        {
            string name = "Unknown Tag Type";
            switch (id)
            {
                case 1:
                    name = "Australia Post";
                    break;
                case 2:
                    name = "Aztec";
                    break;
                case 3:
                    name = "Bookland EAN";
                    break;
                case 4:
                    name = "British Post";
                    break;
                case 5:
                    name = "Canada Post";
                    break;
                case 6:
                    name = "Chinese 2 of 5";
                    break;
                case 7:
                    name = "Codabar";
                    break;
                case 8:
                    name = "Codablock A";
                    break;
                case 9:
                    name = "Codablock F";
                    break;
                case 10:
                    name = "Code 11";
                    break;
                case 11:
                    name = "Code 39";
                    break;
                case 12:
                    name = "Code 39 Extended";
                    break;
                case 13:
                    name = "Code 39 Trioptic";
                    break;
                case 14:
                    name = "Code 93";
                    break;
                case 15:
                    name = "Code 128";
                    break;
                case 16:
                    name = "DataMatrix";
                    break;
                case 17:
                    name = "Dutch Post";
                    break;
                case 18:
                    name = "EAN 8";
                    break;
                case 19:
                    name = "EAN 13";
                    break;
                case 20:
                    name = "EAN 128";
                    break;
                case 21:
                    name = "EAN 128 Irregular";
                    break;
                case 22:
                    name = "EAN 128";
                    break;
                case 23:
                    name = "EAN UCC Composite AB";
                    break;
                case 24:
                    name = "GS1 Databar";
                    break;
                case 25:
                    name = "GS1 Databar Limited";
                    break;
                case 26:
                    name = "GS1 Databar Expanded";
                    break;
                case 27:
                    name = "Interleaved 2 of 5";
                    break;
                case 28:
                    name = "ISBT 128";
                    break;
                case 29:
                    name = "Japan Post";
                    break;
                case 30:
                    name = "Matrix 2 of 5";
                    break;
                case 31:
                    name = "Maxi Code";
                    break;
                case 32:
                    name = "MSI";
                    break;
                case 33:
                    name = "PDF 417";
                    break;
                case 34:
                    name = "PDF 417 Micro";
                    break;
                case 35:
                    name = "Planet";
                    break;
                case 36:
                    name = "Plessey";
                    break;
                case 37:
                    name = "Postnet";
                    break;
                case 38:
                    name = "QR Code";
                    break;
                case 39:
                    name = "Standard 2 of 5";
                    break;
                case 40:
                    name = "Telepen";
                    break;
                case 41:
                    name = "TLC 39";
                    break;
                case 42:
                    name = "UPC A";
                    break;
                case 43:
                    name = "UPC E0";
                    break;
                case 44:
                    name = "UPC E1";
                    break;
                case 45:
                    name = "USPS Intelligent Mail";
                    break;
                case 46:
                    name = "Direct Part Marking";
                    break;
                case 47:
                    name = "Han Xin";
                    break;
                case 48:
                    name = "DotCode";
                    break;
                case 49:
                    name = "Digimarc";
                    break;
            }
            return name;
        }
        /// <summary>
        /// Tag ids run from 256 to 267 (0x100 to 0x10B), the values produced by
        /// getTagIdFromTagType, which keeps them apart from barcode ids 1 to 49. Other ids,
        /// including 0, yield "Unknown Tag Type".
        /// </summary>
        public static string getTagNameFromTagId(int id)
        {
            string name = "Unknown Tag Type";
            switch (id)
            {
                case 256:
                    name = "ISO 14443 type A (at least level 3)";
                    break;
                case 257:
                    name = "ISO 14443 type B (at least level 3)";
                    break;
                case 258:
                    name = "Felica";
                    break;
                case 259:
                    name = "ISO 15693";
                    break;
                case 260:
                    name = "NXP ICODE1";
                    break;
                case 261:
                    name = "Inside Secure PicoTag";
                    break;
                case 262:
                    name = "Innovision Topaz/Jewel";
                    break;
                case 263:
                    name = "Thinfilm NFC Barcode";
                    break;
                case 264:
                    name = "ST MicroElectronics SR family";
                    break;
                case 265:
                    name = "ASK CTS256B or CTS512B";
                    break;
                case 266:
                    name = "NFC Forum";
                    break;
                case 267:
                    name = "Innovatron Radio Protocol";
                    break;
            }
            return name;
        }
        /// <summary>
        /// Translates the reader's tag-type byte into a 0x100-based tag id. Example: 0x10 gives
        /// 0x105, named "Inside Secure PicoTag". Unmapped types return 0, which getTagNameFromTagId
        /// shows as "Unknown Tag Type".
        /// </summary>
        public static int getTagIdFromTagType(int tagType)
        {
            int id;
            switch (tagType)
            {
                case 0x01:
                    id = 0x100;
                    break;
                case 0x02:
                    id = 0x101;
                    break;
                case 0x03:
                    id = 0x102;
                    break;
                case 0x04:
                    id = 0x103;
                    break;
                case 0x08:
                    id = 0x104;
                    break;
                case 0x10:
                    id = 0x105;
                    break;
                case 0x11:
                    id = 0x106;
                    break;
                case 0x18:
                    id = 0x107;
                    break;

            case 0x20:
                    id = 0x108;
                    break;
                case 0x40:
                    id = 0x109;
                    break;
                case 0x4F:
                    id = 0x10A;
                    break;
                case 0x80:
                    id = 0x10B;
                    break;
                default:
                    id = 0;
                    break;
            }
            return id;
        }

    }
}
