/*
 * Runs Windows' own maintenance operations for the cleaner: component store cleanup through DISM,
 * Delivery Optimization cache removal through a PowerShell script, and removal of a previous
 * Windows installation through the disk-cleanup COM handler registered for that category.
 * UnavailableReason says why the current process cannot run them, or returns null. Run dispatches
 * by action id either to RunTool, which launches a tool from the system directory and turns its
 * exit code and captured output into a result, or to PurgePreviousOnSta, which drives the COM
 * handler on a dedicated STA thread. CleanupCallback relays handler progress and turns
 * cancellation into an abort code.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace IxreVia
{
    internal sealed class WindowsAdvancedCleanupBackend : IAdvancedCleanupBackend
    {
        /// <summary>
        /// DISM arguments for component store cleanup on the running image, with no restart
        /// triggered by DISM itself.
        /// </summary>
        internal const string ComponentArguments = "/Online /Cleanup-Image /StartComponentCleanup /NoRestart";
        /// <summary>
        /// If the module manifest is missing, the script prints ADIDOM_SKIP:module and exits with
        /// code 3. Otherwise it imports the module by full path and deletes the cache. Because
        /// errors are set to Stop, any failure ends the script before ADIDOM_RESULT:OK is printed,
        /// and RunTool checks for both markers.
        /// </summary>
        internal const string DeliveryScript = "$ErrorActionPreference='Stop'; $ProgressPreference='SilentlyContinue'; $module=Join-Path $env:WINDIR 'System32\\WindowsPowerShell\\v1.0\\Modules\\DeliveryOptimization\\DeliveryOptimization.psd1'; if(-not(Test-Path -LiteralPath $module)){Write-Output 'ADIDOM_SKIP:module';exit 3}; Import-Module -Name $module -ErrorAction Stop; $command=Get-Command Delete-DeliveryOptimizationCache -Module DeliveryOptimization -ErrorAction Stop; & $command -Force -ErrorAction Stop | Out-Null; Write-Output 'ADIDOM_RESULT:OK'";

        /// <summary>
        /// Checks run in order: non-Windows platform, missing administrator rights, then a 32-bit
        /// process on 64-bit Windows. The first that applies gives the returned reason.
        /// </summary>
        public string UnavailableReason()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return "Opération système disponible uniquement sous Windows.";
            if (!CleanupEngine.IsAdministrator) return "Opération système reportée : droits administrateur nécessaires.";
            if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess) return "Opération système reportée : lancer la version 64 bits du nettoyeur.";
            return null;
        }

        /// <summary>
        /// Checks cancellation first, then skips the action with WindowsUpdateLease's reason when
        /// CanInspect refuses. Any id other than the three handled ones throws instead of skipping.
        /// </summary>
        public AdvancedCleanupActionResult Run(AdvancedCleanupAction action, CancellationToken cancellation, IProgress<CleanupProgress> progress)
        {
            cancellation.ThrowIfCancellationRequested();
            string skip;
            if (!WindowsUpdateLease.CanInspect(out skip)) return AdvancedCleanup.Skip(action, "Maintenance reportée : " + skip);
            if (progress != null) progress.Report(new CleanupProgress { Message = action.Name + "…" });
            if (action.Id == "previous-windows") return PurgePreviousOnSta(action, cancellation, progress);
            string relative;
            string arguments;
            if (action.Id == "components")
            {
                relative = "dism.exe";
                arguments = ComponentArguments;
            }
            else if (action.Id == "delivery")
            {
                relative = "WindowsPowerShell\\v1.0\\powershell.exe";
                // -EncodedCommand takes base64 of UTF-16LE text, which is what Encoding.Unicode
                // produces, so the script's quotes and semicolons need no command-line escaping.
                arguments = "-NoLogo -NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(DeliveryScript));
            }
            else throw new InvalidOperationException("Action système non autorisée.");
            return RunTool(action, relative, arguments, cancellation, progress);
        }

        /// <summary>
        /// Resolves the tool under the system directory, holds handles on it while checking it,
        /// runs it hidden with output captured, and maps the exit code to a result.
        /// </summary>
        private static AdvancedCleanupActionResult RunTool(AdvancedCleanupAction action, string relative, string arguments, CancellationToken cancellation, IProgress<CleanupProgress> progress)
        {
            string system = Environment.SystemDirectory;
            // A path of three characters or fewer, such as a bare root like "C:\", is rejected
            // along with any path CleanupPolicy does not accept.
            if (!CleanupPolicy.IsCanonicalWindowsPath(system) || system.Length <= 3) throw new IOException("Le dossier système Windows n’est pas vérifiable.");
            string path = Path.Combine(system, relative);
            // A missing tool yields a skip rather than a failure.
            if (!File.Exists(path)) return AdvancedCleanup.Skip(action, "Composant Windows indisponible sur ce poste.");
            var output = new StringBuilder();
            object gate = new object();
            // All three handles stay open until the process has exited. The FileStream's
            // FileShare.Read denies other openers write access to the executable during that time.
            using (var directory = new NativeFiles.DirectoryChain(Path.GetDirectoryName(path)))
            using (var handle = NativeFiles.OpenRegularFile(directory.FinalHandle, Path.GetFileName(path), false))
            using (var trusted = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                NativeFiles.RequireFinalPath(handle, path);
                // The CompanyName from the file's version resource must match exactly, ignoring
                // case, or the action is skipped.
                if (!string.Equals(FileVersionInfo.GetVersionInfo(path).CompanyName, "Microsoft Corporation", StringComparison.OrdinalIgnoreCase))
                    return AdvancedCleanup.Skip(action, "Le composant système ne porte pas l’identité Microsoft attendue.");
                var info = new ProcessStartInfo(path, arguments) { WorkingDirectory = system, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                // These values replace inherited ones, so the child finds the Windows folder, its
                // PATH and its PowerShell modules only under the system locations computed here.
                info.EnvironmentVariables["WINDIR"] = windows;
                info.EnvironmentVariables["SystemRoot"] = windows;
                info.EnvironmentVariables["PATH"] = system;
                info.EnvironmentVariables["PSModulePath"] = Path.Combine(system, "WindowsPowerShell\\v1.0\\Modules");
                using (var process = new Process { StartInfo = info })
                {
                    // One handler serves stdout and stderr, which can fire on different threads,
                    // hence the lock. Each line is cut to the room left under 8192 characters.
                    // With 8100 stored, a 200-character line adds 92 characters plus a newline,
                    // and later lines are dropped.
                    DataReceivedEventHandler collect = (sender, e) =>
                    {
                        if (e.Data == null) return;
                        lock (gate) if (output.Length < 8192) output.AppendLine(e.Data.Substring(0, Math.Min(e.Data.Length, 8192 - output.Length)));
                    };
                    process.OutputDataReceived += collect; process.ErrorDataReceived += collect;
                    if (!process.Start()) throw new IOException("Le composant Windows n’a pas démarré.");
                    process.BeginOutputReadLine(); process.BeginErrorReadLine();
                    bool reported = false;
                    // Cancellation does not stop the tool. The loop polls every 250 ms, reports
                    // the stop request once, and keeps waiting for the tool's own exit.
                    while (!process.WaitForExit(250))
                    {
                        if (cancellation.IsCancellationRequested && !reported) { reported = true; if (progress != null) progress.Report(new CleanupProgress { Message = "Arrêt demandé : Windows termine son opération en cours…" }); }
                    }
                    // The parameterless WaitForExit also waits for the redirected output handlers
                    // to finish, so the captured text is complete before it is read.
                    process.WaitForExit();
                    int code = process.ExitCode;
                    string captured;
                    lock (gate) captured = output.ToString();
                    // Only exit code 3 together with the skip marker counts as a missing module.
                    // Code 3 without the marker falls through to failure.
                    if (action.Id == "delivery" && code == 3 && captured.Contains("ADIDOM_SKIP:module")) return AdvancedCleanup.Skip(action, "Le module Windows Delivery Optimization est indisponible.");
                    // Code 3010 counts as success only for components, where it means Windows asks
                    // for a restart. Delivery additionally needs the OK marker, so an exit 0
                    // without it is reported as a failure with the captured output.
                    bool success = code == 0 || (action.Id == "components" && code == 3010);
                    if (action.Id == "delivery") success = success && captured.Contains("ADIDOM_RESULT:OK");
                    return new AdvancedCleanupActionResult
                    {
                        Id = action.Id,
                        Name = action.Name,
                        Success = success,
                        ExitCode = code,
                        Message = success ? (code == 3010 ? "Maintenance terminée. Windows demande un redémarrage ; aucun redémarrage du PC n’est déclenché." : "Opération Windows terminée. Le volume libéré n’est pas mesuré par ce composant.") : "Windows n’a pas terminé cette opération (code " + code + "). " + BoundMessage(captured)
                    };
                }
            }
        }

        /// <summary>
        /// Keeps at most the first 1500 characters of the captured output.
        /// </summary>
        private static string BoundMessage(string message) { return message.Length <= 1500 ? message : message.Substring(0, 1500); }

        /// <summary>
        /// Runs the purge on a new STA thread and blocks until it ends. Cancellation is rethrown as
        /// a fresh OperationCanceledException tied to the token, and other exceptions are wrapped
        /// in IOException. A null result is also treated as an error.
        /// </summary>
        private static AdvancedCleanupActionResult PurgePreviousOnSta(AdvancedCleanupAction action, CancellationToken cancellation, IProgress<CleanupProgress> progress)
        {
            AdvancedCleanupActionResult result = null;
            Exception failure = null;
            var thread = new Thread(() => { try { result = PurgePreviousWindows(action, cancellation, progress); } catch (Exception error) { failure = error; } });
            thread.SetApartmentState(ApartmentState.STA); thread.Start(); thread.Join();
            if (failure is OperationCanceledException) throw new OperationCanceledException(cancellation);
            if (failure != null) throw new IOException("Le gestionnaire de nettoyage Windows a échoué.", failure);
            if (result == null) throw new IOException("Le gestionnaire de nettoyage Windows n’a pas renvoyé de résultat.");
            return result;
        }

        /// <summary>
        /// Opens the category key in the registry view matching the OS bitness. Its default value
        /// must parse as the handler's CLSID. The handler then goes through initialize, measure and
        /// purge in that order, and any step can end with a skip or a result.
        /// </summary>
        private static AdvancedCleanupActionResult PurgePreviousWindows(AdvancedCleanupAction action, CancellationToken cancellation, IProgress<CleanupProgress> progress)
        {
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
            using (RegistryKey key = hklm.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\VolumeCaches\\Previous Installations", false))
            {
                if (key == null) return AdvancedCleanup.Skip(action, "La catégorie Windows « Ancienne installation » n’est pas disponible.");
                Guid clsid;
                if (!Guid.TryParse(key.GetValue(null) as string, out clsid)) return AdvancedCleanup.Skip(action, "Le gestionnaire Windows de cette catégorie n’est pas reconnu.");
                object instance = null;
                IEmptyVolumeCache handler = null;
                var callback = new CleanupCallback(cancellation, progress, action.Name);
                IntPtr outputName = IntPtr.Zero, outputDescription = IntPtr.Zero, outputButton = IntPtr.Zero;
                try
                {
                    cancellation.ThrowIfCancellationRequested();
                    instance = Activator.CreateInstance(Type.GetTypeFromCLSID(clsid, true));
                    handler = instance as IEmptyVolumeCache;
                    if (handler == null) return AdvancedCleanup.Skip(action, "Le gestionnaire Windows n’expose pas l’interface de nettoyage requise.");
                    // Passed in and updated by the handler. A nonzero hr or bit 0x04 set on return
                    // makes the action a skip.
                    uint flags = 0x80;
                    string system = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                    var extended = instance as IEmptyVolumeCache2;
                    // Uses InitializeEx with the category name when the object implements the
                    // extended interface, and Initialize otherwise. Both receive the raw handle of
                    // the key, which the using block keeps open.
                    int hr = extended != null ? extended.InitializeEx(key.Handle.DangerousGetHandle(), system, "Previous Installations", out outputName, out outputDescription, out outputButton, ref flags)
                                               : handler.Initialize(key.Handle.DangerousGetHandle(), system, out outputName, out outputDescription, ref flags);
                    if (hr != 0 || (flags & 0x04) != 0) return AdvancedCleanup.Skip(action, "Windows ne propose pas d’ancienne installation nettoyable (code 0x" + hr.ToString("X8", CultureInfo.InvariantCulture) + ").");
                    ulong size;
                    hr = handler.GetSpaceUsed(out size, callback);
                    // 0x80004004 is E_ABORT, which CleanupCallback returns once cancellation is
                    // requested, so it is turned back into OperationCanceledException.
                    if (hr == unchecked((int)0x80004004)) throw new OperationCanceledException(cancellation);
                    // Success stays false and ExitCode carries the handler's HRESULT.
                    if (hr != 0) return new AdvancedCleanupActionResult { Id = action.Id, Name = action.Name, ExitCode = hr, Message = "L’analyse Windows de l’ancienne installation n’a pas abouti." };
                    cancellation.ThrowIfCancellationRequested();
                    // A reported size of zero counts as success and Purge is not called.
                    if (size == 0) return new AdvancedCleanupActionResult { Id = action.Id, Name = action.Name, Success = true, Message = "Windows ne trouve aucune ancienne installation à supprimer." };
                    hr = handler.Purge(size, callback);
                    if (hr == unchecked((int)0x80004004)) throw new OperationCanceledException(cancellation);
                    return new AdvancedCleanupActionResult { Id = action.Id, Name = action.Name, Success = hr == 0, ExitCode = hr, Message = hr == 0 ? "Nettoyage de l’ancienne installation terminé par Windows. Le retour à cette installation n’est plus disponible." : "Windows n’a pas terminé le nettoyage de l’ancienne installation." };
                }
                finally
                {
                    // Strings returned by the handler are CoTaskMem allocations and are freed
                    // whether or not an earlier step returned or threw.
                    if (outputName != IntPtr.Zero) Marshal.FreeCoTaskMem(outputName);
                    if (outputDescription != IntPtr.Zero) Marshal.FreeCoTaskMem(outputDescription);
                    if (outputButton != IntPtr.Zero) Marshal.FreeCoTaskMem(outputButton);
                    // Deactivate is attempted whenever a handler was obtained, and COM errors from
                    // it are ignored so the release below still runs.
                    if (handler != null) { try { uint unused; handler.Deactivate(out unused); } catch (COMException) { } }
                    // Keeps the callback reachable until the handler calls are over.
                    GC.KeepAlive(callback);
                    if (instance != null && Marshal.IsComObject(instance)) Marshal.FinalReleaseComObject(instance);
                }
            }
        }

        /// <summary>
        /// PreserveSig makes each method return its HRESULT instead of throwing. The declaration
        /// order fixes the vtable slots.
        /// </summary>
        [ComImport, Guid("8FCE5227-04DA-11D1-A004-00805F8ABE06"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IEmptyVolumeCache
        {
            [PreserveSig] int Initialize(IntPtr key, [MarshalAs(UnmanagedType.LPWStr)] string volume, out IntPtr name, out IntPtr description, ref uint flags);
            [PreserveSig] int GetSpaceUsed(out ulong bytes, IEmptyVolumeCacheCallBack callback);
            [PreserveSig] int Purge(ulong bytes, IEmptyVolumeCacheCallBack callback);
            [PreserveSig] int ShowProperties(IntPtr window);
            [PreserveSig] int Deactivate(out uint flags);
        }

        /// <summary>
        /// The base methods are repeated ahead of InitializeEx because COM interface inheritance
        /// places them first in the vtable.
        /// </summary>
        [ComImport, Guid("02B7E3BA-4DB3-11D2-B2D9-00C04F8EEC8C"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IEmptyVolumeCache2
        {
            [PreserveSig] int Initialize(IntPtr key, [MarshalAs(UnmanagedType.LPWStr)] string volume, out IntPtr name, out IntPtr description, ref uint flags);
            [PreserveSig] int GetSpaceUsed(out ulong bytes, IEmptyVolumeCacheCallBack callback);
            [PreserveSig] int Purge(ulong bytes, IEmptyVolumeCacheCallBack callback);
            [PreserveSig] int ShowProperties(IntPtr window);
            [PreserveSig] int Deactivate(out uint flags);
            [PreserveSig] int InitializeEx(IntPtr key, [MarshalAs(UnmanagedType.LPWStr)] string volume, [MarshalAs(UnmanagedType.LPWStr)] string category, out IntPtr name, out IntPtr description, out IntPtr button, ref uint flags);
        }
    }

    /// <summary>
    /// ComVisible so the native handler can call back into it. Both callbacks ignore their sizes,
    /// flags and status text and report only a prefix plus the action label.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public sealed class CleanupCallback : IEmptyVolumeCacheCallBack
    {
        private readonly CancellationToken cancellation;
        private readonly IProgress<CleanupProgress> progress;
        private readonly string label;
        internal CleanupCallback(CancellationToken cancellation, IProgress<CleanupProgress> progress, string label)
        {
            this.cancellation = cancellation;
            this.progress = progress;
            this.label = label;
        }
        public int ScanProgress(ulong used, uint flags, string status) { return Notify("Analyse Windows : "); }
        public int PurgeProgress(ulong freed, ulong remaining, uint flags, string status) { return Notify("Nettoyage Windows : "); }
        /// <summary>
        /// Returns E_ABORT when cancellation is requested, without reporting. Otherwise it reports
        /// progress and returns 0 so the handler continues.
        /// </summary>
        private int Notify(string prefix)
        {
            if (cancellation.IsCancellationRequested) return unchecked((int)0x80004004);
            if (progress != null) progress.Report(new CleanupProgress { Message = prefix + label + "…" });
            return 0;
        }
    }
}
