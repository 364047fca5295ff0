// SKELETON: to be replaced by the real implementation.
using System;
using Microsoft.Win32.SafeHandles;

namespace IxreVia
{
    internal sealed class UpdateDirectoryPins : IDisposable
    {
        internal UpdateDirectoryPins(string path) { throw new NotImplementedException(); }
        public void Dispose() { }
    }

    internal static class UpdateNativeFile
    {
        internal static SafeFileHandle OpenStateRead(string path) { throw new NotImplementedException(); }
        internal static SafeFileHandle OpenReadPinned(string path) { throw new NotImplementedException(); }
    }

    internal sealed class UpdateInstallationLock : IDisposable
    {
        internal static UpdateInstallationLock TryAcquire(string applicationDirectory) { throw new NotImplementedException(); }
        public void Dispose() { }
    }

    internal sealed class NativeUpdateTransactionStore : IUpdateTransactionStore, IDisposable
    {
        internal NativeUpdateTransactionStore(string applicationDirectory) { throw new NotImplementedException(); }
        internal string TransactionDirectory { get { throw new NotImplementedException(); } }
        internal bool FilesCommitted { get { throw new NotImplementedException(); } }
        internal bool WasRolledBack { get { throw new NotImplementedException(); } }
        public void Stage(string name, byte[] bytes) { throw new NotImplementedException(); }
        public bool Backup(string name) { throw new NotImplementedException(); }
        public void Install(string name) { throw new NotImplementedException(); }
        public void Restore(string name) { throw new NotImplementedException(); }
        public void RemoveInstalled(string name) { throw new NotImplementedException(); }
        internal void CloseFilesForLaunch() { throw new NotImplementedException(); }
        internal void RollbackCommitted() { throw new NotImplementedException(); }
        public void Dispose() { }
    }
}
