/*
 * Runs one timed BLE scan: Execute subscribes to the discovery events, starts scanning, waits the
 * timeout, stops, unsubscribes and tells the manager discovery ended. Each device is forwarded to
 * the manager only the first time its unique identifier is seen by this instance, and since
 * CommandHandler builds a new instance per request, that filter lasts one scan. IsRunning reflects
 * a flag set by start and cleared by stop or a failure.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using static SocketMobile.Capture.SktErrors;

namespace BleLib
{
    public class ManualDiscoverCommand: Command
    {
        public ManualDiscoverCommand ( BleDiscovery bleDiscovery, BleManager bleManager, int timeout)
        {
            ID = ManualDiscoverCommand;
            _bleManager = bleManager;
            _alreadyDiscoveredDevices = new List <EchoBleDevice> ();
            _bleDiscovery = bleDiscovery;
            // The constructor value replaces the field's DISCOVERY_DURATION default, so that
            // default never applies.
            _timeout = timeout;
            _isCommandRunning = false;
        }


        public void DeInit ()
        {
            Log.Debug ("ManualDiscoverCommand - DeInit");
            _bleManager = null;
            _alreadyDiscoveredDevices.Clear();
            _alreadyDiscoveredDevices = null;
            _bleDiscovery = null;
        }

        public void StartBleDiscovery()
        {
            Log.Debug("ManualDiscoverCommand - StartBleDiscovery");
            _isCommandRunning = true;
            _bleDiscovery.StartBleDiscovery();
        }


        public async Task StopBleDiscoveryAsync()
        {
            Log.Debug("ManualDiscoverCommand - StopBleDiscovery");
            // The flag is cleared before the stop is awaited, so IsRunning reports false while
            // stopping; a failed stop is only logged, not sent to the manager.
            _isCommandRunning = false;
            long result = await _bleDiscovery.StopBleDiscoveryAsync();
            if (SKTSUCCESS(result))
            {
                Log.Debug("ManualDiscoverCommand - StopBleDiscoveryAsync; success");

            } else
            {
                Log.Debug($"ManualDiscoverCommand - StopBleDiscoveryAsync; error: {result}");

            }
        }

        public bool IsRunning()
        {
            return _isCommandRunning;
        }


        /// <summary>
        /// Override Execute
        /// </summary>
        /// <returns></returns>
        public async override Task<long> Execute()
        {
            Log.Debug("ManualDiscoverCommand - Execute");

            long result = 0;
            //
            // Set up a WatcherError event handler
            //
            _bleDiscovery.DeviceDiscovered += OnDeviceDiscovered;
            _bleDiscovery.WatcherError += OnError;
            //
            // Do the work
            //
            try
            {
                Log.Debug("ManualDiscoverCommand - Execute; watcher scan START");
                StartBleDiscovery();
                // _timeout is in milliseconds; -1 waits indefinitely and other negative values
                // throw, which the catch below turns into a DiscoveryException result.
                await Task.Delay(_timeout);
                await StopBleDiscoveryAsync();
                Log.Debug("ManualDiscoverCommand - Execute; watcher scan END");
            }
            catch (Exception e)
            {
                // Any failure in start, wait or stop ends up here; the flag is reset and the error
                // goes to the manager with no sender.
                result = BleResult.DiscoveryException;
                _isCommandRunning = false;
                Log.Debug($"ManualDiscoverCommand - Execute; {BleResult.ToMessage(result)} exception: {e.Message}");
                OnError(null, result);
            }

            // Handlers are removed on both paths so a later scan's events do not reach this
            // instance.
            _bleDiscovery.DeviceDiscovered -= OnDeviceDiscovered;
            _bleDiscovery.WatcherError -= OnError;

            _bleManager.OnNotifyDiscoveryEnd();  // again could be decoupled

            // 0 after a normal scan, DiscoveryException after a caught failure.
            return result;
        }



        /// <summary>
        /// Override for the Discovery Event Handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="device"></param>
        public void OnDeviceDiscovered(object sender, EchoBleDevice device)
        {
            Log.Debug("ManualDiscoverCommand - OnDeviceDiscovered");
            //
            // Make sure the device does not exist in the adlready discovered list
            //
            var result = _alreadyDiscoveredDevices.Exists(x => x.UniqueDeviceIdentifier == device.UniqueDeviceIdentifier);

            if (result == true)
            {
                Log.Debug("ManualDiscoverCommand - OnDeviceDiscovered; device found in alreadyDiscoveredDevices list, ignore it");
            } else
            {
                _alreadyDiscoveredDevices.Add(device);
                _bleManager.OnNotifyDeviceDiscovered (device);
            }
        }

        public void OnError (object sender, long error)
        {
            _bleManager.OnError(error);
        }

        private BleDiscovery   _bleDiscovery;
        private List<EchoBleDevice>    _alreadyDiscoveredDevices;
        private BleManager     _bleManager;
        private bool           _isCommandRunning;
        private int            _timeout = BleDiscovery.DISCOVERY_DURATION;
    }
}
