using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace IxreVia
{
    internal static class UpdateStartup
    {
        /// <summary>The hand-off protocol's rule, so every reader of a nonce agrees on it.</summary>
        internal static void ValidateNonce(string nonce) { UpdateHandoffProtocol.ValidateNonce(nonce); }

        /// <summary>
        /// Runs in the version started by the helper. Any mismatch throws, so the window closes and
        /// the helper, finding no started.json, rolls back.
        /// </summary>
        internal static string ConfirmHealthyStart(string applicationDirectory, string nonce)
        {
            // Only the new version gets a nonce; the previous one is relaunched without it after a
            // rollback, and there is then nothing to confirm.
            if (nonce == null) return "Mise à jour non appliquée : la version précédente du nettoyeur a été relancée.";
            ValidateNonce(nonce);
            string application = UpdateInstaller.CanonicalDirectory(applicationDirectory);
            string session = Path.Combine(UpdateInstaller.GetProtectedRoot(), nonce);
            UpdateInstaller.RequireProtectedDirectory(session);
            using (new UpdateDirectoryPins(session))
            {
                UpdateInstallJob job = UpdateInstaller.ReadJob(Path.Combine(session, "job.json"));
                UpdateInstaller.ValidateJob(job, nonce);
                string executable = Path.Combine(application, "NettoyagePC.exe");
                if (!String.Equals(job.ApplicationDirectory, application, StringComparison.OrdinalIgnoreCase) || !String.Equals(Path.GetFullPath(Assembly.GetExecutingAssembly().Location), executable, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Cette session de mise à jour concerne un autre dossier du nettoyeur.");
                string hash = UpdateInstaller.ApplicationHash(application);
                Version version = Assembly.GetExecutingAssembly().GetName().Version;
                if (hash != job.ExecutableSha256 || version.ToString(4) != job.TargetVersion)
                    throw new InvalidDataException("Le nettoyeur démarré ne correspond pas à la mise à jour vérifiée.");
                using (Process current = Process.GetCurrentProcess())
                {
                    // The helper compares every field with the process it started, start time
                    // included, so a reused process id cannot confirm for it.
                    UpdateStateFiles.WriteJsonNew(Path.Combine(session, "started.json"), new UpdateHealthyStart
                    {
                        Nonce = nonce,
                        ProcessId = current.Id,
                        Version = job.TargetVersion,
                        ExecutableSha256 = hash,
                        ProcessStartUtcTicks = current.StartTime.ToUniversalTime().Ticks
                    });
                }
                return "Mise à jour " + version.ToString(3) + " installée ; démarrage de la nouvelle version confirmé.";
            }
        }
    }

    [DataContract]
    internal sealed class UpdateHealthyStart
    {
        [DataMember(IsRequired = true)] internal string Nonce;
        [DataMember(IsRequired = true)] internal int ProcessId;
        [DataMember(IsRequired = true)] internal string Version;
        [DataMember(IsRequired = true)] internal string ExecutableSha256;
        [DataMember(IsRequired = true)] internal long ProcessStartUtcTicks;
    }

    /// <summary>
    /// The cleaner's side of one update: prepares the protected session, starts the helper from it
    /// and hands over with commit.txt. Until then any failure, cancellation or Dispose aborts it.
    /// </summary>
    internal sealed class UpdateInstallSession : IDisposable
    {
        private readonly string application;
        private readonly string session;
        private readonly string nonce;
        private Process helper;
        private bool committed;
        private bool cancelled;

        internal UpdateInstallSession(string applicationDirectory, string sessionDirectory)
        {
            application = applicationDirectory;
            session = sessionDirectory;
            nonce = Path.GetFileName(sessionDirectory);
        }

        internal string DirectoryPath { get { return session; } }

        internal string CleanerArchivePath { get { return Path.Combine(session, "cleaner.zip"); } }

        internal async Task PrepareAsync(UpdateRelease release, CancellationToken cancellation)
        {
            // Hashing and unpacking the archive blocks, so it runs off the window's thread.
            try { await Task.Run(delegate { Prepare(release, cancellation); }, cancellation).ConfigureAwait(false); }
            catch (Exception) { Cancel(); throw; }
        }

        internal async Task StartHelperAsync(CancellationToken cancellation)
        {
            try { await Task.Run(delegate { return StartHelper(cancellation); }, cancellation).ConfigureAwait(false); }
            catch (Exception) { Cancel(); throw; }
        }

        private void Prepare(UpdateRelease release, CancellationToken cancellation)
        {
            if (release == null) throw new ArgumentNullException("release");
            using (new UpdateDirectoryPins(session))
            {
                UpdateInstaller.WriteNew(Path.Combine(session, "cleaner-manifest.json"), release.GetSignedManifest(), false);
                string executableHash;
                using (FileStream archive = new FileStream(CleanerArchivePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The archive stays open without write sharing, so the executable hashed here
                    // comes from the archive that was just verified.
                    UpdateChannel.VerifyDownloadedArchive(archive, release);
                    archive.Position = 0;
                    using (ZipArchive zip = new ZipArchive(archive, ZipArchiveMode.Read, true))
                    {
                        ZipArchiveEntry entry = zip.GetEntry("SYNOZA-Maintenance-" + release.Version.ToString(4) + "/NettoyagePC.exe");
                        if (entry == null) throw new InvalidDataException("L’archive ne contient pas le nettoyeur.");
                        using (Stream input = entry.Open())
                        using (SHA256 sha = SHA256.Create()) executableHash = UpdateChannel.ToHex(sha.ComputeHash(input));
                    }
                }
                cancellation.ThrowIfCancellationRequested();
                UpdateInstallJob job;
                using (Process current = Process.GetCurrentProcess())
                    job = new UpdateInstallJob
                    {
                        Schema = 2,
                        ApplicationDirectory = application,
                        ProcessId = current.Id,
                        ProcessStartUtcTicks = current.StartTime.ToUniversalTime().Ticks,
                        Nonce = nonce,
                        TargetVersion = release.Version.ToString(4),
                        ArchiveSha256 = release.Sha256,
                        ExecutableSha256 = executableHash
                    };
                UpdateInstaller.WriteJob(Path.Combine(session, "job.json"), job);
                // The helper loads the package this same way; failing here keeps the cleaner open
                // instead of closing it for a helper that would refuse.
                UpdateInstaller.LoadPayload(session, job);
                cancellation.ThrowIfCancellationRequested();
                byte[] helperBytes;
                using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(UpdateInstaller.HelperResource))
                {
                    if (resource == null) throw new InvalidDataException("Le programme de mise à jour intégré est absent.");
                    using (MemoryStream memory = new MemoryStream()) { resource.CopyTo(memory); helperBytes = memory.ToArray(); }
                }
                UpdateInstaller.WriteNew(Path.Combine(session, "SYNOZA.Updater.exe"), helperBytes, false);
                // "prepared" is the one state RunHelper accepts, so it is set last, once the session
                // is complete, and only over the attempt this session began.
                UpdateAttemptLedger ledger = UpdateAttemptLedger.Open(application, job);
                if (ledger.Status != "attempting") throw new InvalidDataException("Cette tentative n’est plus autorisée.");
                ledger.Set("prepared", "Session préparée ; programme de mise à jour prêt à démarrer.", null);
            }
        }

        private async Task StartHelper(CancellationToken cancellation)
        {
            using (new UpdateDirectoryPins(session))
            {
                helper = Process.Start(new ProcessStartInfo(Path.Combine(session, "SYNOZA.Updater.exe"), Program.HelperArgument + " " + nonce) { WorkingDirectory = session, UseShellExecute = false, CreateNoWindow = true });
                if (helper == null) throw new IOException("Le programme de mise à jour n’a pas démarré.");
            }
            // The helper verifies the package before it publishes ready.txt, which takes a while
            // for a large archive; a helper that stops before that can no longer install anything.
            Stopwatch waited = Stopwatch.StartNew();
            while (true)
            {
                if (helper.HasExited) throw new IOException("Le programme de mise à jour s’est arrêté avant d’être prêt.");
                if (UpdateHandoffProtocol.TryReadReady(Path.Combine(session, "ready.txt"), nonce, UpdateInstaller.ReadSmall)) break;
                if (waited.ElapsedMilliseconds >= 60000) throw new TimeoutException("Le programme de mise à jour ne s’est pas déclaré prêt.");
                await Task.Delay(250, cancellation).ConfigureAwait(false);
            }
            cancellation.ThrowIfCancellationRequested();
            UpdateInstaller.WriteNew(Path.Combine(session, "commit.txt"), UpdateInstaller.Utf8.GetBytes(nonce), false);
            // From here the session belongs to the helper, which installs once this cleaner exits.
            committed = true;
        }

        private void Cancel()
        {
            if (committed || cancelled) return;
            cancelled = true;
            // Cancelling must not hide the failure that caused it. A helper that misses abort.txt
            // still finds no commit.txt and replaces nothing.
            try
            {
                UpdateHandoffProtocol.CancelPrepared(helper != null,
                    delegate { UpdateInstaller.WriteNew(Path.Combine(session, "abort.txt"), UpdateInstaller.Utf8.GetBytes(nonce), false); },
                    delegate { Directory.Delete(session, true); });
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        public void Dispose()
        {
            Cancel();
            if (helper != null) { helper.Dispose(); helper = null; }
        }
    }
}
