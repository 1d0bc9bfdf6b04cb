// The rules, branches and error paths the jobs rest on, grouped by rule.
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CaptureService;
using Newtonsoft.Json.Linq;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Xunit;
using static BleLib.Tests.JobTests;
using static BleLib.Tests.Session;
using static SocketMobile.Capture.CaptureDeviceProperty;

namespace BleLib.Tests
{
    public class DiscoveryRuleTests
    {
        // AutoDiscoverCommand.OnDeviceDiscoveredAsync: "*" takes any device, else its id must be listed.
        // The Nature alone, so that "*" connects it and not the Echo.
        [Theory]
        [InlineData("*", true)]
        [InlineData("1234;nature", true)]
        [InlineData("1234", false)]
        public async Task FavouritesChooseTheDeviceToConnect(string favorites, bool connects)
        {
            // The edited world is written before StartAsync so the session starts against it;
            // because an edit was given, disposing the session makes World.Restore rewrite the
            // shipped file for the next test.
            World.Write(w => w["devices"] = new JArray(w["devices"][1]));
            await using var s = await StartAsync();
            int n = s.Mark;
            // The placeholder "nature" becomes the Nature's id. No arrival is awaited here,
            // because with "1234" nothing connects and the wait would time out.
            await s.OpenManagerAsync("favorites", favorites.Replace("nature", World.NatureId), waitArrival: false);
            // NoneAsync is true when no Nature arrival follows mark n within 2 seconds. For "1234"
            // it returns true, so !true gives false, which equals connects.
            Assert.Equal(connects, !await s.NoneAsync(m => Arrival(m, "Nature 7788"), n, 2));
        }

        // Both devices match "*" and are reported in the same run: only the first one is connected.
        [Fact]
        public async Task ARunConnectsOnlyTheFirstMatchingDevice()
        {
            await using var s = await StartAsync();
            int n = s.Mark;
            // Mark n is taken before the open, so the first arrival is among the messages watched;
            // it is left out by its name, and only a second device arriving within 2 seconds fails
            // the test.
            string name = Name(await s.OpenManagerAsync("first", "*"));
            Assert.True(await s.NoneAsync(m => Arrival(m) && Name(m) != "BleDeviceManager" && Name(m) != name, n, 2));
        }

        // Manual discovery only while favourites are just the empty one, and at most two scans waiting.
        [Theory]
        [InlineData("\"\"", 0, 0)]      // two double quotes are stored as the empty favourite
        [InlineData("1234;echo", 0, -95)]
        [InlineData("", 2, -16)]
        public async Task ManualDiscoveryNeedsEmptyFavouritesAndAFreeSlot(string favorites, int earlier, int code)
        {
            await using var s = await StartAsync();
            // Only the -95 case has a listed device to wait for. In the other two cases nothing is
            // announced, and waiting would time out.
            await s.OpenManagerAsync("manual", favorites.Replace("echo", World.EchoId), waitArrival: code == -95);
            int n = s.Mark;
            // Each earlier scan that is accepted takes a slot, so in the "" case two accepted
            // scans leave none and the third request gives -16.
            for (int i = 0; i < earlier; i++)
            {
                Assert.Equal(0, Error(await s.SetAsync(s.ManagerHandle, StartDiscovery, TYPE.ULONG, 1000)));
                await Task.Delay(100); // the queue's worker books the scan a moment after the reply
            }
            Assert.Equal(code, Error(await s.SetAsync(s.ManagerHandle, StartDiscovery, TYPE.ULONG, 1000)));
            // This is the number of scans booked in all. For "" it is 2 + 0 = 2, for the empty
            // favourite 0 + 1 = 1, and for -95 it is 0 + 0 = 0.
            int scans = earlier + (code == 0 ? 1 : 0);
            // The test expects one event with id 2 on the manager handle per booked scan, counted
            // from mark n. Until polls every 50 ms for up to 10 seconds.
            await Until(() => s.Host.Received.Skip(n).Count(Event(s.ManagerHandle, 2)) == scans);
        }
    }

