/*
 * Checks the cleanup policy and workflow rules without touching any disk. It covers which Windows
 * paths count as canonical and how parent and child paths compare by whole segments. It also
 * covers which files each cleanup category accepts, that both file times must fall before a
 * cutoff, how two candidate snapshots are compared, which workflow state changes are allowed, and
 * when temporary retention gets shorter. Every eligibility case shares one fixed UTC cutoff and a
 * time one day earlier, so no result depends on the clock of the test run.
 */
using System;
using Xunit;

namespace IxreVia.Tests
{
    public class CleanupPolicyTests
    {
        /// <summary>
        /// Fixed and marked as UTC, so eligibility never depends on the current time or the
        /// machine's time zone.
        /// </summary>
        static readonly DateTime Cutoff = new DateTime(2026, 1, 10, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// One day before the cutoff. Cases pass it as both file times when age should pass and
        /// only the case's other rule should decide.
        /// </summary>
        static readonly DateTime Old = Cutoff.AddDays(-1);

        /// <summary>
        /// Only the first two rows are accepted: a drive root, and a plain absolute drive path
        /// whose drive letter may be lower case. Each other row breaks one rule: trailing
        /// separator, UNC share, device prefix, forward slash, wildcard, stream colon, empty
        /// segment, parent segment, trailing dot, trailing space, relative path.
        /// </summary>
        [Theory]
        [InlineData(@"C:\", true)]
        [InlineData(@"c:\Users\Ana\AppData", true)]
        [InlineData(@"C:\Temp\", false)]
        [InlineData(@"\\server\share\x", false)]
        [InlineData(@"\\?\C:\Temp", false)]
        [InlineData(@"C:/Temp", false)]
        [InlineData(@"C:\Temp\a*b", false)]
        [InlineData(@"C:\Temp\x.txt:stream", false)]
        [InlineData(@"C:\Temp\\x", false)]
        [InlineData(@"C:\Temp\..\Windows", false)]
        [InlineData(@"C:\Temp\x.", false)]
        [InlineData(@"C:\Temp\x ", false)]
        [InlineData(@"Temp\x", false)]
        public void CanonicalPaths(string path, bool expected)
        {
            Assert.Equal(expected, CleanupPolicy.IsCanonicalWindowsPath(path));
        }

        [Fact]
        public void ChildPathsCompareWholeSegments()
        {
            // Comparison ignores case, and the child needs at least one segment beyond the parent.
            Assert.True(CleanupPolicy.IsStrictChildPath(@"C:\Temp", @"c:\temp\a\b.tmp"));
            // A shared text prefix is not enough: Temp2 is a sibling, not a child.
            Assert.False(CleanupPolicy.IsStrictChildPath(@"C:\Temp", @"C:\Temp2\b.tmp"));
            // The same folder in another case is not a strict child.
            Assert.False(CleanupPolicy.IsStrictChildPath(@"C:\Temp", @"C:\TEMP"));
            // IsAtOrBelow also accepts the folder itself, which IsStrictChildPath refused just
            // above.
            Assert.True(CleanupPolicy.IsAtOrBelow(@"C:\Temp", @"C:\TEMP"));
            // A drive root, with its trailing separator, still works as a parent.
            Assert.True(CleanupPolicy.IsAtOrBelow(@"C:\", @"C:\Temp"));
            // An odd entry name glued on by WalkDirectory must not pass.
            Assert.False(CleanupPolicy.IsStrictChildPath(@"C:\Temp", @"C:\Temp\..\Windows\x"));
        }

        /// <summary>
        /// Each row puts a file under the target folder C:\R with old enough times, so only the
        /// category's name rule decides. In these rows, recent items take .LNK regardless of case
        /// but not a .lnk in a subfolder. crash-kernel refuses app.dmp but takes memory.dmp. The
        /// update session takes the zip but not the job file. Only the temporary row accepts a
        /// nested file.
        /// </summary>
        [Theory]
        [InlineData(CleanupCategory.RecentItems, "recent", @"C:\R\doc.LNK", true)]
        [InlineData(CleanupCategory.RecentItems, "recent", @"C:\R\doc.docx", false)]
        [InlineData(CleanupCategory.RecentItems, "recent", @"C:\R\AutomaticDestinations\x.lnk", false)]
        [InlineData(CleanupCategory.ThumbnailCache, "thumbnail", @"C:\R\thumbcache_96.db", true)]
        [InlineData(CleanupCategory.ThumbnailCache, "thumbnail", @"C:\R\iconcache_96.db", false)]
        [InlineData(CleanupCategory.CrashDump, "crash-user", @"C:\R\app.dmp", true)]
        [InlineData(CleanupCategory.CrashDump, "crash-kernel", @"C:\R\app.dmp", false)]
        [InlineData(CleanupCategory.CrashDump, "crash-kernel", @"C:\R\memory.dmp", true)]
        [InlineData(CleanupCategory.UpdateSessionFiles, "app-update:x", @"C:\R\cleaner.zip", true)]
        [InlineData(CleanupCategory.UpdateSessionFiles, "app-update:x", @"C:\R\job.json", false)]
        [InlineData(CleanupCategory.Temporary, "user", @"C:\R\sub\any.bin", true)]
        public void CategoryNamesAndFlatRule(CleanupCategory category, string id, string path, bool expected)
        {
            // The Id picks the rule within a category, as the crash-user and crash-kernel rows
            // show.
            CleanupTarget target = new CleanupTarget { Id = id, Path = @"C:\R", Category = category };
            Assert.Equal(expected, CleanupPolicy.IsEligible(target, path, Old, Old, Cutoff));
        }

        [Fact]
        public void BothTimesMustPrecedeTheCutoff()
        {
            CleanupTarget target = new CleanupTarget { Id = "user", Path = @"C:\T", Category = CleanupCategory.Temporary };
            // A time equal to the cutoff fails: it must be strictly earlier.
            Assert.False(CleanupPolicy.IsEligible(target, @"C:\T\a", Old, Cutoff, Cutoff));
            // The first time one second past the cutoff fails even though the second time is old,
            // so neither time decides alone.
            Assert.False(CleanupPolicy.IsEligible(target, @"C:\T\a", Cutoff.AddSeconds(1), Old, Cutoff));
            // The target folder itself is not eligible, however old it is.
            Assert.False(CleanupPolicy.IsEligible(target, @"C:\T", Old, Old, Cutoff));
        }

        [Fact]
        public void SnapshotDiffersOnOneChangedField()
        {
            // A factory, so each call builds a separate candidate and changing one cannot alter
            // the baseline.
            Func<CleanupCandidate> make = () => new CleanupCandidate { TargetId = "user", Path = @"C:\T\a", Size = 5, CreationUtc = Old, LastWriteUtc = Old, VolumeSerial = 7, FileIndex = 9 };
            CleanupCandidate changed = make();
            // The path differs only in case and still matches, so path comparison ignores case.
            Assert.True(CleanupPolicy.IsSameSnapshot(make(), new CleanupCandidate { TargetId = "user", Path = @"c:\t\A", Size = 5, CreationUtc = Old, LastWriteUtc = Old, VolumeSerial = 7, FileIndex = 9 }));
            changed.FileIndex = 10;
            // Only FileIndex changed, and that alone is enough to mark a different snapshot.
            Assert.False(CleanupPolicy.IsSameSnapshot(make(), changed));
        }

        [Fact]
        public void WorkflowTransitions()
        {
            CleaningWorkflow workflow = new CleaningWorkflow();
            // Cleaning before any analysis is refused.
            Assert.Throws<InvalidOperationException>(() => workflow.StartCleaning());
            workflow.StartAnalysis();
            // FinishAnalysis(false, true) leads to Incomplete, (true, false) to Empty, and (true,
            // true) allows cleaning.
            workflow.FinishAnalysis(false, true);
            Assert.Equal(CleaningState.Incomplete, workflow.State);
            workflow.FinishAnalysis(true, false);
            Assert.Equal(CleaningState.Empty, workflow.State);
            workflow.FinishAnalysis(true, true);
            Assert.True(workflow.CanClean);
            workflow.StartCleaning();
            Assert.Equal(CleaningState.Cleaning, workflow.State);
            // After cleaning the workflow is Ready again, and Fail then moves it to Faulted.
            workflow.FinishCleaning();
            Assert.Equal(CleaningState.Ready, workflow.State);
            workflow.Fail();
            Assert.Equal(CleaningState.Faulted, workflow.State);
        }

        [Fact]
        public void RetentionIsShortOnlyForDeepRecentTemporaries()
        {
            // With recent temporaries on, standard mode keeps 168 hours (seven days) and deep mode
            // drops to 24.
            CleanupOptions options = CleanupOptions.Standard();
            options.RecentTemporaryFiles = true;
            Assert.Equal(168, options.TemporaryRetentionHours);
            options.DeepCleaning = true;
            Assert.Equal(24, options.TemporaryRetentionHours);
        }
    }
}
