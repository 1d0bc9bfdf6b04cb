/*
 * Discovers BLE devices with Windows advertisement watchers. Two active watchers, filtered on
 * service UUIDs, record each matching Bluetooth address in a shared cache. A passive watcher keyed
 * on the Complete Local Name data type waits for a scan response from a cached address, then
 * builds a device and raises DeviceDiscovered. Init must run before discovery starts, and event
 * handlers serialize on one lock object. StopBleDiscoveryAsync waits, with a timeout, for a
 * TaskCompletionSource that the Stopped handler completes once every watcher reports Stopped.
 */
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Security.Cryptography;

namespace BleLib {

	public class BleDiscovery
	{
		/// <summary>
		/// After this wait StopBleDiscoveryAsync gives up and returns 1, even though the watchers
		/// may still stop later.
		/// </summary>
		private const int ADVERTISEMENT_WATCHER_STOP_TIMEOUT = 5000; // 5 seconds
		private BleRadioMonitor _bleRadioMonitor;
		/// <summary>
		/// StartBleDiscovery makes at most five availability checks, one second apart, with no
		/// delay before the first, so it waits about four seconds at most.
		/// </summary>
		private const int MAX_RETRIES = 5;
		private const int DELAY_RETRIES = 1000; // milliseconds
		private const int BASE_RETRY = 0;

		public static int DISCOVERY_DURATION = 5000; // duration in milliseconds
		public static int DISCOVERY_INTERVAL = 10000; // interval in milliseconds

		private const byte COMPLETE_LOCAL_NAME_DATA_TYPE = 0x09; // Complete Local Name

		private List<BluetoothLEAdvertisementWatcher> _bleAdvertisementWatcherList;
		/// <summary>
		/// Only the keys matter and every value is true. An entry lives from a service-filtered
		/// advertisement until a scan response from that address is handled, or until discovery
		/// stops.
		/// </summary>
		private ConcurrentDictionary<UInt64, bool> _bluetoothAddressesCached; // caching addresses of advertisements received from filtered serive UUID's
		private Object _lockEvents;
		/// <summary>
		/// Non-null only while StopBleDiscoveryAsync is waiting, so it also marks a stop in
		/// progress.
		/// </summary>
		private TaskCompletionSource<bool> _advertisementWatchersStoppedTcs;
		private bool _isDiscoveryRunning = false;

		public event EventHandler<long> WatcherError;
		public event EventHandler<EchoBleDevice> DeviceDiscovered;

		public BleDiscovery()
		{

		}

		public void Init()
		{
			Log.Debug("BleDiscovery - Init");

			// The cache and lock are created before any watcher exists, because the handlers use
			// both.
			_bluetoothAddressesCached = new ConcurrentDictionary<ulong, bool>();
			_lockEvents = new Object();

			_bleRadioMonitor = new BleRadioMonitor();

			var uuidServiceFilterList = new List<Guid>() { BleConstants.MONOFUNCTION_ADVERTISEMENT_SERVICE_UUID, BleConstants.MULTIFUNCTION_ADVERTISEMENT_SERVICE_UUID };
			_bleAdvertisementWatcherList = new List<BluetoothLEAdvertisementWatcher>();
			foreach (Guid uuidServiceFilter in uuidServiceFilterList)
			{
				AddFilteredBleAdvertisementWatcher(uuidServiceFilter);
			}

			AddScanResponseBleAdvertisementWatcher();
		}

		public void DeInit()
		{
			Log.Debug("BleDiscovery - DeInit");

			// Stopped first, so no watcher is dropped while still scanning.
			StopBleDiscovery();

			// Iterates a copy because RemoveBleAdvertisementWatcher removes from the list being
			// enumerated.
			foreach (var watcher in _bleAdvertisementWatcherList.ToList())
			{
				RemoveBleAdvertisementWatcher(watcher);
			}

			_bleAdvertisementWatcherList.Clear();
			_bleAdvertisementWatcherList = null;

			_bluetoothAddressesCached = null;
			_lockEvents = null;
			_bleRadioMonitor = null;
		}