    public class DeviceRuleTests
    {
        // What the setters write: each expected command is answered (see the world below) with a
        // battery notification of its own, which reaches the service only if the bytes matched.
        [Theory]
        [InlineData(ID.FriendlyName, TYPE.STRING, "Abc", "00580005820244416263")]
        [InlineData(ID.PowerOffDeviceTimers, TYPE.ARRAY, "00060000001E003C", "005800058202C5001E3C")]
        [InlineData(ID.PowerOffDeviceTimers, TYPE.ARRAY, "00020000001E003C", "005800058202C5001E00")]
        [InlineData(ID.ThemeSelection, TYPE.ARRAY, "01020304", "0058000688020001020304")]
        [InlineData(ID.DataSource, TYPE.DATA_SOURCE, "38,1", "00550002030126")]
        [InlineData(ID.DataConfirmation, TYPE.ULONG, "5", "005800048800010102 0058000388010113")]
        [InlineData(ID.DataConfirmation, TYPE.ULONG, "10", "005800048800010103 005800038801010D")]
        public async Task SettersWriteTheseCommandBytes(int id, int type, string value, string commands)
        {
            // A space separates commands that must be written in order; the DataConfirmation rows
            // expect two writes for one set.
            string[] writes = commands.Split(' ');
            World.Write(w =>
            {
                // Each expected write is appended to the first device's answers. A write whose
                // bytes differ gets no answer, so its battery notification never comes and the
                // wait below times out.
                var answers = (JArray)w["devices"][0]["commands"];
                for (int i = 0; i < writes.Length; i++)
                {
                    // The battery byte is the command's 1-based position as two hex digits, "01"
                    // then "02", so each notification shows which write matched.
                    var battery = new JObject { ["characteristic"] = "2A19", ["value"] = (i + 1).ToString("X2") };
                    answers.Add(new JObject { ["write"] = writes[i], ["respond"] = "00", ["notify"] = new JArray(battery) });
                }
            });
            await using var s = await StartAsync();
            var device = await s.OpenManagerAsync("bytes", World.EchoId);
            long h = Handle(device);
            // The device is opened for the same app before the set; its events are then awaited on
            // handle h.
            await s.Host.OpenAsync(Guid(device), "bytes");
            int n = s.Mark;
            Assert.Equal(0, Error(await s.SetAsync(h, id, type, CaptureServiceHost.ParseValue(type, value))));
            for (int i = 1; i <= writes.Length; i++)
            {
                // This is the event value the test expects for the i-th battery byte. For i = 1 it
                // is 0x64000100 and for i = 2 it is 0x64000200.
                long level = 0x64000000 + (i << 8);
                // Each wait skips only up to mark n, not past earlier matches, so the order in
                // which the notifications arrive is not checked. Each wait allows 6 seconds.
                await s.WaitAsync(m => Event(h, 4)(m) && (long)EventValue(m) == level, n, 6);
            }
        }

        // Refused before anything is written: an unknown trigger, a power-off mask bit other than 0x02/0x04.
        [Theory]
        [InlineData(ID.Trigger, TYPE.BYTE, "9")]
        [InlineData(ID.PowerOffDeviceTimers, TYPE.ARRAY, "00010000001E003C")]
        public async Task BadValuesGiveMinus18(int id, int type, string value)
        {
            await using var s = await StartAsync();
            long h = Handle(await s.OpenManagerAsync("minus18", World.EchoId));
            // The error code comes from the set reply itself; no battery answers are added to the
            // world, so nothing about writes is checked.
            Assert.Equal(-18, Error(await s.SetAsync(h, id, type, CaptureServiceHost.ParseValue(type, value))));
        }

