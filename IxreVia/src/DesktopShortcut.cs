using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace IxreVia
{
    internal static class DesktopShortcut
    {
        private static readonly Guid ShellLinkClassId = new Guid("00021401-0000-0000-C000-000000000046");

        /// <summary>Creates or replaces "Desktop\name.lnk" pointing at target, started in workingDirectory.</summary>
        internal static string Create(string name, string target, string workingDirectory)
        {
            // Elsewhere, creating the shell link COM class aborts the whole runtime (Mono).
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) throw new PlatformNotSupportedException("Raccourci du Bureau disponible uniquement sous Windows.");
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // An empty path would make the link relative to the current directory.
            if (String.IsNullOrEmpty(desktop)) throw new IOException("Le Bureau de cette session est introuvable.");
            string path = Path.Combine(desktop, name + ".lnk");
            Exception failure = null;
            // The shell link object is apartment-threaded. Callers reach here from Task.Run or
            // after ConfigureAwait(false), which are MTA thread-pool threads, so the work moves to
            // a thread of its own in a single-threaded apartment.
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA) failure = Save(path, target, workingDirectory, name);
            else
            {
                Thread thread = new Thread(delegate () { failure = Save(path, target, workingDirectory, name); });
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                thread.Join();
            }
            if (failure != null) throw new IOException("Le raccourci « " + name + " » n’a pas pu être créé sur le Bureau : " + failure.Message, failure);
            return path;
        }

        private static Exception Save(string path, string target, string workingDirectory, string description)
        {
            object link = null;
            try
            {
                link = Activator.CreateInstance(Type.GetTypeFromCLSID(ShellLinkClassId, true));
                IShellLinkW shellLink = (IShellLinkW)link;
                shellLink.SetPath(target);
                shellLink.SetWorkingDirectory(workingDirectory);
                shellLink.SetDescription(description);
                // Save replaces an existing file of the same name.
                ((IPersistFile)link).Save(path, true);
                return null;
            }
            catch (Exception error)
            {
                // Returned rather than thrown, so the STA thread never ends on an unhandled
                // exception, which would terminate the process.
                return error;
            }
            finally
            {
                if (link != null) Marshal.FinalReleaseComObject(link);
            }
        }

        // shobjidl_core.h. Every method is declared, in vtable order, because COM calls by slot.
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
        private interface IShellLinkW
        {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, uint fFlags);
            void GetIDList(out IntPtr ppidl);
            void SetIDList(IntPtr pidl);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
            void GetHotkey(out ushort pwHotkey);
            void SetHotkey(ushort wHotkey);
            void GetShowCmd(out int piShowCmd);
            void SetShowCmd(int iShowCmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);
            void Resolve(IntPtr hwnd, uint fFlags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
        }

        // objidl.h. IPersist::GetClassID comes first, as IPersistFile derives from IPersist.
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("0000010b-0000-0000-C000-000000000046")]
        private interface IPersistFile
        {
            void GetClassID(out Guid pClassID);
            // Returns S_FALSE when unchanged, which is not an error, so the HRESULT is kept.
            [PreserveSig] int IsDirty();
            void Load([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, uint dwMode);
            void Save([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, [MarshalAs(UnmanagedType.Bool)] bool fRemember);
            void SaveCompleted([MarshalAs(UnmanagedType.LPWStr)] string pszFileName);
            void GetCurFile([MarshalAs(UnmanagedType.LPWStr)] out string ppszFileName);
        }
    }
}