		private void AddFilteredBleAdvertisementWatcher(Guid serviceUuidFilter)
		{
			Log.Debug($"BleDiscovery - AddFilteredAdvertisementWatcher; adding watcher for service uuid: {serviceUuidFilter}");

			var bleAdvertisementWatcher = new BluetoothLEAdvertisementWatcher();
			// Active scanning makes the radio send scan requests, so devices reply with the scan
			// responses that the name watcher consumes.
			bleAdvertisementWatcher.ScanningMode = BluetoothLEScanningMode.Active;
			bleAdvertisementWatcher.AdvertisementFilter.Advertisement.ServiceUuids.Add(serviceUuidFilter);

			// Register callback for when we see an advertisement
			bleAdvertisementWatcher.Received += OnAdvertisementReceived;
			bleAdvertisementWatcher.Stopped += OnWatcherStopped;
			_bleAdvertisementWatcherList.Add(bleAdvertisementWatcher);

			Log.Debug($"BleDiscovery - AddFilteredAdvertisementWatcher; after addition watcher count: {_bleAdvertisementWatcherList.Count}");
		}

		private void AddScanResponseBleAdvertisementWatcher()
		{
			Log.Debug($"BleDiscovery - AddScanResponseBleAdverstisementWatcher; adding watcher for Scan Response");

			var bleAdvertisementWatcher = new BluetoothLEAdvertisementWatcher();
			bleAdvertisementWatcher.ScanningMode = BluetoothLEScanningMode.Passive;

			// pattern to asscociate local name with bluetooth address
			var bytePattern = new BluetoothLEAdvertisementBytePattern();
			bytePattern.DataType = COMPLETE_LOCAL_NAME_DATA_TYPE;
			bytePattern.Data = CryptographicBuffer.CreateFromByteArray(new byte[0] { });
			bleAdvertisementWatcher.AdvertisementFilter.BytePatterns.Add(bytePattern);

			// Register callback for when we see an advertisement
			bleAdvertisementWatcher.Received += OnScanResponseAdvertisementReceived;
			bleAdvertisementWatcher.Stopped += OnWatcherStopped;
			_bleAdvertisementWatcherList.Add(bleAdvertisementWatcher);

			Log.Debug($"BleDiscovery - AddScanResponseBleAdverstisementWatcher; after addition watcher count: {_bleAdvertisementWatcherList.Count}");
		}

		/// <summary>
		/// Both Received handlers are detached because the watcher may be of either kind, and
		/// removing a handler that was never attached has no effect.
		/// </summary>
		private void RemoveBleAdvertisementWatcher(BluetoothLEAdvertisementWatcher bleAdvertisementWatcher)
		{
			Log.Debug("BleDiscovery - RemoveAllBleAdvertisementWatcher; removing watcher");

			if (bleAdvertisementWatcher != null)
			{
				// Unregister the event handlers.
				bleAdvertisementWatcher.Received -= OnAdvertisementReceived;
				bleAdvertisementWatcher.Received -= OnScanResponseAdvertisementReceived;
				bleAdvertisementWatcher.Stopped -= OnWatcherStopped;

				_bleAdvertisementWatcherList.Remove(bleAdvertisementWatcher);
			}

			Log.Debug($"BleDiscovery - RemoveAllBleAdvertisementWatcher; after removal watcher count: {_bleAdvertisementWatcherList.Count}");
		}

		/// <summary>
		/// Callers cannot await this method, so a failure surfaces only through WatcherError with
		/// -32. If Bluetooth reports unavailable on all five checks, the loop ends with retry at 5,
		/// no error event and discovery not running.
		/// </summary>
		public async void StartBleDiscovery()
		{
			Log.Debug("BleDiscovery - StartBleDiscovery");

			// The monitor is null before Init runs or after DeInit clears it, and in either case
			// nothing starts.
			if (_bleRadioMonitor == null)
			{
				Log.Debug("BleDiscovery - StartBleDiscovery; no radio monitor");
				return;
			}

			// reinit if needed
			if (_bleAdvertisementWatcherList == null)
			{
				Init();
			}

			int retry = BASE_RETRY;
			while (retry < MAX_RETRIES)
			{
				try
				{
					if (retry > BASE_RETRY)
					{
						await Task.Delay(DELAY_RETRIES);
					}

					bool isBluetoothAvailable = await _bleRadioMonitor.IsBluetoothAvailable();
					Log.Debug($"BleDiscovery - StartBleDiscovery; is Bluetooth available: {isBluetoothAvailable}");

					if (isBluetoothAvailable)
					{
						foreach (var bleAdvertisementWatcher in _bleAdvertisementWatcherList)
						{
							bleAdvertisementWatcher.Start();
						}

						_isDiscoveryRunning = true;
						break;
					}
					retry++;
				}
				catch (Exception e)
				{
					// Exceptions share the same five-attempt budget as unavailable checks, and
					// only the fifth failure raises the error event.
					if (++retry >= MAX_RETRIES)
					{
						Log.Error(e, "BleDiscovery - StartBleDiscovery; BluetoothLEAdvertisementWatcher Start Exception: {Exception}", e);
						OnWatcherError(-32);
					}
				}
			}
		}

