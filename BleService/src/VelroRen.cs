using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Threading.Tasks;
using BleLib;
using Serilog;

namespace BleService
{
    /// <summary>
    /// Windows service that owns one BleManager at a time and rebuilds it whenever its web socket
    /// connection drops.
    /// </summary>
    public class VelroRen : ServiceBase
    {
        private BleManager manager = null;
        /// <summary>
        /// Captured at field initialization, so it takes the logger in Log.Logger at that moment;
        /// Main configures Log.Logger before constructing this class.
        /// </summary>
        private ILogger serviceLogger = Log.ForContext<VelroRen>();
        private IContainer components = null;

        public VelroRen()
        {
            InitializeComponent();
        }

        /// <summary>
        /// async void returns to the service controller at the first await, so the service reports
        /// started before InitAsync finishes.
        /// </summary>
        protected override async void OnStart(string[] args)
        {
            Log.Debug("VelroRen - OnStart; =======================================================================");
            await InitService();
        }

        /// <summary>
        /// Waits for DeInitService, because the host ends the process once OnStop returns.
        /// </summary>
        protected override void OnStop()
        {
            Log.Debug("VelroRen - OnStop; =======================================================================");
            DeInitService().Wait();
        }

        // Service Init()
        private async Task<long> InitService()
        {
            long result = -2;
            try
            {
                result = await StartService();
            }
            catch (Exception e)
            {
                // Caught here, since OnStart and OnWebSocketConnectionLost are async void and an
                // exception escaping them ends the process.
                Log.Error(e, "VelroRen - InitService; StartService Exception: {Exception}", e);
            }
            Log.Debug($"VelroRen - InitService; StartService result: {result}");

            // Subscribed after InitAsync, also when it threw, so a manager whose web socket opened
            // is still rebuilt when that connection drops.
            if (manager != null) manager.WebSocketConnectionLost += OnWebSocketConnectionLost;
            return result;
        }

        // Service DeInit()
        private async Task DeInitService(bool isServiceStopping = true)
        {
            if (manager != null)
            {
                // Unsubscribe first so a connection loss raised during teardown does not trigger
                // another restart.
                manager.WebSocketConnectionLost -= OnWebSocketConnectionLost;
                await manager.DeInitAsync(isServiceStopping);
                // Cleared so a second DeInitService call only logs instead of deinitializing
                // twice.
                manager = null;
            }
            else
            {
                Log.Debug("VelroRen DeInitService; error: Ble Manager not initialized");
            }
        }

        // Start the service operations
        private async Task<long> StartService()
        {
            Log.Debug("VelroRen - StartService");

            try
            {
                manager = new BleManager(serviceLogger);
            }
            catch (Exception e)
            {
                Log.Error(e, "VelroRen - StartService; new BleManager Exception: {Exception}", e);
                throw;
            }

            long result = await manager.InitAsync();
            return result;
        }

        public void RunAsConsole(string[] args)
        {
            Console.WriteLine("BLEService running as console app in debugger, not as a Windows service");
            Console.WriteLine("Starting service...");
            // OnStart is async void, so this call returns without waiting for init to finish; OnStop
            // waits for deinit.
            this.OnStart(args);

            Console.WriteLine("Enter any key to stop service and exit debugger...");
            Console.ReadKey();
            this.OnStop();
        }

        /// <summary>
        /// Restart path: passes false to DeInitAsync to mark this teardown as not a service stop,
        /// then builds a new manager.
        /// </summary>
        private async void OnWebSocketConnectionLost(object sender, EventArgs e)
        {
            Log.Debug("VelroRen - OnWebSocketConnectionLost; DeInitService =======================================================================");
            await DeInitService(false);

            Log.Debug("VelroRen - OnWebSocketConnectionLost; InitService =======================================================================");
            await InitService();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.CanShutdown = true;
            this.ServiceName = "VelroRen";
        }
    }
}
