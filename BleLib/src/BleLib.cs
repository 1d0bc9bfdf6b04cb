namespace BleLib
{
    using Akavache;
    using Newtonsoft.Json;
    using Serilog;
    using SocketMobile.Capture;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.WebSockets;
    using System.Reactive;
    using System.Reactive.Linq;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Threading.Tasks;
    using Windows.Devices.Bluetooth;
    using Windows.Devices.Bluetooth.Advertisement;
    using Windows.Devices.Bluetooth.GenericAttributeProfile;

    /// <summary>
    /// Collects tag-length-value items from scanner packets into a dictionary keyed by the tag in
    /// hex. It keeps one partial value between calls so data split across packets is joined. The
    /// dictionary is never cleared here, so values from earlier calls remain.
    /// </summary>
    public class TLVParser
    {
        private static int TLV_MIN_SIZE = 3;
        private string mIncompleteTag;
        private int mTotalTagDataSize = 0;

        private Dictionary<string, byte[]> mDictionary = new Dictionary<string, byte[]>();

        public TLVParser()
        {
        }

        /// <summary>
        /// Reports whether all tag-length-value items seen so far are complete. -403 means
        /// complete, -401 means a value is still partial, -402 means a bad length, -404 means an
        /// I/O error, and -406 means the pending tag has no stored entry.
        /// </summary>
        public long IsParseDataCompleteForTLVFormat(byte[] tlvData)
        {
            // An empty buffer, or one too short to enter the loop, leaves the result at -403, the
            // same as complete.
            long result = BleResult.DataParseComplete;

            int index = 0;
            byte[] data = tlvData;
            int dataLen = data.Length;

            // incomplete data from last run
            if (mIncompleteTag != null)
            {
                try
                {
                    result = BleResult.DataParseIncomplete;

                    byte[] previousData = BleUtil.GetValueOrEmptyBuffer(mDictionary, mIncompleteTag);
                    // A pending tag stored with no bytes yet is continued; one missing from the
                    // dictionary is reported as -406, and mIncompleteTag stays set.
                    if (mDictionary.ContainsKey(mIncompleteTag))
                    {
                        MemoryStream bos = new MemoryStream();
                        bos.Write(previousData, 0, previousData.Length);
                        bos.Write(tlvData, 0, tlvData.Length);

                        byte[] value = bos.ToArray();

                        if (mDictionary.ContainsKey(mIncompleteTag))
                            mDictionary.Remove(mIncompleteTag);
                        mDictionary.Add(mIncompleteTag, value);

                        Log.Debug($"TLVParser - IsParseDataCompleteForTLVFormat; incomplete data, adding tag: {mIncompleteTag} length: {value.Length} totalLength: {mTotalTagDataSize}");

                        // Once the joined bytes reach the declared size, the pending tag is
                        // cleared so the next call parses tags again. Any bytes past the declared
                        // size are parsed as the next items.
                        if ((value.Length) >= mTotalTagDataSize)
                        {
                            // Let build know the data has all arrived.
                            result = BleResult.DataParseComplete;
                            byte[] rest = BleUtil.CopyOfRange(value, mTotalTagDataSize, value.Length);
                            mDictionary[mIncompleteTag] = BleUtil.CopyOfRange(value, 0, mTotalTagDataSize);

                            // Get new tag in case messages are bundled or spanned multiple messages.
                            mIncompleteTag = null;
                            result = IsParseDataCompleteForTLVFormat(rest);
                        }
                    }
                    else
                    {
                        result = -406L;
                        Log.Debug("TLVParser - IsParseDataCompleteForTLVFormat; dictionary has no data for tag: {mIncompleteTag}");
                    }
                }
                catch (IOException e)
                {
                    Log.Error($"TLVParser - IsParseDataCompleteForTLVFormat; ERROR: exception " + e.Message);
                    result = BleResult.DataParseException;
                }
            }
            else
            {
                // Each pass needs at least TLV_MIN_SIZE bytes left, so a trailing tag with one or
                // two bytes is never read. With 10 bytes the loop runs only while index is 7 or
                // less.
                while ((index + TLV_MIN_SIZE) <= dataLen)
                {
                    int tag = (data[index++] & 0xff);
                    int length = (data[index++] & 0xff);

                    // error because there is no parameter for the key
                    if (length == 0)
                    {
                        Log.Error($"TLVParser - IsParseDataCompleteForTLVFormat; ERROR: zero data length");
                        result = BleResult.DataZeroLength;
                        break;
                    }
                    else
                    {
                        // Bit 0x80 marks a long-form length, and its low four bits give how many
                        // length bytes follow. For example 0x82 0x01 0x2C gives two bytes and a
                        // length of 300.
                        if ((length & 0x80) == 0x80)
                        {
                            int byteCount = length & 0xF;
                            // More than sizeof(int) bytes would push bits out of an int. The count
                            // must also fit in the bytes left, or the reads below would run past
                            // the buffer.
                            if (byteCount > sizeof(int) || byteCount > (dataLen - index))
                            {
                                Log.Error($"TLVParser - IsParseDataCompleteForTLVFormat; ERROR: invalid length byte count: {byteCount}");
                                result = -402L;
                                break;
                            }
                            length = 0;
                            while (byteCount > 0)
                            {
                                --byteCount;
                                length <<= 8;
                                length |= (data[index++] & 0xff);
                            }
                            // Four length bytes with the top bit set shift into the sign bit of an
                            // int, so the length comes out negative and is rejected here.
                            if (length < 0)
                            {
                                Log.Error($"TLVParser - IsParseDataCompleteForTLVFormat; ERROR: invalid data length: {length}");
                                result = -402L;
                                break;
                            }
                            Log.Debug($"TLVParser - IsParseDataCompleteForTLVFormat; Length MSB set, data length: {length}");
                        }

                        // The full declared length is kept before it is cut down below. The next
                        // call needs it to know when the split value is complete.
                        mTotalTagDataSize = length;
                        // A value that runs past the end of this buffer is copied only up to the
                        // end. Its tag is kept in mIncompleteTag, so the next call appends to it
                        // rather than parsing new tags.
                        if (length > (dataLen - index))
                        {
                            // There is more data than is held in the buffer. Get the remaining data 
                            //and reset to get the remaning below.
                            result = BleResult.DataParseIncomplete;
                            // The cut length makes index equal dataLen, so the while test fails
                            // and this partial value is the last one read from this buffer.
                            length = dataLen - index;
                            // The key is the tag as two upper-case hex digits, the same form used
                            // for the dictionary key below. The continuation path looks the value
                            // up under this string.
                            mIncompleteTag = $"{tag:X2}";
                            Log.Debug($"TLVParser - IsParseDataCompleteForTLVFormat; There is more data: incompleteTag: {mIncompleteTag} length {length}");
                        }

                        int start = index;
                        index = index + length;

                        Log.Verbose($"TLVParser - IsParseDataCompleteForTLVFormat; start: {start} index: {index}");
                        byte[] value = BleUtil.CopyOfRange(data, start, index);
                        String key = $"{tag:X2}";  // upper case hex string

                        Log.Debug($"TLVParser - IsParseDataCompleteForTLVFormat; Adding data: key: {key}, length: {value.Length}, value: {BleUtil.ByteToHexString(value)}");
                        // The indexer replaces any earlier value under the same tag, so when a tag
                        // repeats in one buffer only its last value is kept.
                        mDictionary[key] = value;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the live dictionary rather than a copy, so later parse calls change what the
        /// caller holds.
        /// </summary>
        public Dictionary<string, byte[]> getResult()
        {
            return mDictionary;
        }
    }

    /// <summary>
    /// DordavanClient provides the Dordavan entry points for device notification and request response sent to Dordavan service in the core
    /// The core is derived from the SocketMobile Dordavan implementation with modifications for BLE devices.
    /// </summary>
    public class DordavanClient
    {
        public static readonly string DEVICE_DISCOVERED_KEY_NAME = "name";
        public static readonly string DEVICE_DISCOVERED_KEY_IDENTIFIER_UUID = "identifierUUID";
        public static readonly string DEVICE_DISCOVERED_KEY_SERVICE_UUID = "serviceUUID";

        private EventHandler<DordavanPropertyRequest> mGetPropertyRequest;
        private EventHandler<DordavanPropertyRequest> mSetPropertyRequest;
        private EventHandler<DordavanNotifyDevice> mDeviceOpened;
        private EventHandler<DordavanNotifyDevice> mDeviceClosed;
        private EventHandler<EventArgs> mWebSocketConnectionLost;

        public DordavanCore _core;

        /// <summary>
        /// Initializes a new instance of the <see cref="DordavanClient"/> class
        /// </summary>
        public DordavanClient()
        {
            Log.Debug("DordavanClient; new instance");
        }

        /// <summary>
        /// Gets or sets the OnGetPropertyRequest event handler
        /// </summary>
        public event EventHandler<DordavanPropertyRequest> GetPropertyRequest
        {
            add { this.mGetPropertyRequest += value; }
            remove { this.mGetPropertyRequest -= value; }
        }

        /// <summary>
        /// Gets or sets the OnSetPropertyRequest event handler
        /// </summary>
        public event EventHandler<DordavanPropertyRequest> SetPropertyRequest
        {
            add { this.mSetPropertyRequest += value; }
            remove { this.mSetPropertyRequest -= value; }
        }

        /// <summary>
        /// Gets or sets the OnDeviceOpenned event handler
        /// </summary>
        public event EventHandler<DordavanNotifyDevice> DeviceOpened
        {
            add { this.mDeviceOpened += value; }
            remove { this.mDeviceOpened -= value; }
        }

        /// <summary>
        /// Gets or sets the OnDeviceClosed event handler
        /// </summary>
        public event EventHandler<DordavanNotifyDevice> DeviceClosed
        {
            add { this.mDeviceClosed += value; }
            remove { this.mDeviceClosed -= value; }
        }

        /// <summary>
        /// Gets or sets the OnWebSocketConnectionLost event handler
        /// </summary>
        public event EventHandler<EventArgs> WebSocketConnectionLost
        {
            add { this.mWebSocketConnectionLost += value; }
            remove { this.mWebSocketConnectionLost -= value; }
        }

        /// <summary>
        /// Initializes the abstraction layer of DordavanClient to allow communications with the application
        /// </summary>
        /// <returns>See SktErrors.  SKTSUCCESS indicates success.</returns>
        public async Task<long> InitAsync()
        {
            Log.Debug("DordavanClient - InitAsync");

            long result = 0;

            // The core is created and its handlers are attached before the reverse client is
            // opened, so requests that arrive right after opening have a handler.
            _core = new DordavanCore();
            _core.GetPropertyRequest += OnGetPropertyRequest;
            _core.SetPropertyRequest += OnSetPropertyRequest;
            _core.DeviceOpened += OnDeviceOpened;
            _core.DeviceClosed += OnDeviceClosed;
            _core.WebSocketConnectionLost += OnWebsocketConnectionLost;

            result = await OpenReverseClientAsync();
            if (SktErrors.SKTSUCCESS(result))
            {
                Log.Debug("DordavanClient - InitAsync; OpenReverseClientAsync success");
            }
            else
            {
                Log.Error($"DordavanClient - InitAsync; OpenReverseClientAsync error: {result}");
            }

            return result;
        }

        /// <summary>
        /// DeInitializes the abstraction layer of DordavanClient
        /// </summary>
        /// <param name="isServiceStopping">True if the DeinitAsync calling class is in the task of stopping.</param>
        /// <returns>See SktErrors.  SKTSUCCESS indicates success.</returns>
        public async Task<long> DeInitAsync(bool isServiceStopping)
        {
            Log.Debug("DordavanClient - DeInitAsync");

            long result = 0;

            // Handlers are removed first so no requests are forwarded while the core is shutting
            // down.
            _core.GetPropertyRequest -= OnGetPropertyRequest;
            _core.SetPropertyRequest -= OnSetPropertyRequest;
            _core.DeviceOpened -= OnDeviceOpened;
            _core.DeviceClosed -= OnDeviceClosed;
            _core.WebSocketConnectionLost -= OnWebsocketConnectionLost;

            // The reverse client is closed only when the service is stopping. Otherwise result
            // stays 0 and the success branch is logged.
            if (isServiceStopping is true)
            {
                result = await CloseReverseClientAsync();
            }

            if (SktErrors.SKTSUCCESS(result))
            {
                Log.Debug("DordavanClient - DeInitAsync; CloseReverseClientAsync success");
            }
            else
            {
                Log.Error($"DordavanClient - DeInitAsync; CloseReverseClientAsync error: {result}");
            }

            // The core is set to null after dispose, so any later call on this client that uses
            // _core throws until InitAsync runs again.
            await _core.DeinitAsync();
            _core.Dispose();
            _core = null;
            
            return result;
        }

        /// <summary>
        /// Opens a reverse client to the Web Socket server
        /// </summary>
        /// <returns>See SktErrors. SKTSUCCESS indicates success</returns>

        public async Task<long> OpenReverseClientAsync()
        {
            Log.Debug("DordavanClient - OpenReverseClientAsync");

            String appId = "YOUR_APP_ID";
            String appKey = "YOUR_APP_KEY";
            String developerId = "YOUR_DEVELOPER_ID";

            DordavanOpenReverseClientRequest request = new DordavanOpenReverseClientRequest(appId, appKey, developerId);
            return await _core.OpenReverseClientAsync(request, CancellationToken.None);
        }

        /// <summary>
        /// Closes the reverse client created when opening ReverseClient services if no other devices are using it
        /// </summary>
        /// <returns>See SktErrors. SOCKETMOBILE_SUCCESS indicates success</returns>
        public async Task<long> CloseReverseClientAsync()
        {
            Log.Debug("DordavanClient - CloseReverseClientAsync");
            DordavanCloseRequest request = new DordavanCloseRequest(_core.GetClientHandle());

            return await _core.CloseAsync(request, CancellationToken.None);
        }

        /// <summary>
        /// Closes a connection to the BLE device by sending the close request to the server
        /// </summary>
        /// <param name="device">The EchoBleDevice instance to close</param>
        /// <returns>See SktErrors. SOCKETMOBILE_SUCCESS indicates success</returns>
        public async Task<long> CloseDeviceAsync(EchoBleDevice device)
        {
            Log.Debug($"DordavanClient - CloseDeviceAsync; Device {device.DeviceName}");

            long result = 0;
            // The close request is sent only when DoNotifyRemoval is true. When it is skipped,
            // result stays 0 and the handle is still reset below.
            if (device.DoNotifyRemoval == true)
            {
                Log.Debug($"DordavanClient - CloseDeviceAsync; Sending DordavanCloseRequest for Device: {device.DeviceName}");
                DordavanCloseRequest request = new DordavanCloseRequest(device.CaptureHandle);
                result = await _core.CloseAsync(request, CancellationToken.None);
            }
            else
            {
                Log.Debug($"DordavanClient - CloseDeviceAsync; Skip sending DordavanCloseRequest for Device: {device.DeviceName}");
            }
            // The handle is reset only on a zero result, so a failed close leaves the device's old
            // handle in place.
            if (result == 0)
            {
                Log.Debug($"DordavanClient - CloseDeviceAsync; Reset Handle to 0 for Device: {device.DeviceName}");
                device.CaptureHandle = 0;
            }
            return result;
        }

        /// <summary>
        /// Notifies Dordavan of the device arrival request for a BLE device instance
        /// </summary>
        /// <param name="device">The EchoBleDevice instance arrived</param>
        /// <returns>See SktErrors. SOCKETMOBILE_SUCCESS indicates success</returns>
        public async Task<long> NotifyDeviceArrivalAsync(EchoBleDevice device)
        {
            Log.Debug("DordavanClient - NotifyDeviceArrivalAsync");

            DordavanDevice dordavanDevice = new DordavanDevice(_core.GetClientHandle(), device.GUID, device.DeviceName, device.DeviceType);
            DordavanOpenDeviceRequest request = new DordavanOpenDeviceRequest(dordavanDevice);
            HandleResult requestResult = await _core.OpenDeviceAsync(request, CancellationToken.None);
            // The capture handle is stored only on success. After a failure the device keeps
            // whatever handle it had before.
            if (SktErrors.SKTSUCCESS(requestResult.Result))
            {
                device.CaptureHandle = requestResult.Handle;
            }

            return requestResult.Result;
        }

        /// <summary>
        /// Notifies Dordavan of the device request to closed a device
        /// </summary>
        /// <param name="device">The EchoBleDevice instance to close</param>
        /// <returns>See SktErrors. SOCKETMOBILE_SUCCESS indicates success</returns>
        public async Task<long> NotifyDeviceRemovalAsync(EchoBleDevice device)
        {
            Log.Debug($"DordavanClient - NotifyDeviceRemovalAsync");

            return await CloseDeviceAsync(device);
        }

        /// <summary>
        /// Notifies Dordavan of the BLE device found as part of a device scan 
        /// </summary>
        /// <param name="device">The EchoBleDevice instance arrived</param>
        /// <returns>See SktErrors. SKTSUCCESS indicates success.</returns>
        public async Task<long> NotifyDeviceDiscoveredAsync(EchoBleDevice device, int deviceManagerHandle)
        {
            Log.Debug($"DordavanClient - NotifyDeviceDiscoveredAsync");

            Dictionary<string, string> deviceInfo = new Dictionary<string, string>();
            // Dictionary.Add throws on a duplicate key. The three keys are distinct constants, so
            // each added once is fine.
            deviceInfo.Add(DEVICE_DISCOVERED_KEY_NAME, device.DeviceName);
            deviceInfo.Add(DEVICE_DISCOVERED_KEY_IDENTIFIER_UUID, device.UniqueDeviceIdentifier);
            // The event value is the device info serialized as a JSON string, not a nested object.
            deviceInfo.Add(DEVICE_DISCOVERED_KEY_SERVICE_UUID, BleConstants.ECHO_DEVICE_SERVICE_UUID.ToString());

            string deviceInfoJson = Newtonsoft.Json.JsonConvert.SerializeObject(deviceInfo);



            // build the DordavanNotifyDevice: "params" contains the device manager handle and "event" contains the deviceInfo dictionary
            DordavanNotifyEvent notifyEvent = new DordavanNotifyEvent
            {
                method = "troynotifyevent",
                @params = new DordavanHandleEventParams
                {
                    handle = deviceManagerHandle,
                    @event = new DordavanDeviceDiscoveredEvent
                    {
                        id = (int)DordavanEventId.DORDAVAN_EVENT_ID_DEVICE_DISCOVERED,
                        type = (int)DordavanEventType.DORDAVAN_EVENT_TYPE_OBJECT,
                        value = deviceInfoJson
                    }
                }
            };

            DordavanJson.ShowSerializedJson(notifyEvent);


            return await _core.SendNotificationAsync(notifyEvent, CancellationToken.None);
        }

        /// <summary>
        /// Notifies Dordavan of the device BLE scan end (all devices found have been sent to Dordavan)
        /// </summary>
        /// <param name="deviceManager">The EchoBleDevice deviceManager for which the scan ended.</param>
        /// <returns>See SktErrors. SKTSUCCESS indicates success.</returns>
        public async Task<long> NotifyDeviceDiscoveryEndAsync(EchoBleDevice deviceManager)
        {
            Log.Debug($"DordavanClient - NotifyDeviceDiscoveryEndAsync");

                // build the DordavanNotifyDevice: "params" contains the device manager handle and "event" contains the deviceInfo dictionary
                DordavanNotifyEvent notifyEvent = new DordavanNotifyEvent
                {
                    method = "troynotifyevent",
                    @params = new DordavanHandleEventParams
                    {
                        handle = deviceManager.CaptureHandle,
                        @event = new DordavanEvent
                        {
                            id = (int)DordavanEventId.DORDAVAN_EVENT_ID_DEVICE_DISCOVERY_COMPLETE,
                            type = (int)DordavanEventType.DORDAVAN_EVENT_TYPE_NONE
                        }
                    }
                };
                return await _core.SendNotificationAsync(notifyEvent, CancellationToken.None);
            }

        /// <summary>
        /// Notifies Dordavan of the data from a BLE device
        /// </summary>
        /// <param name="device">The EchoBleDevice instance the data came from</param>
        /// <param name="dataArgs">The data read from the BLE device</param>
        /// <returns>See SktErrors. SOCKETMOBILE_SUCCESS indicates success</returns>
        public async Task<long> NotifyDataArrivalAsync(EchoBleDevice device, EchoBleDevice.DataArrivalArgs dataArgs)
        {
            Log.Debug("DordavanClient - NotifyDataArrivalAsync");

            ScanDataDto srcData = dataArgs.scanData;
            DordavanData dataValue = new DordavanData(srcData.DataId, srcData.DataName, srcData.DataPayload, srcData.DataTagIdPayload);
            DordavanNotifyEvent notifyEvent = new DordavanNotifyEvent
            {
                method = "troynotifyevent",
                @params = new DordavanHandleEventParams
                {
                    handle = device.CaptureHandle,
                    @event = new DordavanDataEvent
                    {
                        id = (int)DordavanEventId.DORDAVAN_EVENT_ID_DECODED_DATA,
                        type = (int)DordavanEventType.DORDAVAN_EVENT_TYPE_DATA,
                        value = dataValue
                    }
                }
            };

            return await _core.SendNotificationAsync(notifyEvent, CancellationToken.None);
        }


        /// <summary>
        /// Notifies Dordavan of the BatteryLevel change from a BLE device
        /// </summary>
        /// <param name="device">The EchoBleDevice instance</param>
        /// <param name="dataArgs">The denotes the battery data read from the BLE device</param>
        /// <returns>See SktErrors. SOCKETMOBILE_SUCCESS indicates success</returns>
        public async Task<long> NotifyBatteryLevelChangeAsync(EchoBleDevice device, EchoBleDevice.BatteryLevelChangeArgs dataArgs)
        {
            Log.Debug("DordavanClient - NotifyBatteryLevelChangeAsync");

            UInt64 currentBatteryLevelValue = dataArgs.batteryLevel;
            DordavanNotifyEvent notifyEvent = new DordavanNotifyEvent
            {
                method = "troynotifyevent",
                @params = new DordavanHandleEventParams
                {
                    handle = device.CaptureHandle,
                    @event = new DordavanBatteryLevelEvent
                    {
                        id = (int)DordavanEventId.DORDAVAN_EVENT_ID_BATTERY_LEVEL,
                        type = (int)DordavanEventType.DORDAVAN_EVENT_TYPE_ULONG,
                        value = currentBatteryLevelValue
                    }
                }
            };

            return await _core.SendNotificationAsync(notifyEvent, CancellationToken.None);
        }

        /// <summary>
        /// Notify Dordavan of an internal error
        /// </summary>
        /// <param name="errorId">See SktErrors.SKTE_*</param>
        /// <returns>See SktErrors. SKTSUCCESS indicates success</returns>
        public async Task<long> NotifyErrorAsync(long errorId)
        {
            Log.Debug("DordavanClient - NotifyErrorAsync");

            DordavanError errorMsg = new DordavanError()
            {
                code = errorId,
                message = BleResult.ToMessage(errorId)
            };

            // The error request is built with handle 0, so it is not tied to any device.
            DordavanErrorRequest req = new DordavanErrorRequest(errorMsg, 0);
            return await _core.SendErrorMessageAsync(req, CancellationToken.None);
        }

        /// <summary>
        /// Sends a response to a remote application to a GetPropertyRequest
        /// </summary>
        /// <param name="req">An instance of DordavanPropertyRequest that has the property ID in Property.Id and the value in Property.Value</param>
        /// <returns>See SktErrors. SKTSUCCESS indicates success</returns>
        public async Task<long> SendGetPropertyResponseAsync(DordavanPropertyRequest req)
        {
            Log.Debug("DordavanClient - SendGetPropertyResponse");
            long result = await _core.SendPropertyResponseAsync(req, CancellationToken.None);

            return result;
        }

        public async Task<long> SendSetPropertyResponseAsync(DordavanPropertyRequest req)
        {
            Log.Debug("DordavanClient - SendSetPropertyResponseAsync");
            // A set-property response carries no value, so its type is forced to none before
            // sending. This overwrites the request object the caller passed in.
            req.property.Type = (byte)DordavanPropertyType.DORDAVAN_PROPERTY_TYPE_NONE;
            long result = await _core.SendPropertyResponseAsync(req, CancellationToken.None);

            return result;
        }

        /// <summary>
        /// Event handler of the GetPropertyRequest event from the core
        /// </summary>
        /// <param name="sender">The object that triggered the event</param>
        /// <param name="args">The property request with all parameters from the request</param>
        private void OnGetPropertyRequest(object sender, DordavanPropertyRequest args)
        {
            Log.Debug("DordavanClient - OnGetPropertyRequest");

            // A null check is needed because invoking an event delegate with no subscribers would
            // throw.
            if (this.mGetPropertyRequest != null)
            {
                this.mGetPropertyRequest(this, args);
            }
        }

        /// <summary>
        /// Event handler of the SetPropertyRequest event from the core
        /// </summary>
        /// <param name="sender">The object that triggered the event</param>
        /// <param name="args">The property request with all parameters from the request</param>
        private void OnSetPropertyRequest(object sender, DordavanPropertyRequest args)
        {
            Log.Debug("DordavanClient - OnSetPropertyRequest");
            if (this.mSetPropertyRequest != null)
            {
                this.mSetPropertyRequest(this, args);
            }
        }

        /// <summary>
        /// Event handler of the OnDeviceOpened event from the core
        /// </summary>
        /// <param name="sender">The object that triggered the event</param>
        /// <param name="msg">Message sent by Dordavan service</param>
        private void OnDeviceOpened(object sender, DordavanNotifyDevice msg)
        {
            Log.Debug("DordavanClient - OnDeviceOpened");
            if (this.mDeviceOpened != null)
            {
                this.mDeviceOpened(this, msg);
            }
        }

        /// <summary>
        /// Event handler of the OnDeviceClosed event from the core
        /// </summary>
        /// <param name="sender">The object that triggered the event</param>
        /// <param name="msg">Message sent by Dordavan service</param>
        private void OnDeviceClosed(object sender, DordavanNotifyDevice msg)
        {
            Log.Debug("DordavanClient - OnDeviceClosed");
            if (this.mDeviceClosed != null)
            {
                this.mDeviceClosed(this, msg);
            }
        }

        private void OnWebsocketConnectionLost(object sender, EventArgs e)
        {
            if (this.mWebSocketConnectionLost != null)
            {
                this.mWebSocketConnectionLost(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Runs the client against fixed sample data. It changes the core's client handle and
        /// closes the reverse client, so it should not be run on a live session.
        /// </summary>
        public async Task<long> RunTests()
        {

        long result = 0;


        result = await OpenReverseClientAsync();

        string deviceName = "My 550";
        int deviceType = 327702;
        int deviceHandle = 22222;

        EchoBleDevice device = new EchoBleDevice() { DeviceName = deviceName, DeviceType = deviceType, CaptureHandle = deviceHandle, UniqueDeviceIdentifier = BleUtil.UuidToString(Guid.NewGuid()) };
        result = await NotifyDeviceArrivalAsync(device);

        // The client handle is replaced before closing, so the close request carries this value
        // and not the handle from opening.
        _core.SetClientHandle(999999);

        result = await CloseReverseClientAsync();

        device.CaptureHandle = deviceHandle;

        result = await  CloseDeviceAsync(device);

        String getProperty = "{\"jsonrpc\": \"2.0\", \"method\": \"troygetproperty\",\"id\": \"15\",\"params\": {\"handle\": \"-687800129\",\"property\": {\"id\": \"327936\",\"type\": \"0\"}}}";
        String setProperty = "{\"jsonrpc\": \"2.0\", \"method\": \"troysetproperty\",\"id\": \"15\",\"params\": {\"handle\": \"-687800129\",\"property\": {\"id\": \"327936\",\"type\": \"5\", \"value\": \"Socket D740 [E537BA]\"}}}";
        DordavanJson.TestChangeKey(getProperty);
        DordavanJson.TestChangeKey(setProperty);
        result = DordavanJson.TestCreateProperty(getProperty);
        result = DordavanJson.TestCreateProperty(setProperty);

        _core.TestWebsocketMessage(getProperty);
        _core.TestWebsocketMessage(setProperty);

        ScanDataDto scanData = EchoBleDevice.TestGetScanData();
        EchoBleDevice.DataArrivalArgs dataArgs = new EchoBleDevice.DataArrivalArgs(result, scanData);
        result = await NotifyDataArrivalAsync(device, dataArgs);

        long errorCode = BleResult.GattReadError;

        result = await NotifyErrorAsync(errorCode);

            return result;
        }
    }
}
