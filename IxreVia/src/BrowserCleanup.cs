/*
 * Builds a list of browser cache directories to clean, and reports the size of the Windows Recycle
 * Bin or empties it. BrowserDiscovery probes fixed roots of Chromium-family browsers, Firefox and
 * Opera under the given local and roaming bases, opening each level through NativeFiles handles.
 * It adds a CleanupTarget for each cache folder that opens, and turns expected failures into
 * CleanupIssue entries instead of exceptions. Counters and caps bound the work per root and
 * overall. SystemCleanup wraps the shell Recycle Bin calls behind IRecycleBinApi, turns every
 * outcome into an HRESULT plus a French message, and takes snapshots before and after emptying.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace IxreVia
{
    internal static class BrowserDiscovery
    {
        /// <summary>
        /// Counts every entry seen under one root, whether it is a profile or not, so a root
        /// holding many unrelated items still stops after 256 entries.
        /// </summary>
        private const int MaximumEntriesPerRoot = 256;
        /// <summary>
        /// Counts only profiles that pass the name and directory checks, per root.
        /// </summary>
        private const int MaximumProfilesPerRoot = 64;
        /// <summary>
        /// Cap on the shared result list across all browsers; the discover methods and AddCache
        /// each check it, so once it is reached, later roots add only a partial-analysis issue.
        /// </summary>
        private const int MaximumDiscoveredCaches = 232;
        /// <summary>
        /// Win32 file attribute bits: 16 marks a directory and 1024 a reparse point such as a
        /// junction or symbolic link.
        /// </summary>
        private const uint DirectoryAttribute = 16;
        private const uint ReparsePointAttribute = 1024;
        /// <summary>
        /// Win32 not-found codes; AddDiscoveryError drops errors carrying them, so an absent
        /// browser or cache yields no issue.
        /// </summary>
        private const int ErrorFileNotFound = 2;
        private const int ErrorPathNotFound = 3;
        /// <summary>
        /// Folder names probed in each Chromium profile and in each Opera root.
        /// </summary>
        private static readonly string[] ChromiumCaches = { "Cache", "Code Cache", "GPUCache" };

        /// <summary>
        /// Same discovery without an issue list; AddDiscoveryIssue ignores a null list, so problems
        /// are dropped silently.
        /// </summary>
        internal static List<CleanupTarget> Discover(string local, string roaming)
        {
            return Discover(local, roaming, null);
        }

        /// <summary>
        /// Order matters once the 232-cache cap is reached: roots earlier in this sequence are
        /// filled first, and later ones only record an issue. AddCache also skips any path already
        /// in the list, compared case-insensitively.
        /// </summary>
        internal static List<CleanupTarget> Discover(string local, string roaming, IList<CleanupIssue> issues)
        {
            List<CleanupTarget> result = new List<CleanupTarget>();
            DiscoverChromium(result, local, @"Google\Chrome\User Data", "chrome", "Chrome", "chrome", issues);
            DiscoverChromium(result, local, @"Google\Chrome Beta\User Data", "chrome-beta", "Chrome Beta", "chrome", issues);
            DiscoverChromium(result, local, @"Google\Chrome Dev\User Data", "chrome-dev", "Chrome Dev", "chrome", issues);
            DiscoverChromium(result, local, @"Google\Chrome SxS\User Data", "chrome-canary", "Chrome Canary", "chrome", issues);
            DiscoverChromium(result, local, @"Microsoft\Edge\User Data", "edge", "Edge", "msedge", issues);
            DiscoverChromium(result, local, @"Microsoft\Edge Beta\User Data", "edge-beta", "Edge Beta", "msedge", issues);
            DiscoverChromium(result, local, @"Microsoft\Edge Dev\User Data", "edge-dev", "Edge Dev", "msedge", issues);
            DiscoverChromium(result, local, @"Microsoft\Edge SxS\User Data", "edge-canary", "Edge Canary", "msedge", issues);
            DiscoverChromium(result, local, @"BraveSoftware\Brave-Browser\User Data", "brave", "Brave", "brave", issues);
            DiscoverChromium(result, local, @"BraveSoftware\Brave-Browser-Beta\User Data", "brave-beta", "Brave Beta", "brave", issues);
            DiscoverChromium(result, local, @"BraveSoftware\Brave-Browser-Nightly\User Data", "brave-nightly", "Brave Nightly", "brave", issues);
            DiscoverChromium(result, local, @"Chromium\User Data", "chromium", "Chromium", "chrome", issues);
            DiscoverFirefox(result, local, issues);
            // Opera is searched under both bases; the location word becomes part of each target
            // id, so local and roaming entries get distinct ids.
            DiscoverOpera(result, local, "local", issues);
            DiscoverOpera(result, roaming, "roaming", issues);
            return result;
        }

        /// <summary>
        /// suffix is the User Data folder relative to local; product and label prefix every
        /// target's id and label, and process is stored on each target as BrowserProcessName.
        /// </summary>
        private static void DiscoverChromium(List<CleanupTarget> result, string local, string suffix, string product, string label,
            string process, IList<CleanupIssue> issues)
        {
            string root = CombineRoot(local, suffix);
            // A null root means local was null or empty, or the combined path failed
            // CleanupPolicy's canonical check; the browser is then skipped without an issue.
            if (root == null) return;
            if (result.Count >= MaximumDiscoveredCaches)
            {
                AddDiscoveryIssue(issues, root, "Limite de caches découverte atteinte ; analyse partielle.");
                return;
            }
            try
            {
                int entries = 0;
                int profiles = 0;
                // The using blocks release the chain and each profile handle even when a break or
                // exception leaves the loop.
                using (var chain = new NativeFiles.DirectoryChain(root))
                    foreach (NativeFiles.Entry entry in NativeFiles.Enumerate(chain.FinalHandle))
                    {
                        // ++entries runs first on every pass, so the 257th entry trips the cap
                        // even if it would have been skipped; one issue is recorded and the
                        // remaining entries are left unexamined.
                        if (++entries > MaximumEntriesPerRoot || profiles >= MaximumProfilesPerRoot ||
                            result.Count >= MaximumDiscoveredCaches)
                        {
                            AddDiscoveryIssue(issues, root, "Limite de découverte des profils atteinte ; analyse des navigateurs partielle.");
                            break;
                        }
                        // Only "Default" and "Profile N" folders count as profiles; any other name
                        // is ignored without an issue.
                        if (!IsStandardChromiumProfile(entry.Name)) continue;
                        // Linked or redirected profiles are never followed; plain files are
                        // skipped silently, while reparse points also leave an issue.
                        if (!IsPlainDirectory(entry))
                        {
                            if ((entry.Attributes & ReparsePointAttribute) != 0)
                                AddDiscoveryIssue(issues, root + @"\" + entry.Name, "Profil lié ou redirigé conservé ; analyse partielle.");
                            continue;
                        }
                        ++profiles;
                        string profilePath = root + @"\" + entry.Name;
                        try
                        {
                            // A failure in one profile is reported and the loop moves on to the
                            // next; failures while opening the root or enumerating it fall to the
                            // outer catch and end the scan of this browser.
                            using (SafeFileHandle profile = NativeFiles.OpenChildDirectory(chain.FinalHandle, entry.Name, profilePath))
                                AddChromiumCaches(result, profile, profilePath, product + ":" + entry.Name, label + " · " + entry.Name, process, issues);
                        }
                        catch (Exception exception)
                        {
                            // Exception types outside ExpectedDiscoveryError propagate out of
                            // Discover; expected ones become an issue unless they carry a Win32
                            // not-found code.
                            if (!ExpectedDiscoveryError(exception)) throw;
                            AddDiscoveryError(issues, root, exception);
                        }
                    }
            }
            catch (Exception exception)
            {
                if (!ExpectedDiscoveryError(exception)) throw;
                AddDiscoveryError(issues, root, exception);
            }
        }

        /// <summary>
        /// Unlike the Chromium scan, any plain subdirectory of Profiles counts as a profile,
        /// whatever its name; only its cache2 folder becomes a target, labelled "Firefox · " plus
        /// the folder name.
        /// </summary>
        private static void DiscoverFirefox(List<CleanupTarget> result, string local, IList<CleanupIssue> issues)
        {
            string root = CombineRoot(local, @"Mozilla\Firefox\Profiles");
            if (root == null) return;
            if (result.Count >= MaximumDiscoveredCaches)
            {
                AddDiscoveryIssue(issues, root, "Limite de caches découverte atteinte ; analyse partielle.");
                return;
            }
            try
            {
                int entries = 0;
                int profiles = 0;
                using (var chain = new NativeFiles.DirectoryChain(root))
                    foreach (NativeFiles.Entry entry in NativeFiles.Enumerate(chain.FinalHandle))
                    {
                        if (++entries > MaximumEntriesPerRoot || profiles >= MaximumProfilesPerRoot ||
                            result.Count >= MaximumDiscoveredCaches)
                        {
                            AddDiscoveryIssue(issues, root, "Limite de découverte des profils atteinte ; analyse des navigateurs partielle.");
                            break;
                        }
                        if (!IsPlainDirectory(entry))
                        {
                            if ((entry.Attributes & ReparsePointAttribute) != 0)
                                AddDiscoveryIssue(issues, root + @"\" + entry.Name, "Profil lié ou redirigé conservé ; analyse partielle.");
                            continue;
                        }
                        string profilePath = root + @"\" + entry.Name;
                        // A name whose combined path CleanupPolicy does not accept as a strict
                        // child of root is skipped before it is counted, so it does not use up the
                        // 64-profile allowance.
                        if (!CleanupPolicy.IsStrictChildPath(root, profilePath)) continue;
                        ++profiles;
                        try
                        {
                            using (SafeFileHandle profile = NativeFiles.OpenChildDirectory(chain.FinalHandle, entry.Name, profilePath))
                                AddCache(result, profile, profilePath, "cache2", "firefox:" + entry.Name + ":cache2",
                                    "Firefox · " + entry.Name, "firefox", issues);
                        }
                        catch (Exception exception)
                        {
                            if (!ExpectedDiscoveryError(exception)) throw;
                            AddDiscoveryError(issues, root, exception);
                        }
                    }
            }
            catch (Exception exception)
            {
                if (!ExpectedDiscoveryError(exception)) throw;
                AddDiscoveryError(issues, root, exception);
            }
        }

        /// <summary>
        /// Each Opera root is probed at two levels, the root itself and its Default subfolder;
        /// there is no enumeration here, so the per-root entry and profile caps do not apply.
        /// </summary>
        private static void DiscoverOpera(List<CleanupTarget> result, string basePath, string location, IList<CleanupIssue> issues)
        {
            string[] roots = { "Opera Stable", "Opera GX Stable", "Opera Developer", "Opera Next" };
            foreach (string name in roots)
            {
                string root = CombineRoot(basePath, @"Opera Software\" + name);
                // A null root or the reached global cap ends the whole Opera pass for this base,
                // not just this name.
                if (root == null) return;
                if (result.Count >= MaximumDiscoveredCaches)
                {
                    AddDiscoveryIssue(issues, root, "Limite de caches découverte atteinte ; analyse partielle.");
                    return;
                }
                try
                {
                    using (var chain = new NativeFiles.DirectoryChain(root))
                    {
                        // For example "opera:roaming:Opera GX Stable", so ids from the local and
                        // roaming bases differ.
                        string product = "opera:" + location + ":" + name;
                        AddChromiumCaches(result, chain.FinalHandle, root, product, name, "opera", issues);
                        string defaultPath = root + @"\Default";
                        // A missing or unreadable Default folder is reported against the root, but
                        // caches already added from the root level stay in the list.
                        try
                        {
                            using (SafeFileHandle profile = NativeFiles.OpenChildDirectory(chain.FinalHandle, "Default", defaultPath))
                                AddChromiumCaches(result, profile, defaultPath, product + ":Default", name + " · Default", "opera", issues);
                        }
                        catch (Exception exception)
                        {
                            if (!ExpectedDiscoveryError(exception)) throw;
                            AddDiscoveryError(issues, root, exception);
                        }
                    }
                }
                catch (Exception exception)
                {
                    if (!ExpectedDiscoveryError(exception)) throw;
                    AddDiscoveryError(issues, root, exception);
                }
            }
        }

        /// <summary>
        /// Appends each folder name to id and label. For Chrome's "Profile 2", the id
        /// chrome:Profile 2 becomes chrome:Profile 2:Cache, which AddCache stores as
        /// browser:chrome:Profile 2:Cache with the label Chrome · Profile 2 · Cache.
        /// </summary>
        private static void AddChromiumCaches(List<CleanupTarget> result, SafeFileHandle profile, string profilePath,
            string id, string label, string process, IList<CleanupIssue> issues)
        {
            foreach (string cache in ChromiumCaches)
                AddCache(result, profile, profilePath, cache, id + ":" + cache, label + " · " + cache, process, issues);
        }

        /// <summary>
        /// Checks run in this order: global cap, strict-child test, a case-insensitive duplicate
        /// scan over at most 232 items, and only then a real open. The open handle is closed at
        /// once, so the target keeps only the path.
        /// </summary>
        private static void AddCache(List<CleanupTarget> result, SafeFileHandle profile, string profilePath, string cache,
            string id, string label, string process, IList<CleanupIssue> issues)
        {
            if (result.Count >= MaximumDiscoveredCaches)
            {
                AddDiscoveryIssue(issues, profilePath, "Limite de caches découverte atteinte ; analyse partielle.");
                return;
            }
            string path = profilePath + @"\" + cache;
            if (!CleanupPolicy.IsStrictChildPath(profilePath, path)) return;
            foreach (CleanupTarget existing in result)
                if (string.Equals(existing.Path, path, StringComparison.OrdinalIgnoreCase)) return;
            try
            {
                // The open serves as a presence check; if it fails with a Win32 not-found code,
                // the folder is skipped and no issue is recorded.
                using (NativeFiles.OpenChildDirectory(profile, cache, path))
                    result.Add(new CleanupTarget { Id = "browser:" + id, Label = label, Path = path,
                                                   Category = CleanupCategory.BrowserCache, BrowserProcessName = process });
            }
            catch (Exception exception)
            {
                if (!ExpectedDiscoveryError(exception)) throw;
                AddDiscoveryError(issues, profilePath, exception);
            }
        }

        /// <summary>
        /// Trailing backslashes are trimmed before joining, so "C:\Base\" and "C:\Base" both give
        /// "C:\Base\Google\Chrome\User Data"; the result is returned only if CleanupPolicy accepts
        /// it as canonical, and null otherwise.
        /// </summary>
        private static string CombineRoot(string basePath, string suffix)
        {
            if (string.IsNullOrEmpty(basePath)) return null;
            string root = basePath.TrimEnd('\\') + @"\" + suffix;
            return CleanupPolicy.IsCanonicalWindowsPath(root) ? root : null;
        }

        private static bool IsPlainDirectory(NativeFiles.Entry entry)
        {
            // Both bits are tested: a directory junction carries both 16 and 1024 and is rejected.
            return (entry.Attributes & DirectoryAttribute) != 0 &&
                   (entry.Attributes & ReparsePointAttribute) == 0;
        }

        /// <summary>
        /// Accepts "Default" exactly, or "Profile " followed by one or more ASCII digits: "Profile
        /// 12" passes, while "Profile ", "Profile 1a" and "profile 1" fail. A null name gives
        /// false, because the ordinal Equals is false and IsNullOrEmpty then catches it.
        /// </summary>
        internal static bool IsStandardChromiumProfile(string name)
        {
            if (string.Equals(name, "Default", StringComparison.Ordinal)) return true;
            // 8 is the length of the "Profile " prefix, so name.Length <= 8 rejects the prefix
            // with no digits after it.
            if (string.IsNullOrEmpty(name) || !name.StartsWith("Profile ", StringComparison.Ordinal) || name.Length <= 8)
                return false;
            for (int i = 8; i < name.Length; ++i)
                if (name[i] < '0' || name[i] > '9') return false;
            return true;
        }

        /// <summary>
        /// Reports whether any process with this name exists. It answers true for a null or empty
        /// name and whenever the process list cannot be read, so an unknown state counts as
        /// running.
        /// </summary>
        internal static bool IsRunning(string name)
        {
            if (string.IsNullOrEmpty(name)) return true;
            Process[] matches = null;
            try { matches = Process.GetProcessesByName(name); return matches.Length != 0; }
            catch (Win32Exception) { return true; }
            catch (InvalidOperationException) { return true; }
            catch (SecurityException) { return true; }
            finally
            {
                // Every Process returned by GetProcessesByName is disposed, on both the success
                // and the exception path.
                if (matches != null)
                    foreach (Process process in matches) process.Dispose();
            }
        }

        /// <summary>
        /// Only Win32Exception codes 2 and 3 are dropped; any other error, including a
        /// DirectoryNotFoundException or FileNotFoundException, gets a generic message that leaves
        /// out the exception text.
        /// </summary>
        private static void AddDiscoveryError(IList<CleanupIssue> issues, string path, Exception error)
        {
            Win32Exception win32 = error as Win32Exception;
            if (win32 != null && (win32.NativeErrorCode == ErrorFileNotFound ||
                win32.NativeErrorCode == ErrorPathNotFound))
                return;
            AddDiscoveryIssue(issues, path,
                "Profil ou cache non parcouru (accès refusé, lien ou état non vérifiable) ; analyse partielle.");
        }

        private static void AddDiscoveryIssue(IList<CleanupIssue> issues, string path, string reason)
        {
            // With a null list the issue is dropped; once 1000 issues are present, further ones
            // are discarded. The count includes issues added by any other code sharing the list.
            if (issues != null && issues.Count < 1000)
                issues.Add(new CleanupIssue { Path = path, Reason = reason });
        }

        /// <summary>
        /// Any other type, such as NullReferenceException, is rethrown by the callers and aborts
        /// the whole Discover call.
        /// </summary>
        private static bool ExpectedDiscoveryError(Exception exception)
        {
            return exception is Win32Exception || exception is IOException ||
                   exception is UnauthorizedAccessException || exception is SecurityException ||
                   exception is InvalidOperationException || exception is ArgumentException;
        }
    }

    /// <summary>
    /// Result of one Recycle Bin query; Bytes and Items stay 0 whenever HResult is negative.
    /// </summary>
    internal sealed class RecycleBinSnapshot
    {
        internal int HResult;
        internal long Bytes;
        internal long Items;
        internal string Error;
        /// <summary>
        /// HRESULT convention: zero or positive means success, negative means failure.
        /// </summary>
        internal bool Success { get { return HResult >= 0; } }
    }

    /// <summary>
    /// Outcome of one emptying attempt. Before is null only off Windows; After is null when the
    /// first query failed, and equals Before when the bin was already empty.
    /// </summary>
    internal sealed class RecycleBinEmptyResult
    {
        internal int HResult;
        internal RecycleBinSnapshot Before;
        internal RecycleBinSnapshot After;
        internal string Error;
        internal bool Success { get { return HResult >= 0; } }
    }

    internal static class SystemCleanup
    {
        /// <summary>
        /// Returned when not on Windows (NotSupported) and when the shell reports success with a
        /// negative count (Failed).
        /// </summary>
        private const int NotSupported = unchecked((int)0x80004001);
        private const int Failed = unchecked((int)0x80004005);

        /// <summary>
        /// Each public entry point builds a fresh ShellRecycleBinApi; the private Query and Empty
        /// take the api and the platform flag as parameters.
        /// </summary>
        internal static RecycleBinSnapshot QueryRecycleBin()
        {
            return Query(new ShellRecycleBinApi(), IsWindows);
        }

        internal static RecycleBinEmptyResult EmptyRecycleBin(IntPtr window)
        {
            return EmptyRecycleBin(window, CancellationToken.None);
        }

        internal static RecycleBinEmptyResult EmptyRecycleBin(IntPtr window, CancellationToken cancellation)
        {
            return Empty(new ShellRecycleBinApi(), IsWindows, window, cancellation);
        }

        internal static bool IsWindows
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }

        /// <summary>
        /// IsWindows is tested first, so CleanupEngine.IsAdministrator is never read on other
        /// platforms.
        /// </summary>
        internal static bool IsAdministrator
        {
            get { return IsWindows && CleanupEngine.IsAdministrator; }
        }

        private static RecycleBinSnapshot Query(IRecycleBinApi api, bool isWindows)
        {
            if (!isWindows) return new RecycleBinSnapshot { HResult = NotSupported, Error = "Corbeille disponible uniquement sous Windows." };
            try
            {
                long bytes;
                long items;
                int result = api.Query(out bytes, out items);
                // A success code with a negative count is downgraded to Failed, so callers never
                // see a negative size or item count.
                if (result >= 0 && (bytes < 0 || items < 0)) result = Failed;
                return new RecycleBinSnapshot { HResult = result, Bytes = result >= 0 ? bytes : 0,
                    Items = result >= 0 ? items : 0, Error = result < 0 ? HResultMessage("Lecture de la corbeille refusée", result) : null };
            }
            catch (Exception exception)
            {
                // Any exception from the api becomes a failed snapshot carrying
                // Marshal.GetHRForException's code, instead of propagating.
                return new RecycleBinSnapshot { HResult = Marshal.GetHRForException(exception), Error = "Corbeille inaccessible : " + exception.Message };
            }
        }

        /// <summary>
        /// Runs query, then stops if the query failed or the bin is empty, then empties, then
        /// queries again. Cancellation is checked only between these steps and throws
        /// OperationCanceledException rather than returning; once the shell call starts, it runs to
        /// completion.
        /// </summary>
        private static RecycleBinEmptyResult Empty(IRecycleBinApi api, bool isWindows, IntPtr window,
            CancellationToken cancellation)
        {
            if (!isWindows) return new RecycleBinEmptyResult { HResult = NotSupported, Error = "Corbeille disponible uniquement sous Windows." };
            cancellation.ThrowIfCancellationRequested();
            RecycleBinSnapshot before = Query(api, true);
            cancellation.ThrowIfCancellationRequested();
            if (!before.Success) return new RecycleBinEmptyResult { HResult = before.HResult, Before = before, Error = before.Error };
            // An empty bin returns success without calling the shell, with After being the same
            // object as Before.
            if (before.Items == 0 && before.Bytes == 0)
                return new RecycleBinEmptyResult { HResult = 0, Before = before, After = before };
            int result;
            string error = null;
            cancellation.ThrowIfCancellationRequested();
            try
            {
                result = api.Empty(window, 7);
                // A negative result may follow a partial emptying, so the message warns that some
                // items may already be gone.
                if (result < 0) error = HResultMessage("Vidage de la corbeille refusé ou interrompu; une partie a pu être vidée", result);
            }
            catch (Exception exception)
            {
                result = Marshal.GetHRForException(exception);
                error = "Vidage de la corbeille interrompu; une partie a pu être vidée : " + exception.Message;
            }
            // After is queried even when emptying failed, so callers can compare Before and After
            // to see what was removed; this query cannot throw, because Query catches every
            // exception.
            return new RecycleBinEmptyResult { HResult = result, Before = before, After = Query(api, true), Error = error };
        }

        private static string HResultMessage(string message, int result)
        {
            // Example: Failed, which is -2147467259 as an int, is cast to uint and printed as
            // "0x80004005" with eight uppercase hex digits.
            return message + " (HRESULT 0x" + unchecked((uint)result).ToString("X8") + ").";
        }

        /// <summary>
        /// Implements IRecycleBinApi through shell32, passing a null root path so the calls cover
        /// the Recycle Bins of all drives.
        /// </summary>
        private sealed class ShellRecycleBinApi : IRecycleBinApi
        {
            [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
            private static extern int SHQueryRecycleBinW(string rootPath, ref QueryInformation information);
            [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
            private static extern int SHQueryRecycleBinW(string rootPath, ref PackedQueryInformation information);
            [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
            private static extern int SHEmptyRecycleBinW(IntPtr window, string rootPath, uint flags);
            public int Query(out long bytes, out long items)
            {
                // The layout depends on process bitness: a 4-byte IntPtr selects the packed
                // 20-byte form, otherwise the naturally aligned form is used. Size comes from
                // Marshal.SizeOf, so the shell receives the byte count of the layout actually
                // passed.
                if (IntPtr.Size == 4)
                {
                    PackedQueryInformation packed = new PackedQueryInformation { Size = (uint)Marshal.SizeOf(typeof(PackedQueryInformation)) };
                    int packedResult = SHQueryRecycleBinW(null, ref packed);
                    bytes = packed.Bytes;
                    items = packed.Items;
                    return packedResult;
                }
                // Natural layout: a 4-byte Size, 4 bytes of padding, then two 8-byte longs, 24
                // bytes in total.
                QueryInformation information = new QueryInformation { Size = (uint)Marshal.SizeOf(typeof(QueryInformation)) };
                int result = SHQueryRecycleBinW(null, ref information);
                bytes = information.Bytes;
                items = information.Items;
                return result;
            }
            public int Empty(IntPtr window, uint flags) { return SHEmptyRecycleBinW(window, null, flags); }

            /// <summary>
            /// Field order and types must match the native structure the 64-bit shell fills in.
            /// </summary>
            private struct QueryInformation
            {
                /// <summary>
                /// Must hold the structure's byte size before the call; Query sets it.
                /// </summary>
                internal uint Size;
                internal long Bytes;
                internal long Items;
            }

            /// <summary>
            /// The 32-bit shell declares the same structure with 1-byte packing: 20 bytes, with
            /// Bytes right after Size.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Pack = 1)]
            private struct PackedQueryInformation
            {
                internal uint Size;
                internal long Bytes;
                internal long Items;
            }
        }
    }
}
