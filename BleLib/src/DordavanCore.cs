/*
 * Extends CaptureCore with the Dordavan JSON-RPC exchange, using the base's request and websocket
 * plumbing. Outbound calls stamp the current JSON id on a message object, serialize it and pass it
 * to RequestAsync with the wait flag set to false. Inbound text reaches ProcessWebsocketMessage,
 * which routes property requests and device notifications to the events declared here and hands
 * other methods to the base. After OpenReverseClientAsync succeeds, a background loop polls the
 * socket state every second. On loss it cancels itself, and NotifyWebSocketConnectionLost waits
 * for the loop to finish before raising WebSocketConnectionLost; DeinitAsync stops the same loop.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

using SocketMobile.Capture;

using Serilog;
using System.Net.WebSockets;
using System.Threading;

namespace BleLib
{
    public class DordavanCore : SocketMobile.Capture.CaptureCore
    {
        /// <summary>
        /// Raised from the receive path only with a request whose Result is 0. Handlers run
        /// synchronously on the thread that calls ProcessWebsocketMessage.
        /// </summary>
        public event EventHandler<DordavanPropertyRequest> GetPropertyRequest;
        public event EventHandler<DordavanPropertyRequest> SetPropertyRequest;
        /// <summary>
        /// DeviceOpened and DeviceClosed receive the parsed handle, appId and guid of
        /// troydeviceopened and troydeviceclosed messages.
        /// </summary>
        public event EventHandler<DordavanNotifyDevice> DeviceOpened;
        public event EventHandler<DordavanNotifyDevice> DeviceClosed;

        private const int WEBSOCKET_INTERVAL_CHECK_SECONDS = 1;
        /// <summary>
        /// Cancels the current monitor loop. It is replaced on each start and set to null on stop,
        /// so a second stop does nothing.
        /// </summary>
        private CancellationTokenSource _monitoringCancellationTokenSource;
        /// <summary>
        /// Completed by the monitor loop when it exits. It is non-null from a start until
        /// DeinitAsync or NotifyWebSocketConnectionLost clears it, which is why DeinitAsync treats
        /// null as already stopped.
        /// </summary>
        private TaskCompletionSource<bool> _monitoringCompletionSource;
        /// <summary>
        /// Milliseconds to wait for the monitor loop to finish before giving up.
        /// </summary>
        private const int MONITOR_WEBSOCKET_COMPLETION_TIMEOUT = 5000;
        /// <summary>
        /// Raised after the monitor loop has ended, or after the wait for it has timed out.
        /// </summary>
        public event EventHandler<EventArgs> WebSocketConnectionLost;


        public DordavanCore() : base()
        {
        }

        public void Init()
        {
        }

        public async Task DeinitAsync()
        {
            Log.Debug($"{nameof(DordavanCore)} - DeinitAsync");

            // Null when monitoring never started or when NotifyWebSocketConnectionLost has already
            // done its cleanup.
            if (_monitoringCompletionSource == null) {
                Log.Debug($"{nameof(DordavanCore)} - DeinitAsync; Websocket monitoring already stopped.");
                return;
            }

            StopWebSocketMonitoring();
            
            // Wait for task to cleanup or timeout after threshold. 
            try 
            {
                // Cancelling makes the loop's pending Task.Delay throw. The while check then fails
                // and the loop completes the source; the 5000 ms delay caps the wait if that never
                // happens.
                Task completedTask = await Task.WhenAny(_monitoringCompletionSource.Task, Task.Delay(MONITOR_WEBSOCKET_COMPLETION_TIMEOUT));

                if (completedTask == _monitoringCompletionSource.Task) {
                    Log.Debug($"{nameof(DordavanCore)} - NotifyWebSocketConnectionLost; Websocket monitoring stopped successfully.");
                } else {
                    Log.Warning($"{nameof(DordavanCore)} - NotifyWebSocketConnectionLost; Websocket monitoring stop request timed out. Error: 1");
                }
            }
            catch (Exception e) {
                Log.Error($"{nameof(DordavanCore)} - NotifyWebSocketConnectionLost; Error: -97, Exception: {e.Message}");
            }

            // Cleared on both outcomes, so a later DeinitAsync returns early until monitoring is
            // started again.
            _monitoringCompletionSource = null;
        }

        public long GetClientHandle()
        {
            return clientHandle;
        }

        public void SetClientHandle(long handle) => clientHandle = handle;

        public int GetJsonId()
        {
            return jsonId;
        }

        public WebSocketState GetWebSocketState()
        {
            // A missing socket counts as Closed, so the monitor treats a socket that is unopened
            // or released as a lost connection.
            return clientWebSocket?.State ?? WebSocketState.Closed;
        }

        public async Task MonitorWebSocketAsync(CancellationToken cancellationToken)
        {
            // The token is the one captured at start, so replacing or nulling the source field
            // later doesn't affect a loop that is already running.
            while (!cancellationToken.IsCancellationRequested) {
                try {
                    // Wait for the specified interval
                    await Task.Delay(TimeSpan.FromSeconds(WEBSOCKET_INTERVAL_CHECK_SECONDS), cancellationToken);

                    // Check WebSocket state
                    WebSocketState state = GetWebSocketState();
                    if (state == WebSocketState.Closed || state == WebSocketState.Aborted) {
                        Log.Debug($"{nameof(DordavanCore)} - {nameof(MonitorWebSocketAsync)}; WebSocket connection lost.");
                        // Order matters here. Cancelling first makes the loop exit after this
                        // iteration. NotifyWebSocketConnectionLost is async void and returns here
                        // at its first await, so the loop can reach the TrySetResult that it is
                        // waiting on.
                        StopWebSocketMonitoring();
                        NotifyWebSocketConnectionLost();
                    }
                }
                catch (Exception e) {
                    // Cancellation arrives here as the exception thrown by Task.Delay and is
                    // logged as an error; the loop then exits.
                    Log.Error($"{nameof(DordavanCore)} - {nameof(MonitorWebSocketAsync)}; exception: " + e.Message);
                }
            }
            // Null-conditional because DeinitAsync or NotifyWebSocketConnectionLost may already
            // have cleared the field after timing out.
            _monitoringCompletionSource?.TrySetResult(true);
        }

        public void StartWebSocketMonitoring()
        {
            // Each start creates a fresh source and token. A loop from an earlier start keeps its
            // own token, which only that earlier source can cancel.
            _monitoringCompletionSource = new TaskCompletionSource<bool>();
            _monitoringCancellationTokenSource = new CancellationTokenSource();

            // The task is discarded; completion is observed only through
            // _monitoringCompletionSource.
            _ = MonitorWebSocketAsync(_monitoringCancellationTokenSource.Token);
        }

        public void StopWebSocketMonitoring()
        {
            // This only requests cancellation. Waiting for the loop to end is left to DeinitAsync
            // or NotifyWebSocketConnectionLost.
            _monitoringCancellationTokenSource?.Cancel();
            _monitoringCancellationTokenSource = null;
        }

        /// <summary>
        /// As an async void method, it returns to the monitor loop at its first await. Exceptions
        /// from the wait are caught, and the event is raised only after the field is cleared.
        /// </summary>
        async void NotifyWebSocketConnectionLost()
        {
            // Wait for task to cleanup or timeout after threshold. 
            try 
            {
                Task completedTask = await Task.WhenAny(_monitoringCompletionSource.Task, Task.Delay(MONITOR_WEBSOCKET_COMPLETION_TIMEOUT));

                if (completedTask == _monitoringCompletionSource.Task) {
                    Log.Debug($"{nameof(DordavanCore)} - NotifyWebSocketConnectionLost; Websocket monitoring stopped successfully.");
                } else {
                    Log.Warning($"{nameof(DordavanCore)} - NotifyWebSocketConnectionLost; Websocket monitoring stop request timed out. Error: 1");
                }
            }
            catch (Exception e) {
                Log.Error($"{nameof(DordavanCore)} - NotifyWebSocketConnectionLost; Error: -97, Exception: {e.Message}");
            }
            _monitoringCompletionSource = null;
            WebSocketConnectionLost?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Text that fails to parse is logged and dropped, and so is a parsed object without a
        /// method key. Only messages with an unrecognized method reach the base class.
        /// </summary>
        protected override void ProcessWebsocketMessage(string json)
        {
            Log.Debug($"{nameof(DordavanCore)} - {nameof(ProcessWebsocketMessage)}");

            JObject jsonObject = null;

            try 
            {
                jsonObject = JObject.Parse(json);
            }
            catch (JsonReaderException err)
            {
                Log.Error($"{nameof(DordavanCore)} - {nameof(ProcessWebsocketMessage)}; JSON Parse exception: {err.Message}");
            }

            if (jsonObject != null)
            {
                if (jsonObject["method"] != null)
                {
                    string method = (string)jsonObject["method"];

                    // RetrievePropertyRequest renames params to result inside jsonObject, so the
                    // object is altered after this call.
                    if (method == "troygetproperty" || method == "troysetproperty")
                    {
                        DordavanPropertyRequest req = RetrievePropertyRequest(jsonObject);
                        if (req.Result == 0)
                        {
                            OnGetSetPropertyRequest(req);
                        }
                        else
                        {
                            Log.Error($"{nameof(DordavanCore)} - {nameof(ProcessWebsocketMessage)}; error: {req.Result}");
                        }
                    }
                    else if (method == "troydeviceopened" || method == "troydeviceclosed")
                    {
                        DordavanNotifyDevice req = RetrieveDeviceNotification(jsonObject);
                        if (req.Result == 0)
                        {
                            OnNotifyDevice(method, req);
                        }
                        else
                        {
                            Log.Error($"{nameof(DordavanCore)} - {nameof(ProcessWebsocketMessage)}; error: {req.Result}");
                        }
                    }
                    else
                    {
                        Log.Debug($"{nameof(DordavanCore)} - {nameof(ProcessWebsocketMessage)}; calling base with " + json);
                        // The raw string, not jsonObject, is forwarded, so the base parses it
                        // again.
                        base.ProcessWebsocketMessage(json);
                        Log.Debug($"{nameof(DordavanCore)} - {nameof(ProcessWebsocketMessage)}; back from base");
                    }
                }
            }
        }

        /// <summary>
        /// params.property, params.handle (a number) and params.appId are required, and a missing
        /// one gives -38. Otherwise Result comes from ChangeKey or RetrieveCaptureProperty. On any failure
        /// the plain DordavanPropertyRequest is returned, so callers must check Result before relying
        /// on its type.
        /// </summary>
        protected DordavanPropertyRequest RetrievePropertyRequest(JObject jsonObject)
        {
            Log.Debug($"{nameof(DordavanCore)} - {nameof(RetrievePropertyRequest)}");

            long result;
            DordavanPropertyRequest req = new DordavanPropertyRequest();

            // Validate required Json keys exist, just to be safe
            bool requiredFields = (jsonObject["params"] is JObject && jsonObject["params"]["property"] != null &&
                    jsonObject["params"]["handle"]?.Type == JTokenType.Integer &&
                    jsonObject["params"]["appId"] != null);
            // handle must be a JSON integer; a numeric string such as "5" fails this check and
            // gives -38.
            if (requiredFields)
            {
                // All properties exist - more checking
                string method = (string)jsonObject["method"];
                long handle = (long)jsonObject["params"]["handle"];
                string appId = (string)jsonObject["params"]["appId"];

                // Created before parsing and filled by reference. It is attached to the request
                // only when both steps below succeed.
                ICaptureProperty prop = SktClassFactory.createCaptureProperty();

                // From here on, jsonObject holds result in place of params, also for the caller,
                // even if later steps fail.
                result = DordavanJson.ChangeKey(jsonObject, "params", "result");
                if (SktErrors.SKTSUCCESS(result))
                {
                    result = RetrieveCaptureProperty(ref prop, jsonObject);
                    if (SktErrors.SKTSUCCESS(result))
                    {
                        // Any method other than troygetproperty yields a set request;
                        // ProcessWebsocketMessage calls this only for the get and set methods.
                        if (method == "troygetproperty")
                        {
                            req = new DordavanGetPropertyRequest();
                        }
                        else
                        {
                            req = new DordavanSetPropertyRequest();
                        }
                        req.handle = handle;
                        req.property = prop;
                        req.appId = appId;
                    }
                }
            }
            else
            {
                result = -38;
            }
            // On failure, req is the plain DordavanPropertyRequest with handle 0 and a null
            // property and appId.
            req.Result = result;

            return req;
        }

        /// <summary>
        /// Checks the same keys as property requests, with guid in place of property and without
        /// renaming. On -38 the returned object keeps handle 0 and null strings.
        /// </summary>
        protected DordavanNotifyDevice RetrieveDeviceNotification(JObject jsonObject)
        {
            Log.Debug($"{nameof(DordavanCore)} - {nameof(RetrieveDeviceNotification)}");

            long result = 0;
            DordavanNotifyDevice ntfy = new DordavanNotifyDevice();

            // Validate required Json keys exist, just to be safe
            bool requiredFields = (jsonObject["params"] is JObject && jsonObject["params"]["handle"]?.Type == JTokenType.Integer &&
                    jsonObject["params"]["appId"] != null &&
                    jsonObject["params"]["guid"] != null);
            
            if (requiredFields)
            {
                // All properties exist - more checking
                long handle = (long)jsonObject["params"]["handle"];
                string appId = (string)jsonObject["params"]["appId"];
                string guid = (string)jsonObject["params"]["guid"];

                ntfy.handle = handle;
                ntfy.appId = appId;
                ntfy.guid = guid;
            }
            else
            {
                result = -38;
            }

            ntfy.Result = result;

            return ntfy;
        }

        /// <summary>
        /// Any request that is not a DordavanGetPropertyRequest raises SetPropertyRequest.
        /// </summary>
        private void OnGetSetPropertyRequest(DordavanPropertyRequest req)
        {
            Log.Debug($"{nameof(DordavanCore)} - {nameof(OnGetSetPropertyRequest)}");

            if (req is DordavanGetPropertyRequest)
            {
                // OnGetPropertyRequest
                GetPropertyRequest?.Invoke(this, req);
            }
            else
            {
                // OnSetPropertyRequest
                SetPropertyRequest?.Invoke(this, req);
            }
        }

        private void OnNotifyDevice(string method, DordavanNotifyDevice msg)
        {
            Log.Debug($"{nameof(DordavanCore)} - {nameof(OnNotifyDevice)}");

            // Any method other than troydeviceopened raises DeviceClosed.
            if (method == "troydeviceopened") DeviceOpened?.Invoke(this, msg);
            else DeviceClosed?.Invoke(this, msg);
        }

        /// <summary>
        /// An empty errorMessage is replaced by BleResult.ToMessage(errorCode). The id is the
        /// current JSON id, not the id of any incoming request.
        /// </summary>
        private string CreateErrorResponse(long errorCode, string errorMessage = "")
        {
            DordavanError message = new() {
                code = errorCode,
                message = errorMessage == string.Empty ? BleResult.ToMessage(errorCode) : errorMessage,
            };
            DordavanErrorRequest errorRequest = new(message, GetJsonId());
            return JsonConvert.SerializeObject(errorRequest, Formatting.Indented);
        }

        /// <summary>
        /// Builds the JSON by concatenation: handle and jsonId are written as bare numbers, and
        /// SerializeProperty's output is inserted unchanged as the property value, so that output
        /// must already be valid JSON. With handle 5, id 7 and Result 0 this gives
        /// {"jsonrpc":"2.0","method":"troygetpropertyresponse","params":{"handle":5,"property":P},"id":7}.
        /// </summary>
        public Task<long> SendPropertyResponseAsync(DordavanPropertyRequest request, CancellationToken cancellationToken)
        {
            string json;
            // Any request that is not the get subclass, including the plain base type, is answered
            // with the set response method.
            string method = request is DordavanGetPropertyRequest
                ? "troygetpropertyresponse"
                : "troysetpropertyresponse";

            string jsonHeader = "{\"jsonrpc\":\"2.0\",\"method\":\"" + method + "\",\"params\":{\"handle\":" + request.handle.ToString() + ",\"property\":";

            string prop = SerializeProperty(request.property);
            string jsonTrailer = "},\"id\":" + jsonId.ToString() + "}";

            if (request.Result == 0)
            {
                json = jsonHeader + prop + jsonTrailer;
            }
            else
            {
                // Errors
                string errorMessage = BleResult.ToMessage(request.Result);
                DordavanError err = new() {
                    code = request.Result,
                    message = errorMessage
                };
                string errorJson = JsonConvert.SerializeObject(err, Formatting.Indented);
                // The error object lands inside params, after property, because the trailer is
                // what closes params. The property is still serialized when there is an error.
                string middle = ", \"error\" : " + errorJson;
                json = jsonHeader + prop + middle + jsonTrailer;
            }

            Log.Debug($"{nameof(DordavanCore)} - {nameof(SendPropertyResponseAsync)}; sending: " + json);

            bool waitForResponse = false;
#pragma warning disable CS1998 // Async method lacks 'await' operators and will run synchronously
            Task<RequestResult> result = RequestAsync(waitForResponse, json, cancellationToken);
            // res.Result rethrows a fault from RequestAsync, so the returned task faults as well;
            // otherwise it yields the request's long code.
            return result.ContinueWith(res => res.Result.Result);
#pragma warning restore CS1998 // Async method lacks 'await' operators and will run synchronously
        }

        // [Open Section] --------------------- Client App <-- Socket --> Dordavan ---------------------
        public override Task<long> OpenAsync(string json, CancellationToken cancellationToken)
        {
            // Sends the open request. On success it reads result.handle into clientHandle and
            // creates the websocket for that handle; Unwrap flattens the nested task so callers
            // get a single Task<long>.
            Task<RequestResult> result = RequestAsync(false, json, cancellationToken);
            return result.ContinueWith(res =>
            {
                // Get the Dordavan handle to communicate with
                if (SktErrors.SKTSUCCESS(res.Result.Result))
                {
                    // A successful reply without a result key returns its code unchanged and
                    // leaves clientHandle and the websocket untouched. A result without a handle
                    // gives -11.
                    if (res.Result.JsonResult["result"] != null)
                    {
                        JToken handleToken = res.Result.JsonResult["result"]["handle"];
                        if (handleToken == null)
                        {
                            res.Result.Result = -11;
                        }
                        else
                        {
                            clientHandle = (long)handleToken;
                            // clientHandle is assigned before the socket is created, so it stays
                            // set even when socket creation fails.
                            Task<long> resSocket = CreateWebSocket(clientHandle);
                            return resSocket.ContinueWith(socketTask =>
                            {
                                // Other socket failures start a close through ICaptureDevice
                                // without awaiting it and return the socket's error code.
                                if (!SktErrors.SKTSUCCESS(socketTask.Result))
                                {
                                    // -15 is turned into an exception, so the returned task faults
                                    // instead of yielding a code.
                                    if (socketTask.Result == -15)
                                    {
                                        throw new Exception("WebSocket not supported");
                                    }
                                    else
                                    {
                                        // get the error
                                        res.Result.Result = socketTask.Result;
                                        // and close the connection
                                        _ = ((ICaptureDevice)this).CloseAsync(cancellationToken);
                                    }
                                }
                                return socketTask.Result;
                            });
                        }
                    }
                }
                return Task.FromResult(res.Result.Result);
            }).Unwrap();
        }

        /// <summary>
        /// Monitoring starts only on a success code. An exception from the open propagates out of
        /// the await, and monitoring is then not started.
        /// </summary>
        public async Task<long> OpenReverseClientAsync(DordavanOpenReverseClientRequest request, CancellationToken cancellationToken = new()) {
            Log.Debug($"{nameof(DordavanCore)} - {nameof(OpenReverseClientAsync)}");

            // The current JSON id replaces whatever id the request held.
            request.id = GetJsonId();
            string json = JsonConvert.SerializeObject(request);
            long result = await ((ICaptureDevice)this).OpenAsync(json, cancellationToken);
            if (SktErrors.SKTSUCCESS(result)) {
                StartWebSocketMonitoring();
            }

            Log.Debug($"{nameof(DordavanCore)} - {nameof(OpenReverseClientAsync)}; returns: {result}");

            return result;
        }

        /// <summary>
        /// The handle from result.handle is cast to int. The reply's code is copied into hr, and a
        /// success without a handle sets -11.
        /// </summary>
        public Task<HandleResult> OpenDeviceAsync(DordavanOpenDeviceRequest request, CancellationToken cancellationToken = new CancellationToken())
        {
            Log.Debug($"{nameof(DordavanCore)} - {nameof(OpenDeviceAsync)}");

            request.id = GetJsonId();
            string json = JsonConvert.SerializeObject(request);
            DordavanJson.ShowSerializedJson(request);

            bool waitForResponse = false;
#pragma warning disable CS1998 // Async method lacks 'await' operators and will run synchronously
            Task<RequestResult> result = RequestAsync(waitForResponse, json, cancellationToken);
            return result.ContinueWith(res =>
            {
                // hr starts with the reply's code. A success reply without a result key leaves
                // Handle at its default.
                HandleResult hr = new() { Result = res.Result.Result };
                if (SktErrors.SKTSUCCESS(res.Result.Result))
                {
                    if (res.Result.JsonResult["result"] != null)
                    {
                        JToken handleToken = res.Result.JsonResult["result"]["handle"];
                        if (handleToken == null)
                        {
                            hr.Result = -11;
                        }
                        else
                        {
                            hr.Handle = (int)handleToken;
                        }
                    }
                }
                return hr;
            });
#pragma warning restore CS1998 // Async method lacks 'await' operators and will run synchronously
        }

        // [Close Section] --------------------- Client App <-- Socket --> Dordavan ---------------------

        public Task<long> CloseAsync(DordavanCloseRequest request, CancellationToken cancellationToken = new CancellationToken())
        {
            // Sends troyclose for the given handle and returns the code. It doesn't stop websocket
            // monitoring; DeinitAsync does that.
            Log.Debug($"{nameof(DordavanCore)} - {nameof(CloseAsync)}");

            request.id = GetJsonId();
            string json = JsonConvert.SerializeObject(request);
            DordavanJson.ShowSerializedJson(request);

            bool waitForReply = false;
#pragma warning disable CS1998 // Async method lacks 'await' operators and will run synchronously
            Task<RequestResult> result = RequestAsync(waitForReply, json, cancellationToken);
            return result.ContinueWith(res => res.Result.Result);
#pragma warning restore CS1998 // Async method lacks 'await' operators and will run synchronously
        }

        // [Notify Section] --------------------- Client App <-- Socket --> Dordavan ---------------------
        public Task<long> SendNotificationAsync(DordavanNotifyEvent notifyEvent, CancellationToken cancellationToken = new CancellationToken())
        {
            // Any id set by the caller is overwritten here. The JSON is indented, unlike the open
            // requests.
            notifyEvent.id = GetJsonId();
            string json = JsonConvert.SerializeObject(notifyEvent, Formatting.Indented);
            Log.Debug($"{nameof(DordavanCore)} - {nameof(SendNotificationAsync)}; json: " + json);

            bool waitForResponse = false;
#pragma warning disable CS1998 // Async method lacks 'await' operators and will run synchronously
            Task<RequestResult> result = RequestAsync(waitForResponse, json, cancellationToken);
            return result.ContinueWith(res => res.Result.Result);
#pragma warning restore CS1998 // Async method lacks 'await' operators and will run synchronously
        }

        public Task<long> SendErrorMessageAsync(DordavanErrorRequest errorRequest, CancellationToken cancellationToken = new CancellationToken())
        {
            // This replaces the id that was passed to the DordavanErrorRequest constructor.
            errorRequest.id = GetJsonId();
            string json = JsonConvert.SerializeObject(errorRequest, Formatting.Indented);
            Log.Debug($"{nameof(DordavanCore)} - {nameof(SendErrorMessageAsync)}; json {json}");

            bool waitForResponse = false;
#pragma warning disable CS1998 // Async method lacks 'await' operators and will run synchronously
            Task<RequestResult> result = RequestAsync(waitForResponse, json, cancellationToken);
            return result.ContinueWith(res => res.Result.Result);
#pragma warning restore CS1998 // Async method lacks 'await' operators and will run synchronously
        }

        /// <summary>
        /// Runs the same rename and property parse as RetrievePropertyRequest on a standalone
        /// object and returns only the code; the parsed property is discarded. Malformed JSON
        /// throws from JObject.Parse.
        /// </summary>
        public long TestCreateProperty(string json)
        {
            ICaptureProperty prop = SktClassFactory.createCaptureProperty();

            JObject job = JObject.Parse(json);

            DordavanJson.ShowSerializedJson(job);

            // Change "params" by "result"
            long result = DordavanJson.ChangeKey(job, "params", "result");

            if (result == 0)
            {
                result = RetrieveCaptureProperty(ref prop, job);
            }
            else
            {
                Log.Error($"{nameof(DordavanCore)} - {nameof(TestCreateProperty)}; ChangeKey error: {result}");
            }
            return result;
        }

        /// <summary>
        /// Feeds text through the same dispatch as socket traffic, so it raises the same events.
        /// </summary>
        public void TestWebsocketMessage(string json)
        {
            ProcessWebsocketMessage(json);
        }

    }
}
