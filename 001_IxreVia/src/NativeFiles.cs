// SKELETON: to be replaced by the real implementation.
using System;
using System.Collections.Generic;
using Microsoft.Win32.SafeHandles;

namespace IxreVia
{
    internal static class NativeFiles
    {
        internal sealed class DirectoryChain : IDisposable
        {
            internal DirectoryChain(string path) { throw new NotImplementedException(); }
            internal SafeFileHandle FinalHandle { get { throw new NotImplementedException(); } }
            internal FileInformation FinalInformation { get { throw new NotImplementedException(); } }
            public void Dispose() { }
        }

        internal sealed class Entry
        {
            internal string Name;
            internal uint Attributes;
        }

        internal struct FileTime
        {
            internal long Value;
            internal DateTime ToUtc() { return DateTime.FromFileTimeUtc(Value); }
        }

        internal sealed class FileInformation
        {
            internal uint Attributes;
            internal FileTime Creation;
            internal FileTime LastWrite;
            internal uint VolumeSerial;
            internal ulong Index;
            internal long Size;
            internal uint NumberOfLinks;
        }

        internal static List<Entry> Enumerate(SafeFileHandle directory) { throw new NotImplementedException(); }
        internal static SafeFileHandle OpenChildDirectory(SafeFileHandle parent, string name, string path) { throw new NotImplementedException(); }
        internal static SafeFileHandle OpenRegularFile(SafeFileHandle parent, string name, bool forDeletion) { throw new NotImplementedException(); }
        internal static FileInformation Information(SafeFileHandle handle) { throw new NotImplementedException(); }
        internal static void RequireFinalPath(SafeFileHandle handle, string path) { throw new NotImplementedException(); }
        internal static void MarkForDeletion(SafeFileHandle handle) { throw new NotImplementedException(); }
    }
}
