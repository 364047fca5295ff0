// SKELETON: to be replaced by the real implementation.
using System;

namespace IxreVia
{
    internal static class DesktopShortcut
    {
        /// <summary>Creates or replaces "Desktop\name.lnk" pointing at target, started in workingDirectory.</summary>
        internal static string Create(string name, string target, string workingDirectory) { throw new NotImplementedException(); }
    }
}
