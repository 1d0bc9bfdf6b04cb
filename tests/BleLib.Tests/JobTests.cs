// One test a job (PLAN.md, "The jobs"), each through BleManager and the hosted capture service stand-in.
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static BleLib.Tests.Session;
using static SocketMobile.Capture.CaptureDeviceProperty;

namespace BleLib.Tests
{
    /// <summary>
    /// Exercises BleManager end to end. Each test starts a session, drives the manager through the
    /// host's web-socket requests, and asserts on the JSON messages the host received. Before
    /// acting, a test records s.Mark so that WaitAsync and NoneAsync only search messages that
    /// arrive afterwards. World.Write reshapes the shared world data, such as the device list or
    /// the radio state, before or during a session. Each session is declared with await using, so
    /// its disposal runs even when an assertion fails.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Integer ids that are only compared with the manager's replies or sent as property ids.
        /// The first is the manager's reported type, and the other two are the favourites property
        /// and the start-discovery property.
        /// </summary>
        internal const int ManagerType = 17104897, Favorites = 328193, StartDiscovery = 1245696;

        [Fact]
        public async Task Job01_StartOpensTheReverseClientAndAnnouncesTheDeviceManager()
        {
            await using var s = await StartAsync();
            // The reverse client's handle must equal the handle the manager was announced with,
            // which ties the manager to that client.
            var client = await s.WaitAsync(m => Is(m, "troyopenreverseclient"));
            Assert.Equal(ManagerType, (int)s.ManagerOpen["params"]["type"]);
            Assert.Equal(Handle(client), (long)s.ManagerOpen["params"]["handle"]);
            // The service's requests come over the web socket.
            Assert.Equal(ManagerType, (int)Value(await s.GetAsync(s.ManagerHandle, ID.DeviceTypeAndSubType)));

            // A reverse client whose web socket the service refuses (closed before it connects) fails the start.
            await s.StopAsync();
            // After the stop, each line the host logs for a new reverse client triggers a posted
            // troyclose for the largest handle in Host.Handles. The .Wait() makes the post finish
            // inside the handler, so the socket is closed before the manager can connect.
            s.Host.Output += line =>
            {
                if (line.StartsWith("< reverse client handle="))
                {
                    string close = $"{{\"method\":\"troyclose\",\"params\":{{\"handle\":{s.Host.Handles.Keys.Max()}}}}}";
                    new System.Net.Http.HttpClient().PostAsync(World.Url, new System.Net.Http.StringContent(close)).Wait();
                }
            };
            // With its reverse client closed, a fresh manager's InitAsync must return non-zero;
            // Job11 shows that 0 is success.
            Assert.NotEqual(0, await new BleManager(Serilog.Core.Logger.None).InitAsync());
        }

        [Fact]
        public async Task Job02_StopClosesTheDevicesTheManagerAndTheReverseClient()
        {
            await using var s = await StartAsync();
            long client = Handle(await s.WaitAsync(m => Is(m, "troyopenreverseclient")));
            long device = Handle(await s.OpenManagerAsync("job2", World.EchoId));
            // The mark is taken after opening, so the three closes are searched only among the
            // messages the stop produced.
            int n = s.Mark;
            await s.StopAsync();
            // Each handle is searched from the same mark, so the check does not depend on the
            // order the closes arrive in.
            foreach (long handle in new[] { device, s.ManagerHandle, client })
            {
                await s.WaitAsync(m => Closed(m, handle), n, 2);
            }
        }

        [Fact]
        public async Task Job03_OpeningTheManagerConnectsAndAnnouncesADeviceAndItsSibling()
        {
            // Only the second device entry is kept, so it is the only device that can connect.
            World.Write(w => w["devices"] = new JArray(w["devices"][1])); // the Nature alone
            await using var s = await StartAsync();
            int n = s.Mark;
            var device = await s.OpenManagerAsync("job3"); // no favourites stored: "*"
            // The device is announced with type 5, and its message carries the manager's handle
            // rather than a separate one.
            Assert.Equal(("Nature 7788", 5), (Name(device), (int)device["params"]["type"]));
            Assert.Equal((long)s.ManagerOpen["params"]["handle"], (long)device["params"]["handle"]);
            // The sibling is a second arrival with the same name and type 2, found among the
            // messages after the mark.
            await s.WaitAsync(m => Arrival(m, "Nature 7788") && (int)m["params"]["type"] == 2, n);
        }

        [Fact]
        public async Task Job04_ManagerPropertiesGetAndSetFavourites()
        {
            await using var s = await StartAsync();
            await s.OpenManagerAsync("job4", World.EchoId);
            // Favorites starts out holding the id passed to OpenManagerAsync.
            Assert.Equal(World.EchoId, (string)Value(await s.GetAsync(s.ManagerHandle, Favorites)));
            // A ';'-separated list is set and then read back unchanged.
            Assert.Equal(0, Error(await s.SetAsync(s.ManagerHandle, Favorites, TYPE.STRING, "1234;*")));
            Assert.Equal("1234;*", (string)Value(await s.GetAsync(s.ManagerHandle, Favorites)));
            // An unknown property id on the manager yields -15.
            Assert.Equal(-15, Error(await s.GetAsync(s.ManagerHandle, 999)));
        }

