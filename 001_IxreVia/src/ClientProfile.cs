// SKELETON: to be replaced by the real implementation.
using System;

namespace IxreVia
{
    public sealed class ClientProfile
    {
        public static ClientProfile Detect() { return new ClientProfile { Warning = "Profil non détecté." }; }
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
    }
}
