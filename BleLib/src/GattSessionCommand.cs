/*
 * Opens a GATT session on one device; success notifies the manager, while failure is logged,
 * reported to the manager as a disconnect carrying the failure result, and then passed to its
 * error handler.
 */
using Serilog;
using System.Threading.Tasks;

namespace BleLib
{
    public class GattSessionCommand : Command
    {
        public GattSessionCommand (BleManager bleManager, EchoBleDevice bleDevice)
        {
            ID = GattSessionCommand;
            manager = bleManager;
            device = bleDevice;
        }

        /// <summary>
        /// OverrideExecute
        /// </summary>
        /// <returns>Task <long></returns>
        public async override Task<long> Execute()
        {
            Log.Debug("GattSessionCommand - Execute");

            long result = await device.CreateGattSessionAsync(device);

            if (BleResult.Success(result))
            {
                manager.OnGattSessionCreated(this, device);
            }
            else
            {
                Log.Error("GattSessionCommand - Execute; ERROR: gatt connection failed for: " + device.GUID + " result: " + BleResult.ToMessage(result));
                // The disconnect notification goes out before OnError, so disconnect handling sees
                // the device before the error notification.
                manager.OnDeviceDisconnected(device, new EchoBleDevice.DeviceConnectedArgs(result));
                OnError(result);
            }
            return result;
        }

        public void OnError(long result)
        {
            manager.OnError(result);
        }

        private BleManager manager;
        private EchoBleDevice device;
    }
}
