using System;
using System.Collections.Generic;
using System.Linq;
using Serilog;

namespace BleLib
{
    /// <summary>
    /// Keeps state across calls: packets of one scan event accumulate in a TLVParser until it
    /// reports completion. Calls for different events must not interleave on one instance.
    /// </summary>
    public class S550BLEProtocol
    {
        // the first 5 bytes are used for the Header of the Reader Event and the Event.
        private const int INT_HEADER_AND_EVENT_LEN = 5;  // for reader event
        private const int MSG_TYPE = 4;                   // msg_type of the packets
        private const byte DATA_EVENT = 0xB0;             // For TagData Event
        public const string DATA_INFO = "C1";              // For TagInfo Tag
        public const string DATA_VALUE = "C3";             // For TagData Tag

        private const int DATA_TYPE_INDEX = 0x02;         // for barcode type
        public const byte TRIGGER_START_COMMAND = 0xb2;            // for trigger
        public const byte TRIGGER_STOP_COMMAND = 0xb0;             // for trigger
        public const byte TRIGGER_CONTINUOUS_SCAN_COMMAND = 0xb3;  // for continous mode
        public const byte TRIGGER_PARAMETER_COMMAND_INDEX = 4;

        // couple of useful resources to manipulate from the app
        public static readonly byte[] SET_TRIGGER_COMMAND = { 0x00, 0x58, 0x00, 0x00, 0x00 }; // Set trigger command
        public static readonly byte[] SET_DISCONNECT_COMMAND = { 0x00, 0x58, 0x00, 0x00, 0xAE }; // Set disconnect command
        public static readonly byte[] GET_POWER_OFF_TIMEOUTS = { 0x00, 0x58, 0x00, 0x02, 0x81, 0x02, 0xC5 }; // SOC-320 Only
        public static readonly byte[] SET_POWER_OFF_TIMEOUTS = { 0x00, 0x58, 0x00, 0x05, 0x82, 0x02, 0xC5, 0x00 }; // SOC-320 Only
        public static readonly byte[] GET_S320_POWER_OFF_TIMEOUTS = { 0x00, 0x58, 0x00, 0x04, 0x81, 0x02, 0xC5 }; // SOC-320 Only
        public static readonly byte[] SET_S320_POWER_OFF_TIMEOUTS = { 0x00, 0x58, 0x00, 0x07, 0x82, 0x02, 0xC5, 0x00 }; // SOC-320 Only

        private TLVParser parser = new TLVParser();
        private bool firstPacket = true;

        /// <summary>
        /// Returns -402 for empty input, -405 when a first packet is not a TagData event, and -406
        /// when parsing finished without both C1 and C3. A -403 from the parser means complete, and
        /// on that path -403 is returned. Other parser values are returned unchanged while more
        /// data is awaited. scanDataOut is non-null only when both entries were found.
        /// </summary>
        public long AddDecodedData(byte[] data, out ScanDataDto scanDataOut, bool isScannerFunction = false)
            // isScannerFunction default = false
        {
            Log.Debug("S550BLEProtocol - AddDecodedData");
            scanDataOut = null;
            long result = BleResult.DataParseComplete;
            if (data.Length == 0)
                return BleResult.DataZeroLength;


            byte[] PacketData = data;
            if (firstPacket)
            {
                // Only the first packet carries the 5-byte header and event byte; later packets go
                // straight to the parser. A rejected first packet leaves firstPacket true, so the
                // next packet is checked again.
                if (PacketData[MSG_TYPE] != DATA_EVENT)
                    return BleResult.DataNotTagEvent;
                else
                {
                    data = BleUtil.CopyOfRange(PacketData, INT_HEADER_AND_EVENT_LEN, PacketData.Length);
                    firstPacket = false;
                    Log.Debug("S550BLEProtocol - AddDecodedData; first packet");
                }

            }

            try
            {
                result = parser.IsParseDataCompleteForTLVFormat(data);
            }
            catch (Exception e)
            {
                Log.Error("S550BLEProtocol - AddDecodedData; parser exception: " + e.Message);
                result = BleResult.DataParseException;
            }

            if (result != BleResult.DataParseComplete)
                return result;


            Log.Debug("S550BLEProtocol - AddDecodedData; data parse complete\n");
            // clear flags of first packet
            firstPacket = true;
            // get result from TLV parser result
            Dictionary<string, byte[]> parseList = parser.getResult();

            // clear the parser, when complete or error in case parser is in an inconsistent state
            parser = new TLVParser();
            // extract data payload
            byte[] data_info = BleUtil.GetValueOrEmptyBuffer(parseList, DATA_INFO);
            byte[] data_value = BleUtil.GetValueOrEmptyBuffer(parseList, DATA_VALUE);

            if (data_info.Length != 0 && data_value.Length != 0)
            {
                // this value is equal to the barcode type that's defined in S300 spec and also in SBT Spec
                int dataType = data_info[DATA_TYPE_INDEX];



                // this value is based on the Tag Type for the S320
                // this is not the same value as the barcode Id and needs to be transformed
                // to a barcode Id comparable value
                int dataId = isScannerFunction ? dataType : S550.getTagIdFromTagType(dataType);

                // create output data
                scanDataOut = new ScanDataDto();
                scanDataOut.DataType = dataType;
                scanDataOut.DataId = dataId;
                scanDataOut.DataName = isScannerFunction ? S550.getBarcodeNameFromBarcodeId(dataId) : S550.getTagNameFromTagId(dataId);
                scanDataOut.DataPayload = data_value;
            }
            else
            {
                result = BleResult.DataNoPayload;
            }

            // clear table
            parseList.Clear();

            return result;
        }
    }
}
