/*
 * Holds one payload as raw bytes with a type label. The public setter also builds Readings with
 * TableCommand.CreateReadings; the internal setter stores only the bytes and a free-form label and
 * leaves Readings as it was.
 */
using BleLib.MidLevelAPIs;

using Serilog;

using Windows.Media.Ocr;

namespace BleLib
{
    public class BleData
    {
        byte[] _payload = null;
        string _payloadType = null;

        public void SetPayload(byte[] payload, TYPE type = TYPE.Raw)
        {
            _payload = payload;
            // The enum is cast to uint, so the reading kind depends on TYPE's numeric values, not
            // on its names.
            Readings = TableCommand.CreateReadings((uint)type, _payload);
            _payloadType = type.ToString();
        }

        internal void SetPayload(byte[] payload, string payloadType)
        {
            // Used to remove decoding from table command.
            _payload = payload;
            _payloadType = payloadType;
        }

        public byte[] GetPayloadData()
        {
            return _payload;
        }

        public string GetPayloadType()
        {
            return _payloadType;        
        }

        public ScanPayloadContent Readings { get; internal set; }
    }
}
