/*
 * Turns connect, disconnect, GATT-session and discovery requests into command objects and hands
 * them to a CommandQueue it creates, whose worker thread runs them. One auto-discover command is
 * created on first use and then shared by start, stop and status queries, while each manual
 * discovery gets a new command. The constructor must run before any request, and after DeinitAsync
 * the handler holds no queue, discovery or manager, so it cannot take further requests.
 */
using Serilog;
using System.Diagnostics;
using System.Threading.Tasks;

namespace BleLib
{
    public class CommandHandler
    {
        /// <summary>
        /// Both references are passed into every command this class builds, so they must be set
        /// before any request is made.
        /// </summary>
        public CommandHandler(BleDiscovery bleDiscovery, BleManager manager)
        {
            Log.Debug("CommandHandler; constructor");

            _bleDiscovery = bleDiscovery;
            _bleManager = manager;
            _commandQueue = new CommandQueue();
        }

        public async Task DeinitAsync()
        {
            Log.Debug("CommandHandler - DeInit");

            // References are dropped first; commands still queued already hold their own manager
            // and device references, so the queue can still run them below.
            _bleDiscovery = null;
            _bleManager = null;

            if (_commandQueue != null)
            {
                // Awaited so queued commands and tracked discover tasks finish before the
                // discovery commands below are torn down.
                await _commandQueue.DeInitAsync();
                Log.Debug("CommandHandler - DeInit; done deinit _commandQueue");
                _commandQueue = null;
            }
            if (_autoDiscoverCommand != null)
            {
                _autoDiscoverCommand.DeInit();
                _autoDiscoverCommand = null;
            }
            if (_manualDiscoverCommand != null)
            {
                _manualDiscoverCommand.DeInit();
                _manualDiscoverCommand = null;
            }
        }

        /// <summary>
        /// Only enqueues; the command runs later on the queue's worker thread, so this returns
        /// before it executes.
        /// </summary>
        public void AddCommand(Command cmd)
        {
            Log.Debug("CommandHandler - AddCommand");
            _commandQueue.Add(cmd);
        }

        public void ConnectDevice(EchoBleDevice device)
        {
            Log.Debug("CommandHandler - ConnectDevice; name: " + device.DeviceName);

            var command = new ConnectCommand(_bleManager, device);
            AddCommand(command);
        }

        public void DisconnectDevice(EchoBleDevice device)
        {
            Log.Debug("CommandHandler - DisconnectDevice; name: " + device.DeviceName);

            Debug.Assert(device != null);
            var command = new DisconnectCommand(_bleManager, device);
            AddCommand(command);
        }

        public void CreateGattSession(EchoBleDevice device)
        {
            Log.Debug("CommandHandler - CreateGattSession; devce name: " + device.DeviceName);

            Debug.Assert(device != null);
            var command = new GattSessionCommand(_bleManager, device);
            AddCommand(command);
        }

        public AutoDiscoverCommand GetAutoDiscoverInstance()
        {
            Log.Debug("CommandHandler - GetAutoDiscoverInstance");

            // Lazy creation means the status and stop methods below also create the shared
            // instance if nothing has started it yet.
            if (_autoDiscoverCommand == null)
            {
                _autoDiscoverCommand = new AutoDiscoverCommand(_bleDiscovery, _bleManager);
            }

            return _autoDiscoverCommand;
        }

        public ManualDiscoverCommand GetManualDiscoverInstance(int timeout)
        {
            Log.Debug("CommandHandler - GetAutoDiscoverInstance");

            // A new instance every call, so each manual scan keeps its own list of already seen
            // devices.
            return new ManualDiscoverCommand(_bleDiscovery, _bleManager, timeout);
        }

        public void StartDiscoverTask()
        {
            Log.Debug("CommandHandler - StartDiscoverTask");
            // To be called by Desktop App to START auto discover and has the effect
            // of "adding a command" which starts auto discover.
            var command = GetAutoDiscoverInstance();
            // Queues the shared instance itself, so a later stop or status call reaches the same
            // object that runs.
            AddCommand(command);
        }

        public async Task StopDiscoverTaskAsync()
        {
            Log.Debug("CommandHandler - StopDiscoverTaskAsync");
            var cmd = GetAutoDiscoverInstance();

            // Only a running command is cancelled; otherwise the request is logged as an error and
            // nothing else happens.
            if (cmd != null && cmd.IsRunning())
            {
                await cmd.CancelDiscoveryAsync();
            }
            else
            {
                Log.Error("CommandHandler - StopDiscoverTaskAsync; AutoDiscoverCommand NOT running");
            }
        }

        public bool IsAutoDiscoveryInProgress()
        {
            Log.Debug("CommandHandler - IsAutoDiscoveryInProgress");

            var cmd = GetAutoDiscoverInstance();

            return cmd.IsRunning();
        }

        public async Task<bool> IsFavoritesEmpty()
        {
            Log.Debug("CommandHandler - IsFavoritesEmpty");

            var cmd = GetAutoDiscoverInstance();

            return await cmd.IsFavoritesEmpty();
        }

        public void ManualDiscoverCommand(int timeout)
        {
            Log.Debug("CommandHandler - ManualDiscoverCommand; adding to command queue");
 
            var cmd = GetManualDiscoverInstance(timeout);
            AddCommand(cmd);
        }

        public bool IsManualDiscoverCommandWaiting()
        {
            // True once two manual discover tasks are tracked by the queue, for example one
            // scanning and one chained behind it.
            return _commandQueue.IsManualDiscoverCommandWaiting();
        }

        private CommandQueue      _commandQueue;
        private BleDiscovery      _bleDiscovery;
        private BleManager        _bleManager;
        private AutoDiscoverCommand _autoDiscoverCommand;
        private ManualDiscoverCommand _manualDiscoverCommand;
    };
}
