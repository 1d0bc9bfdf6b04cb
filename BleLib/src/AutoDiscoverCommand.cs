/*
 * Runs a repeating BLE scan cycle until a discovered device matches the app's favorites, then
 * stops scanning and hands that device to the command handler to connect. Execute subscribes to
 * the discovery events, then loops: start a scan, wait, stop it, pause, until its cancellation
 * token fires. Each discovered device is checked against a freshly read favorite list, and a match
 * triggers CancelDiscoveryAsync, which cancels the token, waits for Execute to finish, stops the
 * scan and unsubscribes. Execute and the cancel path share the token source, the completion source
 * and the running flag; DeInit clears them afterwards.
 */
namespace BleLib
{
    using Serilog;
    using SocketMobile.Capture;
    using System;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    public class AutoDiscoverCommand : Command
    {
        /// <summary>
        /// Entry count a favorite list must have to count as empty: exactly one entry, holding the
        /// empty marker.
        /// </summary>
        private const int UNIQUE_FAVORITE = 1;
        private BleDiscovery _bleDiscovery;
        private BleManager _bleManager;
        private CommandHandler _commandHandler;
        /// <summary>
        /// Created fresh by each Execute and disposed in its finally; CancelDiscoveryAsync cancels
        /// it to end the loop.
        /// </summary>
        private CancellationTokenSource _cancelTokenSource;
        private bool _isCommandRunning;
        /// <summary>
        /// Completed in Execute's finally, so CancelDiscoveryAsync can wait for the loop to end.
        /// </summary>
        private TaskCompletionSource<bool> _executeCompletionSource;
        /// <summary>
        /// Single-slot lock that serializes cancel calls, so of two matching devices only the first
        /// cancels and connects.
        /// </summary>
        private SemaphoreSlim _cancelSemaphore;
        private const int INITIAL_THREADS_COUNT = 1;
        private const int MAX_THREAD_COUNT = 1;

        public AutoDiscoverCommand(BleDiscovery bleDiscovery, BleManager bleManager)
        {
            ID = BleLib.Command.AutoDiscoverCommand;
            _bleManager = bleManager;
            _commandHandler = _bleManager.GetCommandHandler();
            _bleDiscovery = bleDiscovery;
            _isCommandRunning = false;
            _cancelSemaphore = new SemaphoreSlim(INITIAL_THREADS_COUNT, MAX_THREAD_COUNT);
        }

        /// <summary>
        /// After this, CancelDiscoveryAsync finds no semaphore, logs an error and returns false.
        /// </summary>
        public void DeInit()
        {
            Log.Debug("AutoDiscoverCommand - DeInit");
            _bleManager = null;
            _commandHandler = null;
            _bleDiscovery = null;
            _cancelTokenSource = null;
            _executeCompletionSource = null;
            if (_cancelSemaphore != null)
            {
                _cancelSemaphore.Dispose();
                _cancelSemaphore = null;
            }
        }

        public void StartBleDiscovery()
        {
            Log.Debug("AutoDiscoverCommand - StartBleDiscovery");
            _bleDiscovery.StartBleDiscovery();
        }

        public async Task StopBleDiscoveryAsync()
        {
            Log.Debug("AutoDiscoverCommand - StopBleDiscoveryAsync");
            // The result is a Capture error code that is only logged; the method completes the
            // same way on success or failure.
            long result = await _bleDiscovery.StopBleDiscoveryAsync();
            if (SktErrors.SKTSUCCESS(result))
            {
                Log.Debug("AutoDiscoverCommand - StopBleDiscoveryAsync; success");
            }
            else
            {
                Log.Debug($"AutoDiscoverCommand - StopBleDiscoveryAsync; error: {result}");
            }
        }

        public bool IsRunning()
        {
            return _isCommandRunning;
        }

        public async Task<bool> IsFavoritesEmpty()
        {
            var favoritesCollection = await GetFavoriteList();
                
            // Empty means exactly one entry equal to the empty marker; a list holding that marker
            // plus one device identifier has count 2 and is not empty.
            return favoritesCollection.First() == BleConstants.FAVORITE_EMPTY && favoritesCollection.Count() == UNIQUE_FAVORITE;
        }

        /// <summary>
        /// Upper bound, in milliseconds, on how long a cancel waits for Execute to finish.
        /// </summary>
        private int EXECUTE_TASK_COMPLETION_TIMEOUT = 5000; // 5 seconds

        /// <summary>
        /// Returns true only for the call that cancelled the run.
        /// </summary>
        public async Task<bool> CancelDiscoveryAsync()
        {
            Log.Debug("AutoDiscoverCommand - CancelDiscoveryAsync");
            bool cancelled = false;
            if (_cancelSemaphore == null)
            {
                Log.Error("AutoDiscoverCommand - CancelDiscoveryAsync; ERROR: _cancelSemaphore is null");
                return cancelled;
            }
            // A second caller waits here until the first has finished; by then cancellation is
            // already requested, so it gets false.
            await _cancelSemaphore.WaitAsync();
            try
            {
                // Null before the first Execute, when nothing is subscribed and nothing needs
                // stopping.
                if (_cancelTokenSource != null)
                {
                    if (!_cancelTokenSource.IsCancellationRequested)
                    {
                        _cancelTokenSource.Cancel();
                        cancelled = true;
                    }
                    else
                    {
                        Log.Error("AutoDiscoverCommand - CancelDiscoveryAsync; ERROR: cancellation already requested");
                    }
                    // Wait up to 5 seconds, then log error: 
                    try
                    {
                        // Races the completion signal against the timeout; on timeout the method
                        // still goes on to stop the scan and unsubscribe.
                        var completedTask = await Task.WhenAny(_executeCompletionSource.Task, Task.Delay(EXECUTE_TASK_COMPLETION_TIMEOUT));
                        
                        if (completedTask == _executeCompletionSource.Task)
                        {
                            Log.Debug($"AutoDiscoverCommand - CancelDiscoveryAsync; Auto discover command stopped successfully");
                        }
                        else
                        {
                            Log.Warning("AutoDiscoverCommand - CancelDiscoveryAsync; Auto discover command stop request timed out. Error: 1");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"AutoDiscoverCommand - CancelDiscoveryAsync; Exception while waiting for discover command to stop: {ex.Message}");
                    }

                    // Needed because a cancel during the scan delay throws out of Execute before
                    // its own stop call, which would leave the watcher scanning.
                    await StopBleDiscoveryAsync();
                    // Handlers are removed only here, so they stay attached after Execute ends
                    // until a cancel runs.
                    _bleDiscovery.DeviceDiscovered -= OnDeviceDiscoveredAsync;
                    _bleDiscovery.WatcherError -= OnError;
                }
            }
            finally
            {
                _cancelSemaphore.Release();
            }
            return cancelled;
        }

        override public async Task<long> Execute()
        {
            Log.Debug("AutoDiscoverCommand - Execute");
            long result = 0L;
            // Each call adds another pair of handlers; only CancelDiscoveryAsync removes them.
            _bleDiscovery.DeviceDiscovered += OnDeviceDiscoveredAsync;
            _bleDiscovery.WatcherError += OnError;
            _cancelTokenSource = new CancellationTokenSource();
            _isCommandRunning = true;
            // A new completion source per run, so a cancel waits on this run rather than an
            // earlier one.
            _executeCompletionSource = new TaskCompletionSource<bool>();

            try
            {
                do
                {
                    Log.Debug($"AutoDiscoverCommand - Execute; watcher scan loop START");
                    StartBleDiscovery();
                    // Both delays take the token, so a cancel throws OperationCanceledException
                    // out of the wait; the while check covers a cancel landing just after the
                    // second delay.
                    await Task.Delay(BleDiscovery.DISCOVERY_DURATION, _cancelTokenSource.Token);
                    await StopBleDiscoveryAsync();
                    await Task.Delay(BleDiscovery.DISCOVERY_INTERVAL, _cancelTokenSource.Token);
                    Log.Debug($"AutoDiscoverCommand - Execute; watcher scan loop END");
                } while (!_cancelTokenSource.IsCancellationRequested);
            }
            catch (OperationCanceledException eCancelled)
            {
                // Cancellation is the normal way to end, so the result stays 0.
                Log.Verbose($"AutoDiscoverCommand - Execute; cancelled: {eCancelled.Message}");
            }
            catch (Exception e)
            {
                // Any other failure returns the discovery-exception code and reports it through
                // OnError.
                result = BleResult.DiscoveryException;
                Log.Error($"AutoDiscoverCommand - Execute; {BleResult.ToMessage(result)} exception: {e.Message}");
                // set flag to false because of error
                _isCommandRunning = false;
                // force error callback
                OnError(null, result);
            }
            finally
            {
                // set flag to false because it is finished
                _isCommandRunning = false;
                _cancelTokenSource.Dispose();
                // OnError in the catch above starts a cancel that waits on this completion;
                // setting it here lets that wait end.
                _executeCompletionSource.TrySetResult(true);
            }
            return result;
        }

        private async Task<System.Collections.Generic.IEnumerable<string>> GetFavoriteList()
        {
            // Read fresh on each call, so a change to the favorites applies to the next discovered
            // device.
            var favorites = await _bleManager.FavoritesService.GetFavoritesForAppId(_bleManager.CurrentAppId);

            return favorites.FavoriteStrings;

        }

        public async void OnDeviceDiscoveredAsync(object sender, EchoBleDevice device)
        {
            Log.Debug($"AutoDiscoverCommand - OnDeviceDiscoveredAsync");

            var favoritesCollection = await GetFavoriteList();

            // A device matches if any entry is the any-device marker or equals its unique
            // identifier; a list holding only the any-device marker accepts every device.
            if (!favoritesCollection.Any(s => (s == BleConstants.FAVORITE_ANY) || (s == device.UniqueDeviceIdentifier)))
            {
                Log.Debug($"AutoDiscoverCommand - OnDeviceDiscoveredAsync; device UUID {device.UniqueDeviceIdentifier} and favorite UUIDs {string.Join(",", favoritesCollection.ToArray())} don't match. Ignore device");
            }
            else
            {
                // Cancel and await before connecting, so the connect does not run while the
                // watcher is still scanning. The semaphore makes a second matching device wait,
                // and by then the token source is already cancelled, so it is not connected.
                if (await CancelDiscoveryAsync())
                {
                    // Reached only by the caller whose cancel succeeded, so just one device is
                    // connected per run.
                    _commandHandler.ConnectDevice(device);
                }
            }
        }

        /// <summary>
        /// Called for watcher errors and from Execute's catch; the cancel is not awaited, so the
        /// manager's error handler runs while the cancel may still be waiting for Execute.
        /// </summary>
        public void OnError(object sender, long error)
        {
            CancelDiscoveryAsync();
            _bleManager.OnError(error);
        }
    }
}
