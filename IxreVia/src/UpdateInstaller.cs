/*
 * Installs a verified update into the application folder and restarts it, from an elevated helper
 * running inside a protected session folder. CreateSession and GetProtectedRoot build that folder
 * with administrator-only ACLs. RunHelper reads and validates the job, then checks the previous
 * process's identity and loads the verified archive. It handshakes with that process through
 * ready.txt, commit.txt and abort.txt, then waits for it to exit. It then swaps files through
 * UpdateTransaction.Apply and waits for the new process to confirm its start. On failure it rolls
 * the committed files back, restarts the previous executable only if its hash still matches, and
 * records the outcome in the ledger and the result files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Globalization;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Reflection;
using System.Text;
using System.Threading;

namespace IxreVia
{
    /// <summary>
    /// Installs a prepared set of files as one unit: it validates everything first, stages all
    /// files, backs up and installs them, and undoes installed and backed-up files in reverse order
    /// if any step throws.
    /// </summary>
    internal static class UpdateTransaction
    {
        /// <summary>
        /// Ordinal comparison here means names must match case exactly; the duplicate check below
        /// is case-insensitive.
        /// </summary>
        private static readonly HashSet<string> Allowed = new HashSet<string>(StringComparer.Ordinal) { "NettoyagePC.exe", "NettoyagePC.exe.config", "LISEZ-MOI.txt" };
        internal static void Apply(IList<UpdatePayload> payload, IUpdateTransactionStore store)
        {
            // A plan must hold one to three items, matching the three allowed names.
            if (payload==null || payload.Count<1 || payload.Count>3) throw new InvalidDataException("Plan de mise à jour invalide.");
            if (store==null) throw new ArgumentNullException("store");
            // Duplicate names such as the same file twice in the archive are rejected by
            // names.Add, so a file cannot be installed twice.
            HashSet<string> names=new HashSet<string>(StringComparer.OrdinalIgnoreCase); List<KeyValuePair<string,byte[]>> prepared=new List<KeyValuePair<string,byte[]>>(); long total=0;
            foreach (UpdatePayload item in payload)
            {
                if (item==null || !Allowed.Contains(item.Name) || !names.Add(item.Name)) throw new InvalidDataException("Cible de mise à jour refusée.");
                // Caps each file at 128 MiB and the set at 192 MiB. The total is tested as total >
                // limit - length so the sum never overflows; e.g. with 100 MiB already counted, a
                // 100 MiB file fails because 192 - 100 = 92 MiB < 100 MiB.
                byte[] bytes=item.GetBytes(); if (bytes==null || bytes.Length==0 || bytes.Length>134217728L || (total>201326592L-bytes.Length)) throw new InvalidDataException("Taille de mise à jour refusée.");
                total+=bytes.Length; prepared.Add(new KeyValuePair<string,byte[]>(item.Name,bytes));
            }
            // Every file is staged before any backup or install begins, so a failure while staging
            // leaves the existing files untouched.
            foreach (KeyValuePair<string,byte[]> item in prepared) store.Stage(item.Key,item.Value);
            List<string> backedUp=new List<string>(); List<string> installed=new List<string>();
            try
            {
                // Only names for which Backup returns true are later restored, so files without a
                // backup are not restored.
                foreach (KeyValuePair<string,byte[]> item in prepared) if (store.Backup(item.Key)) backedUp.Add(item.Key);
                foreach (KeyValuePair<string,byte[]> item in prepared) { store.Install(item.Key); installed.Add(item.Key); }
            }
            catch (Exception failure)
            {
                List<string> failures=new List<string>();
                // Undo runs in reverse order. Each undo step catches its own error so the
                // remaining steps still run, and the messages are collected.
                for (int i=installed.Count-1;i>=0;i--) try { store.RemoveInstalled(installed[i]); } catch (Exception ex) { failures.Add(ex.Message); }
                for (int i=backedUp.Count-1;i>=0;i--) try { store.Restore(backedUp[i]); } catch (Exception ex) { failures.Add(ex.Message); }
                // The inner exception keeps the original failure. The last argument is true only
                // when every undo step succeeded, and the message then tells the operator whether
                // the backup folder must be kept.
                throw new UpdateTransactionException(failures.Count==0?"Mise à jour interrompue ; fichiers précédents rétablis.":"Rétablissement incomplet. Conserver le dossier de sauvegarde. "+string.Join(" | ",failures),failure,failures.Count==0);
            }
        }
    }


    /// <summary>
    /// JSON contract for job.json, written by WriteJob and read by ReadJob. Every member is
    /// required, so a missing field fails deserialization. ValidateJob then checks the values.
    /// </summary>
    [DataContract]
    internal sealed class UpdateInstallJob
    {
        [DataMember(IsRequired = true)] internal int Schema;
        [DataMember(IsRequired = true)] internal string ApplicationDirectory;
        /// <summary>
        /// Together with ProcessStartUtcTicks this identifies the running instance the helper must
        /// wait for, so a reused process id is detected by its different start time.
        /// </summary>
        [DataMember(IsRequired = true)] internal int ProcessId;
        [DataMember(IsRequired = true)] internal long ProcessStartUtcTicks;
        [DataMember(IsRequired = true)] internal string Nonce;
        [DataMember(IsRequired = true)] internal string TargetVersion;
        [DataMember(IsRequired = true)] internal string ArchiveSha256;
        [DataMember(IsRequired = true)] internal string ExecutableSha256;
    }

    /// <summary>
    /// File-based handshake between the running application and the helper: the helper publishes
    /// ready.txt holding the nonce, and the application signals commit or abort.
    /// </summary>
    internal static class UpdateHandoffProtocol
    {
        internal static void ValidateNonce(string nonce)
        {
            Guid parsed;
            // Accepts only 32 lowercase hex digits: the round trip through ToString("N") rejects
            // uppercase input that TryParseExact would accept, e.g. "ABCD…" parses but formats
            // back as "abcd…".
            if (nonce == null || nonce.Length != 32 || !Guid.TryParseExact(nonce, "N", out parsed) || parsed.ToString("N") != nonce)
                throw new InvalidDataException("Identifiant de transmission refusé.");
        }

        internal static void PublishReady(string directory, string nonce, Action<string, byte[]> writeNew, Action<string, string> move)
        {
            ValidateNonce(nonce);
            // Writes to a unique temporary name first and then moves it, so a reader finds
            // ready.txt either absent or complete, never half written.
            string temporary = Path.Combine(directory, ".ready-" + Guid.NewGuid().ToString("N") + ".tmp");
            writeNew(temporary, Encoding.ASCII.GetBytes(nonce));
            move(temporary, Path.Combine(directory, "ready.txt"));
        }

        internal static bool TryReadReady(string path, string nonce, Func<string, byte[]> read)
        {
            ValidateNonce(nonce);
            byte[] bytes;
            try { bytes = read(path); }
            catch (FileNotFoundException) { return false; }
            catch (IOException failure) when (failure.HResult == unchecked((int)0x80070020) || failure.HResult == unchecked((int)0x80070021)) { return false; }
            byte[] expected = Encoding.ASCII.GetBytes(nonce);
            // A present marker with the wrong length or content throws rather than returning
            // false, since it belongs to another session.
            if (bytes == null || bytes.Length != expected.Length)
                throw new InvalidDataException("Marqueur de transmission invalide.");
            for (int i = 0; i < expected.Length; i++)
                if (bytes[i] != expected[i]) throw new InvalidDataException("Marqueur de transmission inattendu.");
            return true;
        }

        internal static void CancelPrepared(bool helperStarted, Action writeAbort, Action deleteSession)
        {
            // The abort marker is always written. The session folder is deleted only when no
            // helper was started, since a started helper still reads from it.
            writeAbort();
            if (!helperStarted) deleteSession();
        }
    }

    internal static class UpdateInstaller
    {
        /// <summary>
        /// Name of the embedded helper resource.
        /// </summary>
        internal const string HelperResource = "SYNOZA.Updater";
        /// <summary>
        /// Strict UTF-8 without a byte-order mark; invalid bytes throw on decode, so a corrupted
        /// commit.txt fails instead of being read with replacement characters.
        /// </summary>
        internal static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        internal static UpdateInstallSession CreateSession()
        {
            // Requires Windows and administrator rights, and the application folder must be
            // canonical and on NTFS. It then creates a randomly named session folder under the
            // protected root and checks its ACL before returning.
            RequireWindowsAdmin();
            string app=CanonicalDirectory(AppDomain.CurrentDomain.BaseDirectory); RequireNtfs(app);
            string root=GetProtectedRoot(); string session=Path.Combine(root,Guid.NewGuid().ToString("N"));
            using (new UpdateDirectoryPins(root)) { Directory.CreateDirectory(session,DirectorySecurity()); RequireProtectedDirectory(session); }
            return new UpdateInstallSession(app,session);
        }

        internal static string GetProtectedRoot()
        {
            // The protected root lives under the machine-wide application data folder, which must
            // itself be canonical and on NTFS.
            string machine=CanonicalDirectory(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)); RequireNtfs(machine);
            string root=Path.Combine(machine,"SYNOZA-Maintenance-Updates");
            // The ACL passed to CreateDirectory applies when the folder is created;
            // RequireProtectedDirectory then checks it, so an already existing root must also pass
            // the check.
            using (new UpdateDirectoryPins(machine)) { Directory.CreateDirectory(root,DirectorySecurity()); RequireProtectedDirectory(root); }
            return root;
        }

        internal static void RequireWindowsAdmin()
        {
            if (Environment.OSVersion.Platform!=PlatformID.Win32NT) throw new PlatformNotSupportedException("La mise à jour automatique nécessite Windows.");
            using (WindowsIdentity identity=WindowsIdentity.GetCurrent())
                if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) throw new UnauthorizedAccessException("Droits administrateur requis.");
        }

        /// <summary>
        /// Normalizes to a full local drive path without a trailing backslash, except a drive root,
        /// e.g. "C:" becomes "C:\" and "C:\Apps\" becomes "C:\Apps".
        /// </summary>
        internal static string CanonicalDirectory(string path)
        {
            string result=Path.GetFullPath(path).TrimEnd('\\');
            if (result.Length==2 && result[1]==':') result+="\\";
            // Rejects paths over 220 characters, UNC paths, forward slashes, quotes, NUL, and any
            // colon after the drive letter, which would name an alternate data stream.
            if (result.Length<3 || result.Length>220 || result[1]!=':' || result[2]!='\\' || result.StartsWith("\\\\",StringComparison.Ordinal) || result.IndexOfAny(new char[]{'/','\"','\0'})>=0 || result.IndexOf(':',2)>=0)
                throw new InvalidDataException("Chemin local de mise à jour refusé.");
            // Windows strips trailing dots and spaces from path segments, so such segments, "."
            // and ".." are rejected because they would resolve to another path.
            foreach (string part in result.Substring(3).Split('\\')) if (part.Length>0 && (part=="." || part==".." || part.EndsWith(".",StringComparison.Ordinal) || part.EndsWith(" ",StringComparison.Ordinal))) throw new InvalidDataException("Chemin de mise à jour non canonique.");
            return result;
        }

        internal static void RequireNtfs(string path)
        {
            if (!String.Equals(new DriveInfo(Path.GetPathRoot(path)).DriveFormat,"NTFS",StringComparison.OrdinalIgnoreCase))
                throw new IOException("La mise à jour automatique nécessite un dossier portable sur un volume NTFS.");
        }

        /// <summary>
        /// Owner Administrators, inheritance from the parent cut off without copying inherited
        /// rules, and full control only for Administrators and SYSTEM, inherited by subfolders and
        /// files.
        /// </summary>
        internal static DirectorySecurity DirectorySecurity()
        {
            DirectorySecurity security=new DirectorySecurity();
            SecurityIdentifier admins=new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null);
            security.SetOwner(admins); security.SetAccessRuleProtection(true,false);
            foreach (WellKnownSidType sid in new WellKnownSidType[] {WellKnownSidType.BuiltinAdministratorsSid,WellKnownSidType.LocalSystemSid})
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid,null),FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
            return security;
        }

        /// <summary>
        /// Same owner and protected rules for a single file; when readable is true, Users also get
        /// read-and-execute.
        /// </summary>
        internal static FileSecurity FileSecurity(bool readable)
        {
            FileSecurity security=new FileSecurity();
            security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null));
            security.SetAccessRuleProtection(true,false);
            foreach (WellKnownSidType sid in new WellKnownSidType[] {WellKnownSidType.BuiltinAdministratorsSid,WellKnownSidType.LocalSystemSid})
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid,null),FileSystemRights.FullControl,AccessControlType.Allow));
            if (readable) security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid,null),FileSystemRights.ReadAndExecute,AccessControlType.Allow));
            return security;
        }

        /// <summary>
        /// Verifies an existing folder rather than trusting how it was created: rules must be
        /// protected from inheritance, and the owner must be Administrators or SYSTEM.
        /// </summary>
        internal static void RequireProtectedDirectory(string path)
        {
            using (new UpdateDirectoryPins(path))
            {
                DirectorySecurity acl=Directory.GetAccessControl(path,AccessControlSections.Access|AccessControlSections.Owner);
                SecurityIdentifier admins=new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null);
                SecurityIdentifier system=new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null);
                SecurityIdentifier owner=(SecurityIdentifier)acl.GetOwner(typeof(SecurityIdentifier));
                if (!acl.AreAccessRulesProtected || (!owner.Equals(admins) && !owner.Equals(system))) throw new UnauthorizedAccessException("Dossier de mise à jour non protégé.");
                bool adminsHaveFullControl=false; bool systemHasFullControl=false;
                // Inherited rules are included in this check. Any Allow rule for another identity
                // fails, while Deny rules are parsed.
                foreach (FileSystemAccessRule rule in acl.GetAccessRules(true,true,typeof(SecurityIdentifier)))
                    if (rule.AccessControlType==AccessControlType.Allow) {
                        // Any Allow rule for another identity, such as Users or Everyone, rejects
                        // the folder.
                        SecurityIdentifier identity=(SecurityIdentifier)rule.IdentityReference;
                        if (!identity.Equals(admins) && !identity.Equals(system)) throw new UnauthorizedAccessException("Droits du dossier de mise à jour trop larges.");
                        if ((rule.FileSystemRights&FileSystemRights.FullControl)==FileSystemRights.FullControl) { if (identity.Equals(admins)) adminsHaveFullControl=true; else systemHasFullControl=true; }
                    }
                // Both Administrators and SYSTEM must hold full control through some Allow rule,
                // not just limited rights.
                if (!adminsHaveFullControl || !systemHasFullControl) throw new UnauthorizedAccessException("Droits administrateur et système incomplets.");
            }
        }

        internal static void WriteNew(string path,byte[] bytes,bool readable)
        {
            // CreateNew throws if the file already exists, so an existing file is never
            // overwritten. WriteThrough plus Flush(true) pushes the data to disk before returning,
            // and the ACL is applied at creation.
            using (FileStream stream=new FileStream(path,FileMode.CreateNew,FileSystemRights.Write,FileShare.None,65536,FileOptions.WriteThrough,FileSecurity(readable))) { stream.Write(bytes,0,bytes.Length); stream.Flush(true); }
        }
        /// <summary>
        /// Job files are created without the Users read rule.
        /// </summary>
        internal static void WriteJob(string path,UpdateInstallJob job) { using (MemoryStream stream=new MemoryStream()) { new DataContractJsonSerializer(typeof(UpdateInstallJob)).WriteObject(stream,job); WriteNew(path,stream.ToArray(),false); } }
        /// <summary>
        /// Rejects empty files and files over 8192 bytes before parsing the JSON.
        /// </summary>
        internal static UpdateInstallJob ReadJob(string path) { using (FileStream stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)) { if (stream.Length<1 || stream.Length>8192) throw new InvalidDataException("Plan de mise à jour trop volumineux."); return (UpdateInstallJob)new DataContractJsonSerializer(typeof(UpdateInstallJob)).ReadObject(stream); } }

        internal static List<UpdatePayload> LoadPayload(string session,UpdateInstallJob job)
        {
            // The manifest must pass UpdateChannel.ParseAndVerify before any of its values are
            // used.
            UpdateRelease release=UpdateChannel.ParseAndVerify(ReadSmall(Path.Combine(session,"cleaner-manifest.json")));
            // The release must be newer than the running assembly, and must equal the job's
            // four-part target version and archive hash, so the archive matches what was prepared.
            if (release.Version.CompareTo(Assembly.GetExecutingAssembly().GetName().Version)<=0 || release.Version.ToString(4)!=job.TargetVersion || release.Sha256!=job.ArchiveSha256) throw new InvalidDataException("La version proposée ne correspond pas à une mise à jour de cette application.");
            List<UpdatePayload> payload=new List<UpdatePayload>(); long total=0;
            using (FileStream archive=new FileStream(Path.Combine(session,"cleaner.zip"),FileMode.Open,FileAccess.Read,FileShare.Read))
            {
                // Verification reads the stream, so the position is reset to zero before the zip
                // reader uses it.
                UpdateChannel.VerifyDownloadedArchive(archive,release); archive.Position=0;
                using (ZipArchive zip=new ZipArchive(archive,ZipArchiveMode.Read,true))
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        // Entries ending in "/" are folder entries and carry no data.
                        if (entry.FullName.EndsWith("/",StringComparison.Ordinal)) continue;
                        // Sums the entries' declared uncompressed lengths, capped at 128 MiB, and
                        // checks before adding so the sum cannot overflow.
                        if (total > 134217728L - entry.Length) throw new InvalidDataException("Lot de mise à jour trop volumineux.");
                        // Only the part after the last "/" is kept, so archive folders are
                        // flattened. Two entries with the same final name are later rejected by
                        // UpdateTransaction.Apply.
                        total+=entry.Length; string name=entry.FullName.Substring(entry.FullName.LastIndexOf('/')+1);
                        // The executable entry must hash to the job's ExecutableSha256. Other
                        // entries are not hashed here; their names are checked by Apply.
                        using (Stream input=entry.Open()) using (MemoryStream memory=new MemoryStream()) { input.CopyTo(memory); byte[] bytes=memory.ToArray(); if (name=="NettoyagePC.exe" && job.ExecutableSha256!=null && Hash(bytes)!=job.ExecutableSha256) throw new InvalidDataException("L’exécutable préparé a changé."); payload.Add(new UpdatePayload(name,bytes)); }
                    }
            }
            // Exactly three file entries are required, matching the three names Apply allows.
            if (payload.Count!=3) throw new InvalidDataException("Le paquet doit contenir les trois fichiers du nettoyeur.");
            return payload;
        }

        /// <summary>
        /// Accepts 1 to 65536 bytes and loops because Read may return fewer bytes than asked; a
        /// short file throws EndOfStreamException.
        /// </summary>
        internal static byte[] ReadSmall(string path) { using (FileStream stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)) { if (stream.Length<1 || stream.Length>65536) throw new InvalidDataException("Métadonnées de mise à jour trop volumineuses."); byte[] bytes=new byte[stream.Length]; int offset=0; int count; while (offset<bytes.Length && (count=stream.Read(bytes,offset,bytes.Length-offset))>0) offset+=count; if (offset!=bytes.Length) throw new EndOfStreamException(); return bytes; } }
        /// <summary>
        /// Returns 0 when the new version is installed and confirmed, 2 when its start was not
        /// confirmed and the previous version was restored, and 1 on any other failure. The session
        /// name doubles as the nonce and must match the job.
        /// </summary>
        internal static int RunHelper(string sessionName)
        {
            RequireWindowsAdmin();
            UpdateStartup.ValidateNonce(sessionName);
            string root=GetProtectedRoot(); string session=Path.Combine(root,sessionName); RequireProtectedDirectory(session);
            string result="Mise à jour interrompue avant préparation."; bool success=false; bool previousExited=false;
            UpdateInstallJob job=null; UpdateAttemptLedger ledger=null; string previousHash=null; NativeUpdateTransactionStore installationStore=null; Process started=null;
            try
            {
                using (new UpdateDirectoryPins(session))
                {
                    // The helper must be running as the copy of the updater inside this session
                    // folder.
                    if (!String.Equals(Path.GetFullPath(Assembly.GetExecutingAssembly().Location),Path.Combine(session,"SYNOZA.Updater.exe"),StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Le programme de mise à jour doit provenir de sa session protégée.");
                    job=ReadJob(Path.Combine(session,"job.json")); ValidateJob(job,sessionName);
                    ledger=UpdateAttemptLedger.Open(job.ApplicationDirectory, job);
                    // Only a ledger attempt still in the "prepared" state may proceed, so a
                    // rolled-back or failed attempt is not replayed.
                    if (ledger.Status!="prepared") throw new InvalidDataException("Cette tentative n’est plus autorisée.");
                    using (IDisposable installationLock=UpdateInstallationLock.TryAcquire(job.ApplicationDirectory))
                    {
                        if (installationLock==null) throw new IOException("Une installation ou mise à jour est déjà en cours.");
                        using (new UpdateDirectoryPins(job.ApplicationDirectory))
                        using (Process previous=Process.GetProcessById(job.ProcessId))
                        {
                            // Start time and executable path must match the job, so an unrelated
                            // process that reuses the id is not mistaken for the application.
                            if (previous.StartTime.ToUniversalTime().Ticks!=job.ProcessStartUtcTicks || !String.Equals(Path.GetFullPath(previous.MainModule.FileName),Path.Combine(job.ApplicationDirectory,"NettoyagePC.exe"),StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("L’identité du nettoyeur à attendre a changé.");
                            // This first load is only a check that the payload verifies before the
                            // handshake; its result is discarded. The current executable hash is
                            // kept for a later rollback restart.
                            LoadPayload(session,job); previousHash=ApplicationHash(job.ApplicationDirectory);
                            if (File.Exists(Path.Combine(session,"abort.txt"))) throw new OperationCanceledException("Mise à jour annulée avant transmission.");
                            // Ready is published only after every check above passed.
                            UpdateHandoffProtocol.PublishReady(session,job.Nonce,delegate(string path,byte[] bytes){ WriteNew(path,bytes,false); },File.Move);
                            Stopwatch ready=Stopwatch.StartNew();
                            // Polls every 250 ms for the previous process to exit, stopping on
                            // abort or after 120 s; no file has been replaced at this point.
                            while (!previous.WaitForExit(250))
                            {
                                if (File.Exists(Path.Combine(session,"abort.txt"))) throw new OperationCanceledException("Mise à jour annulée par le nettoyeur.");
                                if (ready.ElapsedMilliseconds>=120000) throw new TimeoutException("Le nettoyeur ne s’est pas fermé ; aucun fichier remplacé.");
                            }
                            previousExited=true;
                            // Installation needs a commit.txt whose strict UTF-8 content equals
                            // the nonce, and no abort marker.
                            if (File.Exists(Path.Combine(session,"abort.txt")) || !File.Exists(Path.Combine(session,"commit.txt")) || File.ReadAllText(Path.Combine(session,"commit.txt"),Utf8)!=job.Nonce) throw new OperationCanceledException("Transmission non confirmée ; aucun fichier remplacé.");
                            // The payload is loaded and verified again after the wait, and this
                            // copy is the one installed.
                            List<UpdatePayload> payload=LoadPayload(session,job);
                            installationStore=new NativeUpdateTransactionStore(job.ApplicationDirectory);
                            UpdateTransaction.Apply(payload,installationStore);
                            installationStore.CloseFilesForLaunch();
                            // Confirms that the executable now on disk has the expected hash and
                            // assembly version before recording the install.
                            if (ApplicationHash(job.ApplicationDirectory)!=job.ExecutableSha256 || AssemblyName.GetAssemblyName(Path.Combine(job.ApplicationDirectory,"NettoyagePC.exe")).Version.ToString(4)!=job.TargetVersion) throw new InvalidDataException("La version installée ne correspond pas au paquet vérifié.");
                            ledger.Set("installed-awaiting-start","Fichiers installés ; attente du démarrage vérifié.",installationStore.TransactionDirectory);
                            // The new process gets the nonce so it can write the started.json
                            // acknowledgment checked next.
                            started=StartApplication(job.ApplicationDirectory,job.ExecutableSha256,job.Nonce);
                            if (!WaitForHealthyStart(session,job,started))
                            {
                                // Gives the unconfirmed process up to 10 s to close. If it stays
                                // open, nothing is rolled back, since its files may be in use.
                                if (!started.HasExited) { started.CloseMainWindow(); started.WaitForExit(10000); }
                                if (!started.HasExited) throw new IOException("Le nouveau nettoyeur ne confirme pas son démarrage et reste ouvert. Sauvegarde conservée ; intervention requise.");
                                installationStore.RollbackCommitted();
                                ledger.Set("rolled-back","Le démarrage n’a pas été confirmé ; version précédente rétablie. Nouvelle tentative automatique bloquée.",installationStore.TransactionDirectory);
                                // Restarts the previous version only if its executable still
                                // hashes to the hash recorded before installing; no nonce is
                                // passed.
                                StartApplication(job.ApplicationDirectory,previousHash,null).Dispose();
                                result="La mise à jour n’a pas démarré correctement. Version précédente rétablie ; nouvelle tentative automatique suspendue.";
                                WriteResult(root,session,false,result);
                                return 2;
                            }
                            ledger.Set("confirmed","Nouvelle version démarrée et vérifiée.",installationStore.TransactionDirectory);
                            success=true; result="Mise à jour installée ; nouvelle version démarrée et vérifiée.";
                            WriteResult(root,session,true,result);
                        }
                    }
                }
                return 0;
            }
            catch (Exception failure)
            {
                result=failure.ToString();
                // A "rolled-back" status is not overwritten with "failed". An error while saving
                // the state is appended to the result instead of hiding the original failure.
                if (ledger != null && ledger.Status != "rolled-back") try { ledger.Set("failed",result, installationStore == null ? null : installationStore.TransactionDirectory); } catch (Exception stateFailure) { result+="\r\nÉtat durable : "+stateFailure.Message; }
                if (started!=null && !started.HasExited) try { started.CloseMainWindow(); started.WaitForExit(10000); } catch (Exception processFailure) { result+="\r\nFermeture du nouveau processus : "+processFailure.Message; }
                // Rollback is tried only after the previous process has exited and no new process
                // is still running, since files may be in use otherwise.
                if (previousExited && job != null && previousHash != null && (started == null || started.HasExited))
                    try
                    {
                        // Rolls back only files that were committed and not already rolled back.
                        if (installationStore != null && installationStore.FilesCommitted && !installationStore.WasRolledBack) installationStore.RollbackCommitted();
                        if (installationStore != null && installationStore.WasRolledBack && ledger != null) ledger.Set("rolled-back", "Version précédente rétablie après un échec ; tentative automatique suspendue.", installationStore.TransactionDirectory);
                        // Restarts the previous executable only when the folder's executable again
                        // matches the hash taken before installing.
                        if (ApplicationHash(job.ApplicationDirectory)==previousHash) StartApplication(job.ApplicationDirectory,previousHash,null).Dispose();
                    }
                    catch (Exception rollbackFailure) { result+="\r\nRétablissement : "+rollbackFailure; }
                WriteResult(root,session,false,result); return 1;
            }
            finally
            {
                // Disposing started only releases the process handle. The store is disposed even
                // after a failure.
                using (started) { } if (installationStore != null) installationStore.Dispose();
                WriteResult(root,session,success,result);
                // The downloaded archive is removed only after success; failure to delete is
                // ignored.
                if (success) try { File.Delete(Path.Combine(session,"cleaner.zip")); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>
        /// Polls every 100 ms for up to 45 s. A started.json that exists but does not match every
        /// field throws rather than returning false; the process exiting without it returns false.
        /// </summary>
        private static bool WaitForHealthyStart(string session,UpdateInstallJob job,Process process)
        {
            Stopwatch waitedForStart=Stopwatch.StartNew();
            while (waitedForStart.ElapsedMilliseconds < 45000)
            {
                string marker=Path.Combine(session,"started.json");
                if (File.Exists(marker))
                {
                    UpdateHealthyStart started=UpdateStateFiles.ReadJson<UpdateHealthyStart>(marker);
                    // The start ticks must match too, so an acknowledgment from an earlier run
                    // with the same process id is not accepted.
                    if (started.Nonce==job.Nonce && started.ProcessId==process.Id && started.Version==job.TargetVersion && started.ExecutableSha256==job.ExecutableSha256 && started.ProcessStartUtcTicks==process.StartTime.ToUniversalTime().Ticks) return true;
                    throw new InvalidDataException("L’accusé de démarrage ne correspond pas au processus lancé.");
                }
                if (process.HasExited) return false;
                Thread.Sleep(100);
            }
            return false;
        }

        private static void WriteResult(string root,string session,bool success,string log)
        {
            // Keeps at most 12000 characters and drops a trailing high surrogate, so a cut never
            // leaves half of a surrogate pair.
            if (log.Length>12000) { log=log.Substring(0,12000); if (Char.IsHighSurrogate(log[log.Length-1])) log=log.Substring(0,log.Length-1); }
            // Body is a round-trip UTC timestamp, a success or error word, then the log, on
            // separate lines.
            string body=DateTime.UtcNow.ToString("o",CultureInfo.InvariantCulture)+"\r\n"+(success?"SUCCÈS":"ERREUR")+"\r\n"+log;
            // Written both in the session and as last-result.txt in the root. I/O and access
            // errors are ignored so reporting never replaces the real outcome.
            try { File.WriteAllText(Path.Combine(session,"result.txt"),body,Utf8); File.WriteAllText(Path.Combine(root,"last-result.txt"),body,Utf8); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        internal static void ValidateJob(UpdateInstallJob job,string name)
        {
            Version parsed;
            if (job==null || job.Schema!=2 || job.ProcessId<1 || job.ProcessStartUtcTicks<1 || job.Nonce!=name || !Version.TryParse(job.TargetVersion,out parsed) || parsed.ToString(4)!=job.TargetVersion || !UpdateChannel.IsLowerHexHash(job.ArchiveSha256) || !UpdateChannel.IsLowerHexHash(job.ExecutableSha256)) throw new InvalidDataException("Plan de mise à jour invalide.");
            // The stored folder must equal its own canonical form exactly, so a path that needs
            // normalizing is refused.
            if (!String.Equals(job.ApplicationDirectory,CanonicalDirectory(job.ApplicationDirectory),StringComparison.Ordinal)) throw new InvalidDataException("Dossier cible non canonique.");
            RequireNtfs(job.ApplicationDirectory);
            if (!File.Exists(Path.Combine(job.ApplicationDirectory,"NettoyagePC.exe"))) throw new FileNotFoundException("Nettoyeur cible absent.");
        }

        /// <summary>
        /// Lowercase hex SHA-256 without separators, the same format as the job's hashes.
        /// </summary>
        private static string Hash(byte[] data) { using (SHA256 sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-","").ToLowerInvariant(); }
        /// <summary>
        /// Hashes the installed executable through a handle from UpdateNativeFile.OpenReadPinned
        /// inside an UpdateDirectoryPins scope, in the same lowercase hex form as Hash.
        /// </summary>
        internal static string ApplicationHash(string directory)
        {
            using (new UpdateDirectoryPins(directory))
                using (FileStream input=new FileStream(UpdateNativeFile.OpenReadPinned(Path.Combine(directory,"NettoyagePC.exe")),FileAccess.Read))
                    using (SHA256 sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(input)).Replace("-","").ToLowerInvariant();
        }
        private static Process StartApplication(string directory,string expectedHash,string nonce)
        {
            // A null hash means the previous version's identity is unknown, so no restart is
            // attempted.
            if (expectedHash==null) throw new InvalidDataException("Identité de l’application à relancer absente.");
            using (new UpdateDirectoryPins(directory))
                using (FileStream input=new FileStream(UpdateNativeFile.OpenReadPinned(Path.Combine(directory,"NettoyagePC.exe")),FileAccess.Read))
                    using (SHA256 sha=SHA256.Create())
                    {
                        // The executable is hashed and then started while the pinned read handle
                        // is still open.
                        if (BitConverter.ToString(sha.ComputeHash(input)).Replace("-","").ToLowerInvariant()!=expectedHash) throw new IOException("L’application à relancer a été modifiée ; relance administrateur refusée.");
                        string arguments="--after-update";
                        // The nonce is validated before it goes onto the command line, so only 32
                        // hex digits reach the argument string.
                        if (nonce!=null) { UpdateStartup.ValidateNonce(nonce); arguments+=" --update-session "+nonce; }
                        // UseShellExecute is false, so the process starts with this elevated
                        // helper's token.
                        Process process=Process.Start(new ProcessStartInfo(Path.Combine(directory,"NettoyagePC.exe"),arguments){WorkingDirectory=directory,UseShellExecute=false,CreateNoWindow=true});
                        if (process==null) throw new IOException("Le nouveau nettoyeur n’a pas démarré.");
                        return process;
                    }
        }
    }
}
