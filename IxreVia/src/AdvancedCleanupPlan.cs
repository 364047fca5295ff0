using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace IxreVia
{
    /// <summary>One optional Windows operation; Name is the label of the confirmation and the bilan.</summary>
    internal sealed class AdvancedCleanupAction
    {
        internal string Id;
        internal string Name;
    }

    internal sealed class AdvancedCleanupActionResult
    {
        internal string Id;
        internal string Name;
        internal bool Success;
        internal bool Skipped;
        internal int? ExitCode;
        internal string Message;
    }

    internal sealed class AdvancedCleanupResult
    {
        internal readonly List<AdvancedCleanupActionResult> Actions = new List<AdvancedCleanupActionResult>();
        internal bool Cancelled;
        internal bool AttentionRequired;

        /// <summary>An operation that neither succeeded nor was skipped.</summary>
        internal bool HasFailures
        {
            get
            {
                foreach (AdvancedCleanupActionResult action in Actions) if (!action.Success && !action.Skipped) return true;
                return false;
            }
        }
    }

    /// <summary>
    /// Plans the optional Windows operations from the options and runs them through the Windows
    /// backend.
    /// </summary>
    internal static class AdvancedCleanup
    {
        /// <summary>
        /// Deep mode only, in the order delivery, previous-windows, components: dism's component
        /// cleanup leaves TrustedInstaller busy for a while, which would postpone what follows it.
        /// </summary>
        internal static List<AdvancedCleanupAction> Plan(CleanupOptions options)
        {
            List<AdvancedCleanupAction> plan = new List<AdvancedCleanupAction>();
            if (options == null || !options.DeepCleaning) return plan;
            if (options.DeliveryOptimization) plan.Add(new AdvancedCleanupAction { Id = "delivery", Name = "Cache d’optimisation de distribution" });
            if (options.PreviousWindows) plan.Add(new AdvancedCleanupAction { Id = "previous-windows", Name = "Ancienne installation de Windows" });
            if (options.WindowsComponents) plan.Add(new AdvancedCleanupAction { Id = "components", Name = "Nettoyage des composants Windows" });
            return plan;
        }

        internal static AdvancedCleanupActionResult Skip(AdvancedCleanupAction action, string message)
        {
            return new AdvancedCleanupActionResult { Id = action.Id, Name = action.Name, Skipped = true, Message = message };
        }

        internal static Task<AdvancedCleanupResult> RunAsync(CleanupOptions options, CancellationToken cancellation, IProgress<CleanupProgress> progress)
        {
            List<AdvancedCleanupAction> plan = Plan(options);
            IAdvancedCleanupBackend backend = new WindowsAdvancedCleanupBackend();
            return Task.Run(() => Run(backend, plan, cancellation, progress));
        }

        internal static AdvancedCleanupResult Run(IAdvancedCleanupBackend backend, IList<AdvancedCleanupAction> plan, CancellationToken cancellation, IProgress<CleanupProgress> progress)
        {
            AdvancedCleanupResult result = new AdvancedCleanupResult();
            string unavailable = backend.UnavailableReason();
            foreach (AdvancedCleanupAction action in plan)
            {
                if (unavailable != null) { result.Actions.Add(Skip(action, unavailable)); continue; }
                if (cancellation.IsCancellationRequested) { result.Cancelled = true; break; }
                try { result.Actions.Add(backend.Run(action, cancellation, progress)); }
                catch (OperationCanceledException) { result.Cancelled = true; break; }
                catch (Exception exception)
                {
                    // Windows was left in an unknown state, so the window asks for a check.
                    result.AttentionRequired = true;
                    result.Actions.Add(new AdvancedCleanupActionResult { Id = action.Id, Name = action.Name, Message = exception.Message });
                }
            }
            return result;
        }
    }
}
