using System;
using System.Collections.Generic;

namespace IxreVia
{
    /// <summary>A folder the engine may clean, as discovered on the client profile.</summary>
    public sealed class CleanupTarget
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public string Path { get; set; }
        public CleanupCategory Category { get; set; }
        public string BrowserProcessName { get; set; }
        /// <summary>0 means the category's default: 168 hours for temporaries, none otherwise.</summary>
        public int RetentionHours { get; set; }
    }

    public sealed class CleanupIssue
    {
        public string Path { get; set; }
        public string Reason { get; set; }
    }

    /// <summary>
    /// A file as the scan saw it. Clean deletes it only while every field still matches.
    /// </summary>
    public sealed class CleanupCandidate
    {
        public string TargetId { get; set; }
        public string Path { get; set; }
        public long Size { get; set; }
        public DateTime CreationUtc { get; set; }
        public DateTime LastWriteUtc { get; set; }
        public uint VolumeSerial { get; set; }
        public ulong FileIndex { get; set; }
    }

    public sealed class ScanResult
    {
        public ScanResult()
        {
            Targets = new List<CleanupTarget>();
            Candidates = new List<CleanupCandidate>();
            Issues = new List<CleanupIssue>();
        }

        public DateTime StartedUtc { get; set; }
        public DateTime CutoffUtc { get; set; }
        public List<CleanupTarget> Targets { get; private set; }
        public List<CleanupCandidate> Candidates { get; private set; }
        public List<CleanupIssue> Issues { get; private set; }
        public long TotalBytes { get; set; }
        public long VisitedFiles { get; set; }
        public long PreservedFiles { get; set; }
        public long SkippedItems { get; set; }
        public bool Cancelled { get; set; }
        public bool LimitReached { get; set; }
    }

    public sealed class CleanupResult
    {
        public CleanupResult() { Issues = new List<CleanupIssue>(); }

        public DateTime StartedUtc { get; set; }
        public DateTime FinishedUtc { get; set; }
        public long DeletedFiles { get; set; }
        public long DeletedBytes { get; set; }
        public long SkippedFiles { get; set; }
        public bool Cancelled { get; set; }
        public bool AttentionRequired { get; set; }
        public List<CleanupIssue> Issues { get; private set; }
    }

    public sealed class CleanupProgress
    {
        public string Message { get; set; }
        public long Processed { get; set; }
        public long Total { get; set; }
        /// <summary>The activity lines since the previous report; null when a report names no file.</summary>
        public string[] RecentFiles { get; set; }
    }

    /// <summary>
    /// The user's choice of cleaning. The deep flags are read only in deep mode.
    /// </summary>
    public sealed class CleanupOptions
    {
        public bool DeepCleaning { get; set; }
        public bool RecentTemporaryFiles { get; set; }
        public bool ThumbnailCache { get; set; }
        public bool DirectXCache { get; set; }
        public bool ErrorReports { get; set; }
        public bool CrashFiles { get; set; }
        public bool OldUpdateFiles { get; set; }
        public bool PreviousWindows { get; set; }
        /// <summary>Plans the "components" Windows operation (dism component cleanup).</summary>
        public bool WindowsComponents { get; set; }
        /// <summary>Plans the "delivery" Windows operation (Delivery Optimization cache).</summary>
        public bool DeliveryOptimization { get; set; }

        /// <summary>Temporaries are kept for 24 hours only when deep mode asks for recent ones.</summary>
        public int TemporaryRetentionHours { get { return DeepCleaning && RecentTemporaryFiles ? 24 : 168; } }

        public static CleanupOptions Standard() { return new CleanupOptions(); }

        /// <summary>Every member is a value, so the copy shares nothing with this object.</summary>
        public CleanupOptions Clone() { return (CleanupOptions)MemberwiseClone(); }
    }

    /// <summary>
    /// The path and selection rules the engine trusts. Paths are compared as Windows paths
    /// whatever the platform, so these rules are plain string logic.
    /// </summary>
    internal static class CleanupPolicy
    {
        private static readonly char[] Refused = { '/', '"', '\0', '*', '?', '<', '>', '|' };
        private static readonly HashSet<string> UpdateSessionNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "cleaner.zip", "cleaner-manifest.json", "SYNOZA.Updater.exe" };

        /// <summary>
        /// "X:\" or "X:\a\b": no trailing backslash, no UNC or device prefix, no stream name and
        /// no segment that Windows would trim, so one file has one spelling.
        /// </summary>
        internal static bool IsCanonicalWindowsPath(string path)
        {
            if (path == null || path.Length < 3) return false;
            char drive = char.ToUpperInvariant(path[0]);
            if (drive < 'A' || drive > 'Z' || path[1] != ':' || path[2] != '\\') return false;
            if (path.Length == 3) return true;
            if (path.IndexOfAny(Refused) >= 0 || path.IndexOf(':', 2) >= 0) return false;
            foreach (string part in path.Substring(3).Split('\\'))
                if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".", StringComparison.Ordinal) || part.EndsWith(" ", StringComparison.Ordinal)) return false;
            return true;
        }

        /// <summary>Whole segments only: "C:\Temp2" is not below "C:\Temp".</summary>
        internal static bool IsAtOrBelow(string parent, string path)
        {
            if (!IsCanonicalWindowsPath(parent) || !IsCanonicalWindowsPath(path)) return false;
            if (string.Equals(parent, path, StringComparison.OrdinalIgnoreCase)) return true;
            string prefix = parent.Length == 3 ? parent : parent + @"\";
            return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsStrictChildPath(string parent, string path)
        {
            return IsAtOrBelow(parent, path) && !string.Equals(parent, path, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Flat categories select only files directly in the target folder: the pinned lists of
        /// Recent live in subfolders, and "crash-kernel" is the Windows folder itself.
        /// </summary>
        internal static bool IsFlatCategory(CleanupCategory category)
        {
            return category == CleanupCategory.RecentItems || category == CleanupCategory.ThumbnailCache ||
                category == CleanupCategory.CrashDump || category == CleanupCategory.UpdateSessionFiles;
        }

        internal static bool CouldMatchFileName(CleanupTarget target, string path)
        {
            string name = path.Substring(path.LastIndexOf('\\') + 1);
            switch (target.Category)
            {
                case CleanupCategory.RecentItems: return name.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase);
                case CleanupCategory.ThumbnailCache:
                    return name.StartsWith("thumbcache_", StringComparison.OrdinalIgnoreCase) && name.EndsWith(".db", StringComparison.OrdinalIgnoreCase) && name.Length >= 14;
                case CleanupCategory.CrashDump:
                    return target.Id == "crash-kernel" ? string.Equals(name, "MEMORY.DMP", StringComparison.OrdinalIgnoreCase) : name.EndsWith(".dmp", StringComparison.OrdinalIgnoreCase);
                // job.json and result.txt stay: UpdateCacheRetention rereads them before each
                // deletion.
                case CleanupCategory.UpdateSessionFiles: return UpdateSessionNames.Contains(name);
                default: return true;
            }
        }

        /// <summary>
        /// Both times must precede the cutoff, so a file opened or changed since is kept.
        /// </summary>
        internal static bool IsEligible(CleanupTarget target, string path, DateTime creationUtc, DateTime lastWriteUtc, DateTime cutoffUtc)
        {
            if (target == null || !IsStrictChildPath(target.Path, path)) return false;
            if (IsFlatCategory(target.Category) && path.LastIndexOf('\\') != target.Path.TrimEnd('\\').Length) return false;
            return CouldMatchFileName(target, path) && creationUtc < cutoffUtc && lastWriteUtc < cutoffUtc;
        }

        internal static bool IsSameSnapshot(CleanupCandidate a, CleanupCandidate b)
        {
            return a != null && b != null && string.Equals(a.TargetId, b.TargetId, StringComparison.Ordinal) &&
                string.Equals(a.Path, b.Path, StringComparison.OrdinalIgnoreCase) && a.Size == b.Size &&
                a.CreationUtc == b.CreationUtc && a.LastWriteUtc == b.LastWriteUtc &&
                a.VolumeSerial == b.VolumeSerial && a.FileIndex == b.FileIndex;
        }
    }

    /// <summary>The main window's cleaning state.</summary>
    internal sealed class CleaningWorkflow
    {
        internal CleaningWorkflow() { State = CleaningState.Initial; }

        internal CleaningState State { get; private set; }

        internal bool CanClean { get { return State == CleaningState.Ready; } }

        internal void StartAnalysis() { State = CleaningState.Analysing; }

        internal void FinishAnalysis(bool complete, bool hasWork)
        {
            State = !complete ? CleaningState.Incomplete : hasWork ? CleaningState.Ready : CleaningState.Empty;
        }

        internal void Fail() { State = CleaningState.Faulted; }

        internal void StartCleaning()
        {
            if (State != CleaningState.Ready) throw new InvalidOperationException("Aucune analyse prête à nettoyer.");
            State = CleaningState.Cleaning;
        }

        /// <summary>Back to Ready: MainForm offers a retry once a cleaning was attempted.</summary>
        internal void FinishCleaning() { State = CleaningState.Ready; }
    }
}
