/*
 * Builds the list of permitted cleanup folders for the current profile, scans the requested ones
 * for deletable files, and later deletes exactly the files that scan recorded, after checking each
 * one again. GetAvailableTargets defines the allowed targets, and ValidateTargets checks every
 * request against a fresh copy of that list. Scan walks each target with native directory handles
 * and stores a private TrustedScan snapshot beside the ScanResult it returns. Clean accepts only
 * that same ScanResult object, uses it once, and reopens each file to compare it with the snapshot
 * before marking it for deletion. All public work runs under one lock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace IxreVia
{
    /// <summary>Native Windows cleanup engine with snapshot revalidation.</summary>
    public sealed class CleanupEngine : ICleanupEngine
    {
        /// <summary>
        /// Attribute bits tested against enumerated entries and opened files; the read-only bit is
        /// checked only by RequireRegularFile.
        /// </summary>
        const uint FileAttributeReadOnly = 0x1;
        const uint FileAttributeDirectory = 0x10;
        const uint FileAttributeReparsePoint = 0x400;

        /// <summary>
        /// Serializes discovery, scanning and cleaning. C# lock is reentrant, so the nested
        /// GetAvailableTargets call made by ValidateTargets inside Scan and Clean does not
        /// deadlock.
        /// </summary>
        readonly object gate = new object();
        readonly CleanupOptions options;
        readonly ClientProfile clientProfile;
        /// <summary>
        /// Refilled on every GetAvailableTargets call. Scan copies the issues left by the discovery
        /// that ValidateTargets runs for that scan.
        /// </summary>
        readonly List<CleanupIssue> discoveryIssues = new List<CleanupIssue>();
        /// <summary>
        /// issuedResult and trustedScan are set together at the end of Scan and cleared at the
        /// start of both Scan and Clean, so each scan result can reach a Clean call at most once.
        /// </summary>
        ScanResult issuedResult;
        TrustedScan trustedScan;

        /// <summary>Creates an engine with default settings and detected client profile.</summary>
        public CleanupEngine() : this(CleanupOptions.Standard(), null)
        {
        }

        /// <summary>Creates an engine using explicit settings and profile.</summary>
        /// <param name="settings">Common cleanup settings.</param>
        /// <param name="profile">Detected client profile.</param>
        public CleanupEngine(CleanupOptions settings, ClientProfile profile)
        {
            // The engine keeps the result of settings.Clone() rather than the caller's instance. A
            // null profile falls back to ClientProfile.Detect().
            if (settings == null) throw new ArgumentNullException("settings");
            options = settings.Clone();
            clientProfile = profile ?? ClientProfile.Detect();
        }

        /// <summary>Gets whether the current process has administrative rights.</summary>
        public static bool IsAdministrator
        {
            get
            {
                // Reports false on non-NT platforms and when the identity query throws
                // SecurityException, so callers never get an exception from this property.
                if (Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
                try
                {
                    using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
                catch (SecurityException) { return false; }
            }
        }

        /// <summary>Gets exact safe targets on the current client profile.</summary>
        public List<CleanupTarget> GetAvailableTargets(bool includeWindows)
        {
            // Windows is checked before the lock is taken; each call rebuilds the target list and
            // the discovery issues from scratch.
            RequireWindows();
            lock (gate)
            {
                List<CleanupTarget> targets = new List<CleanupTarget>();
                discoveryIssues.Clear();
                // Profile targets appear only when the profile says user data is available and
                // LocalAppData is non-empty; roaming may still be null when passed to browser
                // discovery.
                string local = clientProfile.UserDataAvailable ? clientProfile.LocalAppData : null;
                string roaming = clientProfile.UserDataAvailable ? clientProfile.RoamingAppData : null;
                if (!string.IsNullOrEmpty(clientProfile.Warning))
                    discoveryIssues.Add(new CleanupIssue { Path = clientProfile.ProfilePath ?? string.Empty, Reason = clientProfile.Warning });
                if (!string.IsNullOrEmpty(local))
                {
                    // AddFixedTarget throws if the path is missing or not canonical, and that
                    // exception leaves this method, unlike the optional targets, which only add
                    // issues.
                    AddFixedTarget(targets, "user", "Fichiers temporaires du profil client", clientProfile.TemporaryPath, CleanupCategory.Temporary,
                        options.TemporaryRetentionHours);
                    foreach (CleanupTarget target in BrowserDiscovery.Discover(local, roaming, discoveryIssues))
                        targets.Add(target);
                    AddFixedTarget(targets, "recent", "Raccourcis vers les documents récents", clientProfile.RecentPath, CleanupCategory.RecentItems);
                    // Optional deep-cleaning folders are listed only if they can be opened now;
                    // 720 hours is the 30 days named in their labels.
                    if (options.DeepCleaning)
                    {
                        if (options.ThumbnailCache) AddOptionalTarget(targets, "thumbnail", "Miniatures de l’Explorateur", Path.Combine(local, @"Microsoft\Windows\Explorer"), CleanupCategory.ThumbnailCache);
                        if (options.DirectXCache) AddOptionalTarget(targets, "directx", "Cache DirectX du profil client", Path.Combine(local, "D3DSCache"), CleanupCategory.DirectXCache);
                        if (options.ErrorReports)
                        {
                            AddOptionalTarget(targets, "wer-user-archive", "Rapports d’erreur utilisateur archivés > 30 jours", Path.Combine(local, @"Microsoft\Windows\WER\ReportArchive"), CleanupCategory.ErrorReports, 720);
                            AddOptionalTarget(targets, "wer-user-queue", "Rapports d’erreur utilisateur en attente > 30 jours", Path.Combine(local, @"Microsoft\Windows\WER\ReportQueue"), CleanupCategory.ErrorReports, 720);
                        }
                        if (options.CrashFiles) AddOptionalTarget(targets, "crash-user", "Fichiers de crash utilisateur > 30 jours", Path.Combine(local, "CrashDumps"), CleanupCategory.CrashDump, 720);
                    }
                }

                // System targets need both the caller's flag and administrator rights.
                // ValidateTargets always passes true, so they validate only when the process is
                // elevated.
                if (includeWindows && IsAdministrator)
                {
                    string systemRoot = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                    if (!string.IsNullOrEmpty(systemRoot))
                    {
                        AddFixedTarget(targets, "windows", "Fichiers temporaires Windows", Path.Combine(systemRoot, "Temp"), CleanupCategory.Temporary,
                            options.TemporaryRetentionHours);
                        AddFixedTarget(targets, "windows-update", "Cache de téléchargement Windows Update", Path.Combine(systemRoot, @"SoftwareDistribution\Download"), CleanupCategory.WindowsUpdate);
                        if (options.DeepCleaning && options.CrashFiles)
                        {
                            AddOptionalTarget(targets, "crash-minidump", "Minidumps Windows > 30 jours", Path.Combine(systemRoot, "Minidump"), CleanupCategory.CrashDump, 720);
                            // The root here is the Windows folder itself, so the CrashDump
                            // category checks in CleanupPolicy decide which files under it
                            // qualify.
                            AddFixedTarget(targets, "crash-kernel", "Fichier MEMORY.DMP > 30 jours", systemRoot, CleanupCategory.CrashDump, 720);
                        }
                    }
                    if (options.DeepCleaning && options.ErrorReports)
                    {
                        string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                        if (!string.IsNullOrEmpty(programData))
                        {
                            AddOptionalTarget(targets, "wer-system-archive", "Rapports d’erreur système archivés > 30 jours", Path.Combine(programData, @"Microsoft\Windows\WER\ReportArchive"), CleanupCategory.ErrorReports, 720);
                            AddOptionalTarget(targets, "wer-system-queue", "Rapports d’erreur système en attente > 30 jours", Path.Combine(programData, @"Microsoft\Windows\WER\ReportQueue"), CleanupCategory.ErrorReports, 720);
                        }
                        else discoveryIssues.Add(new CleanupIssue { Path = string.Empty, Reason = "Dossier ProgramData indisponible ; rapports d’erreur système conservés." });
                    }
                    // Update-session targets are added per session folder, each with its own id,
                    // after the fixed system targets.
                    if (options.DeepCleaning && options.OldUpdateFiles) AddOldUpdateTargets(targets);
                }
                return targets;
            }
        }

        /// <summary>Scans requested targets without deleting files.</summary>
        public ScanResult Scan(IList<CleanupTarget> targets, CancellationToken cancellation, IProgress<CleanupProgress> progress)
        {
            RequireWindows();
            lock (gate)
            {
                // Clears the previous snapshot first, so if this scan throws, no earlier result
                // can still be cleaned.
                issuedResult = null;
                trustedScan = null;
                ScanResult result = new ScanResult { StartedUtc = DateTime.UtcNow };
                // Example: with 24 retention hours and a start at time T, the reported cutoff is T
                // minus 24 hours. Per-target cutoffs come from CutoffFor, not from this value.
                result.CutoffUtc = result.StartedUtc.AddHours(-options.TemporaryRetentionHours);
                // Throws ArgumentException for an empty, oversized, duplicate or mismatched
                // request before any walking starts.
                List<CleanupTarget> requested = ValidateTargets(targets);
                foreach (CleanupTarget target in requested) result.Targets.Add(CloneTarget(target));
                foreach (CleanupIssue issue in discoveryIssues) AddScanIssue(result, issue.Path, issue.Reason);
                string executableDirectory = ExecutableDirectory();
                ScanContext context = new ScanContext(result, cancellation, progress, executableDirectory);
                // Root identities are keyed by target id with ordinal comparison, matching how
                // Clean looks them up.
                Dictionary<string, RootIdentity> roots = new Dictionary<string, RootIdentity>(StringComparer.Ordinal);

                try
                {
                    foreach (CleanupTarget target in requested)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        if (context.Stop) break;
                        // A target whose tree holds the running executable is skipped whole rather
                        // than walked.
                        if (IsApplicationPath(target, executableDirectory, target.Path))
                        {
                            AddScanIssue(result, target.Path, "Dossier de l'application conservé.");
                            continue;
                        }
                        // Browser, 24-hour temporary and Windows Update targets get up-front state
                        // checks; when a check fails, the target is listed as an issue and
                        // contributes no candidates.
                        if (target.Category == CleanupCategory.BrowserCache && IsBrowserRunning(target.BrowserProcessName))
                        {
                            AddScanIssue(result, target.Path, "Navigateur ouvert ou état indisponible : cache conservé.");
                            continue;
                        }
                        if (target.Category == CleanupCategory.Temporary && options.TemporaryRetentionHours == 24)
                        {
                            string activityReason;
                            if (!RecentTemporariesIdle(out activityReason))
                            {
                                AddScanIssue(result, target.Path, "Temporaires du mode 24 heures conservés : " + activityReason);
                                continue;
                            }
                        }
                        if (target.Category == CleanupCategory.WindowsUpdate)
                        {
                            string updateReason;
                            if (!WindowsUpdateLease.CanInspect(out updateReason))
                            {
                                AddScanIssue(result, target.Path, updateReason);
                                continue;
                            }
                        }

                        try
                        {
                            // The root's volume serial and file index are recorded before walking,
                            // so Clean can detect a folder replaced after the scan.
                            using (NativeFiles.DirectoryChain chain = new NativeFiles.DirectoryChain(target.Path))
                            {
                                roots[target.Id] = new RootIdentity(chain.FinalInformation);
                                WalkDirectory(context, target, target.Path, chain.FinalHandle, 0);
                            }
                        }
                        catch (Exception exception)
                        {
                            // Unexpected exception types propagate out of Scan, leaving no stored
                            // snapshot because both fields were cleared earlier.
                            if (!IsExpectedFileError(exception)) throw;
                            AddScanIssue(result, target.Path, Describe(exception));
                        }
                    }
                }
                catch (OperationCanceledException) { result.Cancelled = true; }

                // Catches a cancellation that arrived after the last token check, so the result is
                // still marked cancelled.
                if (cancellation.IsCancellationRequested) result.Cancelled = true;
                context.Report("Analyse terminée", true);
                // A cancelled or limited scan is still stored, but its TrustedScan has Complete
                // false and Clean refuses it.
                issuedResult = result;
                trustedScan = new TrustedScan(result, roots);
                return result;
            }
        }

        /// <summary>Deletes a scan snapshot after revalidating identities and locks.</summary>
        public CleanupResult Clean(ScanResult scan, CancellationToken cancellation, IProgress<CleanupProgress> progress)
        {
            RequireWindows();
            lock (gate)
            {
                CleanupResult result = new CleanupResult { StartedUtc = DateTime.UtcNow };
                WindowsUpdateLease updateLease = null;
                bool updatesUnavailable = false;
                NativeFiles.DirectoryChain targetDirectory = null;
                NativeFiles.DirectoryChain candidateDirectory = null;
                string openTargetId = null;
                string openCandidateDirectory = null;
                Queue<string> recentFiles = new Queue<string>();
                HashSet<string> runningBrowsers = new HashSet<string>(StringComparer.Ordinal);
                // The snapshot is read and both fields cleared before any validation, so even a
                // rejected Clean call consumes the scan.
                TrustedScan snapshot = trustedScan;
                // Reference equality: the caller must pass back the exact object Scan returned,
                // not a copy.
                bool issuedScan = ReferenceEquals(scan, issuedResult);
                issuedResult = null;
                trustedScan = null;
                try
                {
                    if (!issuedScan || snapshot == null || !snapshot.Matches(scan) || !snapshot.Complete)
                    {
                        AddIssue(result.Issues, string.Empty, "Analyse absente, incomplète ou modifiée : relancez l'analyse.");
                        return result;
                    }
                    // With allowUnavailable, targets that have since disappeared from discovery
                    // are dropped instead of failing the call. Their candidates then fail
                    // FindTarget and are kept as out of scope.
                    List<CleanupTarget> selected = ValidateTargets(snapshot.Targets, true);
                    string executableDirectory = ExecutableDirectory();
                    // Uses the earlier of now and the scan start. Example: a scan started at 10:00
                    // with the clock now reading 09:00 gives 09:00, so the cutoff moves earlier
                    // and fewer files count as old enough.
                    DateTime analysisUtc = DateTime.UtcNow < snapshot.StartedUtc ? DateTime.UtcNow : snapshot.StartedUtc;
                    Stopwatch timer = Stopwatch.StartNew();
                    long processed = 0;
                    string quietReason = null;
                    // Evaluated once for the whole run. Outside 24-hour mode it is true; in
                    // 24-hour mode an activity check that fails keeps every Temporary candidate.
                    bool retentionApplies = options.TemporaryRetentionHours != 24 || RecentTemporariesIdle(out quietReason);

                    foreach (CleanupCandidate candidate in snapshot.Candidates)
                    {
                        if (cancellation.IsCancellationRequested) { result.Cancelled = true; break; }
                        try
                        {
                            CleanupTarget target = FindTarget(selected, candidate.TargetId);
                            RootIdentity rootIdentity;
                            // Every candidate must still belong to a selected target with a
                            // recorded root. It must also be a strict child path outside the
                            // application folder and still be eligible against the recomputed
                            // cutoff.
                            if (target == null || !snapshot.Roots.TryGetValue(target.Id, out rootIdentity) ||
                                !CleanupPolicy.IsStrictChildPath(target.Path, candidate.Path) ||
                                IsApplicationPath(target, executableDirectory, candidate.Path) ||
                                !CleanupPolicy.IsEligible(target, candidate.Path, candidate.CreationUtc, candidate.LastWriteUtc,
                                    CutoffFor(target, analysisUtc)))
                                throw new InvalidOperationException("Candidat hors du périmètre approuvé.");
                            if (target.Category == CleanupCategory.Temporary && !retentionApplies)
                                throw new InvalidOperationException("Temporaires récents conservés : " + quietReason);
                            string retentionReason;
                            // Update-session retention is checked again with the current time,
                            // since eligibility may have changed since discovery.
                            if (target.Category == CleanupCategory.UpdateSessionFiles && !UpdateCacheRetention.IsEligible(target.Path, DateTime.UtcNow, out retentionReason))
                                throw new InvalidOperationException(retentionReason);
                            else if (target.Category == CleanupCategory.BrowserCache && runningBrowsers.Contains(target.BrowserProcessName))
                            {
                                throw new InvalidOperationException("Navigateur ouvert ou état indisponible : cache conservé.");
                            }
                            // The Windows Update lease is acquired lazily on the first such
                            // candidate. If that fails, updatesUnavailable makes every later
                            // update candidate fail fast.
                            if (target.Category == CleanupCategory.WindowsUpdate)
                            {
                                if (updatesUnavailable) throw new InvalidOperationException("Windows Update indisponible : cache conservé.");
                                string updateReason;
                                List<CleanupIssue> updateConflicts;
                                if (updateLease == null && !WindowsUpdateLease.TryAcquire(cancellation, out updateLease,
                                    out updateReason, out updateConflicts))
                                {
                                    foreach (CleanupIssue conflict in updateConflicts) AddPriorityIssue(result.Issues, conflict);
                                    if (updateConflicts.Count != 0) result.AttentionRequired = true;
                                    updatesUnavailable = true;
                                    throw new InvalidOperationException(updateReason);
                                }
                            }

                            // Candidates arrive in the depth-first order of the walk, so
                            // consecutive ones usually share a target and a parent. Handles are
                            // reopened only when these change.
                            if (openTargetId != target.Id)
                            {
                                // Keep one filesystem handle for each root and parent.
                                if (candidateDirectory != null) { candidateDirectory.Dispose(); candidateDirectory = null; }
                                if (targetDirectory != null) { targetDirectory.Dispose(); targetDirectory = null; }
                                openTargetId = null; openCandidateDirectory = null;
                                targetDirectory = new NativeFiles.DirectoryChain(target.Path);
                                // Compares volume serial and file index with the scan's record; a
                                // zero index never matches.
                                if (!rootIdentity.Matches(targetDirectory.FinalInformation)) throw new InvalidOperationException("Le dossier cible a changé depuis l'analyse.");
                                openTargetId = target.Id;
                            }
                            string candidateParent = Path.GetDirectoryName(candidate.Path);
                            if (!string.Equals(openCandidateDirectory, candidateParent, StringComparison.Ordinal))
                            {
                                if (candidateDirectory != null) { candidateDirectory.Dispose(); candidateDirectory = null; }
                                openCandidateDirectory = null;
                                // The parent is opened by path through a new chain, and the file
                                // is then opened relative to that handle.
                                candidateDirectory = new NativeFiles.DirectoryChain(candidateParent);
                                openCandidateDirectory = candidateParent;
                            }
                            // Opened with the flag set to true, while the scan opens files with
                            // false.
                            using (SafeFileHandle handle = NativeFiles.OpenRegularFile(candidateDirectory.FinalHandle,
                                Path.GetFileName(candidate.Path), true))
                            {
                                // Attributes, link count, final path and the full snapshot are
                                // checked again on the open handle, so a file swapped or changed
                                // after the scan is kept.
                                NativeFiles.FileInformation current = NativeFiles.Information(handle);
                                RequireRegularFile(current);
                                NativeFiles.RequireFinalPath(handle, candidate.Path);
                                CleanupCandidate observed = Snapshot(target.Id, candidate.Path, current);
                                if (!CleanupPolicy.IsSameSnapshot(candidate, observed) || !CleanupPolicy.IsEligible(target,
                                    observed.Path, observed.CreationUtc, observed.LastWriteUtc, CutoffFor(target, analysisUtc)))
                                    throw new InvalidOperationException("Fichier modifié depuis l'analyse, conservé.");
                                // Cancellation is checked again just before the last browser and
                                // lease checks, and once more right before marking.
                                cancellation.ThrowIfCancellationRequested();
                                // Running-browser state is queried again immediately before
                                // deletion, because a browser may have started during the run.
                                if (target.Category == CleanupCategory.BrowserCache && IsBrowserRunning(target.BrowserProcessName))
                                {
                                    runningBrowsers.Add(target.BrowserProcessName);
                                    throw new InvalidOperationException("Le navigateur a été ouvert : cache conservé.");
                                }
                                if (target.Category == CleanupCategory.WindowsUpdate)
                                {
                                    string guardReason = null;
                                    // A lease that cannot continue disables all further update
                                    // deletions in this run.
                                    if (updateLease == null || !updateLease.CanContinue(out guardReason))
                                    {
                                        updatesUnavailable = true;
                                        throw new InvalidOperationException(guardReason ?? "État Windows Update modifié : cache conservé.");
                                    }
                                }
                                cancellation.ThrowIfCancellationRequested();
                                // Deletion takes effect through the handle, and the counters below
                                // are updated only after the handle has been disposed without an
                                // error.
                                NativeFiles.MarkForDeletion(handle);
                            }
                            recentFiles.Enqueue("Supprimé  ·  " + candidate.Path);
                            // Adds the size recorded during the scan, not the current size.
                            result.DeletedFiles++; result.DeletedBytes += candidate.Size;
                        }
                        catch (OperationCanceledException)
                        {
                            result.Cancelled = true;
                            break;
                        }
                        catch (Exception exception)
                        {
                            // Unexpected exception types escape to the outer catch, which ends the
                            // whole run and flags attention.
                            if (!IsExpectedFileError(exception)) throw;
                            recentFiles.Enqueue("Conservé  ·  " + candidate.Path);
                            result.SkippedFiles++; AddIssue(result.Issues, candidate.Path, Describe(exception));
                        }
                        while (recentFiles.Count > 8) recentFiles.Dequeue();
                        processed++;
                        // Reports on the first item and then at most about every 100 ms; the
                        // recent-file buffer is emptied after each report.
                        if (processed == 1 || timer.ElapsedMilliseconds >= 100)
                        {
                            if (progress != null)
                                progress.Report(new CleanupProgress { Message = "Nettoyage en cours", Processed = processed,
                                    Total = snapshot.Candidates.Count, RecentFiles = recentFiles.ToArray() });
                            recentFiles.Clear();
                            timer.Restart();
                        }
                    }
                    // Catches a cancellation that arrived after the last check in the loop.
                    if (cancellation.IsCancellationRequested) result.Cancelled = true;
                    if (progress != null)
                        progress.Report(new CleanupProgress { Message = "Nettoyage terminé", Processed = processed,
                            Total = snapshot.Candidates.Count, RecentFiles = recentFiles.ToArray() });
                    return result;
                }
                catch (OperationCanceledException)
                {
                    result.Cancelled = true;
                    return result;
                }
                catch (Exception exception)
                {
                    result.AttentionRequired = true;
                    AddPriorityIssue(result.Issues, new CleanupIssue { Path = string.Empty,
                        Reason = "Nettoyage interrompu de manière inattendue : " + exception.Message });
                    return result;
                }
                finally
                {
                    if (candidateDirectory != null) candidateDirectory.Dispose();
                    if (targetDirectory != null) targetDirectory.Dispose();
                    // Release the Update lease last.
                    if (updateLease != null)
                    {
                        try
                        {
                            List<CleanupIssue> conflicts = updateLease.Restore();
                            if (conflicts.Count != 0) result.AttentionRequired = true;
                            foreach (CleanupIssue conflict in conflicts) AddPriorityIssue(result.Issues, conflict);
                        }
                        finally { updateLease.Dispose(); }
                    }
                    // Set on every exit path, including the early return for a rejected scan.
                    result.FinishedUtc = DateTime.UtcNow;
                }
            }
        }

        /// <summary>
        /// Per-scan mutable state shared by every WalkDirectory call: the result being filled, the
        /// entry count across all targets, and the Stop flag that ends the remaining walk.
        /// </summary>
        sealed class ScanContext
        {
            internal readonly ScanResult Result;
            internal readonly CancellationToken Cancellation;
            internal readonly string ExecutableDirectory;
            internal long Entries;
            internal bool Stop;
            readonly IProgress<CleanupProgress> progress;
            readonly Stopwatch timer = Stopwatch.StartNew();
            internal ScanContext(ScanResult result, CancellationToken cancellation, IProgress<CleanupProgress> progress, string executableDirectory)
            {
                Result = result; Cancellation = cancellation; this.progress = progress; ExecutableDirectory = executableDirectory;
            }
            /// <summary>
            /// Sends progress when forced, on the first entry, or after 100 ms; the total is
            /// reported as 0.
            /// </summary>
            internal void Report(string message, bool force)
            {
                if (force || Entries == 1 || timer.ElapsedMilliseconds >= 100)
                {
                    CleanupEngine.Report(progress, message, Entries, 0);
                    timer.Restart();
                }
            }
        }

        /// <summary>
        /// Recursive depth-first walk that turns eligible regular files into candidates and records
        /// every other entry as an issue.
        /// </summary>
        void WalkDirectory(ScanContext context, CleanupTarget target, string directory, SafeFileHandle directoryHandle, int depth)
        {
            // Going past depth 48 sets Stop, which ends the whole scan as incomplete, not only
            // this branch.
            if (depth > 48) { context.Result.LimitReached = true; context.Stop = true; AddScanIssue(context.Result, directory, "Limite de profondeur atteinte : analyse incomplète."); return; }
            try
            {
                foreach (NativeFiles.Entry entry in NativeFiles.Enumerate(directoryHandle))
                {
                    context.Cancellation.ThrowIfCancellationRequested();
                    if (context.Stop) break;
                    context.Entries++;
                    // The 500000-entry limit counts entries across all targets of the scan.
                    if (context.Entries > 500000) { context.Result.LimitReached = true; context.Stop = true; AddScanIssue(context.Result, directory, "Limite de fichiers parcourus atteinte : analyse incomplète."); break; }
                    // Child paths are joined with a backslash and then checked to still be a
                    // strict child of the target, so unusual names are rejected.
                    string child = directory + @"\" + entry.Name;
                    context.Report("Analyse en cours", false);
                    if (!CleanupPolicy.IsStrictChildPath(target.Path, child) || IsApplicationPath(target, context.ExecutableDirectory, child))
                    { AddScanIssue(context.Result, child, "Chemin inhabituel ou dossier de l'application conservé."); continue; }
                    // Reparse points are never followed or collected.
                    if ((entry.Attributes & FileAttributeReparsePoint) != 0)
                    { AddScanIssue(context.Result, child, "Lien ou point de réanalyse conservé."); continue; }
                    if ((entry.Attributes & FileAttributeDirectory) != 0)
                    {
                        // Flat categories do not descend into subdirectories.
                        if (CleanupPolicy.IsFlatCategory(target.Category)) continue;
                        // Subdirectories are opened relative to the parent handle; a failure there
                        // is recorded and the walk continues with siblings.
                        try { using (SafeFileHandle handle = NativeFiles.OpenChildDirectory(directoryHandle, entry.Name, child)) WalkDirectory(context, target, child, handle, depth + 1); }
                        catch (Exception exception) { if (!IsExpectedFileError(exception)) throw; AddScanIssue(context.Result, child, Describe(exception)); }
                        continue;
                    }

                    context.Result.VisitedFiles++;
                    // Metadata is read only for names the category may select.
                    if (!CleanupPolicy.CouldMatchFileName(target, child)) { context.Result.PreservedFiles++; continue; }
                    try
                    {
                        using (SafeFileHandle file = NativeFiles.OpenRegularFile(directoryHandle, entry.Name, false))
                        {
                            NativeFiles.FileInformation information = NativeFiles.Information(file);
                            RequireRegularFile(information);
                            NativeFiles.RequireFinalPath(file, child);
                            CleanupCandidate candidate = Snapshot(target.Id, child, information);
                            if (!CleanupPolicy.IsEligible(target, candidate.Path, candidate.CreationUtc, candidate.LastWriteUtc,
                                CutoffFor(target, context.Result.StartedUtc))) { context.Result.PreservedFiles++; continue; }
                            // The candidate cap is checked before adding, so at most 100000
                            // candidates are stored.
                            if (context.Result.Candidates.Count >= 100000)
                            { context.Result.LimitReached = true; context.Stop = true; AddScanIssue(context.Result, child, "Limite de candidats atteinte : analyse incomplète."); break; }
                            // Example: with TotalBytes at long.MaxValue minus 10, an 11-byte file
                            // throws here. It is recorded as an issue for that file, and the total
                            // stays within range.
                            if (candidate.Size > long.MaxValue - context.Result.TotalBytes) throw new InvalidOperationException("Volume total non pris en charge.");
                            context.Result.Candidates.Add(candidate);
                            context.Result.TotalBytes += candidate.Size;
                        }
                    }
                    catch (Exception exception) { if (!IsExpectedFileError(exception)) throw; AddScanIssue(context.Result, child, Describe(exception)); }
                }
            }
            catch (Exception exception) { if (!IsExpectedFileError(exception)) throw; AddScanIssue(context.Result, directory, Describe(exception)); }
        }

        /// <summary>
        /// Accepts 1 to 256 targets. Each must equal a freshly discovered target in path
        /// (case-insensitive), category, retention and browser process, and ids may not repeat.
        /// </summary>
        List<CleanupTarget> ValidateTargets(IList<CleanupTarget> requested,
            bool allowUnavailable = false)
        {
            if (requested == null || requested.Count == 0 || requested.Count > 256) throw new ArgumentException("Choisissez une cible de nettoyage reconnue.", "requested");
            List<CleanupTarget> available = GetAvailableTargets(true);
            List<CleanupTarget> validated = new List<CleanupTarget>();
            foreach (CleanupTarget candidate in requested)
            {
                // A null entry has no match and makes the whole request fail, even with
                // allowUnavailable.
                CleanupTarget match = candidate == null ? null : FindTarget(available, candidate.Id);
                if (allowUnavailable && candidate != null && match == null) continue;
                if (match == null || !string.Equals(match.Path, candidate.Path, StringComparison.OrdinalIgnoreCase) ||
                    match.Category != candidate.Category || match.RetentionHours != candidate.RetentionHours ||
                    !string.Equals(match.BrowserProcessName, candidate.BrowserProcessName, StringComparison.Ordinal) ||
                    FindTarget(validated, match.Id) != null)
                    throw new ArgumentException("Une cible ne correspond pas aux dossiers temporaires autorisés.", "requested");
                // Returns clones of the discovered targets, so fields supplied by the caller, such
                // as Label, are not carried forward.
                validated.Add(CloneTarget(match));
            }
            return validated;
        }

        static void AddFixedTarget(List<CleanupTarget> targets, string id, string label, string path,
            CleanupCategory category = CleanupCategory.Temporary, int retentionHours = 0)
        {
            string normalized = Normalize(path);
            // Example: "C:\" normalizes to length 3 and is refused, so a whole volume can never be
            // a target.
            if (normalized.Length <= 3) throw new InvalidOperationException("Racine de volume refusée.");
            targets.Add(new CleanupTarget { Id = id, Label = label, Path = normalized, Category = category, RetentionHours = retentionHours });
        }

        /// <summary>
        /// Adds the target only if its directory can be opened now. Errors that Describe reports as
        /// missing or moved are ignored silently, and other expected errors become discovery
        /// issues.
        /// </summary>
        void AddOptionalTarget(List<CleanupTarget> targets, string id, string label, string path,
            CleanupCategory category, int retentionHours = 0)
        {
            try
            {
                using (new NativeFiles.DirectoryChain(Normalize(path)))
                    AddFixedTarget(targets, id, label, path, category, retentionHours);
            }
            catch (Exception exception)
            {
                if (!IsExpectedFileError(exception)) throw;
                Win32Exception win32 = exception as Win32Exception;
                if (win32 == null || (win32.NativeErrorCode != 2 && win32.NativeErrorCode != 3))
                    discoveryIssues.Add(new CleanupIssue { Path = path, Reason = "Dossier optionnel conservé : " + Describe(exception) });
            }
        }

        /// <summary>
        /// A Temporary target with 0 hours uses 168 (seven days). Any other category with 0 gets
        /// the analysis time itself as cutoff. Example: 720 hours gives analysis time minus 30
        /// days.
        /// </summary>
        static DateTime CutoffFor(CleanupTarget target, DateTime analysisUtc)
        {
            int hours = target.RetentionHours;
            if (hours == 0 && target.Category == CleanupCategory.Temporary) hours = 168;
            return analysisUtc.AddHours(-hours);
        }

        void AddOldUpdateTargets(List<CleanupTarget> targets)
        {
            string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            if (string.IsNullOrEmpty(programData))
            {
                discoveryIssues.Add(new CleanupIssue { Path = string.Empty, Reason = "Dossier ProgramData indisponible ; anciens téléchargements conservés." });
                return;
            }
            // Session folders live under a fixed folder inside ProgramData.
            string root = Path.Combine(programData, "SYNOZA-Maintenance-Updates");
            try
            {
                using (NativeFiles.DirectoryChain chain = new NativeFiles.DirectoryChain(root))
                {
                    int inspected = 0;
                    foreach (NativeFiles.Entry entry in NativeFiles.Enumerate(chain.FinalHandle))
                    {
                        // Stops after 256 entries or once the target list holds 256, the most
                        // ValidateTargets accepts.
                        if (++inspected > 256 || targets.Count >= 256)
                        {
                            discoveryIssues.Add(new CleanupIssue { Path = root, Reason = "Limite de sessions de mise à jour examinées atteinte." });
                            break;
                        }
                        Guid id;
                        // Keeps only real directories whose name is a 32-character Guid.
                        // Guid.ToString("N") gives lowercase hex, so the round-trip check accepts
                        // only that exact form.
                        if ((entry.Attributes & FileAttributeDirectory) == 0
                            || (entry.Attributes & FileAttributeReparsePoint) != 0 || entry.Name.Length != 32
                            || !Guid.TryParseExact(entry.Name, "N", out id) || id.ToString("N") != entry.Name) continue;
                        string path = root + @"\" + entry.Name, reason;
                        // Each session folder passes a retention check before it becomes a target
                        // with seven days of retention.
                        if (UpdateCacheRetention.IsEligible(path, DateTime.UtcNow, out reason))
                            AddFixedTarget(targets, "app-update:" + entry.Name, "Téléchargements de mise à jour terminée > 7 jours",
                                path, CleanupCategory.UpdateSessionFiles, 168);
                    }
                }
            }
            catch (Exception exception)
            {
                if (!IsExpectedFileError(exception)) throw;
                Win32Exception win32 = exception as Win32Exception;
                if (win32 == null || (win32.NativeErrorCode != 2 && win32.NativeErrorCode != 3))
                    discoveryIssues.Add(new CleanupIssue { Path = root, Reason = "Anciens téléchargements conservés : " + Describe(exception) });
            }
        }
        static string Normalize(string path)
        {
            if (string.IsNullOrEmpty(path)) throw new InvalidOperationException("Dossier Windows indisponible.");
            // Trailing backslashes are trimmed except on a drive root. Example: "C:\Temp\" becomes
            // "C:\Temp" while "C:\" stays as is.
            string full = Path.GetFullPath(path);
            if (full.Length > 3) full = full.TrimEnd('\\');
            if (!CleanupPolicy.IsCanonicalWindowsPath(full)) throw new InvalidOperationException("Chemin Windows non standard refusé.");
            return full;
        }

        /// <summary>
        /// True only when both IsAtOrBelow checks pass: the target root against the executable
        /// directory, and the executable directory against the given path.
        /// </summary>
        static bool IsApplicationPath(CleanupTarget target, string executableDirectory, string path)
        {
            return CleanupPolicy.IsAtOrBelow(target.Path, executableDirectory) && CleanupPolicy.IsAtOrBelow(executableDirectory, path);
        }

        static string ExecutableDirectory()
        {
            // Falls back to this library's assembly when there is no entry assembly. Normalize
            // throws if the location yields no directory.
            Assembly assembly = Assembly.GetEntryAssembly() ?? typeof(CleanupEngine).Assembly;
            return Normalize(Path.GetDirectoryName(assembly.Location));
        }

        static CleanupTarget FindTarget(IList<CleanupTarget> targets, string id)
        {
            // Linear ordinal search returning the first match, or null.
            foreach (CleanupTarget target in targets) if (string.Equals(target.Id, id, StringComparison.Ordinal)) return target;
            return null;
        }

        static CleanupTarget CloneTarget(CleanupTarget target)
        {
            return new CleanupTarget { Id = target.Id, Label = target.Label, Path = target.Path, Category = target.Category, BrowserProcessName = target.BrowserProcessName, RetentionHours = target.RetentionHours };
        }

        /// <summary>
        /// Delegates to WindowsUpdateLease.CanInspect and returns its reason.
        /// </summary>
        bool RecentTemporariesIdle(out string reason) { return WindowsUpdateLease.CanInspect(out reason); }

        bool IsBrowserRunning(string processName) { return BrowserDiscovery.IsRunning(processName); }

        /// <summary>
        /// Folder identity as volume serial plus file index; an index of 0 is treated as unknown
        /// and never matches.
        /// </summary>
        sealed class RootIdentity
        {
            readonly uint volume;
            readonly ulong index;
            internal RootIdentity(NativeFiles.FileInformation information) { volume = information.VolumeSerial; index = information.Index; }
            internal bool Matches(NativeFiles.FileInformation information)
            { return index != 0 && volume == information.VolumeSerial && index == information.Index; }
        }

        /// <summary>
        /// The engine's private copy of a scan. Clean works from these lists, not from the caller's
        /// ScanResult, which only has to match them.
        /// </summary>
        sealed class TrustedScan
        {
            internal readonly Dictionary<string, RootIdentity> Roots;
            internal readonly List<CleanupTarget> Targets = new List<CleanupTarget>();
            internal readonly List<CleanupCandidate> Candidates = new List<CleanupCandidate>();
            internal readonly DateTime CutoffUtc;
            internal DateTime StartedUtc { get { return startedUtc; } }
            internal readonly bool Complete;
            readonly DateTime startedUtc;
            readonly long totalBytes;
            internal TrustedScan(ScanResult result, Dictionary<string, RootIdentity> roots)
            {
                Roots = roots; CutoffUtc = result.CutoffUtc; startedUtc = result.StartedUtc; totalBytes = result.TotalBytes;
                // Cancelled or limited scans are stored but marked incomplete.
                Complete = !result.Cancelled && !result.LimitReached;
                foreach (CleanupTarget target in result.Targets) Targets.Add(CloneTarget(target));
                foreach (CleanupCandidate candidate in result.Candidates) Candidates.Add(CloneCandidate(candidate));
            }
            internal bool Matches(ScanResult result)
            {
                // Any change to the caller's result, such as counts, totals, times, targets or
                // candidates, makes the match fail, and Clean then refuses.
                if (result == null || result.Cancelled || result.LimitReached || !Complete || result.StartedUtc != startedUtc ||
                    result.CutoffUtc != CutoffUtc || result.TotalBytes != totalBytes ||
                    result.Candidates.Count != Candidates.Count || result.Targets.Count != Targets.Count) return false;
                for (int index = 0; index < Targets.Count; index++)
                    if (result.Targets[index] == null || !string.Equals(Targets[index].Id, result.Targets[index].Id, StringComparison.Ordinal) ||
                        !string.Equals(Targets[index].Path, result.Targets[index].Path, StringComparison.OrdinalIgnoreCase) ||
                        Targets[index].Category != result.Targets[index].Category ||
                        Targets[index].RetentionHours != result.Targets[index].RetentionHours ||
                        !string.Equals(Targets[index].BrowserProcessName, result.Targets[index].BrowserProcessName, StringComparison.Ordinal)) return false;
                for (int index = 0; index < Candidates.Count; index++)
                    if (!CleanupPolicy.IsSameSnapshot(Candidates[index], result.Candidates[index])) return false;
                return true;
            }
        }

        /// <summary>
        /// Converts the native times to UTC and records the volume and index used for later
        /// identity checks.
        /// </summary>
        static CleanupCandidate Snapshot(string targetId, string path, NativeFiles.FileInformation information)
        {
            return new CleanupCandidate
            {
                TargetId = targetId, Path = path, Size = information.Size,
                CreationUtc = information.Creation.ToUtc(), LastWriteUtc = information.LastWrite.ToUtc(),
                VolumeSerial = information.VolumeSerial, FileIndex = information.Index
            };
        }

        static CleanupCandidate CloneCandidate(CleanupCandidate candidate)
        {
            return new CleanupCandidate
            {
                TargetId = candidate.TargetId, Path = candidate.Path, Size = candidate.Size,
                CreationUtc = candidate.CreationUtc, LastWriteUtc = candidate.LastWriteUtc,
                VolumeSerial = candidate.VolumeSerial, FileIndex = candidate.FileIndex
            };
        }

        /// <summary>
        /// Keeps directories, reparse points, read-only files, files with more or fewer than one
        /// link, and files with no index.
        /// </summary>
        static void RequireRegularFile(NativeFiles.FileInformation information)
        {
            if ((information.Attributes & (FileAttributeDirectory | FileAttributeReparsePoint |
                FileAttributeReadOnly)) != 0) throw new InvalidOperationException("Fichier protégé, lié ou non standard conservé.");
            if (information.NumberOfLinks != 1) throw new InvalidOperationException("Fichier avec liens physiques conservé.");
            if (information.Index == 0) throw new InvalidOperationException("Identité du fichier non disponible.");
        }

        static void RequireWindows() { if (Environment.OSVersion.Platform != PlatformID.Win32NT) throw new PlatformNotSupportedException("Le nettoyage est disponible uniquement sous Windows."); }

        /// <summary>
        /// InvalidOperationException and ArgumentException count as expected, so the engine's own
        /// rejections become per-item issues instead of ending the scan or clean.
        /// </summary>
        static bool IsExpectedFileError(Exception exception)
        {
            return exception is Win32Exception || exception is IOException || exception is UnauthorizedAccessException ||
                exception is SecurityException || exception is InvalidOperationException || exception is ArgumentException;
        }

        /// <summary>
        /// Known native codes get fixed messages; InvalidOperationException passes its message
        /// through; everything else gets a generic message.
        /// </summary>
        static string Describe(Exception exception)
        {
            Win32Exception win32 = exception as Win32Exception;
            if (win32 != null)
            {
                if (win32.NativeErrorCode == 32 || win32.NativeErrorCode == 33) return "Fichier ou dossier occupé, conservé.";
                if (win32.NativeErrorCode == 5) return "Accès refusé, élément conservé.";
                if (win32.NativeErrorCode == 2 || win32.NativeErrorCode == 3) return "Élément absent ou déplacé depuis l'analyse.";
                return "Opération Windows refusée (code " + win32.NativeErrorCode + "), élément conservé.";
            }
            InvalidOperationException invalid = exception as InvalidOperationException;
            return invalid == null ? "Élément inaccessible ou non pris en charge, conservé." : invalid.Message;
        }

        /// <summary>
        /// SkippedItems is counted even after the issue list reaches its 1000-entry cap.
        /// </summary>
        static void AddScanIssue(ScanResult result, string path, string reason) { result.SkippedItems++; AddIssue(result.Issues, path, reason); }
        static void AddIssue(List<CleanupIssue> issues, string path, string reason) { if (issues.Count < 1000) issues.Add(new CleanupIssue { Path = path, Reason = reason }); }

        /// <summary>
        /// When full, drops the last entry so the new issue can go first; the issue is copied
        /// before it is inserted.
        /// </summary>
        static void AddPriorityIssue(List<CleanupIssue> issues, CleanupIssue issue)
        {
            if (issues.Count >= 1000) issues.RemoveAt(issues.Count - 1);
            issues.Insert(0, new CleanupIssue { Path = issue.Path, Reason = issue.Reason });
        }

        /// <summary>
        /// No-op when no progress sink was given.
        /// </summary>
        static void Report(IProgress<CleanupProgress> progress, string message, long processed, long total)
        {
            if (progress != null) progress.Report(new CleanupProgress { Message = message, Processed = processed, Total = total });
        }
    }
}
