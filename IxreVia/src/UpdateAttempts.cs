/*
 * Records each update attempt as a JSON file in a protected state folder for each installation,
 * decides whether an old cached update session may be deleted, and reads the assembly version and
 * name from a managed PE image. TryBegin creates the record for a version only when none exists,
 * Open reloads it for an install job after checking nonce and hash, and Set rewrites status and
 * note in place. All reads and writes go through UpdateStateFiles, which maps the canonical
 * application directory to a hashed folder and caps each JSON state at 64 KiB.
 * UpdateCacheRetention reads the same attempt files so that it keeps the newest confirmed session
 * and any session that is recent, unconfirmed or cannot be checked. The remaining declarations are
 * a fixed public key, interfaces and enums used by other code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace IxreVia
{
    /// <summary>
    /// Data contract for one attempt as stored on disk; because of IsRequired, deserialization
    /// fails when any member other than TransactionDirectory is absent from the JSON.
    /// </summary>
    [DataContract]
    internal sealed class UpdateAttemptRecord
    {
        /// <summary>
        /// Validate accepts only the value 1.
        /// </summary>
        [DataMember(IsRequired = true)] internal int Schema;
        [DataMember(IsRequired = true)] internal string ApplicationDirectory;
        [DataMember(IsRequired = true)] internal string Version;
        [DataMember(IsRequired = true)] internal string ArchiveSha256;
        [DataMember(IsRequired = true)] internal string Nonce;
        /// <summary>
        /// One of the six values accepted by IsStatus.
        /// </summary>
        [DataMember(IsRequired = true)] internal string Status;
        /// <summary>
        /// Round-trip "o" text of a UTC time, so Validate can parse it back with Kind equal to Utc.
        /// </summary>
        [DataMember(IsRequired = true)] internal string UpdatedUtc;
        /// <summary>
        /// At most 4096 characters and never null, a rule that Set enforces and Validate checks.
        /// </summary>
        [DataMember(IsRequired = true)] internal string Note;
        /// <summary>
        /// Optional: Set may store null here.
        /// </summary>
        [DataMember] internal string TransactionDirectory;
    }

    /// <summary>
    /// Wraps one attempt file with its loaded record; instances come only from TryBegin or Open, so
    /// Set always rewrites a record that was just created or just validated.
    /// </summary>
    internal sealed class UpdateAttemptLedger
    {
        private readonly string path;
        private readonly UpdateAttemptRecord record;
        internal string Nonce { get { return record.Nonce; } }
        internal string Status { get { return record.Status; } }
        private UpdateAttemptLedger(string file, UpdateAttemptRecord value)
        {
            path = file;
            record = value;
        }

        /// <summary>
        /// Returns a ledger for a new attempt, or null plus a French notice when this version
        /// already has a record, whatever that record's status or hash. release.Version needs all
        /// four components, since ToString(4) throws ArgumentException otherwise. A second caller
        /// racing on the same version fails in WriteJsonNew instead of overwriting the first
        /// record.
        /// </summary>
        internal static UpdateAttemptLedger TryBegin
            (string app, UpdateRelease release, string nonce, out string notice)
        {
            notice = null;
            // The nonce is checked before any folder is created or any file is read.
            UpdateStartup.ValidateNonce(nonce);
            if (release == null) { throw new ArgumentNullException("release"); }
            // Canonical form makes different spellings of one directory share a state folder and
            // match the stored ApplicationDirectory.
            app = UpdateInstaller.CanonicalDirectory(app);
            string directory = UpdateStateFiles.InstallationDirectory(app);
            string file = Path.Combine(directory, "attempt-" +
                release.Version.ToString(4) + ".json");
            // The existence check and the creation of the record run inside a single
            // UpdateDirectoryPins scope on the state folder.
            using (new UpdateDirectoryPins(directory))
            {
                if (File.Exists(file))
                {
                    UpdateAttemptRecord previous = UpdateStateFiles.ReadJson
                        <UpdateAttemptRecord>(file);
                    // A malformed or mismatched previous record throws here, so a damaged history
                    // blocks the update instead of permitting a retry.
                    Validate(previous, app, release.Version.ToString(4));
                    // With a previous record MayBegin either throws or returns false; a true
                    // result would mean repeats are no longer blocked, and that case is refused as
                    // invalid data.
                    if (UpdateAttemptPolicy.MayBegin(release.Version.ToString(4),
                        release.Sha256, previous))
                    {
                        throw new InvalidDataException
                            ("L’historique n’a pas bloqué une tentative répétée.");
                    }
                    // The notice uses only three components, for example "2.1.0", and shows the
                    // earlier status such as "failed".
                    notice = "Mise à jour " + release.Version.ToString(3) +
                        " suspendue : cette version a déjà été tentée (" +
                        previous.Status + "). Le nettoyeur reste utilisable.";
                    return null;
                }
                // With no previous record MayBegin returns true or throws on a bad version or
                // hash, so this branch only rejects input that is already invalid.
                if (!UpdateAttemptPolicy.MayBegin(release.Version.ToString(4),
                    release.Sha256, null))
                {
                    throw new InvalidDataException("Tentative refusée.");
                }
                UpdateAttemptRecord created = new UpdateAttemptRecord
                {
                    Schema = 1,
                    ApplicationDirectory = app,
                    Version = release.Version.ToString(4),
                    ArchiveSha256 = release.Sha256,
                    Nonce = nonce,
                    Status = "attempting",
                    UpdatedUtc = DateTime.UtcNow.ToString("o",
                        CultureInfo.InvariantCulture),
                    Note = "Première et unique tentative automatique de cette version."
                };
                // The record is written under a temporary name and then moved; the move fails if
                // another process created the file first.
                UpdateStateFiles.WriteJsonNew(file, created);
                return new UpdateAttemptLedger(file, created);
            }
        }

        /// <summary>
        /// Reloads the record for an install job. job.TargetVersion is used verbatim both in the
        /// file name and as the expected Version, and the stored nonce and archive hash must equal
        /// the job's, so a job cannot adopt the record of another attempt.
        /// </summary>
        internal static UpdateAttemptLedger Open(string app, UpdateInstallJob job)
        {
            string file = Path.Combine(UpdateStateFiles.InstallationDirectory(app),
                "attempt-" + job.TargetVersion + ".json");
            UpdateAttemptRecord value = UpdateStateFiles.ReadJson
                <UpdateAttemptRecord>(file);
            Validate(value, app, job.TargetVersion);
            if (value.Nonce != job.Nonce || value.ArchiveSha256 != job.ArchiveSha256)
            {
                throw new InvalidDataException
                    ("L’état durable de la mise à jour ne correspond pas à cette tentative.");
            }
            return new UpdateAttemptLedger(file, value);
        }

        /// <summary>
        /// Rejects unknown statuses, then normalises the note so that the stored record always
        /// passes Validate again. A null note becomes empty and a longer note is cut to 4096
        /// characters, so a 5000-character note keeps its first 4096. The timestamp is refreshed
        /// and the whole record is rewritten atomically.
        /// </summary>
        internal void Set(string status, string note, string transaction)
        {
            if (!IsStatus(status))
            {
                throw new InvalidDataException("État de mise à jour non reconnu.");
            }
            record.Status = status;
            // The cut at 4096 can split a surrogate pair, which is why the next step checks the
            // last character.
            record.Note = note == null ? string.Empty :
                (note.Length > 4096 ? note.Substring(0, 4096) : note);
            // Ne jamais conserver un caractère de tête de paire de
            // substitution privé de son second caractère.
            if (record.Note.Length > 0
                && char.IsHighSurrogate(record.Note[record.Note.Length - 1]))
            {
                record.Note = record.Note.Substring(0, record.Note.Length - 1);
            }
            // Null is allowed here because TransactionDirectory is not a required member.
            record.TransactionDirectory = transaction;
            record.UpdatedUtc = DateTime.UtcNow.ToString("o",
                CultureInfo.InvariantCulture);
            UpdateStateFiles.WriteJsonAtomic(path, record);
        }
        /// <summary>
        /// Exact, case-sensitive match against the six statuses used by the attempt lifecycle.
        /// </summary>
        private static bool IsStatus(string value)
        {
            return value == "attempting" || value == "prepared" ||
                value == "installed-awaiting-start" || value == "confirmed" ||
                value == "failed" || value == "rolled-back";
        }
        /// <summary>
        /// Throws InvalidDataException unless every stored field is well formed and matches the
        /// expected application and version. The version must equal the expected text and must also
        /// be canonical, and UpdatedUtc must parse back as a UTC time. Only the expected app is
        /// canonicalised before a case-insensitive comparison, so the stored directory must already
        /// be in canonical form.
        /// </summary>
        internal static void Validate
            (UpdateAttemptRecord value, string app, string version)
        {
            Version parsed;
            DateTime updated;
            // Short-circuit order matters: a null value stops the checks before any member is
            // read.
            if (value == null || value.Schema != 1 ||
                !string.Equals(value.ApplicationDirectory,
                    UpdateInstaller.CanonicalDirectory(app),
                    StringComparison.OrdinalIgnoreCase) ||
                value.Version != version ||
                !Version.TryParse(value.Version, out parsed) ||
                parsed.ToString(4) != value.Version ||
                !UpdateChannel.IsLowerHexHash(value.ArchiveSha256) ||
                !IsStatus(value.Status) || value.Note == null ||
                value.Note.Length > 4096 ||
                !DateTime.TryParse(value.UpdatedUtc,
                    CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind,
                    out updated) ||
                updated.Kind != DateTimeKind.Utc)
            {
                throw new InvalidDataException(
                    "L’historique de mise à jour est invalide ; nouvelle tentative automatique refusée.");
            }
            // The nonce is checked last with the same rule TryBegin applies to new attempts.
            UpdateStartup.ValidateNonce(value.Nonce);
        }
    }

    internal static class UpdateAttemptPolicy
    {
        internal static bool MayBegin
            (string version, string hash, UpdateAttemptRecord previous)
        {
            Version parsed;
            // System.Version accepte aussi des zéros superflus, par exemple
            // 01.0.0.1 ; ces deux textes seraient deux clés différentes pour le
            // même build. Seule la forme canonique est donc admise.
            if (!Version.TryParse(version, out parsed) || parsed.Build < 0 ||
                parsed.Revision < 0 || parsed.ToString(4) != version ||
                parsed.Major > 65535 || parsed.Minor > 65535 ||
                parsed.Build > 65535 || parsed.Revision > 65535 ||
                !UpdateChannel.IsLowerHexHash(hash))
            {
                throw new InvalidDataException("Identité de version invalide.");
            }
            if (previous == null) { return true; }
            // A record under this version's file name that carries another version or a malformed
            // hash is treated as a corrupt history.
            if (previous.Version != version ||
                !UpdateChannel.IsLowerHexHash(previous.ArchiveSha256))
            {
                throw new InvalidDataException("Historique de version incohérent.");
            }
            // Une tentative déjà consommée bloque son archive comme sa version :
            // ni nouvelle demande ni réinstallation silencieuse.
            return false;
        }
    }

    internal static class UpdateCacheRetention
    {
        /// <summary>
        /// Returns true only when every condition holds. The session must be a direct child of the
        /// protected root, be named by a valid nonce, be protected, and be older than seven days.
        /// No updater process may be running, the job must be valid, result.txt must report
        /// success, and this session's attempt must be confirmed while a newer confirmed attempt
        /// exists for the same installation. Any other outcome returns false with a French reason,
        /// including the listed exception types.
        /// </summary>
        internal static bool IsEligible
            (string sessionDirectory, DateTime utcNow, out string reason)
        {
            reason = "Session conservée par précaution.";
            try
            {
                // A local or unspecified utcNow would be compared against UTC creation times, so
                // it is refused.
                if (utcNow.Kind != DateTimeKind.Utc)
                {
                    reason = "Date de rétention invalide.";
                    return false;
                }
                string protectedRoot = UpdateInstaller.GetProtectedRoot();
                string session = UpdateInstaller.CanonicalDirectory(sessionDirectory);
                // Anything that is not directly under the protected root keeps the default reason
                // and is never eligible.
                if (!string.Equals(Path.GetDirectoryName(session), protectedRoot,
                    StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                // The folder name is the session nonce, and it must pass the same check as the
                // nonce recorded in attempts.
                string nonce = Path.GetFileName(session);
                UpdateStartup.ValidateNonce(nonce);
                // Ne jamais confondre absence et stockage illisible : la session
                // doit rester sous protection ACL.
                UpdateInstaller.RequireProtectedDirectory(session);
                using (new UpdateDirectoryPins(session))
                {
                    // Ne supprimer qu'une session ancienne : la conservation
                    // encadre aussi les diagnostics d'une mise à jour active.
                    if (Directory.GetCreationTimeUtc(session) >=
                        utcNow.AddDays(-7.0))
                    {
                        reason = "Session de moins de sept jours.";
                        return false;
                    }
                    // Any running process with the updater name blocks deletion, even one tied to
                    // another session. The handles are disposed at once because only the count is
                    // used.
                    Process[] updaters = Process.GetProcessesByName(
                        "SYNOZA.Updater");
                    bool active = updaters.Length > 0;
                    foreach (Process updater in updaters) { updater.Dispose(); }
                    if (active)
                    {
                        reason = "Un programme de mise à jour est actif.";
                        return false;
                    }
                    // The job must validate against this session's nonce, so a job file copied
                    // from another session is refused.
                    UpdateInstallJob job = UpdateInstaller.ReadJob(
                        Path.Combine(session, "job.json"));
                    UpdateInstaller.ValidateJob(job, nonce);
                    string result = UpdateInstaller.Utf8.GetString(
                        UpdateInstaller.ReadSmall(Path.Combine(session, "result.txt")));
                    // Ordinal search for the success marker as a full line between CRLF pairs; a
                    // missing or truncated result keeps the session.
                    if (result.IndexOf("\r\nSUCCÈS\r\n", StringComparison.Ordinal) < 0)
                    {
                        reason = "Session non confirmée ou en erreur.";
                        return false;
                    }
                    // The history searched is that of the installation the job targeted, not of
                    // the running program.
                    string stateDirectory =
                        UpdateStateFiles.InstallationDirectory(job.ApplicationDirectory);
                    string latestNonce = null;
                    DateTime latest = DateTime.MinValue;
                    int entries = 0;
                    bool sessionHasAttempt = false;
                    using (new UpdateDirectoryPins(stateDirectory))
                    {
                        foreach (string attemptFile in Directory.EnumerateFiles(
                            stateDirectory, "attempt-*.json",
                            SearchOption.TopDirectoryOnly))
                        {
                            // At the 257th attempt file the scan stops and the session is kept.
                            if (++entries > 256)
                            {
                                reason = "Historique trop volumineux : conservation.";
                                return false;
                            }
                            UpdateAttemptRecord attempt = UpdateStateFiles.ReadJson
                                <UpdateAttemptRecord>(attemptFile);
                            // Each record is checked against its own Version, so this tests
                            // internal consistency and the application match, not a particular
                            // version.
                            UpdateAttemptLedger.Validate(attempt,
                                job.ApplicationDirectory, attempt.Version);
                            // A record whose file name does not match its version keeps the
                            // session with the default reason.
                            if (Path.GetFileName(attemptFile) !=
                                "attempt-" + attempt.Version + ".json")
                            {
                                return false;
                            }
                            if (attempt.Nonce == nonce)
                            {
                                sessionHasAttempt = true;
                                // Une tentative de cette session encore active
                                // ou non confirmée interdit toute suppression.
                                if (attempt.Status != "confirmed")
                                {
                                    reason = "Tentative active ou non confirmée.";
                                    return false;
                                }
                            }
                            // Tracks the most recently updated confirmed attempt across all
                            // versions; on equal times the strict comparison keeps the one found
                            // first.
                            if (attempt.Status == "confirmed")
                            {
                                // This parse cannot fail, because Validate has already parsed the
                                // same text with the same settings.
                                DateTime updated = DateTime.Parse(
                                    attempt.UpdatedUtc, CultureInfo.InvariantCulture,
                                    DateTimeStyles.RoundtripKind);
                                if (updated > latest) { latest = updated; latestNonce = attempt.Nonce; }
                            }
                        }
                    }
                    // La dernière session confirmée reste conservée. Une session
                    // sans historique reste aussi conservée par précaution.
                    if (!sessionHasAttempt || latestNonce == null ||
                        latestNonce == nonce)
                    {
                        reason = "Dernière mise à jour confirmée ou historique absent.";
                        return false;
                    }
                    reason = "Ancienne session confirmée, inactive et âgée de plus de sept jours.";
                    return true;
                }
            }
            catch (Exception exception)
            {
                // Only these exception types are turned into a false result; any other type
                // propagates to the caller.
                if (!(exception is IOException) &&
                    !(exception is UnauthorizedAccessException) &&
                    !(exception is Win32Exception) &&
                    !(exception is SerializationException) &&
                    !(exception is ArgumentException) &&
                    !(exception is InvalidOperationException))
                {
                    throw;
                }
                reason = "État de session non vérifiable : " + exception.Message;
                return false;
            }
        }
    }

    /// <summary>
    /// Owns the on-disk layout and size limits of the update state: a "state" folder under the
    /// protected root holds one hashed folder per installation, and JSON files there are at most 64
    /// KiB.
    /// </summary>
    static class UpdateStateFiles
    {
        /// <summary>
        /// Creates, if needed, and verifies both the "state" folder and the folder for this
        /// installation, then returns the latter. The folder name is the SHA-256 of the lowercased
        /// canonical path, so two paths that differ only in letter case share the same folder.
        /// </summary>
        internal static string InstallationDirectory(string app)
        {
            string root = UpdateInstaller.GetProtectedRoot();
            string statesRoot = Path.Combine(root, "state");
            using (new UpdateDirectoryPins(root))
            {
                Directory.CreateDirectory(statesRoot,
                    UpdateInstaller.DirectorySecurity());
                UpdateInstaller.RequireProtectedDirectory(statesRoot);
            }
            string normalized = UpdateInstaller.CanonicalDirectory(app)
                .ToLowerInvariant();
            string directory = Path.Combine(statesRoot,
                Hash(Encoding.UTF8.GetBytes(normalized)));
            using (new UpdateDirectoryPins(statesRoot))
            {
                Directory.CreateDirectory(directory,
                    UpdateInstaller.DirectorySecurity());
                UpdateInstaller.RequireProtectedDirectory(directory);
            }
            return directory;
        }

        /// <summary>
        /// Returns 64 lowercase hex characters: BitConverter yields pairs like "AB-CD", so the
        /// dashes are removed and the letters lowercased.
        /// </summary>
        internal static string Hash(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(bytes))
                    .Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Reads a state file through the handle from OpenStateRead; an empty file or one above
        /// 65536 bytes is rejected before parsing, and MaxItemsInObjectGraph 32 bounds the size of
        /// the object graph that is built.
        /// </summary>
        internal static T ReadJson<T>(string path)
        {
            using (var handle = UpdateNativeFile.OpenStateRead(path))
            using (FileStream stream = new FileStream(handle, FileAccess.Read))
            {
                if (stream.Length < 1L || stream.Length > 65536L)
                {
                    throw new InvalidDataException("État de mise à jour trop volumineux.");
                }
                DataContractJsonSerializer serializer =
                    new DataContractJsonSerializer(typeof(T),
                        new DataContractJsonSerializerSettings
                        { MaxItemsInObjectGraph = 32 });
                return (T)serializer.ReadObject(stream);
            }
        }

        /// <summary>
        /// Creates a state file that must not already exist. The value is encoded first, so an
        /// oversized value fails before any file is touched. The temporary file sits beside the
        /// target under a random name, and the finally block removes it if the move did not happen.
        /// </summary>
        internal static void WriteJsonNew<T>(string path, T value)
        {
            byte[] bytes = Encode(value);
            using (new UpdateDirectoryPins(Path.GetDirectoryName(path)))
            {
                string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    UpdateInstaller.WriteNew(temp, bytes, false);
                    // Ne pas écraser un état déjà créé par une tentative concurrente.
                    File.Move(temp, path);
                }
                finally
                {
                    if (File.Exists(temp)) { File.Delete(temp); }
                }
            }
        }

        /// <summary>
        /// Replaces an existing state file with File.Replace and no backup file, or moves the
        /// temporary file into place when the target is absent; readers see either the old bytes or
        /// the new ones.
        /// </summary>
        internal static void WriteJsonAtomic<T>(string path, T value)
        {
            byte[] bytes = Encode(value);
            using (new UpdateDirectoryPins(Path.GetDirectoryName(path)))
            {
                string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    UpdateInstaller.WriteNew(temp, bytes, false);
                    if (File.Exists(path))
                    {
                        File.Replace(temp, path, null);
                    }
                    else
                    {
                        // Si un autre processus vient de créer l'état, le
                        // déplacement échoue au lieu d'écraser.
                        File.Move(temp, path);
                    }
                }
                finally
                {
                    if (File.Exists(temp)) { File.Delete(temp); }
                }
            }
        }

        /// <summary>
        /// Serialises with DataContractJsonSerializer and enforces the same 65536-byte bound that
        /// ReadJson applies, so anything written can be read back.
        /// </summary>
        private static byte[] Encode<T>(T value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
                serializer.WriteObject(stream, value);
                if (stream.Length > 65536L)
                {
                    throw new InvalidDataException("État de mise à jour trop volumineux.");
                }
                return stream.ToArray();
            }
        }
    }

    static class UpdateTrust
    {
        // Clé publique de confiance, codée en dur dans le binaire.
        internal const string PublicKeyXml = "<RSAKeyValue><Modulus>qR4pbhxeMYy5Qa2stWB9nEOWanYFx3L8TWfvIAepE2AYRH97KIuCyUIrOZ/mMLVROqOc7fARdpMP+z8PyvvBWoDJ9wgUdaOABPnrtJNNlIAbwrpDT0C7/MCFteiq4VzmZukvCTJm1FqUtqRoBP6sSpFXG1cXxmrrLh1JaqUUQI+2H6Q2WYXrfRzklAvTNvnyigWBkARA4xRVj23H/nKD/shFS8F9LIDnwPyXUI/7e2/aB9+K9/jDZ2QdQGFFTwItx91pvLGdhhahfvGTn94e9MMIB0yqcrDAWqEgfm/5kW6D4nAZcCnzRl226poc/QdkP4kUZcs5B6jqpBXlTtNKRmZ0hMYAZBqQqgBvrq+ilbovvmgPCWm00vJLJb2fxRMfKx+50/Uz0OQnQRHAiYlouOvLUPHb8Kvf+i7DHdjmBRQQdIdIJFC/cewvJHaFM5DPOi22f6WzPjZQT9LcrMM1VQu59194hj58SNcxgwSDDvmY2h8wLL9P69AOHAaCiBtt</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }

    /// <summary>
    /// Rejects null, images under 256 bytes and images over 128 MiB, then returns the Assembly
    /// table version and its name from the #Strings heap.
    /// </summary>
    internal static class PortableExecutableVersion
    {
        internal static Version Read(byte[] image, out string assemblyName)
        {
            if (image == null || image.Length < 256 || image.Length > 128 * 1024 * 1024) { throw Invalid(); }
            return new Reader(image).Read(out assemblyName);
        }

        private static InvalidDataException Invalid()
        {
            return new InvalidDataException("Métadonnées PE/.NET du nettoyeur invalides.");
        }

        /// <summary>
        /// Single-use parser: Read fills the section, metadata, heap-size and row-count fields in
        /// order, and the helpers below depend on those values.
        /// </summary>
        private sealed class Reader
        {
            private readonly byte[] bytes;
            private int sectionStart;
            private int sectionCount;
            private int metadataStart;
            private int metadataSize;
            private int tableStart;
            private int tableSize;
            private int stringsStart;
            private int stringsSize;
            private int stringIndex;
            private int blobIndex;
            private int guidIndex;
            /// <summary>
            /// Row counts indexed by metadata table number, 0x00 to 0x3F; Read accepts set bits
            /// only up to 0x2C.
            /// </summary>
            private readonly uint[] rows = new uint[64];

            internal Reader(byte[] value) { bytes = value; }

            /// <summary>
            /// Written as offset &gt; Length - size with long operands so that a large offset plus
            /// size cannot overflow and pass the check.
            /// </summary>
            private void Need(long offset, long size)
            {
                if (offset < 0 || size < 0 || offset > bytes.Length - size) { throw Invalid(); }
            }
            /// <summary>
            /// Little-endian reads, as PE and metadata fields are stored.
            /// </summary>
            private ushort U16(int at) { Need(at, 2); return (ushort)(bytes[at] | bytes[at + 1] << 8); }
            private uint U32(int at)
            {
                Need(at, 4);
                return (uint)bytes[at] | (uint)bytes[at + 1] << 8 |
                    (uint)bytes[at + 2] << 16 | (uint)bytes[at + 3] << 24;
            }
            private ulong U64(int at) { return (ulong)U32(at) | (ulong)U32(at + 4) << 32; }
            /// <summary>
            /// Turns a uint into an int offset or size, rejecting values above int.MaxValue.
            /// </summary>
            private int Count(uint value)
            {
                if (value > int.MaxValue) { throw Invalid(); }
                return (int)value;
            }
            /// <summary>
            /// Rounds up to a multiple of four: 21 becomes 24 and 24 stays 24.
            /// </summary>
            private int Align(int value)
            {
                if (value > int.MaxValue - 3) { throw Invalid(); }
                return value + 3 & ~3;
            }
            /// <summary>
            /// Same as Need, but the range must also lie wholly inside the metadata block.
            /// </summary>
            private void MetadataNeed(int offset, int size)
            {
                Need(offset, size);
                if (offset < metadataStart || (long)offset + size > (long)metadataStart + metadataSize) { throw Invalid(); }
            }
            /// <summary>
            /// Maps an RVA to a file offset through the 40-byte section headers. For a section at
            /// address 0x2000 with raw data at 0x400, RVA 0x2010 maps to 0x410. The search span may
            /// be the larger virtual size, but the requested bytes must fit inside the raw data
            /// stored in the file.
            /// </summary>
            private int Rva(uint rva, int size)
            {
                for (int i = 0; i < sectionCount; i++)
                {
                    int header = sectionStart + i * 40;
                    uint virtualSize = U32(header + 8);
                    uint address = U32(header + 12);
                    uint raw = U32(header + 16);
                    uint rawOffset = U32(header + 20);
                    ulong span = Math.Max(virtualSize, raw);
                    if (rva >= address && rva < address + span)
                    {
                        ulong delta = rva - address;
                        if (delta + (ulong)size > raw || rawOffset + delta > int.MaxValue) { throw Invalid(); }
                        int result = (int)(rawOffset + delta);
                        Need(result, size);
                        return result;
                    }
                }
                throw Invalid();
            }

            /// <summary>
            /// Follows the DOS header to the PE header, then to the optional header and data
            /// directories, the CLR header, the metadata root, the streams, the table stream
            /// header, and finally the single Assembly row.
            /// </summary>
            internal Version Read(out string name)
            {
                // The image must begin with the "MZ" signature.
                if (U16(0) != 0x5A4D) { throw Invalid(); }
                // The PE header offset is stored at byte 60 of the DOS header.
                int peOffset = Count(U32(60));
                Need(peOffset, 24);
                // Requires the "PE\0\0" signature and rejects images with the DLL characteristic
                // bit 0x2000 set.
                if (U32(peOffset) != 0x00004550U || (U16(peOffset + 22) & 0x2000) != 0) { throw Invalid(); }
                sectionCount = U16(peOffset + 6);
                if (sectionCount < 1 || sectionCount > 96) { throw Invalid(); }
                int optional = peOffset + 24;
                int optionalSize = U16(peOffset + 20);
                Need(optional, optionalSize);
                int magic = U16(optional);
                int dataDirectory;
                // PE32 (0x10b) and PE32+ (0x20b) place the data directories at different offsets
                // in the optional header.
                if (magic == 0x10b) { dataDirectory = optional + 96; }
                else if (magic == 0x20b) { dataDirectory = optional + 112; }
                else { throw Invalid(); }
                // Fifteen directories of eight bytes each, 120 bytes, must fit, since the CLR
                // entry is the fifteenth.
                if (dataDirectory + 120 > optional + optionalSize) { throw Invalid(); }
                int countAtOptional = magic == 0x10b ? optional + 92 : optional + 108;
                // NumberOfRvaAndSizes must cover at least those fifteen directories.
                if (U32(countAtOptional) < 15) { throw Invalid(); }
                sectionStart = optional + optionalSize;
                Need(sectionStart, sectionCount * 40);
                // The raw data of every section must lie inside the image, not just the sections
                // used later.
                for (int i = 0; i < sectionCount; i++)
                {
                    int section = sectionStart + i * 40;
                    Need(U32(section + 20), U32(section + 16));
                }
                // Directory index 14, at offset 14 × 8 = 112, is the CLR runtime header.
                uint clrRva = U32(dataDirectory + 112);
                if (U32(dataDirectory + 116) < 72) { throw Invalid(); }
                int clr = Rva(clrRva, 72);
                if (U32(clr) < 72) { throw Invalid(); }
                uint clrFlags = U32(clr + 16);
                uint entryPointToken = U32(clr + 20);
                // Requires the IL-only flag, rejects a native entry point, and requires an
                // entry-point token for a MethodDef (table 0x06) with a non-zero row.
                if ((clrFlags & 1) == 0 || (clrFlags & 16) != 0 ||
                    entryPointToken >> 24 != 0x06 || (entryPointToken & 0xffffff) == 0) { throw Invalid(); }
                metadataSize = Count(U32(clr + 12));
                if (metadataSize < 24) { throw Invalid(); }
                metadataStart = Rva(U32(clr + 8), metadataSize);
                // The metadata root must start with the "BSJB" signature.
                if (U32(metadataStart) != 0x424A5342U) { throw Invalid(); }
                int versionBytes = Count(U32(metadataStart + 12));
                if (versionBytes < 1 || versionBytes > 4096) { throw Invalid(); }
                // The version string length is stored at offset 12; the stream count follows the
                // string, padded to four bytes.
                int streamCountOffset = Align(metadataStart + 16 + versionBytes);
                MetadataNeed(streamCountOffset, 4);
                int streamCount = U16(streamCountOffset + 2);
                if (streamCount < 1 || streamCount > 32) { throw Invalid(); }
                int cursor = streamCountOffset + 4;
                bool hasTables = false;
                bool hasStrings = false;
                // Each stream header holds an offset, a size and a NUL-terminated ASCII name
                // padded to four bytes; names of 32 bytes or more are rejected.
                for (int stream = 0; stream < streamCount; stream++)
                {
                    MetadataNeed(cursor, 9);
                    int offset = Count(U32(cursor));
                    int size = Count(U32(cursor + 4));
                    int nameStart = cursor + 8;
                    int nameEnd = nameStart;
                    for (; nameEnd - nameStart < 32; nameEnd++)
                    {
                        MetadataNeed(nameEnd, 1);
                        if (bytes[nameEnd] == 0) { break; }
                        if (bytes[nameEnd] > 127) { throw Invalid(); }
                    }
                    if (nameEnd - nameStart >= 32) { throw Invalid(); }
                    string streamName = Encoding.ASCII.GetString(bytes, nameStart, nameEnd - nameStart);
                    cursor = Align(nameEnd + 1);
                    int absolute = checked(metadataStart + offset);
                    MetadataNeed(absolute, size);
                    // Either compressed "#~" or uncompressed "#-" tables are accepted, but only
                    // one table stream, and only one #Strings heap.
                    if (streamName == "#~" || streamName == "#-")
                    {
                        if (hasTables) { throw Invalid(); }
                        hasTables = true;
                        tableStart = absolute;
                        tableSize = size;
                    }
                    else if (streamName == "#Strings")
                    {
                        if (hasStrings) { throw Invalid(); }
                        hasStrings = true;
                        stringsStart = absolute;
                        stringsSize = size;
                    }
                }
                if (!hasTables || !hasStrings || tableSize < 24 || stringsSize < 1) { throw Invalid(); }
                int tableEnd = checked(tableStart + tableSize);
                MetadataNeed(tableStart, 24);
                // HeapSizes bits 1, 2 and 4 switch string, GUID and blob indexes from two bytes to
                // four.
                byte heapSizes = bytes[tableStart + 6];
                stringIndex = (heapSizes & 1) == 0 ? 2 : 4;
                guidIndex = (heapSizes & 2) == 0 ? 2 : 4;
                blobIndex = (heapSizes & 4) == 0 ? 2 : 4;
                // The Valid bitmask lists the tables that are present, and one row count follows
                // for each set bit in table order.
                ulong valid = U64(tableStart + 8);
                cursor = tableStart + 24;
                for (int table = 0; table < 64; table++)
                {
                    if ((valid & 1UL << table) == 0) { continue; }
                    if (table > 44 || cursor > tableEnd - 4) { throw Invalid(); }
                    rows[table] = U32(cursor);
                    cursor += 4;
                }
                // A single row in Assembly is mandatory in a managed binary.  The
                // CLR header's entry-point token itself must point inside the
                // MethodDef table; finding some other Version is not enough.
                if (rows[0x20] != 1 || (entryPointToken & 0xffffff) > rows[0x06]) { throw Invalid(); }
                // Skips the rows of tables 0x00 to 0x1F to reach the Assembly table 0x20. A Module
                // row with two-byte indexes, for example, is 2 + 2 + 3 × 2 = 10 bytes.
                for (int table = 0; table < 32; table++)
                {
                    long bytesForTable = (long)RowSize(table) * rows[table];
                    if (bytesForTable > tableEnd - cursor) { throw Invalid(); }
                    cursor += (int)bytesForTable;
                }
                // Assembly row: 4-byte hash algorithm, four 2-byte version parts, 4-byte flags,
                // then public-key blob, name and culture indexes; the check covers the row up to
                // and including the name index.
                int assemblyNameOffset = 16 + blobIndex + 2 * stringIndex;
                if (cursor > tableEnd - assemblyNameOffset) { throw Invalid(); }
                // Major, minor, build and revision, read from bytes 4 through 11 of the row.
                Version result = new Version(U16(cursor + 4), U16(cursor + 6),
                    U16(cursor + 8), U16(cursor + 10));
                int stringIndexLocation = cursor + 16 + blobIndex;
                uint nameIndex = stringIndex == 2 ? U16(stringIndexLocation) : U32(stringIndexLocation);
                name = ReadString(nameIndex);
                return result;
            }
            /// <summary>
            /// Reads a NUL-terminated string that must end inside the heap within 1024 bytes and
            /// must be valid UTF-8; invalid bytes throw instead of being replaced.
            /// </summary>
            private string ReadString(uint index)
            {
                if (index >= (uint)stringsSize) { throw Invalid(); }
                int start = stringsStart + (int)index;
                int cursor = start;
                while (cursor < stringsStart + stringsSize && cursor - start <= 1024 && bytes[cursor] != 0) { cursor++; }
                if (cursor >= stringsStart + stringsSize || cursor - start > 1024) { throw Invalid(); }
                try { return new UTF8Encoding(false, true).GetString(bytes, start, cursor - start); }
                catch (DecoderFallbackException) { throw Invalid(); }
            }
            /// <summary>
            /// A simple table index is two bytes unless the table has 65536 rows or more.
            /// </summary>
            private int Index(int table)
            {
                return rows[table] < 65536U ? 2 : 4;
            }
            /// <summary>
            /// A coded index reserves bits for the tag, so it stays two bytes only while every
            /// listed table has fewer than 2^(16 − bits) rows; with 2 tag bits that limit is 16384.
            /// </summary>
            private int Coded(int bits, params int[] tables)
            {
                uint maximum = 0;
                foreach (int table in tables) { if (rows[table] > maximum) { maximum = rows[table]; } }
                return maximum < 1U << (16 - bits) ? 2 : 4;
            }
            /// <summary>
            /// TypeDefOrRef coded index over TypeDef, TypeRef and TypeSpec.
            /// </summary>
            private int TypeRef()
            {
                return Coded(2, 0x02, 0x01, 0x1b);
            }
            /// <summary>
            /// MethodDefOrRef coded index over MethodDef and MemberRef.
            /// </summary>
            private int MethodRef()
            {
                return Coded(1, 0x06, 0x0a);
            }
            /// <summary>
            /// Byte size of one row for tables 0x00 to 0x1F, built from the heap index widths and
            /// the table and coded index widths; Read calls it only for those tables.
            /// </summary>
            private int RowSize(int table)
            {
                switch (table)
                {
                    case 0x00: return 2 + stringIndex + 3 * guidIndex;
                    case 0x01: return Coded(2, 0x00, 0x1a, 0x23, 0x01) + 2 * stringIndex;
                    case 0x02: return 4 + 2 * stringIndex + TypeRef() + Index(0x04) + Index(0x06);
                    case 0x03: return Index(0x04);
                    case 0x04: return 2 + stringIndex + blobIndex;
                    case 0x05: return Index(0x06);
                    case 0x06: return 8 + stringIndex + blobIndex + Index(0x08);
                    case 0x07: return Index(0x08);
                    case 0x08: return 4 + stringIndex;
                    case 0x09: return Index(0x02) + TypeRef();
                    case 0x0a: return Coded(3, 0x02, 0x01, 0x1a, 0x06, 0x1b) + stringIndex + blobIndex;
                    case 0x0b: return 2 + Coded(2, 0x04, 0x08, 0x17) + blobIndex;
                    // HasCustomAttribute needs five tag bits, so it widens to four bytes once any
                    // listed table reaches 2048 rows.
                    case 0x0c: return Coded(5, 0x06, 0x04, 0x01, 0x02, 0x08, 0x09, 0x0a, 0x00, 0x0e, 0x17, 0x14, 0x11, 0x1a, 0x1b, 0x20, 0x23, 0x26, 0x27, 0x28, 0x2a, 0x2c, 0x2b) + Coded(3, 0x06, 0x0a) + blobIndex;
                    case 0x0d: return Coded(1, 0x04, 0x08) + blobIndex;
                    case 0x0e: return 2 + Coded(2, 0x02, 0x06, 0x20) + blobIndex;
                    case 0x0f: return 6 + Index(0x02);
                    case 0x10: return 4 + Index(0x04);
                    case 0x11: return blobIndex;
                    case 0x12: return Index(0x02) + Index(0x14);
                    case 0x13: return Index(0x14);
                    case 0x14: return 2 + stringIndex + TypeRef();
                    case 0x15: return Index(0x02) + Index(0x17);
                    case 0x16: return Index(0x17);
                    case 0x17: return 2 + stringIndex + blobIndex;
                    case 0x18: return 2 + Index(0x06) + Coded(1, 0x14, 0x17);
                    case 0x19: return Index(0x02) + 2 * MethodRef();
                    case 0x1a: return stringIndex;
                    case 0x1b: return blobIndex;
                    case 0x1c: return 2 + Coded(1, 0x04, 0x06) + stringIndex + Index(0x1a);
                    case 0x1d: return 4 + Index(0x04);
                    case 0x1e: return 8;
                    case 0x1f: return 4;
                    default: throw Invalid();
                }
            }
        }
    }

    /// <summary>
    /// Cleanup sequence: list targets, scan them, then clean using the ScanResult from the scan,
    /// with cancellation and progress reporting on both long steps.
    /// </summary>
    public interface ICleanupEngine
    {
        List<CleanupTarget> GetAvailableTargets(bool includeWindows);
        ScanResult Scan(IList<CleanupTarget> targets, CancellationToken cancellation, IProgress<CleanupProgress> progress);
        CleanupResult Clean(ScanResult scan, CancellationToken cancellation, IProgress<CleanupProgress> progress);
    }
    public enum CleaningState { Initial, Analysing, Ready, Cleaning, Empty, Incomplete, Faulted }

    /// <summary>
    /// COM callback declared on IUnknown; PreserveSig makes each method return its int status
    /// directly instead of converting failures into exceptions.
    /// </summary>
    [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("6E793361-73C6-11D0-8469-00AA00442901")]
    public interface IEmptyVolumeCacheCallBack
    {
        [PreserveSig]
        int ScanProgress(ulong used, uint flags, [MarshalAs(UnmanagedType.LPWStr)] string status);

        [PreserveSig]
        int PurgeProgress(ulong freed, ulong remaining, uint flags, [MarshalAs(UnmanagedType.LPWStr)] string status);
    }

    public enum CleanupCategory
    {
        Temporary,
        BrowserCache,
        RecentItems,
        WindowsUpdate,
        ThumbnailCache,
        DirectXCache,
        ErrorReports,
        CrashDump,
        UpdateSessionFiles
    }

    interface IRecycleBinApi
    {
        int Query(out long bytes, out long items);
        int Empty(IntPtr window, uint flags);
    }

    /// <summary>
    /// Abstracts the environment checks, service control and clock used by update maintenance; Wait
    /// takes a cancellation token so that waits can be interrupted.
    /// </summary>
    interface IUpdateMaintenanceBackend
    {
        bool IsWindows { get; }
        bool IsAdministrator { get; }
        bool IsIdle(out string reason);
        ServiceControllerStatus GetState(string name);
        bool CanStop(string name);
        bool HasActiveDependents(string name);
        void Stop(string name);
        void Start(string name);
        long ClockMilliseconds { get; }
        void Wait(int milliseconds, CancellationToken cancellation);
    }

    /// <summary>
    /// Per-file transaction steps: stage new bytes, back up, install, restore and remove; Backup
    /// returns a bool result.
    /// </summary>
    interface IUpdateTransactionStore
    {
        void Stage(string name, byte[] bytes);
        bool Backup(string name);
        void Install(string name);
        void Restore(string name);
        void RemoveInstalled(string name);
    }

    /// <summary>
    /// Reports why advanced cleanup is unavailable, or runs one action with cancellation and
    /// progress.
    /// </summary>
    interface IAdvancedCleanupBackend
    {
        string UnavailableReason();
        AdvancedCleanupActionResult Run(AdvancedCleanupAction action,
            CancellationToken cancellation,
            IProgress<CleanupProgress> progress);
    }
}