        [Fact]
        public async Task Job05_ManualDiscoveryReportsEachDeviceThenCompletes()
        {
            await using var s = await StartAsync();
            // With empty favourites nothing connects, so the test does not wait for an arrival.
            await s.OpenManagerAsync("job5", "", waitArrival: false);
            int n = s.Mark;
            Assert.Equal(0, Error(await s.SetAsync(s.ManagerHandle, StartDiscovery, TYPE.ULONG, 1000)));
            // A manager event of type 2 ends discovery. The type 1 events between the mark and
            // that message are the device reports, and each report's value is a JSON string that
            // gets parsed.
            var done = await s.WaitAsync(Event(s.ManagerHandle, 2), n);
            var found = s.Host.Received.Skip(n).TakeWhile(m => m != done).Where(Event(s.ManagerHandle, 1))
                .Select(m => JObject.Parse((string)EventValue(m))).ToList();
            // Sorting the names makes the check independent of discovery order.
            Assert.Equal(new[] { "Echo 4E5F", "Nature 7788" }, found.Select(d => (string)d["name"]).OrderBy(x => x));
            var echo = found.Single(d => (string)d["name"] == "Echo 4E5F");
            Assert.Equal(World.EchoId, (string)echo["identifierUUID"]);
            Assert.Equal("7A4385C9-F7C7-4E22-9AFD-16D68FC588CA", (string)echo["serviceUUID"], ignoreCase: true);
        }

        [Fact]
        public async Task Job06_AnOpenDeviceRelaysScansAndBatteryUntilClosed()
        {
            await using var s = await StartAsync();
            var device = await s.OpenManagerAsync("job6", World.EchoId);
            long h = Handle(device);
            // Scans and battery are relayed only once the host itself has opened the device by its
            // GUID.
            await s.Host.OpenAsync(Guid(device), "job6");
            int n = s.Mark;
            // Setting the trigger to 1 should produce a data event (type 3) and then a battery
            // event (type 4) for this handle.
            await s.SetAsync(h, ID.Trigger, TYPE.BYTE, 1);
            var data = await s.WaitAsync(Event(h, 3), n);
            Assert.Equal(("https://example.com", 38, "QR Code"), (Text(data), (int)EventValue(data)["id"], (string)EventValue(data)["name"]));
            Assert.Equal(0x64003800, (long)EventValue(await s.WaitAsync(Event(h, 4), n)));

            // After the host closes the device, the same trigger must produce neither event, so
            // NoneAsync returns true.
            await s.Host.CloseAsync(Guid(device), "job6");
            n = s.Mark;
            await s.SetAsync(h, ID.Trigger, TYPE.BYTE, 1);
            Assert.True(await s.NoneAsync(m => Event(h, 3)(m) || Event(h, 4)(m), n, 1));

            // Closing the manager's GUID from the host makes IsDeviceManagerOpen false, and Until
            // polls until that holds.
            await s.Host.CloseAsync(s.ManagerGuid, "job6");
            await Until(() => !s.Manager.IsDeviceManagerOpen());
        }

        [Fact]
        public async Task Job07_DeviceGetProperties()
        {
            await using var s = await StartAsync();
            long h = Handle(await s.OpenManagerAsync("job7", World.EchoId));
            // Each row gives the property id, the type to send, an optional value to send, and the
            // expected text of the result.
            var expected = new (int Id, int Type, string Value, string Expected)[]
            {
                (ID.DeviceTypeAndSubType, TYPE.NONE, null, "1"),
                (ID.FriendlyName, TYPE.NONE, null, "Echo 4E5F"),
                (ID.BatteryLevel, TYPE.NONE, null, 0x64003900.ToString()),
                (ID.FirmwareVersion, TYPE.NONE, null, "1.4.12"),
                (ID.UniqueDeviceIdentifier, TYPE.NONE, null, World.EchoId),
                (ID.BluetoothAddress, TYPE.NONE, null, "0A1B2C3D4E5F"),
                (ID.DeviceSpecificCommand, TYPE.ARRAY, "005800028102C5", "00580002810A1E"),
                (ID.PowerOffDeviceTimers, TYPE.NONE, null, "00580002810A1E"),
                (ID.ThemeSelection, TYPE.NONE, null, "005800048107000102"),
                (ID.DataSource, TYPE.DATA_SOURCE, "38,0", "1"),
            };
            foreach (var p in expected)
            {
                // A value is parsed with ParseValue and sent only for rows that give one.
                var r = await s.GetAsync(h, p.Id, p.Type, p.Value == null ? null : CaptureService.CaptureServiceHost.ParseValue(p.Type, p.Value));
                Assert.Equal(0, Error(r));
                JToken v = Value(r);
                // Array results are compared as hex, object results by their status field, and
                // anything else as a string.
                Assert.Equal(p.Expected, v is JArray ? Hex(v) : v is JObject ? (string)v["status"] : (string)v);
            }
            // An unknown handle yields -31, while an unknown property on a known handle yields
            // -15.
            Assert.Equal(-31, Error(await s.GetAsync(9999, ID.FriendlyName)));
            Assert.Equal(-15, Error(await s.GetAsync(h, 999)));
        }

