/*
 * Runs commands on a dedicated background thread that consumes a blocking queue filled by Add.
 * Manual and auto discover commands are tracked by ID in runningDiscoverCommands, and a new one
 * with the same ID is chained to run after the last tracked one, so scans of one kind never
 * overlap; all other commands start on the thread pool as soon as they are taken. DeInitAsync
 * stops the worker, runs whatever is still queued inline, then waits for tracked discover tasks
 * before discarding the queue, dictionary and token source.
 */
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static SocketMobile.Capture.SktErrors;

namespace BleLib
{
    public class CommandQueue
    {
        public CommandQueue()
        {
            // The worker starts in the constructor, so commands added at any point after
            // construction are picked up; as a background thread it does not keep the process
            // alive.
            Thread thread = new Thread(OnStart)
            {
                IsBackground = true
            }; thread.Start();

            Log.Debug("CommandQueue; constructor");
        }

        /// <summary>
        /// Start worker thread to process commands
        /// </summary>
        private void OnStart()
        {
            try
            {
                // Blocks until a command is queued; cancelling _cts from DeInitAsync ends the loop
                // with OperationCanceledException, caught below.
                foreach (var cmd in _blockingCollectionCommandQueue.GetConsumingEnumerable(_cts.Token))
                {
                    // A command taken just as DeInitAsync cancels still runs; the enumeration
                    // ends on its next step.
                    if (cmd == null)
                        continue;

                    Log.Debug("CommandQueue - OnStart; BEGIN --------------------------------- command: " + cmd.ID);
                    string commandId = cmd.ID;

                    // Example: a ManualDiscoverCommand arriving while another is tracked is
                    // chained behind it; a ConnectCommand goes to the else branch and runs
                    // alongside whatever is running.
                    if (IsDiscoverCommand(commandId))
                    {
                        Task commandTask;

                        // The lists are changed here, by the continuations below and by
                        // DeInitAsync, so every touch holds the same lock.
                        lock (_runningDiscoverCommandsLock)
                        {
                            // Check if there are existing tasks for this command ID
                            if (runningDiscoverCommands.TryGetValue(commandId, out List<Task> existingTasks) && existingTasks.Count > 0)
                            {
                                Log.Debug("CommandQueue - OnStart; Waiting for previous command of ID " + commandId + " to complete...");
                                // Wait for the last task with the same command ID to complete, then run the new command
                                commandTask = existingTasks.Last().ContinueWith(async t =>
                                {
                                    Log.Debug("CommandQueue - OnStart; Executing command of ID " + commandId + " after previous tasks are completed.");
                                    await cmd.Execute();
                                }).Unwrap();
                            }
                            else
                            {
                                // If no previous command with the same ID is running, start the new command immediately
                                commandTask = Task.Run(async () =>
                                {
                                    Log.Debug("CommandQueue - OnStart; Executing command of ID " + commandId + " immediately.");
                                    await cmd.Execute();
                                });
                            }

                            // Add the new task to the dictionary
                            runningDiscoverCommands.AddOrUpdate(commandId, new List<Task> { commandTask }, (key, existingList) =>
                            {
                                existingList.Add(commandTask);
                                return existingList;
                            });
                        }

                        // Remove completed tasks when they finish to avoid memory leak
                        commandTask.ContinueWith(t =>
                        {
                            // Remove the task from the list once it's completed
                            lock (_runningDiscoverCommandsLock)
                            {
                                // The null check covers a task that finishes after DeInitAsync has
                                // cleared and dropped the dictionary.
                                if (runningDiscoverCommands != null && runningDiscoverCommands.TryGetValue(commandId, out var taskList))
                                {
                                    taskList.Remove(commandTask);
                                }
                            }

                            // Optionally, handle tasks that faulted or were canceled
                            if (t.IsFaulted)
                            {
                                Log.Error($"CommandQueue - OnStart; Command {commandId} failed with error: {t.Exception}");
                            }
                        });
                    }
                    else
                    {
                        // Non-discover commands are not tracked, so DeInitAsync does not wait for
                        // them to finish; a fault is logged as for discover commands.
                        Task.Run(async () => await cmd.Execute()).ContinueWith(t =>
                            Log.Error($"CommandQueue - OnStart; Command {commandId} failed with error: {t.Exception}"), TaskContinuationOptions.OnlyOnFaulted);
                    }

                    Log.Debug("CommandQueue - OnStart; DONE ---------------------------------- command: " + cmd.ID);
                }
            }
            catch (OperationCanceledException)
            {
                Log.Debug($"CommandQueue - OnStart: Stopped.");
            }
            catch (InvalidOperationException)
            {
                Log.Debug($"CommandQueue - OnStart: Queue has been marked as complete, stopping.");
            }
            catch (Exception ex)
            {
                Log.Error($"CommandQueue - OnStart; ERROR: {ex}");
            }
        }

        private bool IsDiscoverCommand(string commandId)
        {
            // Only these two IDs are serialized and tracked; every other ID takes the untracked
            // path.
            return commandId == Command.ManualDiscoverCommand || commandId == Command.AutoDiscoverCommand;
        }