		public async Task<long> StopBleDiscoveryAsync()
		{
			long result = 0;

			if (!_isDiscoveryRunning)
			{
				Log.Warning("BleDiscovery - StopBleDiscoveryAsync; Discovery not running. Stop discovery request ignored");
				return result;
			}

			// lock access to this method incase stop discovery is called multiple times
			if (_advertisementWatchersStoppedTcs != null)
			{
				Log.Warning("BleDiscovery - StopBleDiscoveryAsync; Stop already in progress.");
				return result;
			}

			if (_bleAdvertisementWatcherList == null || AreAllWatchersStopped())
			{
				return result;
			}

			// Initialize wait for all Advertisement Watchers to stop
			_advertisementWatchersStoppedTcs = new TaskCompletionSource<bool>();

			try
			{
				StopBleDiscovery();

				// The method returns 0 when all watchers stopped in time, 1 on timeout, and -97 if
				// an exception was thrown.
				Task completedTask = await Task.WhenAny(_advertisementWatchersStoppedTcs.Task,
					Task.Delay(ADVERTISEMENT_WATCHER_STOP_TIMEOUT));

				if (completedTask == _advertisementWatchersStoppedTcs.Task)
				{
					Log.Debug("BleDiscovery - StopBleDiscoveryAsync; Advertisement watcher stopped successfully.");
				}
				else
				{
					// just log this event and move on. There was a timeout waiting for all the watchers to stop. stop discovery is still proceeding.
					result = 1;
					Log.Warning($"BleDiscovery - StopBleDiscoveryAsync; Advertisement watcher stop request timed out. Error: {result}");
				}
			}
			catch (Exception ex)
			{
				result = -97;
				Log.Error($"BleDiscovery - StopBleDiscoveryAsync; Error: {result}, Exception: {ex.Message}");
			}
			finally
			{
				// Completing and clearing the source lets a later stop request proceed;
				// TrySetResult does nothing if the Stopped handler already set it.
				_advertisementWatchersStoppedTcs?.TrySetResult(true);
				_advertisementWatchersStoppedTcs = null;
			}

			return result;
		}

		public void StopBleDiscovery()
		{
			Log.Debug("BleDiscovery - StopBleDiscovery");

			if (_bleAdvertisementWatcherList != null)
			{
				foreach (var bleAdvertisementWatcher in _bleAdvertisementWatcherList)
				{
					bleAdvertisementWatcher.Stop();
				}
				// The flag drops as soon as Stop has been requested, before the Stopped events
				// arrive.
				_isDiscoveryRunning = false;
			}

			// Clearing drops addresses still waiting for a scan response, so a new session never
			// pairs them with stale entries.
			_bluetoothAddressesCached?.Clear();
		}

		private bool AreAllWatchersStopped()
		{
			bool allStopped = true;
			// Callers must check that the list is non-null, because this loop does not.
			foreach (var watcher in _bleAdvertisementWatcherList)
			{
				if (watcher.Status != BluetoothLEAdvertisementWatcherStatus.Stopped)
				{
					allStopped = false;
					break;
				}
			}

			return allStopped;
		}

