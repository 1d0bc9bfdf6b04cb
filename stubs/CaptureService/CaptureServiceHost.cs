// Stand-in for the local capture service that BleLib registers with. It answers the client's JSON-RPC
// requests on CAPTURE_SERVICE_URL (default http://localhost:18481, loopback), keeps the web socket of
// each reverse client (?handle=<client handle>), reports readably what the client sends, and pushes
// what an application would: device opened/closed and get/set property requests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static SocketMobile.Capture.CaptureDeviceProperty;

namespace CaptureService
{
    public sealed class CaptureServiceHost : IDisposable
    {
        public const string DefaultAppId = "console";

        private readonly object _lock = new object();
        private readonly List<JObject> _received = new List<JObject>();
        private readonly List<(Func<JObject, bool> Match, TaskCompletionSource<JObject> Done)> _waiters = new List<(Func<JObject, bool>, TaskCompletionSource<JObject>)>();
        // Handle -> params of the open request; a device's params.handle is its reverse client.
        private readonly Dictionary<long, JObject> _handles = new Dictionary<long, JObject>();
        private readonly Dictionary<long, (WebSocket Socket, SemaphoreSlim Gate)> _sockets = new Dictionary<long, (WebSocket, SemaphoreSlim)>();
        private HttpListener _listener;
        private long _nextHandle;
        private int _nextId;

        /// <summary>
        /// One readable line per message received ("&lt; ...") or sent ("&gt; ...").
        /// </summary>
        public event Action<string> Output;

        /// <summary>
        /// Every JSON-RPC message the client posted, in order, each with the stand-in's "reply" added.
        /// </summary>
        public IReadOnlyList<JObject> Received
        {
            get { lock (_lock) return _received.ToList(); }
        }

        /// <summary>
        /// Open handles: reverse clients (appId, ...) and devices (handle = client, guid, name, type).
        /// </summary>
        public IReadOnlyDictionary<long, JObject> Handles
        {
            get { lock (_lock) return new Dictionary<long, JObject>(_handles); }
        }

        public void Start(string url = null)
        {
            url = (url ?? Environment.GetEnvironmentVariable("CAPTURE_SERVICE_URL") ?? "http://localhost:18481").TrimEnd('/') + "/";
            _listener = new HttpListener();
            _listener.Prefixes.Add(url);
            _listener.Start();
            _ = AcceptAsync(_listener);
            Print($"capture service listening on {url}");
        }

