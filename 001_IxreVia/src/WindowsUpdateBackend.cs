// SKELETON: to be replaced by the real implementation.
using System;
using System.ServiceProcess;
using System.Threading;

namespace IxreVia
{
    internal sealed class WindowsUpdateBackend : IUpdateMaintenanceBackend
    {
        public bool IsWindows { get { return Environment.OSVersion.Platform == PlatformID.Win32NT; } }
        public bool IsAdministrator { get { return CleanupEngine.IsAdministrator; } }
        public bool IsIdle(out string reason) { throw new NotImplementedException(); }
        public ServiceControllerStatus GetState(string name) { throw new NotImplementedException(); }
        public bool CanStop(string name) { throw new NotImplementedException(); }
        public bool HasActiveDependents(string name) { throw new NotImplementedException(); }
        public void Stop(string name) { throw new NotImplementedException(); }
        public void Start(string name) { throw new NotImplementedException(); }
        public long ClockMilliseconds { get { throw new NotImplementedException(); } }
        public void Wait(int milliseconds, CancellationToken cancellation) { throw new NotImplementedException(); }
    }
}
