using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace IxreVia
{
    /// <summary>
    /// Handle-based file access: every child is opened by name relative to a handle already held,
    /// never through a path that Windows would resolve again, and never through a reparse point.
    /// </summary>
    internal static class NativeFiles
    {
        const uint FileListDirectory = 0x1;
        const uint FileReadAttributes = 0x80;
        const uint DeleteAccess = 0x10000;
        const uint Synchronize = 0x100000;
        const uint FileShareRead = 0x1;
        const uint FileShareWrite = 0x2;
        const uint FileShareDelete = 0x4;
        const uint OpenExisting = 3;
        const uint FileFlagBackupSemantics = 0x02000000;
        const uint FileFlagOpenReparsePoint = 0x00200000;
        /// <summary>
        /// The next four are NtOpenFile open options, not CreateFile flags; FILE_OPEN_REPARSE_POINT
        /// happens to share its value with FILE_FLAG_OPEN_REPARSE_POINT above.
        /// </summary>
        const uint FileDirectoryFile = 0x1;
        const uint FileSynchronousIoNonAlert = 0x20;
        const uint FileNonDirectoryFile = 0x40;
        const uint FileOpenReparsePoint = 0x00200000;
        const uint ObjCaseInsensitive = 0x40;
        const uint FileAttributeReparsePoint = 0x400;
        const int FileDispositionInfoClass = 4;
        const int FileIdBothDirectoryInfoClass = 10;
        const int FileIdBothDirectoryRestartInfoClass = 11;
        const int ErrorNoMoreFiles = 18;
        /// <summary>
        /// Each call fills this buffer with as many whole entries as fit, and the loop below calls
        /// again until the listing reports no more files.
        /// </summary>
        const int EnumerationBufferSize = 64 * 1024;
        // FILE_ID_BOTH_DIR_INFO offsets: FileAttributes and FileNameLength follow six 8-byte times;
        // FileName comes after ShortName[12] (bytes 70-93) and the 8-aligned FileId at 96.
        const int EntryAttributesOffset = 56;
        const int EntryNameLengthOffset = 60;
        const int EntryNameOffset = 104;

        // Folders of a chain deny delete sharing, so none of them can be renamed or replaced
        // while held; reading and writing inside them stays possible for other programs.
        const uint DirectoryAccess = FileListDirectory | FileReadAttributes;
        const uint DirectoryShare = FileShareRead | FileShareWrite;

        /// <summary>
        /// Holds an open handle for the drive root and for every folder down to the path, so no
        /// folder of the chain can be renamed or replaced while the chain lives. The deepest handle
        /// is FinalHandle.
        /// </summary>
        internal sealed class DirectoryChain : IDisposable
        {
            readonly List<SafeFileHandle> handles = new List<SafeFileHandle>();
            readonly FileInformation finalInformation;

            internal DirectoryChain(string path)
            {
                // Only a canonical path splits into plain names, and this check runs before any
                // handle is opened.
                if (!CleanupPolicy.IsCanonicalWindowsPath(path)) throw new InvalidOperationException("Chemin Windows non standard refusé.");
                try
                {
                    // Only the drive root is opened by path; each folder below is opened by name
                    // under the handle of its parent.
                    SafeFileHandle current = CreateFileW(path.Substring(0, 3), DirectoryAccess, DirectoryShare, IntPtr.Zero, OpenExisting,
                        FileFlagBackupSemantics | FileFlagOpenReparsePoint, IntPtr.Zero);
                    // CreateFileW reports failure with an invalid handle instead of throwing; the
                    // error code is read before Dispose so that nothing can overwrite it.
                    if (current.IsInvalid)
                    {
                        int error = Marshal.GetLastWin32Error();
                        current.Dispose();
                        throw new Win32Exception(error);
                    }
                    handles.Add(current);
                    // Reassigned at every level, so it always describes the last folder opened;
                    // for a bare root such as C:\ it describes the root itself.
                    finalInformation = RequirePlainDirectory(current);
                    // C:\Temp\A yields the names Temp and A. The canonical check refuses a
                    // trailing separator, so no empty name reaches OpenChild.
                    if (path.Length > 3)
                        foreach (string name in path.Substring(3).Split('\\'))
                        {
                            current = OpenChild(current, name, DirectoryAccess, DirectoryShare, FileDirectoryFile);
                            // Added before the reparse check so that a refused folder's handle is
                            // still closed by Dispose in the catch below.
                            handles.Add(current);
                            finalInformation = RequirePlainDirectory(current);
                        }
                }
                catch
                {
                    // Releases the part of the chain opened so far; the caller never receives a
                    // half-built chain.
                    Dispose();
                    throw;
                }
            }

            internal SafeFileHandle FinalHandle { get { return handles[handles.Count - 1]; } }
            internal FileInformation FinalInformation { get { return finalInformation; } }

            public void Dispose()
            {
                // Deepest handle first; Clear makes a second Dispose a no-op.
                for (int index = handles.Count - 1; index >= 0; index--) handles[index].Dispose();
                handles.Clear();
            }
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

        /// <summary>
        /// Lists the entries of a directory handle, without . and .., giving name and attributes
        /// only. A listing holding nothing but . and .. returns an empty list. Any failure other
        /// than the end of the listing throws, and the partial list is discarded.
        /// </summary>
        internal static List<Entry> Enumerate(SafeFileHandle directory)
        {
            List<Entry> entries = new List<Entry>();
            IntPtr buffer = Marshal.AllocHGlobal(EnumerationBufferSize);
            try
            {
                // The first call restarts the listing, so a handle enumerated before is read from
                // its beginning again.
                int infoClass = FileIdBothDirectoryRestartInfoClass;
                while (GetFileInformationByHandleEx(directory, infoClass, buffer, EnumerationBufferSize))
                {
                    // Later calls continue from where the previous buffer ended.
                    infoClass = FileIdBothDirectoryInfoClass;
                    int offset = 0;
                    while (true)
                    {
                        IntPtr entry = IntPtr.Add(buffer, offset);
                        // FileNameLength is in bytes and the name is not terminated: "a.txt" has
                        // length 10, which gives 5 chars.
                        string name = Marshal.PtrToStringUni(IntPtr.Add(entry, EntryNameOffset), Marshal.ReadInt32(entry, EntryNameLengthOffset) / 2);
                        if (name != "." && name != "..")
                            entries.Add(new Entry { Name = name, Attributes = (uint)Marshal.ReadInt32(entry, EntryAttributesOffset) });
                        // NextEntryOffset is relative to this entry; 0 marks the last entry in the
                        // buffer.
                        int next = Marshal.ReadInt32(entry);
                        if (next == 0) break;
                        offset += next;
                    }
                }
                // The loop only ends on a failed call, so this is always that call's error.
                int error = Marshal.GetLastWin32Error();
                if (error != ErrorNoMoreFiles) throw new Win32Exception(error);
                return entries;
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }

        /// <summary>
        /// The caller owns the returned handle. If any check fails, the handle is closed before the
        /// exception leaves.
        /// </summary>
        internal static SafeFileHandle OpenChildDirectory(SafeFileHandle parent, string name, string path)
        {
            SafeFileHandle handle = OpenChild(parent, name, DirectoryAccess, DirectoryShare, FileDirectoryFile);
            try
            {
                RequirePlainDirectory(handle);
                // The caller names the folder by path, so the handle must be that folder and not
                // another spelling of it (short name, other volume letter).
                RequireFinalPath(handle, path);
                return handle;
            }
            catch
            {
                handle.Dispose();
                throw;
            }
        }

        internal static SafeFileHandle OpenRegularFile(SafeFileHandle parent, string name, bool forDeletion)
        {
            // The scan reads attributes only and shares everything, so it never disturbs a program.
            // The deletion open shares nothing: a file another program holds open fails with a
            // sharing violation (32) and is kept.
            if (forDeletion) return OpenChild(parent, name, DeleteAccess | FileReadAttributes, 0, FileNonDirectoryFile);
            return OpenChild(parent, name, FileReadAttributes, FileShareRead | FileShareWrite | FileShareDelete, FileNonDirectoryFile);
        }

        internal static FileInformation Information(SafeFileHandle handle)
        {
            ByHandleFileInformation data;
            if (!GetFileInformationByHandle(handle, out data)) throw new Win32Exception(Marshal.GetLastWin32Error());
            return new FileInformation
            {
                Attributes = data.FileAttributes,
                Creation = new FileTime { Value = ((long)data.CreationHigh << 32) | data.CreationLow },
                LastWrite = new FileTime { Value = ((long)data.LastWriteHigh << 32) | data.LastWriteLow },
                VolumeSerial = data.VolumeSerialNumber,
                Index = ((ulong)data.FileIndexHigh << 32) | data.FileIndexLow,
                Size = ((long)data.FileSizeHigh << 32) | data.FileSizeLow,
                NumberOfLinks = data.NumberOfLinks
            };
        }

        /// <summary>
        /// Throws unless the handle's normalized path equals path, ignoring case.
        /// </summary>
        internal static void RequireFinalPath(SafeFileHandle handle, string path)
        {
            char[] buffer = new char[512];
            uint length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Length, 0);
            // A result at least as large as the buffer is the size needed, terminator included.
            if (length >= buffer.Length)
            {
                buffer = new char[length];
                length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Length, 0);
                // A second oversize result means the path changed between the two calls; the
                // element is kept.
                if (length >= buffer.Length) throw new InvalidOperationException("Chemin réel de l’élément indisponible, élément conservé.");
            }
            // The call returns 0 on failure, whether that failure happens on the first call or on
            // the retry.
            if (length == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
            string final = new string(buffer, 0, (int)length);
            // \\?\C:\Temp\A becomes C:\Temp\A. \\?\UNC\server\share becomes UNC\server\share and
            // so never equals a canonical drive path.
            if (final.StartsWith(@"\\?\", StringComparison.Ordinal)) final = final.Substring(4);
            if (!string.Equals(final, path, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Chemin réel de l’élément différent du chemin attendu, élément conservé.");
        }

        /// <summary>
        /// The file is removed when its last handle closes. The handle needs DELETE access, which
        /// only the forDeletion open of OpenRegularFile requests.
        /// </summary>
        internal static void MarkForDeletion(SafeFileHandle handle)
        {
            FileDispositionInfo disposition = new FileDispositionInfo { DeleteFile = 1 };
            if (!SetFileInformationByHandle(handle, FileDispositionInfoClass, ref disposition, (uint)Marshal.SizeOf(typeof(FileDispositionInfo))))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        static FileInformation RequirePlainDirectory(SafeFileHandle handle)
        {
            // FILE_OPEN_REPARSE_POINT opened the link itself; it is refused here rather than
            // walked through.
            FileInformation information = Information(handle);
            if ((information.Attributes & FileAttributeReparsePoint) != 0) throw new InvalidOperationException("Dossier lié ou point de réanalyse refusé.");
            return information;
        }

        static SafeFileHandle OpenChild(SafeFileHandle parent, string name, uint access, uint share, uint options)
        {
            // A relative name with a separator, a stream or a dot segment would reach something
            // other than a direct child of the parent handle.
            if (string.IsNullOrEmpty(name) || name == "." || name == ".." || name.IndexOfAny(new char[] { '\\', '/', ':' }) >= 0)
                throw new InvalidOperationException("Nom d’élément non standard refusé.");
            IntPtr text = Marshal.StringToHGlobalUni(name);
            IntPtr objectName = IntPtr.Zero;
            bool added = false;
            try
            {
                objectName = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnicodeString)));
                // Lengths are in bytes and exclude any terminator: "Temp" gives 8.
                Marshal.StructureToPtr(new UnicodeString { Length = (ushort)(name.Length * 2), MaximumLength = (ushort)(name.Length * 2), Buffer = text },
                    objectName, false);
                // Keeps the parent handle from being closed while its raw value sits in
                // ObjectAttributes; it is released in finally only if the add succeeded.
                parent.DangerousAddRef(ref added);
                ObjectAttributes attributes = new ObjectAttributes
                {
                    Length = (uint)Marshal.SizeOf(typeof(ObjectAttributes)),
                    RootDirectory = parent.DangerousGetHandle(),
                    ObjectName = objectName,
                    Attributes = ObjCaseInsensitive
                };
                SafeFileHandle handle;
                IoStatusBlock status;
                // FILE_SYNCHRONOUS_IO_NONALERT requires SYNCHRONIZE access.
                // FILE_OPEN_REPARSE_POINT is always added, so a link is opened as itself and then
                // refused by the caller's checks.
                int result = NtOpenFile(out handle, access | Synchronize, ref attributes, out status, share,
                    options | FileSynchronousIoNonAlert | FileOpenReparsePoint);
                // Negative NTSTATUS values are errors; success and informational values are zero
                // or positive.
                if (result < 0)
                {
                    handle.Dispose();
                    // Callers read Win32 codes (2, 3, 5, 32, 33), not NTSTATUS values.
                    throw new Win32Exception((int)RtlNtStatusToDosError(result));
                }
                return handle;
            }
            finally
            {
                if (added) parent.DangerousRelease();
                if (objectName != IntPtr.Zero) Marshal.FreeHGlobal(objectName);
                Marshal.FreeHGlobal(text);
            }
        }

        /// <summary>
        /// Matches the native UNICODE_STRING; sequential layout pads Buffer to pointer alignment,
        /// as the native compiler does.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct UnicodeString
        {
            internal ushort Length;
            internal ushort MaximumLength;
            internal IntPtr Buffer;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct ObjectAttributes
        {
            internal uint Length;
            internal IntPtr RootDirectory;
            internal IntPtr ObjectName;
            internal uint Attributes;
            internal IntPtr SecurityDescriptor;
            internal IntPtr SecurityQualityOfService;
        }

        /// <summary>
        /// Status shares a union with a pointer in the native struct, so IntPtr keeps the size
        /// right on both bitnesses.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct IoStatusBlock
        {
            internal IntPtr Status;
            internal IntPtr Information;
        }

        // FILETIME members are split into their low and high DWORDs so the layout stays 52 bytes
        // of DWORDs with no padding.
        [StructLayout(LayoutKind.Sequential)]
        struct ByHandleFileInformation
        {
            internal uint FileAttributes;
            internal uint CreationLow;
            internal uint CreationHigh;
            internal uint LastAccessLow;
            internal uint LastAccessHigh;
            internal uint LastWriteLow;
            internal uint LastWriteHigh;
            internal uint VolumeSerialNumber;
            /// <summary>
            /// Size and index store the high DWORD first, unlike the FILETIMEs above.
            /// </summary>
            internal uint FileSizeHigh;
            internal uint FileSizeLow;
            internal uint NumberOfLinks;
            internal uint FileIndexHigh;
            internal uint FileIndexLow;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct FileDispositionInfo
        {
            /// <summary>
            /// FILE_DISPOSITION_INFO holds a one-byte BOOLEAN; any nonzero value marks the file.
            /// </summary>
            internal byte DeleteFile;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        internal static extern SafeFileHandle CreateFileW(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes,
            uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

        /// <summary>
        /// Returns an NTSTATUS and does not set the Win32 last error, hence no SetLastError.
        /// </summary>
        [DllImport("ntdll.dll", ExactSpelling = true)]
        static extern int NtOpenFile(out SafeFileHandle fileHandle, uint desiredAccess, ref ObjectAttributes objectAttributes,
            out IoStatusBlock ioStatusBlock, uint shareAccess, uint openOptions);

        [DllImport("ntdll.dll", ExactSpelling = true)]
        static extern uint RtlNtStatusToDosError(int status);

        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool GetFileInformationByHandleEx(SafeFileHandle file, int fileInformationClass, IntPtr fileInformation, uint bufferSize);

        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool GetFileInformationByHandle(SafeFileHandle file, out ByHandleFileInformation fileInformation);

        /// <summary>
        /// Returns the length without the terminator on success, and the size needed with the
        /// terminator when the buffer is too small.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        static extern uint GetFinalPathNameByHandleW(SafeFileHandle file, [Out] char[] filePath, uint filePathLength, uint flags);

        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool SetFileInformationByHandle(SafeFileHandle file, int fileInformationClass, ref FileDispositionInfo fileInformation,
            uint bufferSize);
    }
}
