/*
 * Implements IUpdateMaintenanceBackend against the running system. IsIdle reports whether
 * servicing processes are running or a restart is pending. The service members each open a fresh
 * ServiceController by name and dispose it. ClockMilliseconds and Wait give elapsed time and a
 * cancellable pause. The only state kept between calls is the stopwatch started when the backend
 * is built.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;

namespace IxreVia
{
    /// <summary>The real Windows side of WindowsUpdateLease: processes, registry, SCM and clock.</summary>
    internal sealed class WindowsUpdateBackend : IUpdateMaintenanceBackend
    {
        // Servicing stack, update installer and installer engines: any of them running means
        // Windows may be reading the download cache right now.
        static readonly string[] ServicingProcesses = { "TrustedInstaller", "TiWorker", "msiexec", "wusa" };
        /// <summary>
        /// Both keys are under HKEY_LOCAL_MACHINE, and only whether each one exists is checked;
        /// none of their values are read.
        /// </summary>
        static readonly string[] PendingRestartKeys =
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"
        };
        /// <summary>
        /// Because it starts at construction, ClockMilliseconds counts from then and does not move
        /// when the system's wall-clock time is changed.
        /// </summary>
        readonly Stopwatch clock = Stopwatch.StartNew();

        public bool IsWindows { get { return Environment.OSVersion.Platform == PlatformID.Win32NT; } }
        public bool IsAdministrator { get { return CleanupEngine.IsAdministrator; } }

        /// <summary>
        /// Processes are checked before the registry, and the first hit returns false with a reason
        /// naming it; reason is null only when the result is true.
        /// </summary>
        public bool IsIdle(out string reason)
        {
            foreach (string name in ServicingProcesses)
            {
                // The name is matched without the .exe extension, and every returned Process is
                // disposed in the finally block, even on the early return.
                Process[] running = Process.GetProcessesByName(name);
                try
                {
                    if (running.Length != 0)
                    {
                        reason = "Windows installe ou configure des mises à jour (" + name + ") : cache conservé.";
                        return false;
                    }
                }
                finally { foreach (Process process in running) process.Dispose(); }
            }
            // Servicing and Windows Update create these keys while a restart is pending and
            // delete them once it has happened.
            foreach (string path in PendingRestartKeys)
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
                    if (key != null)
                    {
                        reason = "Redémarrage en attente après une mise à jour Windows : cache conservé.";
                        return false;
                    }
            reason = null;
            return true;
        }

        /// <summary>
        /// A new controller per call reads the status fresh; for a name with no installed service,
        /// reading Status throws InvalidOperationException.
        /// </summary>
        public ServiceControllerStatus GetState(string name)
        {
            using (ServiceController service = new ServiceController(name)) return service.Status;
        }

        public bool CanStop(string name)
        {
            using (ServiceController service = new ServiceController(name)) return service.CanStop;
        }

        /// <summary>
        /// Any state other than Stopped counts as active, so a dependent that is StartPending or
        /// Paused also returns true.
        /// </summary>
        public bool HasActiveDependents(string name)
        {
            using (ServiceController service = new ServiceController(name))
            {
                ServiceController[] dependents = service.DependentServices;
                try
                {
                    foreach (ServiceController dependent in dependents)
                        if (dependent.Status != ServiceControllerStatus.Stopped) return true;
                    return false;
                }
                finally { foreach (ServiceController dependent in dependents) dependent.Dispose(); }
            }
        }

        /// <summary>
        /// Stop and Start only send the request and return without waiting for the new state; a
        /// caller needing it must poll GetState.
        /// </summary>
        public void Stop(string name)
        {
            using (ServiceController service = new ServiceController(name)) service.Stop();
        }

        public void Start(string name)
        {
            using (ServiceController service = new ServiceController(name)) service.Start();
        }

        public long ClockMilliseconds { get { return clock.ElapsedMilliseconds; } }

        /// <summary>
        /// WaitOne returns early if cancellation is signalled. For example, cancelling 100 ms into
        /// a 1000 ms wait returns at about 100 ms and then throws OperationCanceledException.
        /// </summary>
        public void Wait(int milliseconds, CancellationToken cancellation)
        {
            cancellation.WaitHandle.WaitOne(milliseconds);
            cancellation.ThrowIfCancellationRequested();
        }
    }
}