        [Fact]
        public async Task Job08_DeviceSetPropertiesWriteTheirCommandAndReportTheResult()
        {
            await using var s = await StartAsync();
            var device = await s.OpenManagerAsync("job8", World.EchoId);
            long h = Handle(device);
            await s.Host.OpenAsync(Guid(device), "job8");
            int n = s.Mark;
            // The device specific command writes its bytes as they are: here the trigger command.
            Assert.Equal(0, Error(await s.SetAsync(h, ID.DeviceSpecificCommand, TYPE.ARRAY, new JArray(0, 0x58, 0, 0, 0xB2))));
            // The raw bytes cause the same data event that setting the trigger does.
            Assert.Equal("https://example.com", Text(await s.WaitAsync(Event(h, 3), n)));
            Assert.Equal(-15, Error(await s.SetAsync(h, 999, TYPE.NONE, null)));
        }

        [Fact]
        public async Task Job09_DisconnectRemovesTheDeviceAndDiscoveryFindsItAgain()
        {
            await using var s = await StartAsync();
            long h = Handle(await s.OpenManagerAsync("job9", World.EchoId));
            int n = s.Mark;
            // DisconnectDevice must succeed and then close the device's handle.
            Assert.Equal(0, Error(await s.SetAsync(h, ID.DisconnectDevice, TYPE.NONE, null)));
            await s.WaitAsync(m => Closed(m, h), n);
            // The device must reappear under a different handle, which shows it was rediscovered
            // and not reused.
            Assert.NotEqual(h, Handle(await s.WaitAsync(m => Arrival(m, "Echo 4E5F"), n)));
        }

        [Fact]
        public async Task Job10_RadioOffWithdrawsTheManagerAndRadioOnAnnouncesItAgain()
        {
            await using var s = await StartAsync();
            int n = s.Mark;
            // Turning the radio off closes the manager's handle; turning it on must announce a new
            // BleDeviceManager.
            World.Write(w => w["radio"] = "Off");
            await s.WaitAsync(m => Closed(m, s.ManagerHandle), n);
            n = s.Mark;
            World.Write(w => w["radio"] = "On");
            await s.WaitAsync(m => Arrival(m, "BleDeviceManager"), n);
        }

        [Fact]
        public async Task Job11_ConnectionLossIsReportedAndANewManagerRegisters()
        {
            await using var s = await StartAsync();
            // RunContinuationsAsynchronously keeps the test's continuation from running inline on
            // the thread that raises the event.
            var lost = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            s.Manager.WebSocketConnectionLost += (o, e) => lost.TrySetResult();
            // Restarting the host drops the manager's web socket, which should raise
            // WebSocketConnectionLost within ten seconds.
            s.Host.Stop();
            s.Host.Start(World.Url);
            int n = s.Mark;
            await lost.Task.WaitAsync(TimeSpan.FromSeconds(10));

            // What the service does: tear down without a stop, then build a new manager.
            await s.Manager.DeInitAsync(false);
            s.Manager = new BleManager(Serilog.Core.Logger.None);
            Assert.Equal(0, await s.Manager.InitAsync());
            await s.WaitAsync(m => Is(m, "troyopenreverseclient"), n);
            await s.WaitAsync(m => Arrival(m, "BleDeviceManager"), n);
            // No troyclose may follow the mark, so the teardown and the new manager sent no
            // closes.
            Assert.DoesNotContain(s.Host.Received.Skip(n), m => Is(m, "troyclose"));
        }

        [Fact]
        public async Task Job12_AGattFailureReachesTheServiceAsAnErrorMessage()
        {
            // The Echo alone, without its Echo service: the GATT session fails with -107.
            World.Write(w =>
            {
                // The first device, with its last service removed, becomes the only device in the
                // world.
                var echo = w["devices"][0];
                ((JArray)echo["services"]).Last.Remove();
                w["devices"] = new JArray(echo);
            });
            await using var s = await StartAsync();
            int n = s.Mark;
            await s.OpenManagerAsync("job12", waitArrival: false);
            // An error reply is recognised as a message with no method and an error field.
            var error = await s.WaitAsync(m => m["method"] == null && m["error"] != null, n);
            Assert.Equal(-38, (long)error["error"]["code"]); // -107 as MapBleToCapture maps it
            // The failed device must never be announced.
            Assert.DoesNotContain(s.Host.Received.Skip(n), m => Arrival(m, "Echo 4E5F"));
        }
    }
}
