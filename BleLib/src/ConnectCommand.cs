/*
 * Connects one device asynchronously: on success the manager is told the device connected, on
 * failure the result is logged and passed to the manager's error handler, and the result code is
 * returned either way.
 */
using Serilog;
using System.Diagnostics;
using System.Threading.Tasks;

namespace BleLib
{
    public class ConnectCommand : Command
    {
        public ConnectCommand(BleManager bleManager, EchoBleDevice bleDevice)
        {
            // CommandQueue routes on ID; only the two discover IDs are chained, so this command
            // runs as soon as it is taken.
            ID = ConnectCommand;
            manager = bleManager;
            device = bleDevice;
        }

        /// <summary>
        /// OverrideExecute
        /// </summary>
        /// <returns>Task <long></returns>
        public async override Task<long> Execute()
        {
            Log.Debug("ConnectCommand - Execute");
            // Debug.Assert is checked only in debug builds; release builds attempt the connect
            // regardless.
            Debug.Assert(!device.IsConnected);

            long result = await device.ConnectAsync();

            if (BleResult.Success(result))
            {
                manager.OnDeviceConnected(this, device);
            }
            else
            {
                Log.Error("ConnectCommand - Execute; ERROR: device connection failed for: " + device.GUID + " result: " + BleResult.ToMessage(result));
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
