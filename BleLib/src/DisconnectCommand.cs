/*
 * Disconnects one device and reports the outcome to the manager: success raises the disconnected
 * notification carrying the result code, failure is logged and passed to the manager's error
 * handler.
 */
using Serilog;
using System.Threading.Tasks;

namespace BleLib
{
    public class DisconnectCommand : Command
    {
        public DisconnectCommand(BleManager bleManager, EchoBleDevice bleDevice)
        {
            ID = DisconnectCommand;
            manager = bleManager;
            device = bleDevice;
        }

        /// <summary>
        /// Override Execute
        /// </summary>
        /// <returns>Task <long></returns>
        public async override Task<long> Execute()
        {
            Log.Debug("DisconnectCommand - Execute");

            // Disconnect is a synchronous call, so all work happens within this call and the
            // returned task is already complete.
            long result = device.Disconnect();

            if (BleResult.Success(result))
            {
                manager.OnDeviceDisconnected(device, new EchoBleDevice.DeviceConnectedArgs(result));
            }
            else
            {
                Log.Error("DisconnectCommand - Execute; ERROR: device disconnect failed for: " + device.GUID + " result: " + BleResult.ToMessage(result));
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