        // The Nature (type 5) and its sibling (type 2): a trigger on the main handle starts the NFC
        // reader, on the sibling the barcode reader; NFC data stays on the main device, barcode data
        // goes to the sibling.
        [Theory]
        [InlineData(5, "https://example.org")]
        [InlineData(2, "0123456789")]
        public async Task NatureSiblingRoutesTriggerAndScans(int type, string text)
        {
            await using var s = await StartAsync();
            int n = s.Mark;
            await s.OpenManagerAsync("sibling", World.NatureId);
            // The main device and its sibling share the name and differ only in params.type, 5 for
            // the main device and 2 for the sibling. Both are awaited from the same mark n, so
            // they may arrive in either order.
            var main = await s.WaitAsync(m => Arrival(m, "Nature 7788") && (int)m["params"]["type"] == 5, n);
            // The sibling is polled with ReadyAsync so that a request sent right after its arrival
            // does not meet -31.
            var sibling = await s.ReadyAsync(await s.WaitAsync(m => Arrival(m, "Nature 7788") && (int)m["params"]["type"] == 2, n));
            await s.Host.OpenAsync(Guid(main), "sibling");
            await s.Host.OpenAsync(Guid(sibling), "sibling");
            long h = Handle(type == 5 ? main : sibling);
            n = s.Mark;
            // The byte 1 is Trigger.OneShotTrigger.
            Assert.Equal(0, Error(await s.SetAsync(h, ID.Trigger, TYPE.BYTE, 1)));
            // The event is matched on any handle, so the assert below is what checks that the data
            // was routed to h.
            var data = await s.WaitAsync(m => Is(m, "troynotifyevent") && (int)m["params"]["event"]["id"] == 3, n);
            Assert.Equal((h, text), ((long)data["params"]["handle"], Text(data)));
        }
    }

    public class ParsingRuleTests
    {
        // TLVParser: short and long-form lengths, a value split over two packets, bad lengths.
        [Theory]
        [InlineData("C3820003414243", -403, "414243")]
        [InlineData("C1050102|030405", -403, "0102030405")]
        [InlineData("C1050102|03", -401, null)]
        [InlineData("C10141", -403, "41")]                 // one three-byte item
        [InlineData("C3820003|414243", -403, "414243")]  // split right after a long-form length
        [InlineData("C100FFFF", -402, null)]
        [InlineData("C385FFFFFFFFFF00", -402, null)]     // more than four length bytes
        [InlineData("C384FFFFFFFF00", -402, null)]       // length beyond int
        public void TlvParserJoinsSplitValuesAndRejectsBadLengths(string packets, long code, string value)
        {
            // A new parser is made for each case, because a split value is joined across calls on
            // the same parser.
            var parser = new TLVParser();
            long result = 0;
            foreach (string packet in packets.Split('|'))
            {
                // Only the result of the last packet is kept. In the data, -401 means more bytes
                // are awaited, -403 a complete value, and -402 a bad length; for example
                // "C1050102" announces five value bytes and yields -401 until "030405" completes
                // them.
                result = parser.IsParseDataCompleteForTLVFormat(Convert.FromHexString(packet));
            }
            Assert.Equal(code, result);
            if (value != null)
            {
                // Values are keyed by tag, taken here as the first two hex digits of the input,
                // for example "C3".
                Assert.Equal(value, Convert.ToHexString(parser.getResult()[packets.Substring(0, 2)]));
            }
        }

        // EchoBleProtocol.AddDecodedData on the samples of EchoBleDevice.TestParsing.
        const string Head = "C05B002DB0C104A0030101C207046CDEAA105780C31C";
        const string Url = "68747470733A2F2F7777772E70726F73706563747061726B2E6F7267";

        [Theory]
        [InlineData(Head + Url, "-403", "https://www.prospectpark.org")]
        [InlineData(Head + "6874747073|3A2F2F7777772E70726F73706563747061726B2E6F7267", "-401 -403", "https://www.prospectpark.org")]
        [InlineData("C05B002DB0C104A0030101C20704|6CDEAA105780C31C" + Url, "-401 -403", "https://www.prospectpark.org")]
        [InlineData("C05B002DFFC104A0030101C207046CDEAA105780C31C" + Url, "-405", null)]
        [InlineData(Head, "-406", null)]
        [InlineData("", "-402", null)]
        public void ScanPacketsDecodeOrGiveTheirErrorCode(string packets, string codes, string text)
        {
            var protocol = new EchoBleProtocol(new EchoBleDevice());
            ScanDataDto scan = null;
            // Select is lazy, so AddDecodedData runs only when string.Join enumerates the results.
            // scan then holds the output of the last packet, which is why the Join must come
            // before scan is read.
            var results = packets.Split('|').Select(p => protocol.AddDecodedData(Convert.FromHexString(p), out scan));
            // Changing the fifth byte from B0 to FF gives -405. The header alone gives -406, and
            // an empty packet gives -402.
            Assert.Equal(codes, string.Join(" ", results));
            Assert.Equal(text, scan == null ? null : Encoding.UTF8.GetString(scan.DataPayload));
        }
    }

