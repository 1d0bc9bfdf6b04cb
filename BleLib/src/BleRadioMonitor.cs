/*
 * Tracks the on/off state of the system Bluetooth radio and raises RadioStateChanged only when it
 * flips between powered and not powered. InitAsync must run first: it finds the radio through
 * GetBleRadio, subscribes to its StateChanged event and records the starting power state in
 * wasPowered. OnRadioStateChanged compares each new state against that baseline. DeInit
 * unsubscribes and drops the radio, so IsRadioOn returns false afterwards. IsBluetoothAvailable
 * does its own fresh lookup and never touches the stored radio.
 */
using Serilog;
using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Radios;

namespace BleLib
{
    internal class BleRadioMonitor
    {
        private Radio radio;

        public event EventHandler<RadioState> RadioStateChanged;
        /// <summary>
        /// Last power state seen. InitAsync sets it, and it changes only when an event reports a
        /// real change, so it is the baseline for deciding whether to raise RadioStateChanged.
        /// </summary>
        private bool wasPowered = false;
        private bool isPowered = false;

        public BleRadioMonitor()
        {
        }

        /// <summary>
        /// Returns 0 when a radio was found. wasPowered is refreshed in both branches, so with no
        /// radio it reads false.
        /// </summary>
        public async Task<long> InitAsync()
        {
            long result = 0;

            radio = await GetBleRadio();

            if (radio != null)
            {
                Log.Debug("BleRadioMonitor - InitAsync; add radio event handler");
                radio.StateChanged += OnRadioStateChanged;
            }
            else
            {
                Log.Debug("BleRadioMonitor - InitAsync; no radio");
                // The caller gets an error code, not an exception, when no radio exists.
                result = BleResult.BleNotAvailable;
            }

            // See if the radio is currently on
            wasPowered = IsRadioOn();

            return result;
        }

        /// <summary>
        /// Returns null when there is no default adapter or the adapter cannot act in the central
        /// role. Otherwise it returns the first radio of Bluetooth kind, which is null if none is
        /// listed; the radio is picked by kind only, not matched to the adapter.
        /// </summary>
        public async Task<Radio> GetBleRadio()
        {
            Log.Debug("BleRadioMonitor - GetBleRadio");
            var btAdapter = await BluetoothAdapter.GetDefaultAsync();

            Log.Debug(string.Format("BleRadioMonitor - BleRadioMonitor; result of finding adapter: {0}", btAdapter));

            if (btAdapter == null)
            {
                return null;
            }

            Log.Debug(string.Format("BleRadioMonitor - GetBleRadio; result of btAdpater.isCentralRoleSupported: {0}", btAdapter.IsCentralRoleSupported));

            if (btAdapter.IsCentralRoleSupported == false)
            {
                return null;
            }

            var radios = await Radio.GetRadiosAsync();
            
            var bleRadio = radios.FirstOrDefault(r => r.Kind == RadioKind.Bluetooth);

            Log.Debug(string.Format("BleRadioMonitor - GetBleRadio; result of GetRadios: {0}", radios));
            
            Log.Debug(string.Format("BleRadioMonitor - GetBleRadio; specific bluetooth radio: {0}", bleRadio));

            return bleRadio;
        }

        public void DeInit()
        {
            Log.Debug("BleRadioMonitor - DeInit");
            if (radio != null)
            {
                radio.StateChanged -= OnRadioStateChanged;
            }
            radio = null;
        }

        /// <summary>
        /// Check if the Bluetooth radio is turned on currently
        /// </summary>
        /// <returns>true if it is on; false otherwise</returns>
        public bool IsRadioOn()
        {
            Log.Debug(string.Format("BleRadioMonitor - IsRadioOn; radio: {0} radiostate: {1}", radio, radio?.State));
            
            // Any state other than On, such as Off or Disabled, counts as not powered, so a move
            // between two of those raises no event.
            return radio != null && radio.State == RadioState.On;
        }


        /// <summary>
        /// A failed lookup is logged and reported as false, so callers see a missing radio, a radio
        /// that is off and an exception the same way.
        /// </summary>
        public async Task<bool> IsBluetoothAvailable()
        {

            try
            {
                Radio btRadio = await GetBleRadio();

                if (btRadio == null)
                {
                    Log.Debug("BleRadioMonitor - IsBluetoothAvailable; No Bluetooth adapter found.");
                    return false;
                }
                else if (btRadio != null && btRadio.State != RadioState.On)
                {
                    Log.Debug("BleRadioMonitor - IsBluetoothAvailable; radio is not turned on.");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "BleDiscovery - Error checking Bluetooth state.");
                return false;
            }

        }

        /// <summary>
        /// Power is read from the stored radio rather than from sender, while the event passes on
        /// sender's current RadioState.
        /// </summary>
        public void OnRadioStateChanged(Radio sender, object args)
        {
            Log.Debug(string.Format("BleRadioMonitor - OnRadioStateChanged; radio: {0} radiostate: {1}", sender, sender?.State));

            isPowered = IsRadioOn();

            // only process if there is a change in the power state
            if (wasPowered == isPowered)
            {
                return;
            }

            // Example: the baseline is false and the radio turns On, so isPowered is true and
            // differs. The baseline becomes true and handlers get RadioState.On, and a second On
            // notification returns early.
            wasPowered = isPowered;
            RadioStateChanged?.Invoke(this, sender.State);
        }
    }
}
