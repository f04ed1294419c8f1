using System;
using System.Threading;
using RalveTor.Licensing.Guard;
using RalveTor.Licensing.UI;

namespace RalveTor.Licensing
{
    /// <summary>
    /// The one door into licensing for a Revit plug-in. LicenseService.Start() is called on
    /// Idling and LicenseService.Shutdown() on Application Shutdown.
    /// </summary>
    public static class LicenseService
    {
        /// <summary>
        /// Five minutes between background checks; the first check runs at once because Start
        /// passes TimeSpan.Zero as the due time.
        /// </summary>
        private static readonly TimeSpan TickInterval = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Shutdown waits at most this long for the release, so closing Revit is never held up for
        /// longer by an unreachable server.
        /// </summary>
        private static readonly TimeSpan ShutdownReleaseTimeout = TimeSpan.FromSeconds(5);
        private static readonly object Sync = new object();

        private static LicenseManager _manager;
        private static System.Threading.Timer _timer;
        private static bool _firstTick = true;

        /// <summary>
        /// Flags below are ints, not bools, because Interlocked.Exchange works on ints; 1 means
        /// set, 0 means clear.
        /// </summary>
        private static int _tickRunning;
        private static int _guardSending;
        /// <summary>
        /// Set by every caller of SendGuardReports so a request that arrives while a send is
        /// running is picked up by the running loop instead of being lost.
        /// </summary>
        private static int _guardAgain;

        /// <summary>
        /// Whether license checks are turned on in this build.
        /// </summary>
        public static bool IsEnforced
        {
            get { return LicenseEnvironment.Enforced; }
        }

        /// <summary>
        /// The one LicenseManager this service drives, created on first use.
        /// Internal: the License window takes it from here instead of creating its own.
        /// </summary>
        internal static LicenseManager Manager
        {
            get
            {
                lock (Sync)
                {
                    if (_manager == null)
                        _manager = LicenseEnvironment.CreateManager();
                    return _manager;
                }
            }
        }

        /// <summary>Starts the background checks. Call once from an Idling handler.</summary>
        public static void Start()
        {
            // Registered before the timer check so the marker exists even if Start is called more
            // than once; Register itself ignores repeat calls.
            RevitInstanceTracker.Register();
            lock (Sync)
            {
                // Start is called from Idling, which fires many times; only the first call creates
                // the timer.
                if (_timer != null)
                    return;
                _timer = new System.Threading.Timer(OnTick, null, TimeSpan.Zero, TickInterval);
            }
        }

        /// <summary>Stops the background timer and lets the manager handle the release on shutdown.</summary>
        public static void Shutdown()
        {
            System.Threading.Timer timer;
            lock (Sync)
            {
                // The timer is swapped out under the lock so a second Shutdown sees null and
                // returns without releasing twice.
                timer = _timer;
                _timer = null;
            }
            // When Start never ran there is no seat work to undo, so no release is attempted.
            if (timer == null)
                return;
            timer.Dispose();
            // Only the last Revit process with this plug-in asks the manager to release the seat;
            // others leave it held for the copies still running.
            Manager.ReleaseOnShutdown(RevitInstanceTracker.IsLastInstance(), ShutdownReleaseTimeout);
        }

        private static void OnTick(object state)
        {
            // A tick that takes longer than the interval would otherwise overlap the next one; the
            // overlapping tick is skipped, not queued.
            if (Interlocked.Exchange(ref _tickRunning, 1) == 1)
                return;
            try
            {
                // Read and cleared inside the tick guard, so only one tick ever sees true.
                bool firstTick = _firstTick;
                _firstTick = false;
                Manager.BackgroundTick(firstTick);
            }
            catch (Exception)
            {
                // The timer thread must never see an exception. The next tick tries again.
            }
            finally
            {
                Interlocked.Exchange(ref _tickRunning, 0);
            }

            // Runs after the tick flag is cleared, so a slow send never blocks the next licence
            // check.
            SendGuardReports();
        }

        /// <summary>
        /// Queues a void guard report and starts sending it in the background. Never throws.
        /// </summary>
        public static bool ReportVoidGuard(GuardMessage report)
        {
            // Queueing failures are reported as false so the caller can go on; this method never
            // throws.
            try
            {
                if (!Manager.QueueGuardReport(report))
                    return false;
            }
            catch (Exception)
            {
                return false;
            }
            // The send runs on the thread pool so the caller is not held up by the network.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate { SendGuardReports(); });
            return true;
        }

        private static void SendGuardReports()
        {
            // Set before trying to take the send flag: if another thread is already sending, its
            // loop sees this and sends once more.
            Interlocked.Exchange(ref _guardAgain, 1);
            if (Interlocked.Exchange(ref _guardSending, 1) == 1)
                return;
            try
            {
                // Loops while new requests arrived during a send; each pass clears the flag first,
                // so a request made mid-send causes exactly one more pass.
                while (Interlocked.Exchange(ref _guardAgain, 0) == 1)
                    Manager.SendGuardReports();
            }
            catch (Exception)
            {
            }
            finally
            {
                Interlocked.Exchange(ref _guardSending, 0);
            }
        }

        /// <summary>
        /// Shows the License window and blocks until it is closed. The owner handle is what
        /// keeps the window in front of Revit.
        /// </summary>
        public static void ShowWindow(IntPtr owner)
        {
            // ShowDialog blocks the calling thread until the window closes.
            new LicenseWindow(Manager, owner).ShowDialog();
        }

        /// <summary>
        /// The current state as the manager reports it.
        /// </summary>
        public static LicenseStatus GetStatus()
        {
            return Manager.GetStatus();
        }
    }
}
