using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace RalveTor.Licensing
{
    /// <summary>
    /// Knows which Revit processes with this plug-in are still running on this computer.
    ///
    /// Each Revit process holds a named Windows mutex for its whole life; Windows removes it
    /// when the process ends.
    ///
    /// The names embed the process id, never the user name or profile root.
    /// </summary>
    internal static class RevitInstanceTracker
    {
        /// <summary>
        /// The Global namespace makes markers visible across sessions on the same computer; each
        /// name ends with a process id.
        /// </summary>
        private const string Prefix = "Global\\GalreNor.Revit.";

        private static readonly object Sync = new object();
        private static Mutex _marker;

        public static void Register()
        {
            lock (Sync)
            {
                if (_marker != null)
                    return;
                try
                {
                    // The marker is never acquired; only its named existence matters, and the
                    // kernel removes it when this process exits.
                    _marker = new Mutex(initiallyOwned: false, name: Prefix + CurrentProcessId());
                }
                catch (Exception thrown) when (
                    thrown is UnauthorizedAccessException
                    || thrown is IOException
                    || thrown is WaitHandleCannotBeOpenedException)
                {
                    // Without a marker, other processes do not count this one.
                    return;
                }
            }
        }

        /// <summary>
        /// True when no other running process carries this plug-in's marker. Revit.exe exiting
        /// removes the Mutex it held, so the last closing Revit finds no markers left.
        /// </summary>
        public static bool IsLastInstance()
        {
            // The current process is skipped below, since its own marker always exists.
            int self = CurrentProcessId();
            string processName;
            using (Process process = Process.GetCurrentProcess())
                processName = process.ProcessName;

            // Only processes with the same executable name are checked, so an unrelated process
            // whose id matches is never looked at.
            Process[] running = Process.GetProcessesByName(processName);
            foreach (Process candidate in running)
            {
                using (candidate)
                {
                    if (candidate.Id == self)
                        continue;
                    // One marker from another live process is enough to keep the seat held.
                    if (MarkerExists(candidate.Id))
                        return false;
                }
            }
            return true;
        }

        private static bool MarkerExists(int processId)
        {
            try
            {
                Mutex existing;
                // The opened handle is closed at once; holding it would keep the marker alive
                // after its owner exits.
                if (Mutex.TryOpenExisting(Prefix + processId, out existing))
                {
                    existing.Dispose();
                    return true;
                }
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                // Exists, but owned by another account we cannot touch. Treat as present.
                return true;
            }
        }

        private static int CurrentProcessId()
        {
            using (Process process = Process.GetCurrentProcess())
                return process.Id;
        }
    }
}
