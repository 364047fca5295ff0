/*
 * Holds one update's version, download URI, SHA-256 string, byte count, notes and a manifest byte
 * array, fixed at construction.
 */
using System;

namespace IxreVia
{
    internal sealed class UpdateRelease
    {
        private readonly byte[] signedManifest;

        internal UpdateRelease(Version version, Uri downloadUri, string sha256, long bytes, string notes, byte[] manifest)
        {
            Version = version;
            DownloadUri = downloadUri;
            Sha256 = sha256;
            Bytes = bytes;
            Notes = notes;
            // Copied here and again in GetSignedManifest, so neither the caller's array nor a
            // returned copy can change the stored bytes. A null manifest fails here.
            signedManifest = (byte[])manifest.Clone();
        }

        internal Version Version { get; private set; }

        internal Uri DownloadUri { get; private set; }

        internal string Sha256 { get; private set; }

        internal long Bytes { get; private set; }

        internal string Notes { get; private set; }

        internal byte[] GetSignedManifest() { return (byte[])signedManifest.Clone(); }
    }
}
