using System;
using System.Threading;

namespace CyteZo.Tray
{
    // Named objects that coordinate the trays of one user session: the single-instance
    // mutex held by the resident tray, the open request a later start hands to it, and the
    // installer request that makes it yield the lifecycle to Setup.
    internal sealed class TrayProcessCoordination : IDisposable
    {
        public readonly EventWaitHandle OpenRequested;
        public readonly EventWaitHandle InstallerRequested;
        private readonly EventWaitHandle openDeferred;
        private readonly Mutex residency;
        private bool ownsResidency;

        public TrayProcessCoordination(string trayMutexName)
        {
            string name = "Local\\" + trayMutexName;
            residency = new Mutex(false, name);
            OpenRequested = new EventWaitHandle(false, EventResetMode.AutoReset, name + ".Open");
            InstallerRequested = new EventWaitHandle(false, EventResetMode.ManualReset, name + ".Installer");
            openDeferred = new EventWaitHandle(false, EventResetMode.ManualReset, name + ".OpenDeferred");
        }

        // True when this process became the session's resident tray.
        public bool TryAcquireResidency()
        {
            ownsResidency = WaitForMutex(0);
            return ownsResidency;
        }

        // Asks the resident tray to yield to Setup and waits until its mutex is free.
        public bool RequestResidentYield(int timeoutMs)
        {
            InstallerRequested.Set();
            bool free = WaitForMutex(timeoutMs);
            if (free) residency.ReleaseMutex();
            InstallerRequested.Reset();
            return free;
        }

        // Keeps an open request that arrived while Setup owned the lifecycle.
        public void DeferOpen()
        {
            openDeferred.Set();
        }

        public bool TakeDeferredOpen()
        {
            bool deferred = openDeferred.WaitOne(0);
            openDeferred.Reset();
            return deferred;
        }

        public void Dispose()
        {
            if (ownsResidency) residency.ReleaseMutex();
            ownsResidency = false;
            residency.Dispose();
            OpenRequested.Dispose();
            InstallerRequested.Dispose();
            openDeferred.Dispose();
        }

        private bool WaitForMutex(int timeoutMs)
        {
            try
            {
                return residency.WaitOne(timeoutMs);
            }
            catch (AbandonedMutexException)
            {
                return true;
            }
        }
    }
}
