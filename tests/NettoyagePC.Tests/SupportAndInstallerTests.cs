/*
 * Checks the support download, the desktop shortcut and the installer package on a machine with no
 * update server and no Windows shell. A failed or cancelled download must report one progress
 * message and leave no partial or final file behind. It must surface cancellation only when the
 * caller cancelled. The installer test loads the built installer assembly and compares its
 * embedded resource names. It then reads the package through the installer's own non-public
 * members and compares each file byte for byte with the cleaner's build output.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace IxreVia.Tests
{
    public class SupportAndInstallerTests
    {
        /// <summary>
        /// The lock lets reports arrive from a thread other than the test's without corrupting the
        /// list.
        /// </summary>
        sealed class Recorder : IProgress<string>
        {
            internal readonly List<string> Messages = new List<string>();
            public void Report(string value) { lock (Messages) Messages.Add(value); }
        }

        // No update server resolves here, so the download fails at the request; a cancelled
        // caller must see a cancellation, not the network error.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task FailedSupportDownloadLeavesNothingBehind(bool cancelled)
        {
            // The leftover checks below look in the test's base folder.
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            Recorder progress = new Recorder();
            using (CancellationTokenSource cancellation = new CancellationTokenSource())
            {
                // Cancelling before the call means the token is already set when the download
                // begins.
                if (cancelled) cancellation.Cancel();
                Exception error = await Record.ExceptionAsync(() => SupportDownload.InstallAsync(cancellation.Token, progress));
                Assert.NotNull(error);
                if (cancelled) Assert.IsAssignableFrom<OperationCanceledException>(error);
                else Assert.False(error is OperationCanceledException, error.ToString());
            }
            // In both cases only the opening message appears; nothing past the failed request is
            // reported.
            Assert.Equal(new[] { "Téléchargement de l’assistance…" }, progress.Messages);
            // No partial .part file and no program file may remain after the failure.
            Assert.Empty(Directory.GetFiles(folder, "*.part"));
            Assert.False(File.Exists(Path.Combine(folder, SupportDownload.ProgramName)));
        }

        // The support download and the installer end with the shortcut; reaching the shell link
        // class here would abort the whole runtime.
        [Fact]
        public void ShortcutRefusesThisPlatformBeforeTheShellLink()
        {
            // The refusal must come from the platform check, with this exact message.
            PlatformNotSupportedException error = Assert.Throws<PlatformNotSupportedException>(() => DesktopShortcut.Create("Assistance SYNOZA", SupportDownload.ProgramName, AppDomain.CurrentDomain.BaseDirectory));
            Assert.Equal("Raccourci du Bureau disponible uniquement sous Windows.", error.Message);
        }

        [Fact]
        public void InstallerPackageIsTheCleanersBuildOutput()
        {
            // The test runs from tests/NettoyagePC.Tests/bin/<Configuration>/<framework>/.
            string here = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            // The two innermost folders of the output path give the framework and the
            // configuration, which pick the matching cleaner build.
            string framework = Path.GetFileName(here);
            string configuration = Path.GetFileName(Path.GetDirectoryName(here));
            // Five levels up from bin/<Configuration>/<framework> reaches the folder holding both
            // tests and IxreVia.
            string cleaner = Path.GetFullPath(Path.Combine(here, "..", "..", "..", "..", "..", "IxreVia", "bin", configuration, framework));

            Assembly installer = Assembly.LoadFile(Path.Combine(here, "SYNOZA.Installer.exe"));
            string[] resources = installer.GetManifestResourceNames();
            // Sorted ordinally, so the check does not depend on the order in which resources were
            // embedded.
            Array.Sort(resources, StringComparer.Ordinal);
            Assert.Equal(new[] { "LISEZ-MOI.txt", "NettoyagePC.exe", "NettoyagePC.exe.config", "SYNOZA.Icon.Preview" }, resources);

            // Read through the installer's own code, as Install does.
            MethodInfo read = installer.GetType("MimeZo.Installer", true).GetMethod("ReadPackage", BindingFlags.Static | BindingFlags.NonPublic);
            // Each package item exposes a non-public Name property and GetBytes method, read here
            // by reflection.
            IList package = (IList)read.Invoke(null, null);
            List<string> names = new List<string>();
            List<byte[]> contents = new List<byte[]>();
            foreach (object item in package)
            {
                names.Add((string)item.GetType().GetProperty("Name", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(item, null));
                contents.Add((byte[])item.GetType().GetMethod("GetBytes", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(item, null));
            }
            // The package holds three files in this order; the icon preview resource is not one of
            // them.
            Assert.Equal(new[] { "NettoyagePC.exe", "NettoyagePC.exe.config", "LISEZ-MOI.txt" }, names);
            // Each packaged file must equal the cleaner's built file byte for byte.
            for (int index = 0; index < names.Count; index++) Assert.Equal(File.ReadAllBytes(Path.Combine(cleaner, names[index])), contents[index]);
        }
    }
}
