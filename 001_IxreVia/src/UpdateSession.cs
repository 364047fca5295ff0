// SKELETON: to be replaced by the real implementation.
using System;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace IxreVia
{
    internal static class UpdateStartup
    {
        internal static void ValidateNonce(string nonce) { throw new NotImplementedException(); }
        internal static string ConfirmHealthyStart(string applicationDirectory, string nonce) { throw new NotImplementedException(); }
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

    internal sealed class UpdateInstallSession : IDisposable
    {
        internal UpdateInstallSession(string applicationDirectory, string sessionDirectory) { throw new NotImplementedException(); }
        internal string DirectoryPath { get { throw new NotImplementedException(); } }
        internal string CleanerArchivePath { get { throw new NotImplementedException(); } }
        internal Task PrepareAsync(UpdateRelease release, CancellationToken cancellation) { throw new NotImplementedException(); }
        internal Task StartHelperAsync(CancellationToken cancellation) { throw new NotImplementedException(); }
        public void Dispose() { }
    }
}