        /// <summary>
        /// Drops every web socket and forgets all handles, as a service that went away would.
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                foreach (var s in _sockets.Values)
                {
                    s.Socket.Abort();
                }
                _sockets.Clear();
                _handles.Clear();
            }
            _listener?.Close();
            _listener = null;
        }

        public void Dispose() => Stop();

        public Task OpenAsync(string guid, string appId = DefaultAppId) => NotifyAsync("troydeviceopened", guid, appId);

        public Task CloseAsync(string guid, string appId = DefaultAppId) => NotifyAsync("troydeviceclosed", guid, appId);

        public Task GetAsync(long handle, int id, string appId = DefaultAppId, int type = TYPE.NONE, JToken value = null)
            => PropertyAsync("troygetproperty", handle, id, type, value, appId);

        public Task SetAsync(long handle, int id, int type, JToken value, string appId = DefaultAppId)
            => PropertyAsync("troysetproperty", handle, id, type, value, appId);

        /// <summary>
        /// The first received message after the first <paramref name="skip"/> ones that matches,
        /// waiting for it if needed; TimeoutException when none comes in time.
        /// </summary>
        public async Task<JObject> WaitForAsync(Func<JObject, bool> match, TimeSpan timeout, int skip = 0)
        {
            var done = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_lock)
            {
                JObject found = _received.Skip(skip).FirstOrDefault(m => Matches(match, m));
                if (found != null)
                {
                    return found;
                }
                _waiters.Add((match, done));
            }
            if (await Task.WhenAny(done.Task, Task.Delay(timeout)) != done.Task)
            {
                lock (_lock) _waiters.RemoveAll(w => w.Done == done);
                throw new TimeoutException("no matching message from the capture client");
            }
            return await done.Task;
        }

        /// <summary>
        /// Text typed at the console as the value of a property of the given type: a number, hex
        /// bytes, "id,status" for a data source, else the text itself; none for TYPE.NONE.
        /// </summary>
        public static JToken ParseValue(int type, string text)
        {
            switch (type)
            {
                case TYPE.NONE: return null;
                case TYPE.BYTE:
                case TYPE.ULONG: return long.Parse(text);
                case TYPE.ARRAY: return new JArray(Convert.FromHexString(text).Select(b => (int)b));
                case TYPE.DATA_SOURCE:
                    string[] parts = text.Split(',');
                    return new JObject { ["id"] = int.Parse(parts[0]), ["status"] = int.Parse(parts[1]) };
                default: return text;
            }
        }

        private Task NotifyAsync(string method, string guid, string appId)
        {
            KeyValuePair<long, JObject> device;
            lock (_lock) device = _handles.FirstOrDefault(h => (string)h.Value["guid"] == guid);
            return SendAsync(ClientOf(device.Key), method, new JObject { ["handle"] = device.Key, ["appId"] = appId, ["guid"] = guid });
        }

        private Task PropertyAsync(string method, long handle, int id, int type, JToken value, string appId)
        {
            var property = new JObject { ["id"] = id, ["type"] = type };
            if (value != null)
            {
                property["value"] = value;
            }
            return SendAsync(ClientOf(handle), method, new JObject { ["handle"] = handle, ["appId"] = appId, ["property"] = property });
        }

        private long ClientOf(long handle)
        {
            lock (_lock) return _handles.TryGetValue(handle, out JObject p) && p["guid"] != null ? (long)p["handle"] : handle;
        }

        /// <summary>
        /// Goes to the web socket of the given reverse client, else to the latest one.
        /// </summary>
        private async Task SendAsync(long client, string method, JObject parameters)
        {
            var message = new JObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = parameters, ["id"] = Interlocked.Increment(ref _nextId) };
            (WebSocket Socket, SemaphoreSlim Gate) target;
            lock (_lock)
            {
                if (!_sockets.TryGetValue(client, out target))
                {
                    target = _sockets.OrderBy(s => s.Key).Select(s => s.Value).LastOrDefault();
                }
            }
            if (target.Socket == null)
            {
                throw new InvalidOperationException("no reverse client is connected");
            }
            Print($"> {method} {parameters.ToString(Formatting.None)}");
            await target.Gate.WaitAsync();
            try
            {
                await target.Socket.SendAsync(Encoding.UTF8.GetBytes(message.ToString(Formatting.None)), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                target.Gate.Release();
            }
        }

        private async Task AcceptAsync(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = context.Request.IsWebSocketRequest ? KeepSocketAsync(context) : AnswerAsync(context);
            }
        }

        private async Task AnswerAsync(HttpListenerContext context)
        {
            string body = await new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEndAsync();
            JObject reply;
            try
            {
                reply = Answer(JObject.Parse(body));
            }
            catch (JsonException)
            {
                reply = Reply(null, null, -32700, "parse error");
            }
            byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }

        private JObject Answer(JObject request)
        {
            string method = (string)request["method"];
            JObject p = request["params"] as JObject ?? new JObject();
            JToken id = request["id"];
            JObject reply;
            string text;
            switch (method)
            {
                case "troyopenreverseclient":
                case "troyopendevice":
                    long handle = Interlocked.Increment(ref _nextHandle);
                    lock (_lock) _handles[handle] = p;
                    reply = Reply(id, new JObject { ["handle"] = handle });
                    text = method == "troyopendevice"
                        ? $"arrival handle={handle} name=\"{p["name"]}\" type={p["type"]} guid={p["guid"]} client={p["handle"]}"
                        : $"reverse client handle={handle} appId={p["appId"]}";
                    break;
                case "troyclose":
                    reply = Reply(id, new JObject());
                    text = Close((long?)p["handle"] ?? 0, ref reply);
                    break;
                case "troynotifyevent":
                    reply = Reply(id, new JObject());
                    JToken ev = p["event"];
                    JToken data = ev?["value"]?.Type == JTokenType.Object ? ev["value"]["data"] : null;
                    string value = data == null ? Show(ev?["value"])
                        : $"data id={ev["value"]["id"]} name=\"{ev["value"]["name"]}\" text=\"{Encoding.UTF8.GetString(data.ToObject<byte[]>() ?? new byte[0])}\"";
                    text = $"event handle={p["handle"]} id={ev?["id"]} type={ev?["type"]} value={value}";
                    break;
                case "troygetpropertyresponse":
                case "troysetpropertyresponse":
                    reply = Reply(id, new JObject());
                    JToken prop = p["property"];
                    text = $"{method.Substring(4, 3)} response handle={p["handle"]} id={prop?["id"]} type={prop?["type"]} value={Show(prop?["value"])} "
                        + $"error={p["error"]?["code"] ?? 0}{(p["error"] != null ? $" \"{p["error"]["message"]}\"" : "")}";
                    break;
                case null when request["error"] != null:
                    reply = Reply(id, new JObject());
                    text = $"error code={request["error"]["code"]} message=\"{request["error"]["message"]}\"";
                    break;
                default:
                    reply = Reply(id, null, -32601, "method not found");
                    text = $"unknown method {method}";
                    break;
            }
            Print($"< {text}");
            request["reply"] = reply;
            lock (_lock)
            {
                _received.Add(request);
                foreach (var w in _waiters.Where(w => Matches(w.Match, request)).ToList())
                {
                    _waiters.Remove(w);
                    w.Done.TrySetResult(request);
                }
            }
            return reply;
        }

        /// <summary>
        /// Closing a reverse client also drops its devices and closes its web socket. An unknown
        /// handle gets error -31.
        /// </summary>
        private string Close(long handle, ref JObject reply)
        {
            lock (_lock)
            {
                if (!_handles.Remove(handle, out JObject p))
                {
                    reply = Reply(reply["id"], null, -31, "unknown handle");
                    return $"close of unknown handle {handle}";
                }
                if (p["guid"] != null)
                {
                    return $"removal handle={handle} name=\"{p["name"]}\" guid={p["guid"]}";
                }
                foreach (long device in _handles.Where(h => (long?)h.Value["handle"] == handle).Select(h => h.Key).ToList())
                {
                    _handles.Remove(device);
                }
                if (_sockets.Remove(handle, out var s))
                {
                    _ = s.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "reverse client closed", CancellationToken.None);
                }
                return $"reverse client closed handle={handle}";
            }
        }

        private async Task KeepSocketAsync(HttpListenerContext context)
        {
            long.TryParse(context.Request.QueryString["handle"], out long client);
            bool known;
            lock (_lock) known = _handles.TryGetValue(client, out JObject p) && p["guid"] == null;
            if (!known)
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                return;
            }
            WebSocket socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            lock (_lock) _sockets[client] = (socket, new SemaphoreSlim(1));
            Print($"< web socket open for client {client}");
            try
            {
                var buffer = new byte[1024];
                while ((await socket.ReceiveAsync(buffer, CancellationToken.None)).MessageType != WebSocketMessageType.Close)
                {
                }
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            }
            catch (Exception)
            {
                // Aborted by either side.
            }
            lock (_lock)
            {
                if (_sockets.TryGetValue(client, out var s) && s.Socket == socket)
                {
                    _sockets.Remove(client);
                }
            }
            Print($"< web socket closed for client {client}");
        }

        private static JObject Reply(JToken id, JObject result, long code = 0, string message = null)
        {
            var reply = new JObject { ["jsonrpc"] = "2.0", ["id"] = id };
            if (result != null)
            {
                reply["result"] = result;
            }
            else
            {
                reply["error"] = new JObject { ["code"] = code, ["message"] = message };
            }
            return reply;
        }

        /// <summary>
        /// Arrays of numbers as hex bytes, anything else as compact JSON; "none" when absent.
        /// </summary>
        private static string Show(JToken value)
        {
            if (value is JArray array && array.All(t => t.Type == JTokenType.Integer))
            {
                return Convert.ToHexString(array.Select(t => (byte)t).ToArray());
            }
            return value?.ToString(Formatting.None) ?? "none";
        }

        private static bool Matches(Func<JObject, bool> match, JObject message)
        {
            try
            {
                return match(message);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void Print(string line) => Output?.Invoke(line);
    }
}