		public void OnAdvertisementReceived(BluetoothLEAdvertisementWatcher watcher, BluetoothLEAdvertisementReceivedEventArgs eventArgs)
		{
			lock (_lockEvents)
			{
				UInt64 bluetoothAddress = eventArgs.BluetoothAddress;
				// TryAdd ignores an address that is already cached, so repeated advertisements are
				// harmless.
				_bluetoothAddressesCached.TryAdd(bluetoothAddress, true);
			}
		}
		public void OnScanResponseAdvertisementReceived(BluetoothLEAdvertisementWatcher watcher, BluetoothLEAdvertisementReceivedEventArgs eventArgs)
		{
			lock (_lockEvents)
			{
				UInt64 bluetoothAddress = eventArgs.BluetoothAddress;
				string deviceName = eventArgs.Advertisement.LocalName;
				// The name watcher also sees ordinary advertisements that carry a name, and only
				// scan responses are used.
				if (!eventArgs.IsScanResponse)
					return;

				// A scan response counts only if its address first arrived through a
				// service-filtered watcher; other named devices are ignored.
				if (_bluetoothAddressesCached.ContainsKey(bluetoothAddress))
				{
					Log.Debug($"BleDiscovery - OnScanResponseAdvertisementReceived; Name: {deviceName}, Bluetooth: {bluetoothAddress:X12}");

					EchoBleDevice device = CreateDeviceInstance(bluetoothAddress, deviceName);
					if (device != null)
					{
						OnDeviceDiscovered(device);
					}

					// The address is removed even when device creation failed. The same device is
					// reported again only after another service advertisement re-caches it.
					_bluetoothAddressesCached.TryRemove(bluetoothAddress, out _);
				}
			}
		}

		private EchoBleDevice CreateDeviceInstance(UInt64 bluetoothAddress, string deviceName)
		{
			Log.Debug("BleDiscovery - CreateDeviceInstance");

			EchoBleDevice device = null;

			try
			{
				// Only the constructor is guarded, so exceptions from Init or the property setters
				// propagate into the event handler.
				device = new EchoBleDevice();
			}
			catch (Exception e)
			{
				Log.Error(e, "BleDiscovery - CreateDeviceInstance; error: {Exception}", e);
				return null;
			}

			device.Init();
			device.DeviceName = deviceName;
			device.BluetoothAddress = bluetoothAddress;
			device.UniqueDeviceIdentifier = BleUtil.GuidFromBluetoothAddress(bluetoothAddress);

			Log.Debug("BleDiscovery - CreateDeviceInstance; for Ble Device, guid: " + device.GUID + ", Unique Device Identifier " + device.UniqueDeviceIdentifier);

			return device;
		}

		private void OnWatcherStopped(BluetoothLEAdvertisementWatcher watcher, BluetoothLEAdvertisementWatcherStoppedEventArgs args)
		{
			lock (_lockEvents)
			{
				// The platform error is mapped to a long code, which is used for both the log and
				// the error event.
				long error = BleResult.MapBluetoothError(args.Error);
				// Only an aborted watcher raises WatcherError; other stops with a nonzero code are
				// just logged.
				if (watcher.Status == BluetoothLEAdvertisementWatcherStatus.Aborted)
				{
					Log.Error("BleDiscovery - OnWatcherStopped; Watcher aborted. " + BleResult.ToMessage(error));
					OnWatcherError(error);
				}
				else
				{
					if (error != 0)
					{
						Log.Error($"BleDiscovery - OnWatcherStopped; status: {watcher.Status}, error: {BleResult.ToMessage(error)}");
					}
				}

				// The pending stop completes only when every watcher in the list reports Stopped,
				// and with no stop pending the source is null and nothing happens.
				if (AreAllWatchersStopped())
				{
					_advertisementWatchersStoppedTcs?.TrySetResult(true);
				}
			}
		}

		/// <summary>
		/// Raised while _lockEvents is held, so subscribers delay every other advertisement and
		/// Stopped handler until they return.
		/// </summary>
		protected virtual void OnDeviceDiscovered(EchoBleDevice device)
		{
			DeviceDiscovered?.Invoke(this, device);
		}

		/// <summary>
		/// Raised with -32 after start retries run out, and with the mapped platform code when a
		/// watcher aborts.
		/// </summary>
		protected virtual void OnWatcherError(long error)
		{
			WatcherError?.Invoke(this, error);
		}

	}
}
