// SKELETON: to be replaced by the real implementation.
using System;

namespace MimeZo
{
    internal static class Installer
    {
        internal static void Install() { throw new NotImplementedException(); }
    }
}