    public class MappingRuleTests
    {
        [Theory]
        [InlineData(GattCommunicationStatus.Success, 0)]
        [InlineData(GattCommunicationStatus.Unreachable, -106)]
        [InlineData(GattCommunicationStatus.ProtocolError, -104)]
        [InlineData(GattCommunicationStatus.AccessDenied, -105)]
        public void MapGattStatus(GattCommunicationStatus status, long code)
        {
            // Ble is internal to the library; its mapping is reached by reflection.
            var map = typeof(BleResult).Assembly.GetType("BleLib.Ble").GetMethod("MapGattStatus");
            // MapGattStatus is invoked as a static method, so the target is null; the boxed long
            // is unboxed to compare.
            Assert.Equal(code, (long)map.Invoke(null, new object[] { status }));
        }

        [Theory]
        [InlineData(BluetoothError.Success, 0)]
        [InlineData(BluetoothError.RadioNotAvailable, -620)]
        [InlineData(BluetoothError.ResourceInUse, -621)]
        [InlineData(BluetoothError.DeviceNotConnected, -622)]
        [InlineData(BluetoothError.OtherError, -623)]
        [InlineData(BluetoothError.DisabledByPolicy, -624)]
        [InlineData(BluetoothError.NotSupported, -625)]
        [InlineData(BluetoothError.DisabledByUser, -626)]
        [InlineData(BluetoothError.ConsentRequired, -627)]
        [InlineData(BluetoothError.TransportNotSupported, -628)]
        public void MapBluetoothError(BluetoothError error, long code) => Assert.Equal(code, BleResult.MapBluetoothError(error));

        [Theory]
        [InlineData(-107, -38)]
        [InlineData(0, 0)]
        public void MapBleToCapture(long ble, long capture) => Assert.Equal(capture, BleResult.MapBleToCapture(ble));

        [Theory]
        [InlineData("{'params':{'a':1}}", 0, "{'result':{'a':1}}")]
        [InlineData("{'other':{'a':1}}", -52, "{'other':{'a':1}}")]
        [InlineData("{'params':5}", -52, "{'params':5}")]
        public void ChangeKeyRenamesOnlyAnObjectKey(string json, long code, string after)
        {
            var node = JObject.Parse(json);
            // The key is renamed in place only when its value is an object. A missing key or a
            // non-object value gives -52 and leaves the node as it was, which DeepEquals confirms.
            Assert.Equal(code, DordavanJson.ChangeKey(node, "params", "result"));
            Assert.True(JToken.DeepEquals(JObject.Parse(after), node));
        }

        // A property request needs params.property, params.handle and params.appId.
        [Theory]
        [InlineData("{'handle':1,'appId':'a'}", -38)]
        [InlineData("{'property':{'id':1,'type':0},'appId':'a'}", -38)]
        [InlineData("{'property':{'id':1,'type':0},'handle':1}", -38)]
        [InlineData("{'property':{'id':1,'type':0},'handle':1,'appId':'a'}", 0)]
        public void PropertyRequestNeedsItsKeys(string parameters, long code)
        {
            // The test passes the whole request object, with params nested inside it. Dropping any
            // one of property, handle or appId gives -38.
            using var core = new Probe();
            Assert.Equal(code, core.Parse("{'method':'troygetproperty','params':" + parameters + "}"));
        }

        /// <summary>
        /// The subclass exists only to reach the protected RetrievePropertyRequest. The using
        /// statement disposes it after the single call.
        /// </summary>
        sealed class Probe : DordavanCore
        {
            public long Parse(string json) => RetrievePropertyRequest(JObject.Parse(json)).Result;
        }
    }
}
