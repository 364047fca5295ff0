/*
 * Checks the update path piece by piece without a network. It covers the transaction that stages,
 * backs up and installs files and undoes them on failure, and the ready marker published by rename
 * and read back against a nonce. It also covers the one-attempt-per-version rule, the nonce
 * format, reading the version from the built cleaner's executable, manifest parsing and signature
 * checking, and archive validation. Archives and the executable image come from the test's own
 * build, so the expected version always matches what was built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace IxreVia.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// 32 lowercase hexadecimal characters, the form ValidateNonce accepts. Each refused nonce
        /// below breaks one part of that form.
        /// </summary>
        const string Nonce = "0123456789abcdef0123456789abcdef";

        /// <summary>
        /// Logs every call in order and fails on purpose. Installing the config throws, backup
        /// reports nothing saved for LISEZ-MOI.txt, and FailingUndo names a file whose removal and
        /// restore both throw.
        /// </summary>
        sealed class RecordingStore : IUpdateTransactionStore
        {
            internal readonly List<string> Log = new List<string>();
            internal string FailingUndo;
            public void Stage(string name, byte[] bytes) { Log.Add("stage " + name); }
            public bool Backup(string name) { Log.Add("backup " + name); return name != "LISEZ-MOI.txt"; }
            public void Install(string name)
            {
                Log.Add("install " + name);
                if (name == "NettoyagePC.exe.config") throw new IOException("disque plein");
            }
            public void Restore(string name) { Log.Add("restore " + name); if (name == FailingUndo) throw new IOException("restauration impossible"); }
            public void RemoveInstalled(string name) { Log.Add("remove " + name); if (name == FailingUndo) throw new IOException("suppression impossible"); }
        }

        [Theory]
        [InlineData(null)]
        [InlineData("NettoyagePC.exe")]
        public void ApplyUndoesInReverseWhenTheSecondInstallFails(string failingUndo)
        {
            // null lets every undo step succeed; naming the executable makes both its removal and
            // its restore throw.
            RecordingStore store = new RecordingStore { FailingUndo = failingUndo };
            List<UpdatePayload> payload = new List<UpdatePayload>
            {
                new UpdatePayload("NettoyagePC.exe", new byte[] { 1 }),
                new UpdatePayload("NettoyagePC.exe.config", new byte[] { 2 }),
                new UpdatePayload("LISEZ-MOI.txt", new byte[] { 3 })
            };
            UpdateTransactionException error = Assert.Throws<UpdateTransactionException>(delegate { UpdateTransaction.Apply(payload, store); });
            // Staging and then backup each cover every file before the first install. After the
            // config install throws, undo removes the installed executable, then restores the
            // config and the executable from backup. With FailingUndo set, both executable steps
            // still appear, so undo keeps going past a failing step.
            Assert.Equal(new[]
            {
                "stage NettoyagePC.exe", "stage NettoyagePC.exe.config", "stage LISEZ-MOI.txt",
                "backup NettoyagePC.exe", "backup NettoyagePC.exe.config", "backup LISEZ-MOI.txt",
                "install NettoyagePC.exe", "install NettoyagePC.exe.config",
                // The failed install is not removed; LISEZ-MOI.txt had no backup to restore.
                "remove NettoyagePC.exe", "restore NettoyagePC.exe.config", "restore NettoyagePC.exe"
            }, store.Log);
            // The install error stays the inner exception whatever happened during the rollback.
            Assert.Equal("disque plein", error.InnerException.Message);
            // Undo errors are appended after the fixed warning, joined by " | " in the order they
            // occurred: removal first, then restore.
            Assert.Equal(failingUndo == null, error.RollbackSucceeded);
            if (failingUndo == null) Assert.Equal("Mise à jour interrompue ; fichiers précédents rétablis.", error.Message);
            else Assert.Equal("Rétablissement incomplet. Conserver le dossier de sauvegarde. suppression impossible | restauration impossible", error.Message);
        }

        [Fact]
        public void ReadyMarkerIsMissingExactOrRefused()
        {
            Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
            // A missing path throws FileNotFoundException, which TryReadReady reports as false
            // rather than as an error.
            Func<string, byte[]> read = delegate (string path)
            {
                byte[] bytes;
                if (!files.TryGetValue(path, out bytes)) throw new FileNotFoundException(path);
                return bytes;
            };
            string ready = Path.Combine("session", "ready.txt");
            Assert.False(UpdateHandoffProtocol.TryReadReady(ready, Nonce, read));
            // Publishing writes through the first delegate and renames through the second.
            // Afterwards only ready.txt remains, so the written file was moved onto that name.
            UpdateHandoffProtocol.PublishReady("session", Nonce, delegate (string path, byte[] bytes) { files.Add(path, bytes); },
                delegate (string from, string to) { files.Add(to, files[from]); files.Remove(from); });
            Assert.Equal(new[] { ready }, files.Keys);
            Assert.True(UpdateHandoffProtocol.TryReadReady(ready, Nonce, read));
            // A marker holding another nonce is an error, not a missing marker.
            files[ready] = Encoding.ASCII.GetBytes(Nonce.Replace('0', '1'));
            Assert.Throws<InvalidDataException>(delegate { UpdateHandoffProtocol.TryReadReady(ready, Nonce, read); });
            // A trailing CR LF is refused too, so the marker must hold exactly the nonce bytes.
            files[ready] = Encoding.ASCII.GetBytes(Nonce + "\r\n");
            Assert.Throws<InvalidDataException>(delegate { UpdateHandoffProtocol.TryReadReady(ready, Nonce, read); });
        }

        /// <summary>
        /// With the helper started, only abort runs and the session is kept; otherwise abort runs
        /// and the session is then deleted.
        /// </summary>
        [Theory]
        [InlineData(true, "abort")]
        [InlineData(false, "abort delete")]
        public void CancelPreparedKeepsTheSessionOfAStartedHelper(bool helperStarted, string expected)
        {
            List<string> steps = new List<string>();
            UpdateHandoffProtocol.CancelPrepared(helperStarted, delegate { steps.Add("abort"); }, delegate { steps.Add("delete"); });
            Assert.Equal(expected, string.Join(" ", steps));
        }

        [Fact]
        public void AnAttemptMayBeginOnlyOncePerVersion()
        {
            // 64 hexadecimal characters, the length of a SHA-256 digest written in hex.
            string hash = new string('a', 64);
            Assert.True(UpdateAttemptPolicy.MayBegin("1.3.0.0", hash, null));
            UpdateAttemptRecord failed = new UpdateAttemptRecord { Version = "1.3.0.0", ArchiveSha256 = new string('b', 64), Status = "failed" };
            // A failed attempt already recorded for this version blocks another, even when the
            // archive hash differs.
            Assert.False(UpdateAttemptPolicy.MayBegin("1.3.0.0", hash, failed));
            failed.Version = "1.2.0.0";
            // A record for a version other than the one offered is refused as invalid data rather
            // than read as permission.
            Assert.Throws<InvalidDataException>(delegate { UpdateAttemptPolicy.MayBegin("1.3.0.0", hash, failed); });
            // A padded last component makes the version string invalid even with no record.
            Assert.Throws<InvalidDataException>(delegate { UpdateAttemptPolicy.MayBegin("1.3.0.00", hash, null); });
        }

        [Theory]
        [InlineData(null)]
        [InlineData("0123456789abcdef0123456789abcde")]
        [InlineData("0123456789ABCDEF0123456789ABCDEF")]
        [InlineData("0123456789abcdef0123456789abcdeg")]
        public void NonceRuleRefuses(string nonce)
        {
            // The valid nonce passes first, so each refusal comes from the case's own fault: null,
            // 31 characters, upper case, or a non-hex letter.
            UpdateStartup.ValidateNonce(Nonce);
            Assert.Throws<InvalidDataException>(delegate { UpdateStartup.ValidateNonce(nonce); });
        }

        /// <summary>
        /// The cleaner's own assembly file, read as bytes, gives a genuine executable image.
        /// </summary>
        static byte[] BuiltCleaner() { return File.ReadAllBytes(typeof(UpdateStartup).Assembly.Location); }
        /// <summary>
        /// The version that the executable reader and the archive's root folder are expected to
        /// match.
        /// </summary>
        static readonly Version BuiltVersion = typeof(MainForm).Assembly.GetName().Version;

        [Fact]
        public void PortableExecutableVersionReadsTheBuiltCleaner()
        {
            byte[] image = BuiltCleaner();
            string name;
            Assert.Equal(BuiltVersion, PortableExecutableVersion.Read(image, out name));
            Assert.Equal("NettoyagePC", name);
            // Keeping only the first half of the image must be refused as invalid data.
            Array.Resize(ref image, image.Length / 2);
            Assert.Throws<InvalidDataException>(delegate { PortableExecutableVersion.Read(image, out name); });
        }

        /// <summary>
        /// Created on the first call to Manifest and reused by every later call.
        /// </summary>
        static string forgedSignature;

        static byte[] Manifest(string extraField)
        {
            const string version = "1.3.0.0";
            string url = "https://updates.example/maintenance/stable/SYNOZA-Maintenance-" + version + "-update.zip";
            string sha = new string('c', 64);
            string notes;
            using (SHA256 hash = SHA256.Create()) notes = UpdateChannel.ToHex(hash.ComputeHash(Encoding.UTF8.GetBytes("Notes")));
            // The signed text puts each field on its own line in a fixed order, ending with a
            // newline. The notes enter as the SHA-256 hex of their UTF-8 bytes.
            string payload = "1\nsynoza-maintenance\nstable\n" + version + "\n" + url + "\n" + sha + "\n" + 1234.ToString(CultureInfo.InvariantCulture) + "\n" + notes + "\n";
            // A 3072-bit key is slow to make, so one forged signature serves every case.
            if (forgedSignature == null)
                using (RSACryptoServiceProvider forger = new RSACryptoServiceProvider(3072))
                    forgedSignature = Convert.ToBase64String(forger.SignData(Encoding.UTF8.GetBytes(payload), CryptoConfig.MapNameToOID("SHA256")));
            // The JSON fields keep the same order, with the optional extra field placed just
            // before the signature.
            return Encoding.UTF8.GetBytes("{\"schema\":1,\"product\":\"synoza-maintenance\",\"channel\":\"stable\",\"version\":\"" + version + "\",\"url\":\"" + url
                + "\",\"sha256\":\"" + sha + "\",\"bytes\":1234,\"notes\":\"Notes\"," + extraField + "\"signature\":\"" + forgedSignature + "\"}");
        }

        [Theory]
        [InlineData("bom")]
        [InlineData("utf8")]
        [InlineData("field")]
        [InlineData("forged")]
        public void ParseAndVerifyRefuses(string fault)
        {
            // Each fault changes one thing in an otherwise well-formed manifest. The forged case
            // changes nothing, because its signature comes from a key made in the test.
            byte[] manifest = Manifest(fault == "field" ? "\"extra\":\"x\"," : "");
            // Prefixes the three-byte UTF-8 byte-order mark.
            if (fault == "bom") { byte[] marked = new byte[manifest.Length + 3]; marked[0] = 0xef; marked[1] = 0xbb; marked[2] = 0xbf; manifest.CopyTo(marked, 3); manifest = marked; }
            // A lone continuation byte inside the notes.
            if (fault == "utf8") manifest[Encoding.ASCII.GetString(manifest).IndexOf("\"Notes\"", StringComparison.Ordinal) + 1] = 0x80;
            // Every fault surfaces as InvalidDataException; the inner exception shows which check
            // failed.
            InvalidDataException error = Assert.Throws<InvalidDataException>(delegate { UpdateChannel.ParseAndVerify(manifest); });
            if (fault == "bom") Assert.Contains("BOM", error.Message);
            if (fault == "utf8") Assert.IsType<DecoderFallbackException>(error.InnerException);
            if (fault == "field") Assert.IsType<SerializationException>(error.InnerException);
            // Only a manifest that passed every parsing rule reaches the signature check.
            if (fault == "forged") Assert.IsType<CryptographicException>(error.InnerException);
        }

        static MemoryStream Archive(bool fourthFile)
        {
            // Every entry sits under one root folder named with the built version in four parts.
            string root = "SYNOZA-Maintenance-" + BuiltVersion.ToString(4) + "/";
            MemoryStream stream = new MemoryStream();
            // leaveOpen keeps the stream usable after the archive is finished, so it can be
            // rewound and read.
            using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                Add(zip, root + "NettoyagePC.exe", BuiltCleaner());
                Add(zip, root + "NettoyagePC.exe.config", Encoding.UTF8.GetBytes("<configuration />"));
                Add(zip, root + "LISEZ-MOI.txt", Encoding.UTF8.GetBytes("Lisez-moi"));
                if (fourthFile) Add(zip, root + "outil.dll", new byte[] { 1, 2, 3 });
            }
            // Rewound so validation reads from the first byte.
            stream.Position = 0;
            return stream;
        }

        static void Add(ZipArchive zip, string name, byte[] bytes)
        {
            using (Stream output = zip.CreateEntry(name).Open()) output.Write(bytes, 0, bytes.Length);
        }

        [Fact]
        public void ValidateArchiveAcceptsTheCleanerPackageOnly()
        {
            // The release version equals the built version, matching the archive's root folder and
            // executable.
            UpdateRelease release = new UpdateRelease(BuiltVersion, new Uri("https://updates.example/x.zip"), new string('d', 64), 1, "", new byte[] { 1 });
            using (MemoryStream archive = Archive(false)) UpdateChannel.ValidateArchive(archive, release);
            using (MemoryStream archive = Archive(true))
            {
                // One unlisted extra file refuses the whole archive with the general message.
                InvalidDataException error = Assert.Throws<InvalidDataException>(delegate { UpdateChannel.ValidateArchive(archive, release); });
                Assert.Equal("L’archive contient un chemin, un fichier ou une taille non autorisé.", error.Message);
            }
        }
    }
}
