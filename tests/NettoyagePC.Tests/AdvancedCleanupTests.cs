/*
 * Tests AdvancedCleanup. Plan yields operations only when DeepCleaning is set, in the fixed order
 * delivery, previous-windows, components. RunAsync skips every operation with the backend's
 * reason. Run, given a stub backend, shows that a thrown failure is recorded and flags the result,
 * while a thrown cancellation stops the run.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace IxreVia.Tests
{
    public class AdvancedCleanupTests
    {
        [Fact]
        public void PlanFollowsDeepFlagsInOrder()
        {
            CleanupOptions options = CleanupOptions.Standard();
            options.WindowsComponents = options.DeliveryOptimization = options.PreviousWindows = true;
            // The three operation flags alone give an empty plan until DeepCleaning is also set.
            Assert.Empty(AdvancedCleanup.Plan(options));
            options.DeepCleaning = true;
            // The order is fixed by Plan and does not follow the order in which the flags were
            // set.
            Assert.Equal(new[] { "delivery", "previous-windows", "components" }, Ids(AdvancedCleanup.Plan(options)));
            options.DeliveryOptimization = false;
            Assert.Equal(new[] { "previous-windows", "components" }, Ids(AdvancedCleanup.Plan(options)));
            options.PreviousWindows = false;
            Assert.Equal(new[] { "components" }, Ids(AdvancedCleanup.Plan(options)));
        }

        [Fact]
        public async Task RunHereSkipsEveryOperationWithTheBackendReason()
        {
            CleanupOptions options = CleanupOptions.Standard();
            options.DeepCleaning = options.WindowsComponents = options.PreviousWindows = true;
            AdvancedCleanupResult result = await AdvancedCleanup.RunAsync(options, CancellationToken.None, null);
            // Two actions, not three, so this relies on Standard() leaving DeliveryOptimization
            // off.
            Assert.Equal(2, result.Actions.Count);
            foreach (AdvancedCleanupActionResult action in result.Actions)
            {
                Assert.True(action.Skipped);
                Assert.Equal("Opération système disponible uniquement sous Windows.", action.Message);
            }
            Assert.False(result.HasFailures || result.AttentionRequired || result.Cancelled);
        }

        [Fact]
        public void FailureAsksForCheckAndCancellationEndsTheRun()
        {
            // The plan is built directly, bypassing Plan and its flags, so the backend's exception
            // is what decides the result.
            List<AdvancedCleanupAction> plan = new List<AdvancedCleanupAction> { new AdvancedCleanupAction { Id = "components" }, new AdvancedCleanupAction { Id = "delivery" } };
            AdvancedCleanupResult failed = AdvancedCleanup.Run(new Backend(new InvalidOperationException("dism")), plan, CancellationToken.None, null);
            Assert.True(failed.AttentionRequired && failed.HasFailures);
            // The exception message becomes the first action's message; only the first action is
            // checked.
            Assert.Equal("dism", failed.Actions[0].Message);
            AdvancedCleanupResult stopped = AdvancedCleanup.Run(new Backend(new OperationCanceledException()), plan, CancellationToken.None, null);
            Assert.True(stopped.Cancelled);
            // The cancelled action is not recorded at all, and the later one is never reached.
            Assert.Empty(stopped.Actions);
        }

        static string[] Ids(List<AdvancedCleanupAction> plan)
        {
            return plan.ConvertAll(action => action.Id).ToArray();
        }

        /// <summary>
        /// A null UnavailableReason makes the backend count as available, and every Run throws the
        /// given exception, so the first planned action meets it.
        /// </summary>
        sealed class Backend : IAdvancedCleanupBackend
        {
            readonly Exception failure;
            internal Backend(Exception failure) { this.failure = failure; }
            public string UnavailableReason() { return null; }
            public AdvancedCleanupActionResult Run(AdvancedCleanupAction action, CancellationToken cancellation, IProgress<CleanupProgress> progress) { throw failure; }
        }
    }
}
