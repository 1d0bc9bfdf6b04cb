// Replacement for the SocketMobile.Capture client library: only the members BleLib calls. Requests are
// JSON-RPC posted to the capture service at CAPTURE_SERVICE_URL (default http://localhost:18481), what
// the service pushes arrives on the reverse client's web socket (same URL, ?handle=<client handle>),
// and properties travel as {"id","type","value"}. Constant values other than those BleLib fixes are
// chosen here, distinct within each group.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SocketMobile.Capture
{
    public static class SktErrors
    {
        public static bool SKTSUCCESS(long result) => result >= 0;
    }

    public interface ICaptureDataSource
    {
        int ID { get; set; }
        int Status { get; set; }
    }

    public interface ICaptureProperty
    {
        int ID { get; set; }
        int Type { get; set; }
        byte Byte { get; set; }
        int Ulong { get; set; }
        byte[] Array { get; set; }
        string String { get; set; }
        ICaptureDataSource DataSource { get; set; }
    }

    public interface ICaptureDevice
    {
        Task<long> OpenAsync(string json, CancellationToken cancellationToken = default);
        Task<long> CloseAsync(CancellationToken cancellationToken = default);
    }

    public static class SktClassFactory
    {
        public static ICaptureProperty createCaptureProperty() => new CaptureProperty();

        private class CaptureProperty : ICaptureProperty
        {
            public int ID { get; set; }
            public int Type { get; set; }
            public byte Byte { get; set; }
            public int Ulong { get; set; }
            public byte[] Array { get; set; }
            public string String { get; set; }
            // Never null, so a get request without a data source value still has one to fill in.
            public ICaptureDataSource DataSource { get; set; } = new CaptureDataSource();
        }

        internal class CaptureDataSource : ICaptureDataSource
        {
            public int ID { get; set; }
            public int Status { get; set; }
        }
    }

    public class RequestResult
    {
        public long Result { get; set; }
        public JObject JsonResult { get; set; } = new JObject();
    }

    /// <summary>
    /// Writes a byte array as a JSON array of numbers; reads that form (or base64 text) back.
    /// </summary>
    public class ByteArrayConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(byte[]);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            new JArray(((byte[])value).Select(b => (int)b)).WriteTo(writer);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            return JToken.Load(reader).ToObject<byte[]>();
        }
    }

    public static class CaptureDeviceProperty
    {
        public static class TYPE
        {
            public const int NONE = 0, BYTE = 2, ULONG = 3, ARRAY = 4, STRING = 5, DATA_SOURCE = 6;
        }

        // Chosen as (TYPE << 16) | n, the form FriendlyName has; DeviceTypeAndSubType is fixed by BleLib.
        public static class ID
        {
            public const int DeviceTypeAndSubType = 65538, FactoryReset = 0x00100;
            public const int Trigger = 0x20100, DisconnectDevice = 0x20101;
            public const int BatteryLevel = 0x30100, DataConfirmation = 0x30101;
            public const int BluetoothAddress = 0x40100, DeviceSpecificCommand = 0x40101, PowerOffDeviceTimers = 0x40102, ThemeSelection = 0x40103;
            public const int FriendlyName = 0x50100, FirmwareVersion = 0x50101, UniqueDeviceIdentifier = 0x50102;
            public const int DataSource = 0x60100;
        }

        public static class Trigger
        {
            public const byte OneShotTrigger = 1, DisableTrigger = 2, ToggleSymbologyStateTrigger = 3, ResetSymbologyStateTrigger = 4;
        }

        public static class DataConfirmationLED
        {
            public const byte LEDOn = 1, LEDOff = 2;
        }

        public static class DataConfirmationBeep
        {
            public const byte BeepOn = 1, BeepOff = 2;
        }
    }

    public static class CaptureDeviceType
    {
        public static class MinorType
        {
            public const int UnifiedBLESanpShot = 0x01050101, UnifiedBLENFCRingSymbologyAndTag = 0x01050102;
        }
    }

    /// <summary>
    /// Data source ids of the NFC tag kinds. Innovatron equals the raw Innovatron tag type (0x80)
    /// that EchoBleProtocol compares it with; the others follow it.
    /// </summary>
    public static class CaptureDevice
    {
        public const int ms_H_MINOR_DEVICE_TYPE_UNIFIED_BLE_SYMBOLOGY_AND_TAG_INNOVATRON = 0x80,
            ms_H_MINOR_DEVICE_TYPE_UNIFIED_BLE_SYMBOLOGY_AND_TAG_ISO_TYPE_A0 = 0x81,
            ms_H_MINOR_DEVICE_TYPE_UNIFIED_BLE_SYMBOLOGY_AND_TAG_ISO_TYPE_B0 = 0x82,
            ms_H_MINOR_DEVICE_TYPE_UNIFIED_BLE_SYMBOLOGY_AND_TAG_FELICA = 0x83,
            ms_H_MINOR_DEVICE_TYPE_UNIFIED_BLE_SYMBOLOGY_AND_TAG_ISO_15693 = 0x84,
            ms_H_MINOR_DEVICE_TYPE_UNIFIED_BLE_SYMBOLOGY_AND_TAG_ICODE_SLI = 0x85,
            ms_H_MINOR_DEVICE_TYPE_UNIFIED_BLE_SYMBOLOGY_AND_TAG_INSIDE_SECURE_PICOTAG_TYPE2A = 0x86,
            ms_H_MINOR_DEVICE_TYPE_UNIFIED_BLE_SYMBOLOGY_AND_TAG_INNOVISION_TOPAZ = 0x87,
            ms_H_MINOR_DEVICE_TYPE_UNIFIED_BLE_SYMBOLOGY_AND_TAG_THINFILM_BARCODE = 0x88,
            ms_H_MINOR_DEVICE_TYPE_UNIFIED_BLE_SYMBOLOGY_AND_TAG_STMICRO_SHORT_RANGE = 0x89,
            ms_H_MINOR_DEVICE_TYPE_UNIFIED_BLE_SYMBOLOGY_AND_TAG_ASK = 0x8A,
            ms_H_MINOR_DEVICE_TYPE_UNIFIED_BLE_SYMBOLOGY_AND_TAG_NFCFORUM0 = 0x8B;
    }

    /// <summary>
    /// The client side of the capture service: JSON-RPC requests over HTTP and one web socket for
    /// what the service pushes to this reverse client.
    /// </summary>
    public class CaptureCore : ICaptureDevice, IDisposable
    {
        // Returned when the service cannot be reached or its reply is not JSON.
        private const long CommunicationError = -32;

        private readonly Uri _serviceUrl = new Uri(Environment.GetEnvironmentVariable("CAPTURE_SERVICE_URL") ?? "http://localhost:18481");
        private readonly HttpClient _http = new HttpClient(new HttpClientHandler { UseProxy = false });
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();

        protected long clientHandle;
        protected int jsonId = 1;
        protected ClientWebSocket clientWebSocket;

        public virtual async Task<long> OpenAsync(string json, CancellationToken cancellationToken = default)
        {
            return (await RequestAsync(false, json, cancellationToken).ConfigureAwait(false)).Result;
        }

        /// <summary>
        /// Closes this reverse client at the service and drops its web socket.
        /// </summary>
        public virtual async Task<long> CloseAsync(CancellationToken cancellationToken = default)
        {
            var request = new JObject { ["jsonrpc"] = "2.0", ["method"] = "troyclose", ["params"] = new JObject { ["handle"] = clientHandle }, ["id"] = jsonId };
            RequestResult result = await RequestAsync(false, request.ToString(Formatting.None), cancellationToken).ConfigureAwait(false);
            clientWebSocket?.Abort();
            return result.Result;
        }

        /// <summary>
        /// Posts the JSON to the service and waits for its reply (waitForResponse is not needed for
        /// that). Result is the reply's error code, else 0. Every request takes a new jsonId.
        /// </summary>
        protected async Task<RequestResult> RequestAsync(bool waitForResponse, string json, CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref jsonId);
            var result = new RequestResult();
            try
            {
                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (HttpResponseMessage reply = await _http.PostAsync(_serviceUrl, content, cancellationToken).ConfigureAwait(false))
                {
                    result.JsonResult = JObject.Parse(await reply.Content.ReadAsStringAsync().ConfigureAwait(false));
                }
                result.Result = (long?)result.JsonResult["error"]?["code"] ?? 0;
            }
            catch (Exception)
            {
                result.Result = CommunicationError;
            }
            return result;
        }

        /// <summary>
        /// clientWebSocket is set before anything is awaited. Each text message the service sends
        /// is handed to ProcessWebsocketMessage.
        /// </summary>
        protected async Task<long> CreateWebSocket(long handle)
        {
            var socket = new ClientWebSocket();
            socket.Options.Proxy = null;
            clientWebSocket = socket;
            var uri = new UriBuilder(_serviceUrl) { Scheme = _serviceUrl.Scheme == "https" ? "wss" : "ws", Query = "handle=" + handle }.Uri;
            try
            {
                await socket.ConnectAsync(uri, _cancel.Token).ConfigureAwait(false);
            }
            catch (Exception)
            {
                return CommunicationError;
            }
            _ = ReceiveAsync(socket);
            return 0;
        }

        /// <summary>
        /// Runs until the socket closes or breaks, which leaves it Closed or Aborted.
        /// </summary>
        private async Task ReceiveAsync(ClientWebSocket socket)
        {
            var buffer = new byte[8192];
            var message = new MemoryStream();
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult received = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), _cancel.Token).ConfigureAwait(false);
                    if (received.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).ConfigureAwait(false);
                        break;
                    }
                    message.Write(buffer, 0, received.Count);
                    if (received.EndOfMessage)
                    {
                        string json = Encoding.UTF8.GetString(message.ToArray());
                        message.SetLength(0);
                        try
                        {
                            ProcessWebsocketMessage(json);
                        }
                        catch (Exception)
                        {
                            // A message the handler cannot take must not stop the socket.
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The socket is now Aborted.
            }
        }

        /// <summary>
        /// Messages the derived class does not handle itself are dropped.
        /// </summary>
        protected virtual void ProcessWebsocketMessage(string json)
        {
        }

        /// <summary>
        /// {"id":..,"type":..,"value":..}; a NONE property has no value. Arrays are arrays of numbers
        /// and a data source is {"id":..,"status":..}.
        /// </summary>
        protected string SerializeProperty(ICaptureProperty property)
        {
            var json = new JObject { ["id"] = property.ID, ["type"] = property.Type };
            switch (property.Type)
            {
                case CaptureDeviceProperty.TYPE.BYTE: json["value"] = property.Byte; break;
                case CaptureDeviceProperty.TYPE.ULONG: json["value"] = property.Ulong; break;
                case CaptureDeviceProperty.TYPE.STRING: json["value"] = property.String; break;
                case CaptureDeviceProperty.TYPE.ARRAY: json["value"] = new JArray((property.Array ?? new byte[0]).Select(b => (int)b)); break;
                case CaptureDeviceProperty.TYPE.DATA_SOURCE:
                    json["value"] = new JObject { ["id"] = property.DataSource?.ID ?? 0, ["status"] = property.DataSource?.Status ?? 0 };
                    break;
            }
            return json.ToString(Formatting.None);
        }

        /// <summary>
        /// Reads result.property of a message into prop. Ids, types and numbers may also be given as
        /// text. A property without a value keeps the defaults; a missing or malformed one gives -18.
        /// </summary>
        protected long RetrieveCaptureProperty(ref ICaptureProperty prop, JObject json)
        {
            try
            {
                JToken property = json["result"]["property"];
                prop.ID = (int)property["id"];
                prop.Type = (int)property["type"];
                JToken value = property["value"];
                if (value == null)
                {
                    return 0;
                }
                switch (prop.Type)
                {
                    case CaptureDeviceProperty.TYPE.BYTE: prop.Byte = (byte)value; break;
                    case CaptureDeviceProperty.TYPE.ULONG: prop.Ulong = (int)value; break;
                    case CaptureDeviceProperty.TYPE.STRING: prop.String = (string)value; break;
                    case CaptureDeviceProperty.TYPE.ARRAY: prop.Array = value.ToObject<byte[]>(); break;
                    case CaptureDeviceProperty.TYPE.DATA_SOURCE:
                        prop.DataSource = new SktClassFactory.CaptureDataSource { ID = (int)value["id"], Status = (int)value["status"] };
                        break;
                }
                return 0;
            }
            catch (Exception)
            {
                return -18;
            }
        }

        public void Dispose()
        {
            _cancel.Cancel();
            clientWebSocket?.Abort();
            clientWebSocket?.Dispose();
            _http.Dispose();
        }
    }
}
