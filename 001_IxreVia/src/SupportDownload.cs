// SKELETON: to be replaced by the real implementation.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace IxreVia
{
    internal static class SupportDownload
    {
        internal static Task InstallAsync(CancellationToken cancellation, IProgress<string> progress) { throw new NotImplementedException(); }
    }
}
