/*
 * Scans for Bluetooth LE advertisements that list the S550 service UUID and turns the first one
 * heard into a BleDevice raised through DeviceDiscovered. The watcher field is shared state: Init
 * builds it, and StartScanning calls Init lazily when it is still null. When an advertisement
 * arrives, the handler stops scanning, looks up the device name with retries, maps that name to a
 * device type, and builds the device. Start failures and aborted watcher stops are reported
 * through WatcherError as long codes from BleResult.
 */
using Serilog;
using System;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace BleLib
{
    public class BleWatcher
    {

        public static int SCAN_DURATION = 5000;
        public static int SCAN_INTERVAL = 12000;


        /// <summary>
        /// Null until Init runs; StopScanning does nothing while it is null.
        /// </summary>
        private BluetoothLEAdvertisementWatcher watcher;

        public event EventHandler<long> WatcherError;
        public event EventHandler<BleDevice> DeviceDiscovered;

        public BleWatcher()
        {
        }

        /// <summary>
        /// Uses passive scanning, and the service filter means only advertisements carrying the
        /// S550 service UUID reach OnAdvertisementReceived.
        /// </summary>
        public void Init()
        {

            Log.Debug("Init");

            // Create watcher
            BluetoothLEScanningMode scanMode = BluetoothLEScanningMode.Passive;
            watcher = Ble.CreateWatcher(scanMode);

            watcher.AdvertisementFilter.Advertisement.ServiceUuids.Add(S550.S550ServiceGuid);

            // Bind event handlers
            watcher.Received += OnAdvertisementReceived;
            watcher.Stopped += OnWatcherStopped;
        }

        public void StartScanning()
        {
            Log.Debug("StartScanning");

            if (watcher == null)
            {
                // lazy loading
                Init();
            }

            // A watcher that is still stopping is only logged; Start is attempted anyway.
            if (watcher.Status == BluetoothLEAdvertisementWatcherStatus.Stopping)
            {
                Log.Debug("StartScanning - not stopped yet BluetoothLEAdvertisementWatcherStatus.Stopping");
            }

            try
            {
                watcher.Start();
            }
            catch (Exception e) 
            {
                // Every exception from Start is reported as BleNotAvailable, whatever its cause.
                Log.Error("NOTIFY - ERROR - BT not available - StartScanning error: " + e.Message);
                OnWatcherError(BleResult.BleNotAvailable);
            }
        }
    
        public void StopScanning()
        {
            Log.Debug("StopScanning");
            if(watcher != null)
            {
                watcher.Stop();
            }
        }
        public void OnAdvertisementReceived(BluetoothLEAdvertisementWatcher watcher, BluetoothLEAdvertisementReceivedEventArgs eventArgs)
        {
            Log.Debug("OnAdvertisementReceived");

            Log.Debug(String.Format("Discovered Ble Device - name: {0} - {1:X12}...", eventArgs.Advertisement.LocalName, eventArgs.BluetoothAddress));
            Log.Debug(String.Format("Signal strength: {0} DBm", eventArgs.RawSignalStrengthInDBm));
            Log.Debug(String.Format("Advertisement type: {0}", eventArgs.AdvertisementType));

            // The watcher is stopped before the slow name lookup begins.
            StopScanning();

            // create native device instance
            Task<string> getNameTask = GetBleDeviceName(eventArgs.BluetoothAddress);
            // A name containing "S550" or "S320" gets that type number and is shortened to the
            // bare model, so "My S550 unit" becomes "S550"; any other name keeps type 0 and stays
            // as it is, which is empty if the lookup failed.
            getNameTask.ContinueWith(res =>
            {
                int deviceType = 0;
                string deviceName = res.Result;
                if (deviceName.Contains("S550"))
                {
                    deviceType = 327702;
                    deviceName = "S550";
                }
                else if (res.Result.Contains("S320"))
                {
                    deviceType = 327964;
                    deviceName = "S320";
                }

                BleDevice device = CreateDeviceInstance(eventArgs.BluetoothAddress, deviceType, deviceName);
                OnDeviceDiscovered(device);
            });
            // Blocks the Received handler until the name lookup finishes; the continuation that
            // raises DeviceDiscovered is not part of this wait.
            getNameTask.Wait();
        }

        /// <summary>
        /// Makes at most four attempts, each opening the device, querying its GATT services,
        /// reading Name, disposing it and then waiting one second. It retries while the name
        /// contains "Bluetooth". For example, the names "Bluetooth", "Bluetooth", "S550 A" give
        /// three attempts, about three seconds of delay, and the result "S550 A". If all four names
        /// still contain "Bluetooth", or any step throws, it returns an empty string.
        /// </summary>
        public async Task<String> GetBleDeviceName(ulong bluetoothAddress)
        {
            var deviceName = "";
            var filteredS550 = true;
            var count = 0;
            try
            {
                while ((filteredS550 == true) && count < 4)
                {
                    var leDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(bluetoothAddress);
                    var gattServices = await leDevice.GetGattServicesAsync();

                    deviceName = leDevice.Name;
                    leDevice.Dispose();
                    filteredS550 = deviceName.Contains("Bluetooth");
                    count++;
                    await Task.Delay(1000);
                }

                if (filteredS550)
                {
                    throw new Exception();
                }
                Log.Debug("Retrieve device name for filtering: " + deviceName);
                return deviceName;
            }
            catch (Exception e)
            {
                Log.Debug("Error retrieve device name for filtering: " + e.Message);
            }
            return "";
        }

        private BleDevice CreateDeviceInstance(ulong bluetoothAddress, int deviceType, string deviceName)
        {
            Log.Debug("CreateDeviceInstance");
            // The UUID is derived from the Bluetooth address.
            BleDevice device = BleDevice.CreateDevice(deviceName, deviceType);
            device.BluetoothAddress = bluetoothAddress;
            device.UUID = BleUtil.GuidFromBluetoothAddress(bluetoothAddress);
            Log.Debug("CreateDeviceInstance for Ble Device, guid: " + device.guid + ", UUID " + device.UUID);
            return device;
        }

        /// <summary>
        /// Only an aborted watcher raises WatcherError. It is not restarted, because restarting it
        /// would loop while Bluetooth stays unavailable. Other stops, including the one
        /// StopScanning causes, are just logged when the mapped error is nonzero.
        /// </summary>
        private void OnWatcherStopped(BluetoothLEAdvertisementWatcher watcher, BluetoothLEAdvertisementWatcherStoppedEventArgs args)
        {
            long error = BleResult.MapBluetoothError(args.Error);
            if (watcher.Status == BluetoothLEAdvertisementWatcherStatus.Aborted)
            {
                // Do not restart automatically - if something has happened to the BtleDongle, i.e. bluetooth is turned off, will result in a tight loop.
                Log.Error("OnWatcherStopped - Watcher aborted. " + BleResult.ToMessage(error));
                OnWatcherError(error);
            }
            else
            {
                if (error != 0L)
                {
                    Log.Error(String.Format("OnWatcherStopped - status: {0} - error: {1}", watcher.Status, BleResult.ToMessage(error)));
                }
            }
        }

        /// <summary>
        /// Raising the event is safe when there are no subscribers, and subclasses can override
        /// this method to observe discoveries.
        /// </summary>
        protected virtual void OnDeviceDiscovered(BleDevice device)
        {
            DeviceDiscovered?.Invoke(this, device);
        }

        protected virtual void OnWatcherError(long error)
        {
            WatcherError?.Invoke(this, error);
        }
    }
}
