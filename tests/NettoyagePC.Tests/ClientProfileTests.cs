/*
 * Runs off Windows and checks that the cleanup engine and the native file layer refuse work before
 * reaching any Windows call. The engine throws PlatformNotSupportedException with a French
 * message. Malformed child names and paths raise InvalidOperationException before any handle is
 * opened.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Xunit;

namespace IxreVia.Tests
{
    public class ClientProfileTests
    {
        /// <summary>
        /// Compared exactly with the exception message, so a change in wording must be made in both
        /// places.
        /// </summary>
        const string WindowsOnly = "Le nettoyage est disponible uniquement sous Windows.";

        [Fact]
        public void EngineAnalysisRefusesThisPlatform()
        {
            CleanupEngine engine = new CleanupEngine(CleanupOptions.Standard(), ClientProfile.Detect());
            List<CleanupTarget> targets = new List<CleanupTarget>
            {
                new CleanupTarget { Id = "user", Path = @"C:\Users\Ana\AppData\Local\Temp", Category = CleanupCategory.Temporary }
            };

            // Listing targets and scanning them both raise the same platform error with the same
            // message.
            Assert.Equal(WindowsOnly, Assert.Throws<PlatformNotSupportedException>(() => engine.GetAvailableTargets(true)).Message);
            Assert.Equal(WindowsOnly, Assert.Throws<PlatformNotSupportedException>(() => engine.Scan(targets, CancellationToken.None, null)).Message);
        }

        // Each name fails a different part of the child-name rule; reaching ntdll would throw
        // DllNotFoundException here instead.
        [Theory]
        [InlineData("")]
        [InlineData("..")]
        [InlineData(@"Cache\..\..")]
        [InlineData("Cache:flux")]
        public void OddChildNamesAreRefusedBeforeAnyOpen(string name)
        {
            // A zero, non-owning handle: disposing it releases nothing, and it is never meant to
            // be reached.
            using (SafeFileHandle parent = new SafeFileHandle(IntPtr.Zero, false))
            {
                Assert.Throws<InvalidOperationException>(() => NativeFiles.OpenRegularFile(parent, name, true));
                Assert.Throws<InvalidOperationException>(() => NativeFiles.OpenChildDirectory(parent, name, @"C:\Temp\" + name));
            }
        }

        [Fact]
        public void DirectoryChainRefusesNonCanonicalPathBeforeAnyOpen()
        {
            // The constructor validates the whole path before opening anything; the parent segment
            // makes it non-canonical.
            Assert.Throws<InvalidOperationException>(() => new NativeFiles.DirectoryChain(@"C:\Temp\..\Windows"));
        }
    }
}
