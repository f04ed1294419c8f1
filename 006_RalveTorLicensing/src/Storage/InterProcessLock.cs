/*
 * Wraps a named mutex as a disposable cross-process lock. TryAcquire returns null on timeout, and
 * an abandoned mutex still counts as acquired.
 */
using System;
using System.Threading;

namespace RalveTor.Licensing.Storage
{
    internal sealed class InterProcessLock : IDisposable
    {
        private readonly Mutex _mutex;

        private InterProcessLock(Mutex mutex) {  _mutex = mutex; }

        public static InterProcessLock TryAcquire(string name, TimeSpan timeout)
        {
            var mutex = new Mutex(false, name);
            try { if (mutex.WaitOne(timeout)) { return new InterProcessLock(mutex); } }
            catch (AbandonedMutexException) { return new InterProcessLock(mutex); }
            mutex.Dispose();
            return null;
        }

        /// <summary>
        /// Must run on the thread that acquired the lock, because ReleaseMutex requires the owning
        /// thread.
        /// </summary>
        public void Dispose()
        {
            _mutex.ReleaseMutex();
            _mutex.Dispose();
        }
    }
}
