// Shared test harness: one simulated Bluetooth world (a copy of stubs/Windows/devices.json in a temp
// folder) and the capture service stand-in hosted in-process on its own port. Tests run one at a time.
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using CaptureService;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BleLib.Tests
{
    static class World
    {
        public const string Url = "http://localhost:18491";
        public static readonly string EchoId = BleUtil.GuidFromBluetoothAddress(0x0A1B2C3D4E5F);
        public static readonly string NatureId = BleUtil.GuidFromBluetoothAddress(0x0A1B2C3D7788);
        static readonly string Dir = Path.Combine(Path.GetTempPath(), "blelib-tests-" + Environment.ProcessId);
        static readonly string File = Path.Combine(Dir, "devices.json");
        static string _original;
        static bool _changed;

        // Before anything touches the Windows stand-in, whose world reads BLE_DEVICES_FILE once.
        [ModuleInitializer]
        internal static void Init()
        {
            _original = System.IO.File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "devices.json"));
            Directory.CreateDirectory(Dir);
            System.IO.File.WriteAllText(File, _original);
            AppDomain.CurrentDomain.ProcessExit += (o, e) => Directory.Delete(Dir, true);
            Environment.SetEnvironmentVariable("BLE_DEVICES_FILE", File);
            Environment.SetEnvironmentVariable("CAPTURE_SERVICE_URL", Url);
            BleDiscovery.DISCOVERY_DURATION = 1000;
            BleDiscovery.DISCOVERY_INTERVAL = 200;
            // Favourites of earlier runs (the cache path is relative off Windows).
            System.IO.File.Delete(Path.GetFullPath("C:\\ProgramData\\Socket Mobile\\Capture\\blelib.db"));
        }

        /// <summary>
        /// Rewrites the world as the shipped file changed by edit, then waits for the world to reread it.
        /// </summary>
        public static void Write(Action<JObject> edit = null)
        {
            var world = JObject.Parse(_original);
            edit?.Invoke(world);
            System.IO.File.WriteAllText(File, world.ToString());
            _changed = edit != null;
            System.Threading.Thread.Sleep(500);
        }

        public static void Restore()
        {
            if (_changed)
            {
                Write();
            }
        }
    }

    /// <summary>
    /// The capture service stand-in plus a BleManager joined to it as the service joins it.
    /// </summary>
    sealed class Session : IAsyncDisposable
    {
        public readonly CaptureServiceHost Host = new CaptureServiceHost();
        public BleManager Manager;
        public JObject ManagerOpen;

        public long ManagerHandle => Handle(ManagerOpen);
        public string ManagerGuid => Guid(ManagerOpen);
        public int Mark => Host.Received.Count;

        public static async Task<Session> StartAsync()
        {
            var s = new Session();
            s.Host.Start(World.Url);
            s.Manager = new BleManager(Serilog.Core.Logger.None);
            Assert.Equal(0, await s.Manager.InitAsync());
            s.ManagerOpen = await s.WaitAsync(m => Arrival(m, "BleDeviceManager"));
            return s;
        }

        public Task<JObject> WaitAsync(Func<JObject, bool> match, int skip = 0, double seconds = 10)
            => Host.WaitForAsync(match, TimeSpan.FromSeconds(seconds), skip);

        public async Task<bool> NoneAsync(Func<JObject, bool> match, int skip, double seconds)
        {
            try
            {
                await WaitAsync(match, skip, seconds);
                return false;
            }
            catch (TimeoutException)
            {
                return true;
            }
        }

        public static async Task Until(Func<bool> condition, double seconds = 10)
        {
            for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(50))
            {
                Assert.True(DateTime.UtcNow < end, "condition not met in time");
            }
        }

        /// <summary>
        /// Opens the device manager for the app, after storing its favourites when given, and
        /// returns the first device announced after that.
        /// </summary>
        public async Task<JObject> OpenManagerAsync(string appId, string favorites = null, bool waitArrival = true)
        {
            if (favorites != null)
            {
                await Manager.SetFavorite(appId, favorites);
            }
            int n = Mark;
            await Host.OpenAsync(ManagerGuid, appId);
            return waitArrival ? await ReadyAsync(await WaitAsync(m => Arrival(m) && Name(m) != "BleDeviceManager", n)) : null;
        }

        /// <summary>
        /// The library takes a device's handle only when the arrival's reply reaches it, so requests
        /// sent on seeing the arrival could still meet -31.
        /// </summary>
        public async Task<JObject> ReadyAsync(JObject arrival)
        {
            for (int i = 0; Error(await GetAsync(Handle(arrival), 65538)) == -31; i++)
            {
                Assert.True(i < 50, "device handle not taken");
                await Task.Delay(20);
            }
            return arrival;
        }

        public async Task<JObject> GetAsync(long handle, int id, int type = 0, JToken value = null)
        {
            int n = Mark;
            await Host.GetAsync(handle, id, "test", type, value);
            return await WaitAsync(m => Response(m, "troygetpropertyresponse", handle, id), n);
        }

        public async Task<JObject> SetAsync(long handle, int id, int type, JToken value)
        {
            int n = Mark;
            await Host.SetAsync(handle, id, type, value, "test");
            return await WaitAsync(m => Response(m, "troysetpropertyresponse", handle, id), n);
        }

        public static bool Is(JObject m, string method) => (string)m["method"] == method;
        public static bool Arrival(JObject m, string name = null) => Is(m, "troyopendevice") && (name == null || Name(m) == name);
        public static bool Closed(JObject m, long handle) => Is(m, "troyclose") && (long)m["params"]["handle"] == handle;
        static bool Response(JObject m, string method, long handle, int id)
            => Is(m, method) && (long)m["params"]["handle"] == handle && (int)m["params"]["property"]["id"] == id;
        public static Func<JObject, bool> Event(long handle, int id)
            => m => Is(m, "troynotifyevent") && (long)m["params"]["handle"] == handle && (int)m["params"]["event"]["id"] == id;

        public static string Name(JObject open) => (string)open["params"]["name"];
        public static string Guid(JObject open) => (string)open["params"]["guid"];
        public static long Handle(JObject open) => (long)open["reply"]["result"]["handle"];
        public static long Error(JObject response) => (long?)response["params"]["error"]?["code"] ?? 0;
        public static JToken Value(JObject response) => response["params"]["property"]["value"];
        public static JToken EventValue(JObject ev) => ev["params"]["event"]["value"];
        public static string Text(JObject ev) => Encoding.UTF8.GetString(EventValue(ev)["data"].ToObject<byte[]>());
        public static string Hex(JToken bytes) => Convert.ToHexString(bytes.Select(b => (byte)b).ToArray());

        /// <summary>
        /// Stops the manager as the service does, once devices stopped arriving (a connection still
        /// under way when the manager closes would stay up unannounced). A device the stop left
        /// connected (CommandQueue drops a command its worker takes just as DeInitAsync cancels it)
        /// is let go, so that later tests still find it advertising.
        /// </summary>
        public async Task StopAsync()
        {
            for (int seen = -1; seen != Host.Received.Count(m => Arrival(m)); await Task.Delay(300))
            {
                seen = Host.Received.Count(m => Arrival(m));
            }
            var devices = Manager.ConnectedDeviceList.ToList();
            await Manager.DeInitAsync(true);
            Manager = null;
            await Task.Delay(100);
            foreach (var device in devices.Where(d => d.BluetoothLEDevice != null))
            {
                device.Disconnect();
            }
        }

        public async ValueTask DisposeAsync()
        {
            if (Manager != null)
            {
                await StopAsync();
            }
            Host.Stop();
            World.Restore();
        }
    }
}
