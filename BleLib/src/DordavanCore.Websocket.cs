/*
 * Defines the shapes exchanged with the Dordavan peer as JSON-RPC 2.0 messages, serialized by
 * Newtonsoft.Json from public fields and properties under their member names. Each request class
 * derives from DordavanMessage, sets its method name in its constructor and carries its payload in
 * a member named params; DordavanCore stamps the id and sends the serialized text. Events pair a
 * numeric id and type with a typed value held in a subclass. DordavanJson adds logging of
 * serialized objects, a key rename on parsed JObjects that DordavanCore applies to inbound
 * property requests, and small test entry points.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

using SocketMobile.Capture;

using System.Net.NetworkInformation;
using System.Net.WebSockets;


namespace BleLib
{
    public class DordavanData
    {
        public int id { get; set; }

        [JsonConverter(typeof(ByteArrayConverter))]
        public byte[] data { set; get; }

        [JsonConverter(typeof(ByteArrayConverter))]
        public byte[] tagIdData { set; get; }

        public string name { set; get; }
        /// <summary>
        /// Both arrays are copied, so later changes to the caller's buffers don't alter this
        /// instance. data must not be null because its Length is read unconditionally; a null
        /// tagIdData leaves that property null.
        /// </summary>
        public DordavanData(int id, string name, byte[] data, byte[] tagIdData)
        {
            this.id = id;
            this.name = name;

            int size = data.Length;
            this.data = new byte[size];
            Array.Copy(data, this.data, size);

            if (tagIdData != null) {
                size = tagIdData.Length;
                this.tagIdData = new byte[size];
                Array.Copy(tagIdData, this.tagIdData, size);
            }
        }

    }

    /// <summary>
    /// Subclasses add a typed value field. id and type are plain ints, so nothing checks them
    /// against the enums below.
    /// </summary>
    public class DordavanEvent
    {
        public int id;
        public int type;
    }

    public enum DordavanEventId
    {
        DORDAVAN_EVENT_ID_DEVICE_DISCOVERED = 1,
        DORDAVAN_EVENT_ID_DEVICE_DISCOVERY_COMPLETE = 2,
        DORDAVAN_EVENT_ID_DECODED_DATA = 3,
        DORDAVAN_EVENT_ID_BATTERY_LEVEL = 4
    }

    public enum DordavanEventType
    {
        DORDAVAN_EVENT_TYPE_NONE = 0,
        DORDAVAN_EVENT_TYPE_ULONG = 1,
        DORDAVAN_EVENT_TYPE_DATA = 2,
        DORDAVAN_EVENT_TYPE_OBJECT = 3
    }

    public enum DordavanPropertyType
    {
        DORDAVAN_PROPERTY_TYPE_NONE = 0
    }

    public class DordavanDataEvent : DordavanEvent
    {
        public DordavanData value;
    }
    public class DordavanBatteryLevelEvent : DordavanEvent
    {
        public ulong value;
    }
    public class DordavanDeviceDiscoveredEvent : DordavanEvent
    {
        public string value;
    }
    public class DordavanHandleEventParams
    {
        public int handle { get; set; }
        public DordavanEvent @event { set; get; }
    }

    public class DordavanDevice
    {
        public long handle;
        public string guid;
        public string name;
        public int type;
        public DordavanDevice(long deviceHandle, string deviceGuid, string deviceName, int deviceType)
        {
            handle = deviceHandle;
            guid = deviceGuid;
            name = deviceName;
            type = deviceType;
        }
    }

    public class DordavanParams
    {
    }

    public class DordavanHandleParams : DordavanParams
    {
        public long handle;

        public DordavanHandleParams(long handle)
        {
            this.handle = handle;
        }
    }

    public class DordavanAppParams : DordavanParams
    {
        public string appId;
        public string developerId;
        public string appKey;
        /// <summary>
        /// The constructor doesn't set scope or captureHandle, so they are serialized with these
        /// defaults.
        /// </summary>
        public string scope = "global";
        public int captureHandle = 0;

        public DordavanAppParams(
            string appId,
            string devId,
            string key
        )
        {
            this.appId = appId;
            developerId = devId;
            appKey = key;
        }

    }

    public class DordavanJsonBase
    {
        public void ShowJson()
        {
            DordavanJson.ShowSerializedJson(this);
        }
    }

    public class DordavanError
    {
        public long code = 0;
        public string message = "";
    }

    /// <summary>
    /// An error message has jsonrpc, id and error keys and no method key, unlike the
    /// DordavanMessage subclasses.
    /// </summary>
    public class DordavanErrorRequest : DordavanJsonBase
    {
        public DordavanError error;
        public string jsonrpc = "2.0";
        public int id = 0;
        public DordavanErrorRequest(DordavanError errorMessage, int requestId = 0)
        {
            id = requestId;
            error = errorMessage;
        }
    }

    /// <summary>
    /// The field names are the JSON-RPC keys. DordavanCore's send methods replace id with GetJsonId()
    /// before serializing.
    /// </summary>
    public class DordavanMessage : DordavanJsonBase
    {
        public string method;
        public string jsonrpc = "2.0";
        public int id = 0;
    }

    
    public class DordavanPropertyResponse
    {
        public long handle;

        public ICaptureProperty property;
    }

    public class DordavanOpenReverseClientRequest : DordavanMessage
    {
        public DordavanAppParams @params;

        /// <summary>
        /// devId is stored as developerId, so the JSON key inside params differs from the argument
        /// name.
        /// </summary>
        public DordavanOpenReverseClientRequest(string appId, string devId, string key)
        {
            method = "troyopenreverseclient";
            @params = new DordavanAppParams(appId, devId, key);
        }
    }

    public class DordavanCloseRequest : DordavanMessage
    {
        public DordavanHandleParams @params;

        public DordavanCloseRequest(long handle)
        {
            method = "troyclose";
            @params = new DordavanHandleParams(handle);
        }
    }

    public class DordavanOpenDeviceRequest : DordavanMessage
    {
        public DordavanDevice @params;

        public DordavanOpenDeviceRequest(DordavanDevice deviceParams)
        {
            method = "troyopendevice";
            @params = deviceParams;
        }
    }

    public class DordavanNotifyDevice
    {
        public long handle;
        public string appId;
        public string guid;
        /// <summary>
        /// Result is a public field, so it is also serialized into params of the opened and closed
        /// messages. DordavanCore uses it for the parse code: 0 on success and -38 when a required
        /// key is missing.
        /// </summary>
        public long Result = 0;
        public DordavanNotifyDevice() { }
        public DordavanNotifyDevice(long deviceHandle, string appId, string guid)
        {
            this.handle = deviceHandle;
            this.appId = appId;
            this.guid = guid;
        }
    };

    public class DordavanNotifyDeviceOpened : DordavanMessage
    {
        public DordavanNotifyDevice @params;

        public DordavanNotifyDeviceOpened(DordavanNotifyDevice deviceParams)
        {
            method = "troydeviceopened";
            @params = deviceParams;
        }
    }

    public class DordavanNotifyDeviceClosed : DordavanMessage
    {
        public DordavanNotifyDevice @params;

        public DordavanNotifyDeviceClosed(DordavanNotifyDevice deviceParams)
        {
            method = "troydeviceclosed";
            @params = deviceParams;
        }
    }

    /// <summary>
    /// Unlike the other requests, no constructor sets method here, so callers must assign method
    /// and params before sending.
    /// </summary>
    public class DordavanNotifyEvent : DordavanMessage
    {
        public DordavanHandleEventParams @params;
    }

    // ----------- Static method, framework, json ------------
    public static class DordavanJson
    {
        /// <summary>
        /// Logs the type name and an indented serialization of any object, including a parsed
        /// JObject.
        /// </summary>
        public static void ShowSerializedJson(object request)
        {
            string typeName = request.GetType().Name;
            Log.Debug($"DordavanJson - {nameof(ShowSerializedJson)}; ---- JSON for: " + typeName + " ----");
            string serializedJson = JsonConvert.SerializeObject(request, Formatting.Indented);
            Log.Debug("\nDordavanJson - ShowSerializedJson; serialized data: " + serializedJson);
        }

        // ----------- Test surface ------------

        // Change Json key
        // Replace "params" by "result"
        // Returns: 0 if successful
        public static long ChangeKey(JObject node, string existingKey, string newKey)
        {
            // -52 is returned when existingKey is absent, when its value isn't a JSON object, or
            // when the removal reports failure.
            long result = -52;

            if (node.ContainsKey(existingKey))
            {
                try
                {
                    JToken token = node[existingKey];
                    // The cast throws InvalidCastException for a non-object value such as an array
                    // or a number; the catch turns that into -52, and the node is left unchanged.
                    JObject copy = (JObject)token.DeepClone();
                    // The clone is added before the old key is removed, and any existing newKey
                    // value is overwritten. Example: {"params":{"a":1},"id":3} becomes
                    // {"id":3,"result":{"a":1}}, with the new key placed last.
                    node[newKey] = copy;
                    bool deleted = node.Remove(existingKey);
                    if (deleted)
                    {
                        result = 0;
                    }
                }
                catch (Exception e)
                {
                    Log.Error("DordavanJson - ChangeKey; exception: " + e.Message);
                }
            }

            return result;
        }

        public static void TestChangeKey(string startJson)
        {
            // JObject.Parse throws on malformed input or a non-object root, and nothing here
            // catches the exception.
            JObject job = JObject.Parse(startJson);

            ShowSerializedJson(job);

            // Replace "params" by "result"
            long result = ChangeKey(job, "params", "result");

            if (result == 0)
            {
                string json2 = JsonConvert.SerializeObject(job, Formatting.Indented);
                Log.Debug(json2);

            }
            else
            {
                Log.Error($"DordavanJson - TestChangeKey; error: {result}");
            }
        }

        /// <summary>
        /// A new DordavanCore is created only to run the property parsing. No socket is involved.
        /// </summary>
        public static long TestCreateProperty(string json)
        {
            DordavanCore core = new DordavanCore();

            return core.TestCreateProperty(json);
            
        }
    }
}