        public async Task DeInitAsync()
        {
            var timeout = TimeSpan.FromSeconds(CLEAR_QUEUE_TIMEOUT);
            var startTime = DateTime.Now;

            Log.Debug("CommandQueue - DeInit");

            // Cancelling first stops the worker from taking more items; CompleteAdding then makes
            // further Add calls throw.
            _cts.Cancel();
            if (_blockingCollectionCommandQueue != null)
            {
                _blockingCollectionCommandQueue.CompleteAdding();
                // Gives the worker 100 ms to leave its loop before the remaining items are taken
                // here.
                await Task.Delay(EXIT_DELAY);
                while (_blockingCollectionCommandQueue.TryTake(out Command command))
                {
                    // The 5-second limit counts from the start of DeInitAsync, including the 100
                    // ms wait; commands still queued when it expires are not run.
                    if (DateTime.Now - startTime > timeout)
                    {
                        Log.Error("CommandQueue - DeInit; Timeout while draining {_blockingCollectionCommandQueue} queue.");
                        break;
                    }

                    try
                    {
                        // Drained commands are awaited one at a time here rather than handed to
                        // the thread pool.
                        await command.Execute();
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"CommandQueue - DeInit; Exception executing command: {ex.Message}");
                    }

                    // Add a delay between each item to avoid overloading BLE connections. Adjust delay as needed.
                    await Task.Delay(DELAY_BETWEEN_CLEARING_QUEUE_ITEMS);
                }

                _blockingCollectionCommandQueue.Dispose();
                _blockingCollectionCommandQueue = null;
            }

            Task runningTasks;
            lock (_runningDiscoverCommandsLock)
            {
                foreach (var kvp in runningDiscoverCommands)
                {
                    // Finished tasks are pruned so only unfinished ones are awaited.
                    kvp.Value.RemoveAll(task => task.IsCompleted || task.IsFaulted || task.IsCanceled);
                }
                // WhenAll takes the tasks present now, inside the lock; the await happens outside
                // it because each task's cleanup continuation needs the same lock.
                runningTasks = Task.WhenAll(runningDiscoverCommands.SelectMany(kvp => kvp.Value));
            }
            // Wait until all running tasks are completed (like a dispose function)
            await runningTasks.ConfigureAwait(false);
            lock (_runningDiscoverCommandsLock)
            {
                runningDiscoverCommands.Clear();
                runningDiscoverCommands = null;
            }

            _cts.Dispose();
            _cts = null;
        }

        public void Add(Command cmd)
        {
            Log.Debug("CommandQueue - Add");
            _blockingCollectionCommandQueue.Add(cmd);
        }

        /// <summary>
        /// Non-blocking: returns null when nothing is queued, and competes with the worker thread
        /// for items.
        /// </summary>
        public Command GetNext()
        {
            Log.Debug("CommandQueue - GetNext");
            bool removed = _blockingCollectionCommandQueue.TryTake(out Command command);

            Log.Debug($"CommandQueue - GetNext; removed command: {removed}");
            return command;
        }

        public Command Find(string id)
        {
            Log.Debug("CommandQueue - Find; command id: " + id);

            // Looks through queued, not yet taken commands in queue order without removing any;
            // running commands are not found.
            foreach (var i in _blockingCollectionCommandQueue)
            {
                if (i.ID == id)
                {
                    Log.Debug("CommandQueue - Find; Found command id: " + id);
                    return i;
                }
            }

            Log.Error("CommandQueue - Find; ERROR - command not found: " + id);
            return null;
        }

        public bool IsEmpty()
        {
            // Counts only commands waiting in the queue, not ones already running.
            return _blockingCollectionCommandQueue.Count == 0;
        }

        public bool IsManualDiscoverCommandWaiting()
        {
            lock (_runningDiscoverCommandsLock)
            {
                bool found = runningDiscoverCommands.TryGetValue(Command.ManualDiscoverCommand, out var listOfTasks);
                if (found)
                {
                    // Tasks leave the list only when their cleanup continuation runs, so a
                    // finished scan can still count briefly. With the limit of 2, one running scan
                    // plus one chained scan reports true.
                    return listOfTasks.Count >= MAX_MANUAL_DISCOVERIES_IN_PROGRESS;
                }
                else
                    return false;
            }
        }

        const int MAX_MANUAL_DISCOVERIES_IN_PROGRESS = 2;
        const int NO_DISCOVER_COMMAND = 0;
        /// <summary>
        /// EXIT_DELAY and DELAY_BETWEEN_CLEARING_QUEUE_ITEMS are milliseconds for Task.Delay;
        /// CLEAR_QUEUE_TIMEOUT is seconds via TimeSpan.FromSeconds.
        /// </summary>
        const int EXIT_DELAY = 100;
        const int CLEAR_QUEUE_TIMEOUT = 5;
        const int DELAY_BETWEEN_CLEARING_QUEUE_ITEMS = 10;

        private BlockingCollection<Command> _blockingCollectionCommandQueue = new BlockingCollection<Command>();
        /// <summary>
        /// Maps a discover command ID to its unfinished tasks in start order; the last entry is the
        /// one a new command waits for. Lists are only touched under _runningDiscoverCommandsLock.
        /// </summary>
        internal ConcurrentDictionary<string, List<Task>> runningDiscoverCommands = new ConcurrentDictionary<string, List<Task>>();
        private readonly object _runningDiscoverCommandsLock = new object();
        private CancellationTokenSource _cts = new CancellationTokenSource();
    };
}
