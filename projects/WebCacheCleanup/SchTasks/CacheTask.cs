/*
 * Stops the WinINet CacheTask scheduled task when an instance runs in the current user's session,
 * then ends dllhost processes in that session. FindRunningTask asks the Task Scheduler COM service
 * for instances of that task and matches them by process session. StopCacheTaskForUser stops the
 * match, then waits through WaitForDatabaseAvailable until no instance remains and a dllhost sweep
 * succeeds, or about ten seconds pass. Any failure in the lookup is swallowed and reads as no task
 * running.
 */
using System;
using System.Linq;
using System.Diagnostics;
using SolleNor;
using LorlaTro;
using System.Threading;

namespace WebCacheCleanup.SchTasks
{
    public sealed class CacheTask
    {
        /// <summary>
        /// Loops while the presence of a running instance does not match the wanted state; with
        /// available true it keeps going while a task is still found, and only once the task is
        /// gone is CheckforDLLhostEntries called, killing dllhost processes on each such pass until
        /// one sweep succeeds.
        /// </summary>
        bool WaitForDatabaseAvailable(bool available, int maxSeconds = 10)
        {
            MitalixLogger.FunctionEnter();

            int totalWaitInMs = maxSeconds * 1000;
            int totalTime = 0;
            int counter = 0;
            DateTime earliestEnd = DateTime.UtcNow.AddSeconds(maxSeconds);
            while (totalWaitInMs > 0 && earliestEnd > DateTime.UtcNow && (FindRunningTask() == null != available || !CheckforDLLhostEntries()))
            {
                counter++;
                // Each pause grows by one millisecond: 201, 202 and so on; with the default ten
                // seconds the budget allows at most 45 sleeps (201 through 245 totals 10035 ms),
                // and the wall-clock deadline can end the loop sooner because each check also
                // takes time.
                int waitAmount = 200 + counter;
                totalWaitInMs -= waitAmount;
                Thread.Sleep(waitAmount);
                totalTime += waitAmount;
            }

            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Waited for {0} for database availability to be {1}", totalTime, available));

            MitalixLogger.FunctionExit();
            // The result comes from a fresh lookup and does not reflect whether the dllhost sweep
            // succeeded.
            return FindRunningTask() == null == available;
        }

        /// <summary>
        /// This method just stops the Cache Task 
        /// </summary>
        public void StopCacheTaskForUser()
        {
            MitalixLogger.FunctionEnter();
            try
            {
                MitalixLogger.Log(LoggingLevel.VERBOSE, "Validating if user task requires stopping");        
                var runningTask = FindRunningTask();
                if (runningTask != null)
                {
                    try
                    {
                        MitalixLogger.Log(LoggingLevel.VERBOSE, "Stopping Cache task for user");
                        // A failure to stop is only logged, so the wait and the dllhost sweep
                        // still run.
                        runningTask.Stop();
                    }
                    catch (Exception e)
                    {
                        MitalixLogger.Log(LoggingLevel.ERROR, e, "Failed to stop the task");
                    }

                    bool databaseAvailable = WaitForDatabaseAvailable(true, 10);
                    MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("database is available = {0}", databaseAvailable));
                    MitalixLogger.Log(LoggingLevel.VERBOSE, "Stopping task completed and DB available");
                }

                // The dllhost sweep runs whether or not a task was found.
                CheckforDLLhostEntries();
            }  
            catch (Exception e)
            {
                MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Unable to stop CacheTask because {0}", e.Message));
                MitalixLogger.Log(LoggingLevel.DEBUG, e, "Details...");
                // Rethrows after logging, so FunctionExit is not logged on this path.
                throw;
            }
            MitalixLogger.FunctionExit();
        }

        private TaskScheduler.IRunningTask FindRunningTask()
        {
            MitalixLogger.Log(LoggingLevel.VERBOSE, "Checking Task Entries");
            TaskScheduler.IRunningTask foundTask = null;
            try
            {
                var service = new TaskScheduler.TaskSchedulerClass();
                service.Connect(null, null, null, null);
                // A missing folder or task throws here and is caught by the outer handler, which
                // returns null.
                var runningTask = service.GetFolder(@"\Microsoft\Windows\Wininet").GetTask("CacheTask");
                TaskScheduler.IRunningTaskCollection tasks = runningTask.GetInstances(0);
                MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Found tasks instance count {0}", tasks.Count));
                for (int loop = 0; loop < tasks.Count; loop++)
                {
                    try
                    {
                        // The COM collection is indexed from 1, hence the offset.
                        TaskScheduler.IRunningTask task = tasks[1 + loop];
                        uint taskId = task.EnginePID;
                        MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Found task on process {0}", taskId));
                        // GetProcessById throws for a process that has exited; the inner catch
                        // then skips that instance.
                        Process proc = Process.GetProcessById((int)taskId);
                        if (proc != null)
                        {
                            if (proc.SessionId == Process.GetCurrentProcess().SessionId)
                            {
                                // The loop keeps going, so if several instances share this session
                                // the last one is returned.
                                foundTask = task;
                                MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Stopping task on process {0}", taskId));
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
            MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Checking Task Entries ... completed {0}", foundTask != null));
            return foundTask;
        }

        /// <summary>
        /// This method just ensures there's no dllhost waiting
        /// </summary>
        /// <returns>bool</returns>
        private bool CheckforDLLhostEntries()
        {
            bool retVal = false;
            MitalixLogger.Log(LoggingLevel.VERBOSE, "Checking DLL Entries");
            try
            {
                int sessionId = Process.GetCurrentProcess().SessionId;
                foreach (Process p in Process.GetProcesses())
                {
                    // Only dllhost processes running on the current session
                    if ((sessionId == p.SessionId) && (p.ProcessName.ToLower().StartsWith("dllhost")))
                    {
                        MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Stopping dllhost {0}", p.Id));
                        // Kills every dllhost process in this session, not only ones tied to the
                        // task; any exception, such as access being denied, ends the sweep and
                        // returns false.
                        p.Kill();
                    }
                }
                retVal = true;
            }
            catch (Exception e)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Failed to find DLLHosts {0}", e.Message));
            }
            MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Checking DLL Entries ... completed {0}", retVal));

            return retVal;

        }
    }
}
