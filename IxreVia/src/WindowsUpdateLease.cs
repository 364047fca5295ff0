/*
 * Opens a temporary window in which Windows Update and BITS are stopped. Acquire inspects both
 * services, checks idleness again, stops those that were running and waits for the stopped state;
 * on any failure or cancellation, its finally block restarts what it stopped before returning
 * false. A successful lease keeps its service records, and CanContinue reports whether the window
 * still holds. Restore, also called by Dispose, restarts services in reverse order only once and
 * caches any problems. All service access and timing go through IUpdateMaintenanceBackend.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Threading;

namespace IxreVia
{
    // Temporarily stops only Windows Update and BITS, waits for the real SCM state, and always tries to restore
    // any service this utility stopped.
    internal sealed class WindowsUpdateLease : IDisposable
    {
        /// <summary>
        /// Limit for each WaitFor call; with 100 ms polls, that is about 150 checks before a
        /// TimeoutException.
        /// </summary>
        private const int StateTimeoutMilliseconds = 15000;
        private readonly IUpdateMaintenanceBackend backend;
        /// <summary>
        /// Set at the start of Restore; after that, CanContinue always refuses and Restore only
        /// returns a copy of the cached issues.
        /// </summary>
        private bool restored;
        /// <summary>
        /// Services in inspection order, wuauserv then BITS; Restore walks them backwards.
        /// </summary>
        private readonly List<ServiceRecord> services = new List<ServiceRecord>();
        private readonly List<CleanupIssue> restorationIssues = new List<CleanupIssue>();

        private WindowsUpdateLease(IUpdateMaintenanceBackend backend) { this.backend = backend; }

        /// <summary>
        /// Runs only the platform, administrator and idle checks, and changes no service.
        /// </summary>
        internal static bool CanInspect(out string reason)
        {
            return CheckIdle(new WindowsUpdateBackend(), out reason);
        }

        /// <summary>
        /// Restoration issues are not returned here, but their text is still appended to reason
        /// when acquisition fails.
        /// </summary>
        internal static bool TryAcquire(CancellationToken cancellation, out WindowsUpdateLease lease, out string reason)
        {
            List<CleanupIssue> issues;
            return Acquire(new WindowsUpdateBackend(), cancellation, out lease, out reason, out issues);
        }

        internal static bool TryAcquire(CancellationToken cancellation, out WindowsUpdateLease lease, out string reason,
            out List<CleanupIssue> restorationIssues)
        {
            return Acquire(new WindowsUpdateBackend(), cancellation, out lease, out reason, out restorationIssues);
        }

        /// <summary>
        /// Checks the platform, then administrator rights, then the backend's idle test; an
        /// exception from the backend becomes false with its message instead of propagating.
        /// </summary>
        private static bool CheckIdle(IUpdateMaintenanceBackend backend, out string reason)
        {
            if (!backend.IsWindows) { reason = "Cache Windows Update disponible uniquement sous Windows."; return false; }
            if (!backend.IsAdministrator) { reason = "Droits administrateur requis pour le cache Windows Update."; return false; }
            try { return backend.IsIdle(out reason); }
            catch (Exception exception) { reason = "État Windows Update indéterminé, cache conservé : " + exception.Message; return false; }
        }

        /// <summary>
        /// Works in two passes. The first reads each service and rejects a transitional or paused
        /// state, or a running service that cannot be stopped or has active dependents. After a
        /// second idle check, each service is read again and stopped only if it is still in the
        /// recorded state.
        /// </summary>
        private static bool Acquire(IUpdateMaintenanceBackend backend, CancellationToken cancellation,
            out WindowsUpdateLease lease, out string reason, out List<CleanupIssue> restorationIssues)
        {
            lease = null;
            reason = null;
            restorationIssues = new List<CleanupIssue>();
            var candidate = new WindowsUpdateLease(backend);
            try
            {
                cancellation.ThrowIfCancellationRequested();
                if (!CheckIdle(backend, out reason)) return false;
                foreach (string name in new string[] { "wuauserv", "BITS" })
                {
                    ServiceControllerStatus status = backend.GetState(name);
                    if (status != ServiceControllerStatus.Running && status != ServiceControllerStatus.Stopped)
                        throw new InvalidOperationException("Service " + name + " en transition ou suspendu, cache conservé.");
                    if (status == ServiceControllerStatus.Running && (!backend.CanStop(name) || backend.HasActiveDependents(name)))
                        throw new InvalidOperationException("Service " + name + " occupé ou impossible à arrêter seul, cache conservé.");
                    candidate.services.Add(new ServiceRecord { Name = name, WasRunning = status == ServiceControllerStatus.Running });
                }
                if (!CheckIdle(backend, out reason)) return false;
                foreach (ServiceRecord record in candidate.services)
                {
                    cancellation.ThrowIfCancellationRequested();
                    // A service that started or stopped since the first pass aborts acquisition,
                    // rather than being stopped or left in an unrecorded state.
                    ServiceControllerStatus expected = record.WasRunning ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
                    if (backend.GetState(record.Name) != expected)
                        throw new InvalidOperationException("État de " + record.Name + " modifié pendant la préparation, cache conservé.");
                    if (!record.WasRunning) continue;
                    // The flag is set before Stop is called, so if Stop or the wait throws,
                    // Restore still tries to bring this service back.
                    record.StopRequested = true;
                    backend.Stop(record.Name);
                    candidate.WaitFor(record.Name, ServiceControllerStatus.Stopped, cancellation);
                }
                cancellation.ThrowIfCancellationRequested();
                // Confirms that both recorded services read Stopped and that the system is still
                // idle before handing out the lease.
                if (!candidate.CanContinue(out reason)) throw new InvalidOperationException(reason);
                lease = candidate;
                return true;
            }
            catch (OperationCanceledException)
            {
                reason = "Préparation Windows Update arrêtée, cache conservé.";
                return false;
            }
            catch (Exception exception)
            {
                reason = "Cache Windows Update conservé : " + exception.Message;
                return false;
            }
            finally
            {
                // lease is set only on the success path, so every false return and caught
                // exception triggers Restore here; each restoration issue's text is appended to
                // reason after a space.
                if (lease == null)
                {
                    restorationIssues = candidate.Restore();
                    foreach (CleanupIssue issue in restorationIssues) reason = (reason ?? string.Empty) + " " + issue.Reason;
                }
            }
        }

        /// <summary>
        /// Every recorded service must read Stopped, including one that was already stopped at
        /// acquisition; any other state, or a failing read, means the window is over.
        /// </summary>
        internal bool CanContinue(out string reason)
        {
            if (restored) { reason = "Autorisation Windows Update terminée, cache conservé."; return false; }
            try
            {
                // Preserve a manual action made by another administrator.
                foreach (ServiceRecord record in services)
                    if (backend.GetState(record.Name) != ServiceControllerStatus.Stopped)
                    {
                        reason = "Service " + record.Name + " relancé ou état modifié, cache conservé.";
                        return false;
                    }
                return CheckIdle(backend, out reason);
            }
            catch (Exception exception) { reason = "État Windows Update indéterminé, cache conservé : " + exception.Message; return false; }
        }

        /// <summary>
        /// Restarts only services this lease stopped, in reverse order. A StopPending service is
        /// waited out and then started; a Running or StartPending one is only waited on. Any other
        /// state, a timeout or an exception adds an issue for that service, and the loop goes on to
        /// the next. Waits use CancellationToken.None, so restoration cannot be cancelled.
        /// </summary>
        internal List<CleanupIssue> Restore()
        {
            if (restored) return new List<CleanupIssue>(restorationIssues);
            restored = true;
            for (int index = services.Count - 1; index >= 0; --index)
            {
                ServiceRecord record = services[index];
                if (!record.WasRunning || !record.StopRequested) continue;
                try
                {
                    ServiceControllerStatus current = backend.GetState(record.Name);
                    if (current == ServiceControllerStatus.StopPending)
                    {
                        WaitFor(record.Name, ServiceControllerStatus.Stopped, CancellationToken.None);
                        current = ServiceControllerStatus.Stopped;
                    }
                    if (current == ServiceControllerStatus.Stopped) backend.Start(record.Name);
                    else if (current != ServiceControllerStatus.Running && current != ServiceControllerStatus.StartPending)
                        throw new InvalidOperationException("état du service inattendu : " + current);
                    WaitFor(record.Name, ServiceControllerStatus.Running, CancellationToken.None);
                }
                catch (Exception exception)
                {
                    restorationIssues.Add(new CleanupIssue { Path = record.Name, Reason =
                        "Rétablissement de " + record.Name + " non confirmé. Vérifiez et relancez ce service " +
                        "avant de quitter le poste. " + exception.Message });
                }
            }
            return new List<CleanupIssue>(restorationIssues);
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the cached issues.
        /// </summary>
        internal List<CleanupIssue> RestorationIssues { get { return new List<CleanupIssue>(restorationIssues); } }
        /// <summary>
        /// A using block therefore restores the services even when the work inside it throws.
        /// </summary>
        public void Dispose() { Restore(); }

        /// <summary>
        /// The state is read before the clock is checked, so a service already in the expected
        /// state returns at once. Elapsed time comes from backend.ClockMilliseconds; once 15000 ms
        /// have passed, the method throws a TimeoutException whose message says "15 s".
        /// </summary>
        private void WaitFor(string name, ServiceControllerStatus expected, CancellationToken cancellation)
        {
            long started = backend.ClockMilliseconds;
            while (backend.GetState(name) != expected)
            {
                cancellation.ThrowIfCancellationRequested();
                if (backend.ClockMilliseconds - started >= StateTimeoutMilliseconds)
                    throw new System.TimeoutException("Délai de " + (StateTimeoutMilliseconds / 1000) + " s dépassé pour " + name + ".");
                backend.Wait(100, cancellation);
            }
        }

        /// <summary>
        /// Per-service record: the name, whether it was running when inspected, and whether this
        /// lease asked to stop it.
        /// </summary>
        private sealed class ServiceRecord
        {
            internal string Name;
            internal bool WasRunning;
            internal bool StopRequested;
        }
    }
}
