/*
 * Checks a fixed update channel, downloads the archive it advertises, and accepts that archive
 * only after several layers of checks pass. CheckAsync fetches the manifest through
 * FetchManifestAsync. ParseAndVerify then checks the manifest's encoding, JSON shape, field values
 * and RSA-SHA256 signature, and builds an UpdateRelease, which is returned only if its version is
 * above the running assembly's. DownloadAsync re-verifies that release from its stored manifest
 * bytes and streams the archive into a uniquely named partial file. It checks the size and
 * SHA-256, and ValidateArchive inspects the ZIP directory and every entry before the partial file
 * is moved into place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace IxreVia
{
    /// <summary>
    /// Holds no instance state: the instance methods only use the constants and static helpers, so
    /// one instance can serve any number of checks.
    /// </summary>
    internal sealed class UpdateChannel
    {
        internal const string ManifestUrl = "https://updates.example/maintenance/stable/latest.json";
        /// <summary>
        /// 64 MiB cap on the compressed archive; a signed manifest that declares more bytes is
        /// rejected before any download starts.
        /// </summary>
        internal const long MaximumArchiveBytes = 67108864L;
        /// <summary>
        /// 128 MiB cap on the sum of the declared uncompressed entry sizes, which limits how much a
        /// small archive may expand to.
        /// </summary>
        private const long MaximumExpandedBytes = 134217728L;
        /// <summary>
        /// 64 KiB cap on the manifest, also reused as the read buffer size and the FileStream
        /// buffer size for downloads and hashing.
        /// </summary>
        private const int MaximumManifestBytes = 64 * 1024;
        /// <summary>
        /// Returns null, not an exception, when the signed version is not strictly newer than the
        /// running assembly's version.
        /// </summary>
        internal async Task<UpdateRelease> CheckAsync(CancellationToken cancellationToken)
        {
            byte[] manifest = await FetchManifestAsync(new Uri(ManifestUrl), cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            var release = ParseAndVerify(manifest);
            return IsNewerThan(release, Assembly.GetExecutingAssembly().GetName().Version) ? release : null;
        }
        internal static async Task<byte[]> FetchManifestAsync(Uri endpoint, CancellationToken cancellationToken)
        {
            // Only the exact fixed channel address is accepted, compared as an absolute URI, so a
            // caller cannot point manifest retrieval anywhere else.
            if (endpoint == null || endpoint.AbsoluteUri != ManifestUrl) throw new InvalidDataException("Le manifeste ne correspond pas à un canal SYNOZA autorisé.");
            byte[] result;
            using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // The 4-second deadline is linked to the caller's token, so it covers both the
                // connection and the body read; on expiry the registration below aborts the
                // request.
                deadline.CancelAfter(4000);
                HttpWebRequest request = CreateRequest(endpoint, 4000);
                using (deadline.Token.Register(request.Abort))
                {
                    try
                    {
                        using (HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false))
                    {
                        ValidateResponse(response, endpoint);
                        // ContentLength is -1 when the server omits it, which passes this check;
                        // the loop below then enforces the cap while reading.
                        if (response.ContentLength > MaximumManifestBytes) throw new InvalidDataException("Le manifeste de mise à jour est trop volumineux.");
                        using (Stream source = response.GetResponseStream())
                        using (MemoryStream memory = new MemoryStream())
                        {
                            byte[] buffer = new byte[8 * 1024];
                            int read;
                            while ((read = await source.ReadAsync(buffer, 0, buffer.Length, deadline.Token).ConfigureAwait(false)) != 0)
                            {
                                // Checked before writing, so the buffer never holds more than 64
                                // KiB even if the server lied about or omitted the length.
                                if (memory.Length + read > MaximumManifestBytes) throw new InvalidDataException("Le manifeste de mise à jour est trop volumineux.");
                                memory.Write(buffer, 0, read);
                            }
                            result = memory.ToArray();
                        }
                    }
                    }
                    catch (Exception)
                    {
                        // Turns the failure caused by an abort into OperationCanceledException or
                        // TimeoutException; for any other failure it returns and the original
                        // exception is rethrown.
                        ThrowCancellationOrTimeout(cancellationToken, deadline.Token);
                        throw;
                    }
                }
            }
            // Reports a cancellation that arrived after the last read completed but before the
            // method returned.
            cancellationToken.ThrowIfCancellationRequested();
            return result;
        }
        /// <summary>
        /// Delegates directly to DownloadAsync with the same arguments.
        /// </summary>
        internal Task DownloadToStagingAsync(UpdateRelease release, string destination, CancellationToken cancellationToken) { return DownloadAsync(release, destination, cancellationToken); }
        internal async Task DownloadAsync(UpdateRelease release, string destination, CancellationToken cancellationToken)
        {
            if (release == null) throw new ArgumentNullException("release");
            // Re-parses the stored manifest bytes and re-checks the signature, so the URI, size
            // and hash used below come from the verified document, not from the release object's
            // fields.
            release = ParseAndVerify(release.GetSignedManifest());
            if (!IsNewerThan(release, Assembly.GetExecutingAssembly().GetName().Version)) throw new InvalidOperationException("Cette version ne constitue pas une mise à jour.");
            if (string.IsNullOrWhiteSpace(destination)) throw new ArgumentException("Choisissez un fichier ZIP de destination.", "destination");
            string fullPath = Path.GetFullPath(destination);
            // Rejects UNC paths and any colon after the drive letter. For example, C:\out\a.zip
            // passes, while C:\out\a.zip:x is refused because it names an alternate data stream.
            if (!string.Equals(Path.GetExtension(fullPath), ".zip", StringComparison.OrdinalIgnoreCase) || fullPath.StartsWith(@"\\", StringComparison.Ordinal) || fullPath.IndexOf(':', 2) >= 0) throw new InvalidDataException("La destination doit être une archive .zip sur un disque local ou une clé USB.");
            if (!Directory.Exists(Path.GetDirectoryName(fullPath))) throw new DirectoryNotFoundException("Le dossier de destination n’existe pas.");
            cancellationToken.ThrowIfCancellationRequested();
            // A random suffix plus FileMode.CreateNew means this download never opens a file that
            // already exists; the destination is only touched at the final rename.
            string partial = fullPath + "." + Guid.NewGuid().ToString("N") + ".part";
            bool created = false;
            try
            {
                using (FileStream output = new FileStream(partial, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, MaximumManifestBytes, FileOptions.Asynchronous))
                {
                    // From here on, the finally block deletes the partial file if anything throws,
                    // until the rename succeeds.
                    created = true;
                    using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                    {
                        // The total transfer is limited to 120 seconds, while each request-level
                        // operation gets 15 seconds.
                        deadline.CancelAfter(120000);
                        HttpWebRequest request = CreateRequest(release.DownloadUri, 15000);
                        using (deadline.Token.Register(request.Abort))
                        {
                            try
                            {
                                using (HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false))
                                {
                        ValidateResponse(response, release.DownloadUri);
                        // A declared length must match the signed size exactly; a missing length
                        // (-1) is allowed and is checked by the running total instead.
                        if (response.ContentLength >= 0 && response.ContentLength != release.Bytes) throw new InvalidDataException("La taille annoncée du téléchargement ne correspond pas au manifeste signé.");
                        using (Stream source = response.GetResponseStream())
                        {
                            byte[] buffer = new byte[MaximumManifestBytes];
                            long total = 0;
                            int read;
                            while ((read = await source.ReadAsync(buffer, 0, buffer.Length, deadline.Token).ConfigureAwait(false)) != 0)
                            {
                                total += read;
                                // Stops the transfer as soon as it goes past the signed size, so
                                // an oversized body is never fully written to disk.
                                if (total > release.Bytes) throw new InvalidDataException("Le téléchargement dépasse la taille signée.");
                                await output.WriteAsync(buffer, 0, read, deadline.Token).ConfigureAwait(false);
                            }
                            if (total != release.Bytes) throw new InvalidDataException("Le téléchargement est incomplet.");
                        }
                                }
                            }
                            catch (Exception)
                            {
                                ThrowCancellationOrTimeout(cancellationToken, deadline.Token);
                                throw;
                            }
                        }
                    }
                    // Flushed and rewound so verification hashes what is actually on disk, through
                    // the same still-open handle with no sharing.
                    await output.FlushAsync(cancellationToken).ConfigureAwait(false);
                    output.Position = 0;
                    // Hashes and structurally validates the archive while it is still held under
                    // its partial name.
                    VerifyDownloadedArchive(output, release, cancellationToken);
                }
                cancellationToken.ThrowIfCancellationRequested();
                // File.Replace swaps the file into an existing destination without deleting it
                // first; otherwise a plain move is enough.
                if (File.Exists(fullPath)) File.Replace(partial, fullPath, null); else File.Move(partial, fullPath);
                // Cleared only after the rename, so a successfully placed archive is not deleted
                // by the finally block.
                created = false;
            }
            finally
            {
                // Cleanup errors are swallowed so that they do not hide the exception that caused
                // the failure.
                if (created) { try { File.Delete(partial); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
            }
        }
        internal static bool IsNewerThan(UpdateRelease release, Version current)
        {
            if (release == null) throw new ArgumentNullException("release");
            if (current == null) throw new ArgumentNullException("current");
            return release.Version.CompareTo(current) > 0;
        }
        internal static UpdateRelease ParseAndVerify(byte[] manifestBytes)
        {
            return ParseAndVerifyCore(manifestBytes, UpdateTrust.PublicKeyXml);
        }

        /// <summary>
        /// Runs the checks cheapest first (size, BOM, UTF-8, JSON structure, field rules,
        /// signature), so malformed input is refused before any cryptographic work.
        /// </summary>
        private static UpdateRelease ParseAndVerifyCore(byte[] manifestBytes, string publicKeyXml)
        {
            if (manifestBytes == null || manifestBytes.Length == 0 || manifestBytes.Length > MaximumManifestBytes) throw new InvalidDataException("Le manifeste de mise à jour a une taille invalide.");
            if (manifestBytes.Length >= 3 && manifestBytes[0] == 0xef && manifestBytes[1] == 0xbb && manifestBytes[2] == 0xbf) throw new InvalidDataException("Le manifeste doit être encodé en UTF-8 sans BOM.");
            // The decoded string is discarded; the call only makes the encoder throw on invalid
            // byte sequences.
            try { StrictUtf8.GetString(manifestBytes); }
            catch (DecoderFallbackException error) { throw new InvalidDataException("Le manifeste n’est pas un document UTF-8 valide.", error); }
            Manifest manifest;
            try
            {
                ValidateSingleJsonObject(manifestBytes);
                ValidateManifestShape(manifestBytes);
                using (MemoryStream input = new MemoryStream(manifestBytes, false))
                {
                    var serializer = new DataContractJsonSerializer(typeof(Manifest), new DataContractJsonSerializerSettings { MaxItemsInObjectGraph = 32 });
                    manifest = (Manifest)serializer.ReadObject(input);
                    // After deserializing, the stream must be fully consumed, which adds a second
                    // guard against trailing content alongside ValidateSingleJsonObject.
                    if (input.Position != input.Length) throw new SerializationException("Données supplémentaires dans le manifeste.");
                }
            }
            catch (Exception error)
            {
                // Only parser-related exceptions are wrapped as InvalidDataException; anything
                // else propagates unchanged.
                if (!(error is SerializationException || error is ArgumentException || error is System.Xml.XmlException)) throw;
                throw new InvalidDataException("Le manifeste de mise à jour n’est pas reconnu.", error);
            }
            if (manifest == null || manifest.Schema != 1 || manifest.Product != "synoza-maintenance" || manifest.Channel != "stable") throw new InvalidDataException("Le produit ou le canal de mise à jour n’est pas reconnu.");
            Version version;
            if (manifest.Version == null || !Version.TryParse(manifest.Version, out version) || version.Build < 0 || version.Revision < 0 || version.ToString(4) != manifest.Version || version.Major > 65535 || version.Minor > 65535 || version.Build > 65535 || version.Revision > 65535) throw new InvalidDataException("Le numéro de version doit contenir quatre segments canoniques.");
            // The download URL is derived from the version and must match the manifest character
            // for character, so the signed URL cannot name a different file.
            string expectedUrl = "https://updates.example/maintenance/stable/SYNOZA-Maintenance-" + manifest.Version + "-update.zip";
            Uri validatedUri;
            if (manifest.Url != expectedUrl || !Uri.TryCreate(manifest.Url, UriKind.Absolute, out validatedUri) || validatedUri.Scheme != Uri.UriSchemeHttps || validatedUri.Host != "updates.example" || validatedUri.Port != 443 || validatedUri.UserInfo.Length != 0) throw new InvalidDataException("L’adresse de téléchargement n’appartient pas au canal SYNOZA autorisé.");
            if (!IsLowerHexHash(manifest.Sha256) || manifest.Bytes < 1 || manifest.Bytes > MaximumArchiveBytes) throw new InvalidDataException("L’empreinte ou la taille de l’archive n’est pas valide.");
            if (manifest.Notes == null || manifest.Notes.Length > 4000) throw new InvalidDataException("Les notes de version sont trop volumineuses ou absentes.");
            // CRLF is replaced before lone CR; in the other order each CRLF would become two line
            // feeds and the notes hash would change.
            string notes = manifest.Notes.Replace("\r\n", "\n").Replace("\r", "\n");
            foreach (char character in notes) if (char.IsControl(character) && character != '\n' && character != '\t') throw new InvalidDataException("Les notes de version contiennent un caractère non autorisé.");
            byte[] signature;
            try
            {
                // 1368 base64 characters is the encoding of 1024 bytes, the signature size for the
                // largest accepted key of 8192 bits.
                if (string.IsNullOrEmpty(manifest.Signature) || manifest.Signature.Length > 1368) throw new FormatException("Signature absente ou trop volumineuse.");
                signature = Convert.FromBase64String(manifest.Signature);
                // Re-encoding and comparing rejects non-canonical base64, such as extra whitespace
                // or nonzero padding bits, so each signature has a single accepted text.
                if (Convert.ToBase64String(signature) != manifest.Signature) throw new FormatException("Signature non canonique.");
            }
            catch (FormatException error) { throw new InvalidDataException("La signature de la mise à jour n’est pas valide.", error); }
            // The signed payload is newline-terminated fields in a fixed order; the notes enter as
            // the hex SHA-256 of their normalized UTF-8 bytes, so a signer must build exactly this
            // text.
            string payload = "1\nsynoza-maintenance\nstable\n" + manifest.Version + "\n" + manifest.Url + "\n" + manifest.Sha256 + "\n" + manifest.Bytes.ToString(CultureInfo.InvariantCulture) + "\n" + ComputeHash(StrictUtf8.GetBytes(notes)) + "\n";
            try
            {
                if (string.IsNullOrWhiteSpace(publicKeyXml)) throw new CryptographicException("La clé publique du canal est absente.");
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    // Keeps the imported public key out of the persistent key container.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(publicKeyXml);
                    // Also requires a public-only key of 3072 to 8192 bits and a signature as long
                    // as the modulus; a 3072-bit key, for example, needs exactly 384 signature
                    // bytes.
                    if (!rsa.PublicOnly || rsa.KeySize < 3072 || rsa.KeySize > 8192 || signature.Length != rsa.KeySize / 8 || !rsa.VerifyData(StrictUtf8.GetBytes(payload), CryptoConfig.MapNameToOID("SHA256"), signature)) throw new CryptographicException("Signature RSA-SHA256 non reconnue.");
                }
            }
            catch (CryptographicException error) { throw new InvalidDataException("L’authenticité de la mise à jour n’a pas pu être vérifiée.", error); }
            // The parsed, normalized values travel with the original manifest bytes, which
            // DownloadAsync later re-verifies.
            return new UpdateRelease(version, validatedUri, manifest.Sha256, manifest.Bytes, notes, manifestBytes);
        }
        internal static void VerifyDownloadedArchive(Stream archive, UpdateRelease release) { VerifyDownloadedArchive(archive, release, CancellationToken.None); }
        /// <summary>
        /// The size is checked first, then the full-stream SHA-256 against the signed lowercase
        /// hex; only a matching archive reaches the slower ZIP inspection.
        /// </summary>
        private static void VerifyDownloadedArchive(Stream archive, UpdateRelease release, CancellationToken cancellationToken)
        {
            if (archive == null) throw new ArgumentNullException("archive");
            if (release == null) throw new ArgumentNullException("release");
            if (!archive.CanRead || !archive.CanSeek || archive.Length != release.Bytes || archive.Length > MaximumArchiveBytes) throw new InvalidDataException("La taille de l’archive ne correspond pas au manifeste signé.");
            archive.Position = 0;
            using (var sha256 = SHA256.Create())
            {
                byte[] buffer = new byte[MaximumManifestBytes]; int read;
                // Cancellation is checked once per 64 KiB chunk.
                while ((read = archive.Read(buffer, 0, buffer.Length)) != 0) { cancellationToken.ThrowIfCancellationRequested(); sha256.TransformBlock(buffer, 0, read, buffer, 0); }
                // Finishes the hash with an empty final block so that Hash becomes available.
                sha256.TransformFinalBlock(new byte[0], 0, 0);
                if (ToHex(sha256.Hash) != release.Sha256) throw new InvalidDataException("L’empreinte SHA-256 de l’archive ne correspond pas au manifeste signé.");
            }
            archive.Position = 0;
            ValidateArchive(archive, release, cancellationToken);
        }
        internal static void ValidateArchive(Stream archive, UpdateRelease release) { ValidateArchive(archive, release, CancellationToken.None); }
        private static void ValidateArchive(Stream archive, UpdateRelease release, CancellationToken cancellationToken)
        {
            if (archive == null) throw new ArgumentNullException("archive");
            if (release == null) throw new ArgumentNullException("release");
            // Repeats the size limits because this overload can be called without the hash check.
            if (!archive.CanRead || !archive.CanSeek || archive.Length < 1 || archive.Length > MaximumArchiveBytes) throw new InvalidDataException("L’archive de mise à jour est trop volumineuse ou illisible.");
            archive.Position = 0;
            // The raw end-of-directory record is checked before the ZIP reader runs, so unusual
            // layouts are refused before any parsing by the library.
            ValidateZipEnvelope(archive);
            archive.Position = 0;
            string root = "SYNOZA-Maintenance-" + release.Version.ToString(4) + "/";
            // Only these three paths under a versioned folder may hold data, and the ordinal
            // comparison makes them case-sensitive.
            var allowed = new HashSet<string>(StringComparer.Ordinal) { root + "NettoyagePC.exe", root + "NettoyagePC.exe.config", root + "LISEZ-MOI.txt" };
            // The case-insensitive set also catches names that differ only by case, which would
            // collide when extracted on Windows.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long expanded = 0;
            using (System.IO.Compression.ZipArchive zip = new System.IO.Compression.ZipArchive(archive, System.IO.Compression.ZipArchiveMode.Read, true))
            {
                // Three files plus an optional directory entry for the root folder allows 3 or 4
                // entries.
                if (zip.Entries.Count < 3 || zip.Entries.Count > 4) throw new InvalidDataException("L’archive contient un nombre de fichiers non autorisé.");
                foreach (System.IO.Compression.ZipArchiveEntry entry in zip.Entries)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string name = entry.FullName;
                    // The high 16 bits carry Unix file type bits, where 0xA000 marks a symbolic
                    // link; the low bits carry Windows attributes, where 0x400 marks a reparse
                    // point.
                    if (!seen.Add(name) || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000 || (entry.ExternalAttributes & 0x400) != 0) throw new InvalidDataException("L’archive contient un doublon ou un lien non autorisé.");
                    if (name == root) { if (entry.Length != 0) throw new InvalidDataException("Le dossier de l’archive contient des données inattendues."); continue; }
                    // The subtraction form keeps the running total from overflowing. For example,
                    // with 100 MiB already counted, a 40 MiB entry fails because 100 MiB exceeds
                    // 128 - 40 = 88 MiB.
                    if (!allowed.Contains(name) || entry.Length < 1 || entry.Length > MaximumExpandedBytes || expanded > MaximumExpandedBytes - entry.Length) throw new InvalidDataException("L’archive contient un chemin, un fichier ou une taille non autorisé.");
                    expanded += entry.Length;
                    // Only the executable is kept in memory, for the version check; every other
                    // entry is just read to the end to prove its declared length.
                    using (Stream input = entry.Open())
                    using (MemoryStream retainedExecutable = name == root + "NettoyagePC.exe" ? new MemoryStream() : null)
                    {
                        byte[] buffer = new byte[MaximumManifestBytes]; long valid = 0; int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) != 0)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            valid += read;
                            // Actual decompressed bytes are counted, so an entry that expands
                            // beyond its declared length fails during the read instead of after
                            // it.
                            if (valid > entry.Length) throw new InvalidDataException("Le contenu décompressé dépasse la taille annoncée.");
                            if (retainedExecutable != null) retainedExecutable.Write(buffer, 0, read);
                        }
                        if (valid != entry.Length) throw new InvalidDataException("Un fichier de l’archive est incomplet.");
                        if (retainedExecutable != null) VerifyExecutableVersion(retainedExecutable.ToArray(), release.Version);
                    }
                }
                // The count and allowed-name checks alone would still accept a root folder entry
                // with only two files, so the presence of all three is confirmed here.
                if (!seen.Contains(root + "NettoyagePC.exe") || !seen.Contains(root + "NettoyagePC.exe.config") || !seen.Contains(root + "LISEZ-MOI.txt")) throw new InvalidDataException("L’archive ne contient pas les fichiers de l’application.");
            }
        }

        internal static void VerifyExecutableVersion(byte[] executable, Version expected)
        {
            try
            {
                string productName;
                // Reads the executable's embedded version and product name from its bytes; an
                // OverflowException from that read becomes InvalidDataException.
                Version metadataVersion = PortableExecutableVersion.Read(executable, out productName);
                if (productName != "NettoyagePC" || metadataVersion != expected) throw new InvalidDataException("La version interne du nettoyeur ne correspond pas au manifeste signé.");
            }
            catch (OverflowException error) { throw new InvalidDataException("Métadonnées PE/.NET hors limites.", error); }
        }
        /// <summary>
        /// Scans raw bytes for one balanced top-level object and ignores braces inside strings,
        /// including escaped quotes. For example, {"a":"}"} passes, while {"a":1}{} fails on the
        /// trailing brace.
        /// </summary>
        internal static void ValidateSingleJsonObject(byte[] bytes)
        {
            int start = 0; while (start < bytes.Length && IsJsonWhitespace(bytes[start])) start++;
            if (start == bytes.Length || bytes[start] != (byte)'{') throw new SerializationException("Un seul objet JSON est requis.");
            int depth = 0; bool inString = false; bool escaped = false;
            for (int index = start; index < bytes.Length; index++)
            {
                byte value = bytes[index];
                if (inString) { if (escaped) escaped = false; else if (value == (byte)'\\') escaped = true; else if (value == (byte)'"') inString = false; continue; }
                // Returns at the first brace that brings depth back to zero; only JSON whitespace
                // may follow it.
                if (value == (byte)'"') inString = true; else if (value == (byte)'{') depth++; else if (value == (byte)'}') { depth--; if (depth == 0) { for (int after = index + 1; after < bytes.Length; after++) if (!IsJsonWhitespace(bytes[after])) throw new SerializationException("Données supplémentaires dans le manifeste."); return; } }
            }
            throw new SerializationException("Objet JSON incomplet.");
        }
        private static bool IsJsonWhitespace(byte value) { return value == 0x20 || value == 0x09 || value == 0x0a || value == 0x0d; }
        /// <summary>
        /// Uses the JSON-to-XML reader, which turns each member into a child element whose type
        /// attribute is number or string; this catches unknown, repeated or mistyped fields, which
        /// the deserializer alone would not reject.
        /// </summary>
        private static void ValidateManifestShape(byte[] bytes)
        {
            var expected = new HashSet<string>(StringComparer.Ordinal) { "schema", "product", "channel", "version", "url", "sha256", "bytes", "notes", "signature" };
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var quotas = new System.Xml.XmlDictionaryReaderQuotas { MaxDepth = 4, MaxStringContentLength = MaximumManifestBytes, MaxArrayLength = 32, MaxBytesPerRead = 4096, MaxNameTableCharCount = 1024 };
            using (System.Xml.XmlDictionaryReader reader = JsonReaderWriterFactory.CreateJsonReader(bytes, quotas))
            {
                reader.MoveToContent();
                // The reader exposes the top-level object as an element named root with type
                // object; an empty element means {} and is refused.
                if (reader.LocalName != "root" || reader.NamespaceURI.Length != 0 || reader.GetAttribute("type") != "object" || reader.IsEmptyElement) throw new SerializationException("Le manifeste doit être un objet JSON.");
                reader.ReadStartElement();
                while (reader.MoveToContent() == System.Xml.XmlNodeType.Element)
                {
                    string name = reader.LocalName;
                    // Only schema and bytes must be JSON numbers; every other field must be a
                    // string.
                    string expectedType = name == "schema" || name == "bytes" ? "number" : "string";
                    if (reader.Depth != 1 || reader.NamespaceURI.Length != 0 || !expected.Contains(name) || !seen.Add(name) || reader.GetAttribute("type") != expectedType) throw new SerializationException("Le manifeste contient un champ inconnu, répété ou de type incorrect.");
                    // Consuming the content moves the reader to the next member; nested objects or
                    // arrays fail earlier on the type attribute.
                    reader.ReadElementContentAsString();
                }
                // All nine names must have been seen, each once.
                if (reader.NodeType != System.Xml.XmlNodeType.EndElement || reader.Depth != 0 || seen.Count != expected.Count) throw new SerializationException("Le manifeste ne contient pas les champs requis.");
                reader.ReadEndElement();
                if (reader.MoveToContent() != System.Xml.XmlNodeType.None) throw new SerializationException("Données supplémentaires dans le manifeste.");
            }
        }

        private static void ValidateZipEnvelope(Stream archive)
        {
            if (archive.Length < 22) throw new InvalidDataException("L’archive ZIP est incomplète.");
            // The end record is 22 bytes plus a comment of up to 65535 bytes, so at most 65557
            // bytes from the end need to be searched.
            int tailLength = (int)Math.Min(archive.Length, 22L + 65535);
            byte[] tail = new byte[tailLength];
            archive.Position = archive.Length - tailLength;
            int filled = 0;
            while (filled < tail.Length) { int read = archive.Read(tail, filled, tail.Length - filled); if (read == 0) throw new InvalidDataException("L’archive ZIP est incomplète."); filled += read; }
            int end = -1;
            // The search runs backwards, and a match must have a comment length that ends the
            // record exactly at the end of the file. For example, in a 1000-byte archive with no
            // comment, the record must start at index 978.
            for (int index = tail.Length - 22; index >= 0; index--) { if (ReadUInt32(tail, index) == 0x06054b50 && index + 22 + ReadUInt16(tail, index + 20) == tail.Length) { end = index; break; } }
            if (end < 0) throw new InvalidDataException("Le répertoire ZIP n’a pas été trouvé.");
            int entries = ReadUInt16(tail, end + 10);
            long centralBytes = ReadUInt32(tail, end + 12);
            long centralOffset = ReadUInt32(tail, end + 16);
            long directoryEnd = archive.Length - tailLength + end;
            // Requires a single-disk archive with the same entry count on this disk and in total,
            // 3 or 4 entries, at most 8 KiB of directory, and a directory that ends exactly where
            // the end record begins.
            if (ReadUInt16(tail, end + 4) != 0 || ReadUInt16(tail, end + 6) != 0 || ReadUInt16(tail, end + 8) != entries || entries < 3 || entries > 4 || centralBytes < 1 || centralBytes > 8192 || centralOffset + centralBytes != directoryEnd) throw new InvalidDataException("Le répertoire ZIP dépasse le format de mise à jour autorisé.");
        }
        /// <summary>
        /// Little-endian reads, as ZIP stores all multi-byte fields.
        /// </summary>
        private static int ReadUInt16(byte[] bytes, int offset) { return bytes[offset] | (bytes[offset + 1] << 8); }
        private static uint ReadUInt32(byte[] bytes, int offset) { return bytes[offset] | ((uint)bytes[offset + 1] << 8) | ((uint)bytes[offset + 2] << 16) | ((uint)bytes[offset + 3] << 24); }
        internal static HttpWebRequest CreateRequest(Uri uri, int timeout)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            // Redirects are turned off so that ValidateResponse can refuse anything other than the
            // exact requested URI.
            request.Method = "GET"; request.AllowAutoRedirect = false; request.Timeout = timeout; request.ReadWriteTimeout = timeout;
            // No decompression and no cache, so the bytes counted and hashed are exactly the bytes
            // the server sent.
            request.AutomaticDecompression = DecompressionMethods.None;
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            request.UserAgent = "SYNOZA-Maintenance/" + Assembly.GetExecutingAssembly().GetName().Version.ToString(4);
            return request;
        }
        internal static void ValidateResponse(HttpWebResponse response, Uri expected)
        {
            // Besides status 200, requires that the final URI equal the requested one and that the
            // body not be content-encoded.
            if (response.StatusCode != HttpStatusCode.OK || response.ResponseUri.AbsoluteUri != expected.AbsoluteUri || (!string.IsNullOrEmpty(response.ContentEncoding) && !string.Equals(response.ContentEncoding, "identity", StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Le serveur n’a pas fourni la ressource SYNOZA attendue ; les redirections sont refusées.");
        }
        /// <summary>
        /// User cancellation takes precedence over the deadline; if neither token fired, it returns
        /// and lets the caller rethrow the original error.
        /// </summary>
        internal static void ThrowCancellationOrTimeout(CancellationToken userToken, CancellationToken deadlineToken)
        {
            userToken.ThrowIfCancellationRequested();
            if (deadlineToken.IsCancellationRequested) throw new TimeoutException("Le serveur de mise à jour n’a pas répondu dans le délai prévu.");
        }
        /// <summary>
        /// Accepts exactly 64 lowercase hexadecimal characters, matching the output of ToHex, so
        /// the ordinal hash comparisons elsewhere work.
        /// </summary>
        internal static bool IsLowerHexHash(string hash)
        {
            if (hash == null || hash.Length != 64) return false;
            foreach (char value in hash) if (!((value >= '0' && value <= '9') || (value >= 'a' && value <= 'f'))) return false;
            return true;
        }
        private static string ComputeHash(byte[] bytes) { using (var sha256 = SHA256.Create()) return ToHex(sha256.ComputeHash(bytes)); }
        internal static string ToHex(byte[] bytes)
        {
            StringBuilder builder = new StringBuilder(bytes.Length * 2);
            // Two lowercase digits per byte, so 32 bytes of SHA-256 give 64 characters.
            foreach (byte value in bytes) builder.Append(value.ToString("x2", CultureInfo.InvariantCulture));
            return builder.ToString();
        }
        /// <summary>
        /// Constructed to emit no byte order mark and to throw on invalid bytes instead of
        /// substituting replacement characters.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Target of the deserializer. Every member is required, and its JSON name matches the
        /// names that ValidateManifestShape expects.
        /// </summary>
        [DataContract]
        private sealed class Manifest
        {
            [DataMember(Name = "schema", IsRequired = true)] public int Schema { get; set; }
            [DataMember(Name = "product", IsRequired = true)] public string Product { get; set; }
            [DataMember(Name = "channel", IsRequired = true)] public string Channel { get; set; }
            [DataMember(Name = "version", IsRequired = true)] public string Version { get; set; }
            [DataMember(Name = "url", IsRequired = true)] public string Url { get; set; }
            [DataMember(Name = "sha256", IsRequired = true)] public string Sha256 { get; set; }
            [DataMember(Name = "bytes", IsRequired = true)] public long Bytes { get; set; }
            [DataMember(Name = "notes", IsRequired = true)] public string Notes { get; set; }
            [DataMember(Name = "signature", IsRequired = true)] public string Signature { get; set; }
        }
    }

    /// <summary>
    /// Copies the content on the way in and on every read, so the caller and this object never
    /// share an array; a null content stays null.
    /// </summary>
    internal sealed class UpdatePayload
    {
        private readonly byte[] bytes;
        internal string Name { get; private set; }
        internal UpdatePayload(string name, byte[] content) { Name = name; bytes = content == null ? null : (byte[])content.Clone(); }
        internal byte[] GetBytes() { return bytes == null ? null : (byte[])bytes.Clone(); }
    }

    /// <summary>
    /// An IOException that also records whether rolling back the failed operation succeeded.
    /// </summary>
    internal sealed class UpdateTransactionException : IOException
    {
        internal bool RollbackSucceeded { get; private set; }
        internal UpdateTransactionException(string message, Exception error, bool rollbackSucceeded) : base(message, error) { RollbackSucceeded = rollbackSucceeded; }
    }
}
