using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace IxreVia
{
    /// <summary>
    /// The client whose profile is cleaned: the owner of the desktop shell in this process's
    /// session, which differs from the current identity when the cleaner runs elevated under
    /// another administrator.
    /// </summary>
    public sealed class ClientProfile
    {
        const uint ProcessQueryLimitedInformation = 0x1000;
        const uint TokenQuery = 0x0008;

        public static ClientProfile Detect()
        {
            ClientProfile profile = new ClientProfile();
            try
            {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                {
                    profile.Name = Environment.UserName;
                    profile.Warning = "Profil client Windows indisponible sur ce système : données utilisateur et corbeille conservées.";
                    return profile;
                }
                profile.DetectWindows();
            }
            catch (Exception exception)
            {
                // MainForm calls Detect in a field initializer, so nothing may escape; what was
                // found stays in the report but no user data or bin is used.
                profile.UserDataAvailable = false;
                profile.CanUseCurrentRecycleBin = false;
                profile.Warning = "Profil client non déterminé : " + exception.Message;
            }
            return profile;
        }

        public string Name { get; private set; }
        public string Sid { get; private set; }
        public string ProfilePath { get; private set; }
        public string LocalAppData { get; private set; }
        public string RoamingAppData { get; private set; }
        public string TemporaryPath { get; private set; }
        public string RecentPath { get; private set; }
        public bool UserDataAvailable { get; private set; }
        public bool CanUseCurrentRecycleBin { get; private set; }
        public string Warning { get; private set; }

        void DetectWindows()
        {
            using (WindowsIdentity current = WindowsIdentity.GetCurrent())
            {
                string shellWarning;
                SecurityIdentifier shell = ShellOwner(out shellWarning);
                // Without a shell in this session (a service or remote console), the current
                // identity is the client.
                bool isCurrent = shell == null || shell == current.User;
                SecurityIdentifier client = isCurrent ? current.User : shell;
                Sid = client.Value;
                Name = isCurrent ? current.Name : ((NTAccount)client.Translate(typeof(NTAccount))).Value;
                ProfilePath = ProfileImagePath(Sid);
                if (shellWarning != null)
                {
                    // The client is unknown, so neither this identity's folders nor its bin are
                    // assumed to be the client's.
                    Warning = shellWarning;
                    return;
                }
                if (isCurrent)
                {
                    LocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    RoamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                }
                else
                {
                    // Another account's known-folder settings are not readable from here, so its
                    // default locations under its profile are used.
                    LocalAppData = Below(ProfilePath, @"AppData\Local");
                    RoamingAppData = Below(ProfilePath, @"AppData\Roaming");
                }
                TemporaryPath = Below(LocalAppData, "Temp");
                RecentPath = Below(RoamingAppData, @"Microsoft\Windows\Recent");
                // The shell's recycle-bin calls act on the current identity's bin only.
                CanUseCurrentRecycleBin = isCurrent;
                if (string.IsNullOrEmpty(ProfilePath)) Warning = "Profil du compte absent du registre : données utilisateur conservées.";
                else if (!InProfile(LocalAppData) || !InProfile(RoamingAppData) || !InProfile(TemporaryPath) || !InProfile(RecentPath))
                    Warning = "Dossiers du profil client redirigés ou non standard : données utilisateur conservées.";
                else UserDataAvailable = true;
            }
        }

        bool InProfile(string path) { return CleanupPolicy.IsStrictChildPath(ProfilePath, path); }

        static string Below(string root, string relative) { return string.IsNullOrEmpty(root) ? null : Path.Combine(root, relative); }

        static string ProfileImagePath(string sid)
        {
            using (RegistryKey entry = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + sid))
            {
                // The value is REG_EXPAND_SZ: it is read unexpanded and expanded exactly once.
                string image = entry == null ? null : entry.GetValue("ProfileImagePath", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                return string.IsNullOrEmpty(image) ? null : Environment.ExpandEnvironmentVariables(image);
            }
        }

        /// <summary>
        /// The single owner of explorer.exe in this session, or null when there is none or when
        /// it cannot be told (warning set).
        /// </summary>
        static SecurityIdentifier ShellOwner(out string warning)
        {
            warning = null;
            SecurityIdentifier owner = null;
            int session;
            using (Process self = Process.GetCurrentProcess()) session = self.SessionId;
            Process[] shells = Process.GetProcessesByName("explorer");
            try
            {
                foreach (Process shell in shells)
                {
                    if (shell.SessionId != session) continue;
                    SecurityIdentifier sid = ProcessOwner(shell.Id);
                    if (sid == null)
                    {
                        warning = "Compte du bureau Windows illisible : données utilisateur et corbeille conservées.";
                        return null;
                    }
                    if (owner == null) owner = sid;
                    else if (owner != sid)
                    {
                        warning = "Plusieurs comptes ouverts dans le bureau de cette session : données utilisateur et corbeille conservées.";
                        return null;
                    }
                }
                return owner;
            }
            finally { foreach (Process shell in shells) shell.Dispose(); }
        }

        static SecurityIdentifier ProcessOwner(int processId)
        {
            using (SafeProcessHandle process = OpenProcess(ProcessQueryLimitedInformation, false, processId))
            {
                if (process.IsInvalid) return null;
                SafeAccessTokenHandle token;
                bool opened = OpenProcessToken(process, TokenQuery, out token);
                using (token)
                {
                    if (!opened) return null;
                    // WindowsIdentity duplicates the handle and reads TokenUser, which TOKEN_QUERY
                    // allows.
                    using (WindowsIdentity identity = new WindowsIdentity(token.DangerousGetHandle()))
                        return identity.User;
                }
            }
        }

        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        static extern SafeProcessHandle OpenProcess(uint desiredAccess, [MarshalAs(UnmanagedType.Bool)] bool inheritHandle, int processId);

        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool OpenProcessToken(SafeProcessHandle processHandle, uint desiredAccess, out SafeAccessTokenHandle tokenHandle);
    }
}
