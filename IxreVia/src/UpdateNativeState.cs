using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace IxreVia
{
    /// <summary>
    /// Holds a folder and every parent open without delete sharing, refusing reparse points, so no
    /// folder of the chain can be renamed, replaced or redirected while the pins are held.
    /// </summary>
    internal sealed class UpdateDirectoryPins : IDisposable
    {
        private NativeFiles.DirectoryChain chain;

        internal UpdateDirectoryPins(string path)
        {
            // The chain is opened from the drive root down, so it needs the one canonical spelling
            // of the folder.
            chain = new NativeFiles.DirectoryChain(UpdateInstaller.CanonicalDirectory(path));
        }

        public void Dispose()
        {
            if (chain != null) { chain.Dispose(); chain = null; }
        }
    }

    internal static class UpdateNativeFile
    {
        private const uint GenericRead = 0x80000000;
        private const uint FileShareRead = 0x00000001;
        private const uint OpenExisting = 3;
        private const uint FileFlagOpenReparsePoint = 0x00200000;
        private const uint FileAttributeDirectory = 0x00000010;
        private const uint FileAttributeReparsePoint = 0x00000400;

        /// <summary>A state file, held against writing and deletion while it is parsed.</summary>
        internal static SafeFileHandle OpenStateRead(string path) { return Open(path); }

        /// <summary>NettoyagePC.exe, held against writing and deletion while it is hashed and started.</summary>
        internal static SafeFileHandle OpenReadPinned(string path) { return Open(path); }

        private static SafeFileHandle Open(string path)
        {
            // The folders are pinned while the name is resolved, so the handle is the file at this
            // path. Once open, sharing only read keeps anyone from writing, renaming or deleting
            // it, and the pins are no longer needed.
            using (new UpdateDirectoryPins(Path.GetDirectoryName(path)))
            {
                SafeFileHandle handle = NativeFiles.CreateFileW(path, GenericRead, FileShareRead, IntPtr.Zero, OpenExisting, FileFlagOpenReparsePoint, IntPtr.Zero);
                if (handle.IsInvalid)
                {
                    int error = Marshal.GetLastWin32Error();
                    handle.Dispose();
                    throw new Win32Exception(error, "Fichier de mise à jour inaccessible : " + path);
                }
                try
                {
                    // FILE_FLAG_OPEN_REPARSE_POINT opens a link itself rather than its target, so
                    // the attributes tell whether the name was a link.
                    if ((NativeFiles.Information(handle).Attributes & (FileAttributeDirectory | FileAttributeReparsePoint)) != 0)
                        throw new IOException("Fichier de mise à jour refusé (dossier ou point d’analyse) : " + path);
                    return handle;
                }
                catch
                {
                    handle.Dispose();
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// Machine-wide lock on one application folder, shared by the update helper and the installer.
    /// </summary>
    internal sealed class UpdateInstallationLock : IDisposable
    {
        private Mutex mutex;

        private UpdateInstallationLock(Mutex held) { mutex = held; }

        internal static UpdateInstallationLock TryAcquire(string applicationDirectory)
        {
            // "Global\" reaches every session, so an installer and a helper started from different
            // sessions still meet. The name hashes the lower-cased canonical folder, as the state
            // folder does, so two spellings of one folder share a lock.
            string folder = UpdateInstaller.CanonicalDirectory(applicationDirectory).ToLowerInvariant();
            Mutex mutex = new Mutex(false, "Global\\SYNOZA-Maintenance-Installation-" + UpdateStateFiles.Hash(Encoding.UTF8.GetBytes(folder)));
            bool acquired;
            try { acquired = mutex.WaitOne(0); }
            // A holder that exited without releasing left nothing running; the wait still gave
            // this thread ownership.
            catch (AbandonedMutexException) { acquired = true; }
            if (!acquired) { mutex.Dispose(); return null; }
            return new UpdateInstallationLock(mutex);
        }

        /// <summary>
        /// A mutex is released by the thread that acquired it, so Dispose must run on that thread.
        /// </summary>
        public void Dispose()
        {
            if (mutex == null) return;
            try { mutex.ReleaseMutex(); }
            finally { mutex.Dispose(); mutex = null; }
        }
    }

    /// <summary>
    /// Stages, backs up and installs the application files for UpdateTransaction.Apply, keeping the
    /// previous files in a protected transaction folder that outlives the update.
    /// </summary>
    internal sealed class NativeUpdateTransactionStore : IUpdateTransactionStore, IDisposable
    {
        private readonly string application;
        private readonly List<string> staged = new List<string>();
        private readonly List<string> backups = new List<string>();
        private readonly List<string> installed = new List<string>();
        private readonly Dictionary<string, SafeFileHandle> held = new Dictionary<string, SafeFileHandle>(StringComparer.OrdinalIgnoreCase);

        internal NativeUpdateTransactionStore(string applicationDirectory)
        {
            application = UpdateInstaller.CanonicalDirectory(applicationDirectory);
            string state = UpdateStateFiles.InstallationDirectory(application);
            string directory = Path.Combine(state, "transaction-" + Guid.NewGuid().ToString("N"));
            using (new UpdateDirectoryPins(state))
            {
                Directory.CreateDirectory(directory, UpdateInstaller.DirectorySecurity());
                UpdateInstaller.RequireProtectedDirectory(directory);
            }
            TransactionDirectory = directory;
        }

        internal string TransactionDirectory { get; private set; }

        /// <summary>
        /// True once every staged file is installed and none has been undone. A transaction that
        /// failed part-way has already been undone by Apply, so it is not committed.
        /// </summary>
        internal bool FilesCommitted { get { return !WasRolledBack && staged.Count > 0 && installed.Count == staged.Count; } }

        internal bool WasRolledBack { get; private set; }

        public void Stage(string name, byte[] bytes)
        {
            // Readable by users, since the file ends up in the application folder that they run.
            UpdateInstaller.WriteNew(StagedPath(name), bytes, true);
            staged.Add(name);
        }

        public bool Backup(string name)
        {
            string current = Path.Combine(application, name);
            if (!File.Exists(current)) return false;
            File.Move(current, BackupPath(name));
            backups.Add(name);
            return true;
        }

        public void Install(string name)
        {
            string target = Path.Combine(application, name);
            File.Move(StagedPath(name), target);
            SafeFileHandle handle;
            try { handle = UpdateNativeFile.OpenReadPinned(target); }
            catch (Exception)
            {
                // Apply counts a file as installed only once Install returns, so its undo would
                // leave this one in place and no backup could move back over it.
                File.Move(target, StagedPath(name));
                throw;
            }
            held[name] = handle;
            installed.Add(name);
        }

        public void Restore(string name)
        {
            File.Move(BackupPath(name), Path.Combine(application, name));
            backups.Remove(name);
        }

        public void RemoveInstalled(string name)
        {
            // The store's own handle shares no deletion, so it is closed first.
            Release(name);
            File.Delete(Path.Combine(application, name));
            installed.Remove(name);
        }

        /// <summary>
        /// The helper hashes and starts NettoyagePC.exe with its own handles, and a rollback needs
        /// to remove these files, so the store's handles end here.
        /// </summary>
        internal void CloseFilesForLaunch()
        {
            foreach (SafeFileHandle handle in held.Values) handle.Dispose();
            held.Clear();
        }

        internal void RollbackCommitted()
        {
            CloseFilesForLaunch();
            List<string> failures = new List<string>();
            // Same order as Apply's undo: installed files removed newest first, then backups
            // restored newest first, every step attempted whatever failed before.
            string[] names = installed.ToArray();
            for (int i = names.Length - 1; i >= 0; i--) try { RemoveInstalled(names[i]); } catch (Exception ex) { failures.Add(ex.Message); }
            names = backups.ToArray();
            for (int i = names.Length - 1; i >= 0; i--) try { Restore(names[i]); } catch (Exception ex) { failures.Add(ex.Message); }
            if (failures.Count > 0) throw new IOException("Rétablissement incomplet. Conserver le dossier de sauvegarde " + TransactionDirectory + ". " + string.Join(" | ", failures));
            WasRolledBack = true;
        }

        public void Dispose() { CloseFilesForLaunch(); }

        private void Release(string name)
        {
            SafeFileHandle handle;
            if (held.TryGetValue(name, out handle)) { handle.Dispose(); held.Remove(name); }
        }

        private string StagedPath(string name) { return Path.Combine(TransactionDirectory, name + ".new"); }

        private string BackupPath(string name) { return Path.Combine(TransactionDirectory, name + ".backup"); }
    }
}
