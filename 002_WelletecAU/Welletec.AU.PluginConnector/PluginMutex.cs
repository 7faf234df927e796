using System;
using System.Collections.Generic;
using System.Threading;

namespace Welletec.AU.PluginConnector
{
    /// <summary>
    /// Marks the jobs of plug-ins (installs, report collection) that must not be cut off by
    /// switching a plug-in off or by a self-update, and looks for a running Windows Installer.
    /// </summary>
    public static class PluginMutex
    {
        /// <summary>
        /// How long a self-update waits for the running jobs to end.
        /// </summary>
        static readonly TimeSpan WaitForPluginsTime = TimeSpan.FromMinutes(15);

        static readonly List<Mutex> WorkMutexes = new List<Mutex>();

        /// <summary>
        /// Starts a job: returns a mutex owned by the calling thread, held until RemoveWorkMutex.
        /// </summary>
        public static Mutex AddWorkMutex()
        {
            var WorkMutex = new Mutex(true);
            lock (WorkMutexes)
            {
                WorkMutexes.Add(WorkMutex);
            }
            return WorkMutex;
        }

        /// <summary>
        /// Ends the job that AddWorkMutex started.
        /// </summary>
        public static void RemoveWorkMutex(Mutex WorkMutex)
        {
            lock (WorkMutexes)
            {
                if (!WorkMutexes.Remove(WorkMutex))
                    return;
                Monitor.PulseAll(WorkMutexes);
            }
            try
            {
                WorkMutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // Ended on another thread than the one that started it: nothing to release there.
            }
            WorkMutex.Dispose();
        }

        /// <summary>
        /// True while any plug-in job runs.
        /// </summary>
        public static bool AreServicesRunning()
        {
            lock (WorkMutexes)
            {
                return WorkMutexes.Count > 0;
            }
        }

        /// <summary>
        /// Waits until no plug-in job runs, 15 minutes at most. True when they all ended.
        /// </summary>
        public static bool WaitForPluginsToFinish()
        {
            DateTime Deadline = DateTime.UtcNow + WaitForPluginsTime;
            lock (WorkMutexes)
            {
                while (WorkMutexes.Count > 0)
                {
                    TimeSpan Left = Deadline - DateTime.UtcNow;
                    if (Left <= TimeSpan.Zero || !Monitor.Wait(WorkMutexes, Left))
                        return WorkMutexes.Count == 0;
                }
                return true;
            }
        }

        /// <summary>
        /// Windows Installer holds the Global\_MSIExecute mutex while it installs; a mutex that
        /// exists but may not be opened is held too.
        /// </summary>
        public static bool IsWindowsInstallerRunning()
        {
            try
            {
                if (Mutex.TryOpenExisting(@"Global\_MSIExecute", out Mutex MsiMutex))
                {
                    MsiMutex.Dispose();
                    return true;
                }
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return true;
            }
        }
    }
}
