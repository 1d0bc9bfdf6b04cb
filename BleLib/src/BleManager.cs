/*
 * Connects a Bluetooth Low Energy device layer to a DordavanClient, exposing a pseudo device
 * (DeviceManager) and each connected BLE device to that client. InitAsync builds the client, the
 * manager device, a radio monitor, discovery and a CommandHandler in that order, and announces the
 * manager device only while the radio is on. DeInitAsync tears these parts down again. Client
 * events (device opened or closed, property get or set) are routed by handle or GUID either to the
 * manager or to a device in ConnectedDeviceList. Device events (data, battery, disconnect) are
 * forwarded back to the client. CurrentAppId doubles as the open state: discovery and device
 * registration run only while it differs from BleConstants.APPID_NONE.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Radios;
using SocketMobile.Capture;
using Serilog;

namespace BleLib
{
    /// <summary>
    /// Holds the state shared by all handlers: the two device lists, the current app id and the
    /// init flags. Most handlers are async void, so whoever raises the event cannot await them.
    /// </summary>
    public class BleManager
    {
        /// <summary>
        /// Pseudo device that stands for the manager itself; its CaptureHandle and GUID mark the
        /// requests and open or close notices addressed to the manager rather than to a real
        /// device.
        /// </summary>
        public EchoBleDevice DeviceManager { get; private set; }
        /// <summary>
        /// Devices whose GATT session was created and whose arrival the client accepted; property
        /// requests for device handles are looked up here.
        /// </summary>
        public IList<EchoBleDevice> ConnectedDeviceList { get; } = new List<EchoBleDevice>();
        /// <summary>
        /// Subset of connected devices that the app has opened through the client; data and battery
        /// events are forwarded only for devices found here, matched by CaptureHandle.
        /// </summary>
        public IList<EchoBleDevice> OpenDeviceList { get; } = new List<EchoBleDevice>();
        /// <summary>
        /// Static, so one discovery instance is shared by every BleManager; InitAsync replaces it
        /// and DeInitAsync clears it.
        /// </summary>
        private static BleDiscovery _bleDiscovery;
        private CommandHandler _commandHandler;
        public FavoritesService FavoritesService { get; } = new FavoritesService();
        private BleRadioMonitor _bleRadioMonitor;
        /// <summary>
        /// App id taken from the open notice for DeviceManager. While it equals
        /// BleConstants.APPID_NONE the manager counts as closed (see IsDeviceManagerOpen), and
        /// favorites are read and written under this id.
        /// </summary>
        public string CurrentAppId { get; set; } = string.Empty;

        private DordavanClient _dordavanClient;

        public event EventHandler<EventArgs> WebSocketConnectionLost;

        private bool _isInitialized = false;
        /// <summary>
        /// Set at the start of DeInitAsync and cleared by InitAsync, so that disconnections caused
        /// by the teardown do not restart discovery.
        /// </summary>
        private bool _isDeInitializing = false;
        private bool _runningAsService = false;

        /// <summary>
        /// A logger passed in replaces the global Serilog logger for the whole process, because all
        /// logging here goes through the static Log class.
        /// </summary>
        public BleManager(Serilog.ILogger serviceLogger = null)
        {
            if (null != serviceLogger)
            {
                // this is used only when running BleManager in the background local service
                Serilog.Log.Logger = serviceLogger;
                _runningAsService = true;
            }
        }

        ///////////////////////////////////////////////
        // init and deinit methods section
        ///////////////////////////////////////////////
        public async Task<long> InitAsync()
        {
            // Each constructor failure is logged and returns -2. A non-success result from the
            // client or radio monitor InitAsync is returned as is, and the later parts stay
            // unbuilt. Otherwise the final result is the OpenAsync result when the radio is on, or
            // the radio monitor's success result when it is off.
            Log.Debug("BleManager - InitAsync");
            long result = 0;
            // Cleared here so that a manager initialized again after DeInitAsync restarts
            // discovery on disconnections.
            _isDeInitializing = false;

            // Starts closed; the manager opens only when the client reports DeviceManager opened
            // with an app id.
            CurrentAppId = BleConstants.APPID_NONE;

            try
            {
                _dordavanClient = new DordavanClient();
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "BleManager - InitAsync; new DordavanClient Exception: {Exception}", e);
                return -2;
            }

            // Handlers are attached before the client's InitAsync, so events raised during or
            // right after its initialization can reach this manager.
            _dordavanClient.GetPropertyRequest += OnGetPropertyRequest;
            _dordavanClient.SetPropertyRequest += OnSetPropertyRequest;
            _dordavanClient.DeviceOpened += OnNotifyDeviceOpened;
            _dordavanClient.DeviceClosed += OnNotifyDeviceClosed;

            _dordavanClient.WebSocketConnectionLost += OnWebSocketConnectionLost;

            result = await _dordavanClient.InitAsync();

            if (!SktErrors.SKTSUCCESS(result)) return result;
            // From here DeInitAsync releases the client even when a later step fails.
            _isInitialized = true;

            try
            {
                DeviceManager = new EchoBleDevice();
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "BleManager - InitAsync; new BleDevice Exception: {Exception}", e);
                return -2;
            }

            // Init runs before the name and type are set; 17104897 is also the value
            // GetManagerProperty reports for DeviceTypeAndSubType.
            DeviceManager.Init();
            DeviceManager.DeviceName = "BleDeviceManager";
            DeviceManager.DeviceType = 17104897;

            try
            {
                _bleRadioMonitor = new BleRadioMonitor();
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "BleManager - InitAsync; new BleRadioMonitor Exception: {Exception}", e);
                return -2;
            }

            // Subscribed before the monitor's InitAsync, so a state change raised during startup
            // can reach OnRadioStateChanged.
            _bleRadioMonitor.RadioStateChanged += OnRadioStateChanged;
            result = await _bleRadioMonitor.InitAsync();
            if (!SktErrors.SKTSUCCESS(result)) return result;

            try
            {
                _bleDiscovery = new BleDiscovery();
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "BleManager - InitAsync; new BleDiscovery Exception: {Exception}", e);
                return -2;
            }

            _bleDiscovery.Init();

            try
            {
                // CommandHandler receives both the discovery object and this manager, so it must
                // be built after _bleDiscovery.
                _commandHandler = new CommandHandler(_bleDiscovery, this);
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "BleManager - InitAsync; new CommandHandler Exception: {Exception}", e);
                return -2;
            }

            // When the radio is off, DeviceManager is not announced here; OnRadioStateChanged
            // announces it once the radio reports On.
            if (_bleRadioMonitor.IsRadioOn())
            {
                // this notification is only essential if the BLE radio is turned on
                result = await OpenAsync();
            }
            else
            {
                Log.Debug("BleManager - InitAsync; BLE radio is off");
            }

            _isInitialized = true;
            Serilog.Log.Debug($"BleManager - InitAsync; return result: {result}");
            return result;
        }

        /// <summary>
        /// Order matters. Client events are detached first, so no new requests are routed during
        /// teardown. Discovery stops before it is deinitialized, devices are disconnected while
        /// _commandHandler still exists, and the manager removal is sent before the client itself
        /// is deinitialized. The return value is the client's DeInitAsync result; the CloseAsync
        /// result is only logged. With isServiceStopping false, removal notices are turned off for
        /// the devices and for the manager.
        /// </summary>
        public async Task<long> DeInitAsync(bool isServiceStopping = true)
        {
            Serilog.Log.Debug("BleManager - DeInitAsync");
            // Set before the early return, so even a call on an uninitialized manager blocks
            // discovery restarts from OnDeviceDisconnected.
            _isDeInitializing = true;

            // -19 is returned when InitAsync never opened the client.
            if (!_isInitialized)
            {
                Serilog.Log.Debug("BleManager - DeInitAsync; not initialized");
                return -19;
            }

            long result = 0;
            _dordavanClient.GetPropertyRequest -= OnGetPropertyRequest;
            _dordavanClient.SetPropertyRequest -= OnSetPropertyRequest;
            _dordavanClient.DeviceOpened -= OnNotifyDeviceOpened;
            _dordavanClient.DeviceClosed -= OnNotifyDeviceClosed;
            _dordavanClient.WebSocketConnectionLost -= OnWebSocketConnectionLost;

            CurrentAppId = BleConstants.APPID_NONE;
            // These null checks cover an InitAsync that set _isInitialized but stopped before it
            // created the command handler.
            if (_commandHandler != null) await _commandHandler.StopDiscoverTaskAsync();
            _bleDiscovery?.DeInit();
            _bleDiscovery = null;

            _bleRadioMonitor.RadioStateChanged -= OnRadioStateChanged;
            _bleRadioMonitor.DeInit();
            _bleRadioMonitor = null;

            // Must run before _commandHandler is deinitialized, since each device is disconnected
            // through it.
            DisconnectDevices(isServiceStopping);

            FavoritesService.DeInit();

            if (_commandHandler != null) await _commandHandler.DeinitAsync();
            _commandHandler = null;

            // Turning off DoNotifyRemoval for the manager device mirrors what DisconnectDevices
            // does for each connected device.
            if (!isServiceStopping)
            {
                DeviceManager.DoNotifyRemoval = false;
            }
            result = await CloseAsync();
            Serilog.Log.Debug($"BleManager - DeInitAsync; BleManager CloseAsync result: {result}");
            // Its result replaces the CloseAsync result as the method's return value.
            result = await _dordavanClient.DeInitAsync(isServiceStopping);
            _dordavanClient = null;
            Serilog.Log.Debug($"BleManager - DeInitAsync; dordavan client DeInitAsync result: {result}");

            _isInitialized = false;

            return result;
        }

        /// <summary>
        /// Only RadioState.On announces DeviceManager. Off, Disabled, Unknown and any other value
        /// send its removal. The handler is async void, so the radio monitor does not wait for the
        /// notice.
        /// </summary>
        private async void OnRadioStateChanged(object args, RadioState radioState)
        {
            bool radioOn = false;
            string msg;
            switch (radioState)
            {
                case RadioState.Disabled:
                    msg = "RadioState.Disabled";
                    break;
                case RadioState.Off:
                    msg = "RadioState.Off";
                    break;
                case RadioState.On:
                    msg = "RadioState.On";
                    radioOn = true;
                    break;
                case RadioState.Unknown:
                default:
                    msg = "RadioState.Unknown";
                    break;
            }

            Log.Debug($"BleManager - OnRadioStateChanged; {msg}");

            if (radioOn)
            {
                await OpenAsync();
            }
            else
            {
                await CloseAsync();
            }
        }

        /// <summary>
        /// Announces DeviceManager to the client as an arriving device and returns the client's
        /// result code unchanged; the client must already exist, which InitAsync ensures.
        /// </summary>
        public async Task<long> OpenAsync()
        {
            long result = await _dordavanClient.NotifyDeviceArrivalAsync(DeviceManager);
            Serilog.Log.Debug($"BleManager - OpenAsync; dordavan client NotifyDeviceArrivalAsync result: {result}");

            return result;
        }

        /// <summary>
        /// Counterpart of OpenAsync that sends the removal of DeviceManager; it is used on radio
        /// loss and at the end of DeInitAsync.
        /// </summary>
        public async Task<long> CloseAsync()
        {
            long result = await _dordavanClient.NotifyDeviceRemovalAsync(DeviceManager);
            Serilog.Log.Debug($"BleManager - CloseAsync; dordavan client NotifyDeviceRemovalAsync result: {result}");

            return result;
        }

        ///////////////////////////////////////////////
        /// Bluetooth Low Energy events
        ///////////////////////////////////////////////
        public async void OnNotifyDeviceDiscovered(EchoBleDevice device)
        {
            // Discovered devices are reported only while an app has the manager open, and each
            // report carries the manager's CaptureHandle.
            Serilog.Log.Debug("BleManager - OnNotifyDeviceDiscovered");
            if (!IsDeviceManagerOpen())
            {
                return;
            }
            long result = await _dordavanClient.NotifyDeviceDiscoveredAsync(device, DeviceManager.CaptureHandle);
            Serilog.Log.Debug($"BleManager - OnNotifyDeviceDiscovered; NotifyDeviceDiscoveredAsync result: {result}");
        }

        /// <summary>
        /// Sends the end of discovery for DeviceManager without checking whether the manager is
        /// open.
        /// </summary>
        public async void OnNotifyDiscoveryEnd()
        {
            Serilog.Log.Debug("BleManager - OnNotifyDiscoveryEnd");
            long result = await _dordavanClient.NotifyDeviceDiscoveryEndAsync(DeviceManager);
            Serilog.Log.Debug($"BleManager - OnNotifyDiscoveryEnd; dordavan client NotifyDeviceDiscoveryEndAsync result: {result}");
        }

        /// <summary>
        /// A connection only starts a GATT session through the command handler; registration with
        /// the client waits for OnGattSessionCreated.
        /// </summary>
        public void OnDeviceConnected(object sender, EchoBleDevice device)
        {
            Serilog.Log.Debug($"BleManager - OnDeviceConnected; device connected: {device.UniqueDeviceIdentifier}");

            _commandHandler.CreateGattSession(device);
        }

        /// <summary>
        /// Ignored while no app holds the manager open, so a session created after the app closed
        /// the manager is not announced. When the device has a sibling, the sibling is filled from
        /// the main device and registered as a second device after it.
        /// </summary>
        public async void OnGattSessionCreated(object sender, EchoBleDevice device)
        {
            if (!IsDeviceManagerOpen())
            {
                return;
            }
            Serilog.Log.Debug($"BleManager - OnGattSessionCreated; Register and notify device");
            await RegisterAndNotifyDevice(device);

            if (device.HasSibling)
            {
                // device was created from a service discovery cache
                // its sibling device was not created
                EchoBleDevice.InitializeSiblingFromMain(device);
                Serilog.Log.Debug($"BleManager - OnGattSessionCreated; Register and notify sibling device");
                await RegisterAndNotifyDevice(device.SiblingDevice);
            }
        }

        /// <summary>
        /// Subscribes to the device's data, disconnect and battery events, adds it to
        /// ConnectedDeviceList and reports its arrival. If the client rejects the arrival, the
        /// device is taken out of the list again, so later property requests for its handle get
        /// -31.
        /// </summary>
        private async Task RegisterAndNotifyDevice(EchoBleDevice device)
        {
            if (device is null)
            {
                return;
            }

            device.DataArrival += OnDataArrival;
            device.DeviceDisconnected += OnDeviceDisconnected;
            device.BatteryLevelChange += OnBatteryLevelChange;

            Serilog.Log.Debug($"BleManager - RegisterAndNotifyDevice; device name: {device.DeviceName}, device handle: {device.CaptureHandle}, device Unique Device Identifier: {device.UniqueDeviceIdentifier}");

            ConnectedDeviceList.Add(device);
            long result = await _dordavanClient.NotifyDeviceArrivalAsync(device);
            Serilog.Log.Debug($"BleManager - RegisterAndNotifyDevice; NotifyDeviceArrivalAsync result: {result}");
            
            if (!BleResult.Success(result))
            {
                Serilog.Log.Debug($"BleManager - RegisterAndNotifyDevice; Failed notify device arrival");
                // failed notifying underlying layer about device connection
                // remove device from connected list
                ConnectedDeviceList.Remove(device);
            }
        }


        /// <summary>
        /// Removes the device from both lists, reports its removal, detaches the handlers attached
        /// in RegisterAndNotifyDevice and deinitializes the device. Discovery restarts only when
        /// the disconnect result is 0 and DeInitAsync is not running, which keeps disconnects
        /// caused by DisconnectDevices from starting new scans. Exceptions are logged, not
        /// rethrown.
        /// </summary>
        public async void OnDeviceDisconnected(object sender, EchoBleDevice.DeviceConnectedArgs deviceArgs)
        {
            Serilog.Log.Debug("BleManager - OnDeviceDisconnected");
            long result = 0;
            try
            {
                EchoBleDevice device = (EchoBleDevice)sender;

                ConnectedDeviceList.Remove(device);
                OpenDeviceList.Remove(device);

                // The client is null after DeInitAsync, so a disconnect arriving after teardown is
                // only cleaned up locally.
                if (_dordavanClient == null)
                {
                    Log.Debug("BleManager - OnDeviceDisconnected; dordavan client is null");
                }
                else
                {
                    result = await _dordavanClient.NotifyDeviceRemovalAsync(device);
                    Serilog.Log.Debug($"BleManager - OnDeviceDisconnected; dordavan client NotifyDeviceRemovalAsync result: {result}");
                }

                device.DataArrival -= OnDataArrival;
                device.DeviceDisconnected -= OnDeviceDisconnected;
                device.BatteryLevelChange -= OnBatteryLevelChange;
                device.DeInit();
                device = null;

                if (deviceArgs.result == 0 && !_isDeInitializing)
                {
                    // restart discovery
                    result = await DoDiscoveryAsync();
                    Serilog.Log.Debug($"BleManager - OnDeviceDisconnected; DoDiscoveryAsync result: {result}");
                }
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, $"BleManager - OnDeviceDisconnected; Exception: {{Exception}}", e);
            }
        }

        public async void OnDataArrival(object sender, EchoBleDevice.DataArrivalArgs dataArgs)
        {
            Serilog.Log.Debug("BleManager - OnDataArrival");

            // Scan data is shown only for a 0 result, but the data event is still forwarded to the
            // client whatever the result.
            if (0 == dataArgs.result)
            {
                EchoBleProtocol.ShowScannedData(dataArgs.scanData);
            }
            EchoBleDevice deviceSender = (EchoBleDevice)sender;
            // The device is looked up in OpenDeviceList by CaptureHandle, so data from a device
            // that is connected but not opened by the app is dropped after being shown.
            EchoBleDevice device = OpenDeviceList.FirstOrDefault(s => s.CaptureHandle == deviceSender.CaptureHandle);
            if (device != null)
            {
                long result = await _dordavanClient.NotifyDataArrivalAsync(device, dataArgs);
                Serilog.Log.Debug($"BleManager - OnDataArrival; dordavan client: sending NotifyDataArrivalAsync result: {result}");
            }
            else
            {
                Log.Debug("BleManager - OnDataArrival; device not open");
            }
        }

        public async void OnBatteryLevelChange(object sender, EchoBleDevice.BatteryLevelChangeArgs dataArgs)
        {
            Serilog.Log.Debug("BleManager - OnBatteryLevelChange");

            EchoBleDevice deviceSender = (EchoBleDevice)sender;
            // Same open-device check as in OnDataArrival: battery changes reach the client only
            // for devices the app opened.
            EchoBleDevice device = OpenDeviceList.FirstOrDefault(s => s.CaptureHandle == deviceSender.CaptureHandle);
            if (device != null)
            {
                long result = await _dordavanClient.NotifyBatteryLevelChangeAsync(device, dataArgs);
                Serilog.Log.Debug($"BleManager - OnBatteryLevelChange; dordavan client: sending NotifyBatteryLevelChangeAsync result: {result}");
            }
            else
            {
                Log.Debug("BleManager - OnBatteryLevelChange; device not open");
            }
        }

        /// <summary>
        /// The BLE error code is mapped to a Capture code before the client is notified; the
        /// original code appears only in the log.
        /// </summary>
        public async void OnError(long result)
        {
            Serilog.Log.Error($"BleManager - OnError; {BleResult.ToMessage(result)}");
            long captureResult = BleResult.MapBleToCapture(result);
            result = await _dordavanClient.NotifyErrorAsync(captureResult);
            Serilog.Log.Debug($"BleManager - OnError; dordavan client NotifyErrorAsync result: {result}");
        }

        ///////////////////////////////////////////////
        /// Dordavan client events
        ///////////////////////////////////////////////

        public async void OnGetPropertyRequest(object sender, DordavanPropertyRequest req)        
        {
            // Requests for the manager's handle go to GetManagerProperty, which fills req in
            // place. Other handles go to the matching connected device, and an unknown handle gets
            // -31. A response is sent back in each case.
            Serilog.Log.Debug("BleManager - OnGetPropertyRequest");
            if (req.handle == DeviceManager.CaptureHandle)
                await GetManagerProperty(req);
            else
            {
                // Only connected devices are searched, so property requests also work for devices
                // the app has not opened.
                EchoBleDevice device = ConnectedDeviceList.FirstOrDefault(s => s.CaptureHandle == req.handle);
                if (device != null)
                    await device.mProtocol.GetProperty(req);
                else
                    req.Result = -31;
            }

            long result = await _dordavanClient.SendGetPropertyResponseAsync(req);
            Serilog.Log.Debug($"BleManager - OnGetPropertyRequest; dordavan client SendGetPropertyResponseAsync result: {result}");
        }

        public async void OnSetPropertyRequest(object sender, DordavanPropertyRequest req)
        {
            // Routing is the same as in OnGetPropertyRequest, except that the manager's result
            // code is copied into req.Result here, while a device's protocol object handles req
            // itself.
            Serilog.Log.Debug("BleManager - OnSetPropertyRequest");

            if (req.handle == DeviceManager.CaptureHandle)
                req.Result = await SetManagerProperty(req);
            else
            {
                EchoBleDevice device = ConnectedDeviceList.FirstOrDefault(s => s.CaptureHandle == req.handle);
                if (device != null)
                    await device.mProtocol.SetProperty(req);
                else
                    req.Result = -31;
            }

            long result = await _dordavanClient.SendSetPropertyResponseAsync(req);
            Serilog.Log.Debug($"BleManager - OnSetPropertyRequest; dordavan client SendSetPropertyResponseAsync result: {result}");
        }

        ///////////////////////////////////////////////
        /// Websocket Interface events
        ///////////////////////////////////////////////        
        public async void OnNotifyDeviceOpened(object sender, DordavanNotifyDevice msg)
        {
            // An open notice for DeviceManager records the app id, which opens the manager, and
            // then starts discovery. For any other GUID, the connected device with that GUID is
            // added to OpenDeviceList so its data and battery events get forwarded. A GUID
            // matching no connected device is ignored.
            if (msg.guid == DeviceManager.GUID)
            {
                CurrentAppId = msg.appId;
                long result = await DoDiscoveryAsync();
            }
            else
            {
                EchoBleDevice device = ConnectedDeviceList.FirstOrDefault(d => d.GUID == msg.guid);
                if (device != null)
                {
                    OpenDeviceList.Add(device);
                    Serilog.Log.Debug($"BleManager - OnNotifyDeviceOpened; adding device to open device list: {device.GUID}");
                }
            }
        }

        public void OnNotifyDeviceClosed(object sender, DordavanNotifyDevice msg)
        {
            Serilog.Log.Debug("BleManager - OnNotifyDeviceClosed");
            // Closing DeviceManager stops discovery, resets the app id and empties OpenDeviceList,
            // but the devices stay connected and remain in ConnectedDeviceList.
            if (msg.guid == DeviceManager.GUID)
            {
                Serilog.Log.Debug($"BleManager - OnNotifyDeviceClosed; Device Manager closed for appid: {CurrentAppId}");
                _commandHandler.StopDiscoverTaskAsync();
                CurrentAppId = BleConstants.APPID_NONE;
                OpenDeviceList.Clear();
            }
            else
            {
                EchoBleDevice device = OpenDeviceList.FirstOrDefault(d => d.GUID == msg.guid);
                if (device != null)
                {
                    Log.Debug($"BleManager - OnNotifyDeviceClosed; removing device from open device list, Name: {device.DeviceName}, GUID: {device.GUID}");
                    OpenDeviceList.Remove(device);
                }
            }
        }

        /// <summary>
        /// Raises the client's connection loss again with this manager as sender, so owners need
        /// not reach the private client.
        /// </summary>
        private void OnWebSocketConnectionLost(object sender, EventArgs e)
        {
            Log.Debug("BleManager - OnWebsocketConnectionLost");
            WebSocketConnectionLost?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The manager is open once an open notice for DeviceManager has set an app id other than
        /// BleConstants.APPID_NONE.
        /// </summary>
        public bool IsDeviceManagerOpen()
        {
            return CurrentAppId != BleConstants.APPID_NONE;
        }

        ///////////////////////////////////////////////
        /// get and set methods section
        ///////////////////////////////////////////////            
        public async Task<DordavanPropertyRequest> GetManagerProperty(DordavanPropertyRequest req)
        {
            // Fills req in place and returns the same object. Property 328193 reads the favorites
            // for CurrentAppId, not req.appId, and joins their strings with ";". An unsupported ID
            // sets -15 and leaves the property untouched.
            Serilog.Log.Debug($"BleManager - GetManagerProperty; appId: {req.appId}");
            switch (req.property.ID)
            {

                case CaptureDeviceProperty.ID.DeviceTypeAndSubType:
                    req.property.Type = CaptureDeviceProperty.TYPE.ULONG;
                    req.property.Ulong = 17104897;
                    break;
                case 328193:
                    Serilog.Log.Debug($"BleManager - GetManagerProperty; usind DM appId: {CurrentAppId}");
                    Favorite favorite = await FavoritesService.GetFavoritesForAppId(CurrentAppId);
                    req.property.String = string.Join(";", favorite.FavoriteStrings);
                    req.property.Type = CaptureDeviceProperty.TYPE.STRING;
                    break;
                default:
                    req.Result = -15;
                    Serilog.Log.Debug($"BleManager - GetManagerProperty; unsupported property id: {req.property.ID}");
                    break;
            }
            return req;
        }

        /// <summary>
        /// Returns a result code instead of filling req. Property 328193 stores favorites for
        /// CurrentAppId and returns the DoDiscoveryAsync result. Property 1245696 starts manual
        /// discovery with req.property.Ulong as the timeout in milliseconds, but only when
        /// favorites are empty. It returns -16 if an earlier manual discovery is still waiting, -95
        /// if favorites are not empty, and 0 when started. Other IDs give -15.
        /// </summary>
        public async Task<long> SetManagerProperty(DordavanPropertyRequest req)
        {
            Serilog.Log.Debug($"BleManager - SetManagerProperty; appId: {req.appId}");
            long result = 0;
            switch (req.property.ID)
            {
                case 328193:
                    string value = req.property.String;
                    Serilog.Log.Debug($"BleManager - SetManagerProperty; usind DM appId: {CurrentAppId}");
                    await SetFavorite(appId: CurrentAppId, value: value);
                    result = await DoDiscoveryAsync();
                    break;
                case 1245696:
                    if (await _commandHandler.IsFavoritesEmpty())
                    {
                        if (_commandHandler.IsManualDiscoverCommandWaiting())
                        {
                            Serilog.Log.Debug($"BleManager - SetManagerProperty; kStartDiscovery error: manual discovery already waiting for the completion of the previous discovery");
                            result = -16;
                        }
                        else 
                        {
                            Serilog.Log.Debug($"BleManager - SetManagerProperty; kStartDiscovery start manual discovery with timeout in MS: {req.property.Ulong}");
                            _commandHandler.ManualDiscoverCommand(req.property.Ulong);
                        }
                    }
                    else
                    {
                        Serilog.Log.Debug($"BleManager - SetManagerProperty; kStartDiscovery error: favorites not empty");
                        result = -95;
                    }
                    break;
                default:
                    result = -15;
                    Serilog.Log.Debug($"BleManager - SetManagerProperty; unsupported property id: {req.property.ID}");
                    break;
            }

            return result;
        }

        ///////////////////////////////////////////////
        /// Internal Helper Methods
        ///////////////////////////////////////////////
        public CommandHandler GetCommandHandler()
        {
            // Returns null before InitAsync and after DeInitAsync.
            return _commandHandler;
        }

        /// <summary>
        /// Stores value as the favorite list for appId, split on BleConstants.FAVORITE_SEPARATOR,
        /// while GetManagerProperty joins the list back with ";". A value of exactly two
        /// double-quote characters counts as empty: it becomes string.Empty, and splitting an empty
        /// string yields one empty entry, so the stored list holds a single empty string.
        /// </summary>
        public async Task SetFavorite(string appId, string value)
        {
            // Only the log text changes here: BleConstants.FAVORITE_EMPTY is logged by name
            // instead of by its value.
            string msg = value == BleConstants.FAVORITE_EMPTY ? "FAVORITE_EMPTY" : value;
            Serilog.Log.Debug($"BleManager - SetFavorite; AddFavorite appId: {appId} favorite: {msg}");

            string escapedEmptyString = "\"\"";
            if (value.Equals(escapedEmptyString))
                value = string.Empty;

            Favorite f = new Favorite(value.Split(BleConstants.FAVORITE_SEPARATOR));
            await FavoritesService.SetFavoritesForAppId(appId: appId, favorite: f);            
        }

        public void DisconnectDevices(bool isServiceStopping = true)
        {
            Serilog.Log.Debug("BleManager - DisconnectDevices");
            // Iterates a copy because the list may change while devices disconnect, for example
            // through OnDeviceDisconnected. Both lists are emptied afterwards, whatever the
            // disconnects reported.
            foreach (EchoBleDevice d in ConnectedDeviceList.ToList())
            {
                // if the service is stopping the mobile application is still running therefor it can
                // still receive remove event notification upon connection loss
                // if the service is not stopping, the mobile application will be first uninitialized and then
                // it can receive a connection loss, at that point if it receives a remoce event notification
                // it will crash, therefore we set here the flag to not send it, this flag will be restored
                // next time the service is initialized
                if (!isServiceStopping) d.DoNotifyRemoval = false;
                _commandHandler.DisconnectDevice(d);
            }

            ConnectedDeviceList.Clear();
            OpenDeviceList.Clear();
        }

        public void Test()
        {
            string favInput = null; 
            var l = BleUtil.getFavoriteList(favInput);

            favInput = string.Empty; 
            l = BleUtil.getFavoriteList(favInput);

            favInput = "*";
            l = BleUtil.getFavoriteList(favInput);

            favInput = "1234";
            l = BleUtil.getFavoriteList(favInput);

            favInput = "1234;*";
            l = BleUtil.getFavoriteList(favInput);
        }

        /// <summary>
        /// Any running discovery task is stopped first, even when the method then returns early. It
        /// then returns -31 when no app holds the manager open, -38 when the radio is off, and 0
        /// without scanning when the first favorite equals BleConstants.FAVORITE_EMPTY. A new
        /// discovery task starts only when ConnectedDeviceList is empty; for example, with one
        /// device connected the method stops scanning and returns 0 without restarting it.
        /// </summary>
        public async Task<long> DoDiscoveryAsync()
        {
            long result = 0;
            Serilog.Log.Debug("BleManager - DoDiscoveryAsync");
            await _commandHandler.StopDiscoverTaskAsync();            

            if (!IsDeviceManagerOpen())
            {
                Serilog.Log.Error("BleManager - DoDiscoveryAsync; DeviceManager not open");
                result = -31;
                return result;
            }

            if (!_bleRadioMonitor.IsRadioOn())
            {
                Serilog.Log.Error("BleManager - DoDiscoveryAsync; no BLE radio");
                result = -38;
                return result;
            }

            Favorite fav = await FavoritesService.GetFavoritesForAppId(CurrentAppId);
            // Only the first entry is compared; an empty favorites list gives null here, so
            // discovery goes on.
            if (fav.FavoriteStrings.FirstOrDefault() == BleConstants.FAVORITE_EMPTY)
            {
                Serilog.Log.Debug("BleManager - DoDiscoveryAsync; favorite set to FAVORITE_EMPTY");
                return result;
            }

            if (ConnectedDeviceList.Count == 0)
            {
                _commandHandler.StartDiscoverTask();
            }

            return result;
        }
    }
}
