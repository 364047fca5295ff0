using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;
using Xunit;

namespace IxreVia.Tests
{
    /// <summary>
    /// Mono's Windows Forms posts every await continuation through one control, owned by the first
    /// thread that started it, so every test that makes controls runs on this one long-lived STA
    /// thread. A window that never closes fails its test instead of holding the run.
    /// </summary>
    internal static class WindowThread
    {
        static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();

        static WindowThread()
        {
            Thread thread = new Thread(() => { foreach (Action body in Work.GetConsumingEnumerable()) body(); });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        internal static void Run(Action body)
        {
            Exception failure = null;
            // Never disposed: a body that outlives the time limit still sets it later.
            ManualResetEventSlim done = new ManualResetEventSlim();
            Work.Add(() =>
            {
                try { body(); }
                catch (Exception exception) { failure = exception; }
                finally { done.Set(); }
            });
            Assert.True(done.Wait(TimeSpan.FromSeconds(120)), "La fenêtre n’a pas fini dans le temps imparti.");
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }
}
