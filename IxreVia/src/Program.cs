using System;
using System.Windows.Forms;

namespace IxreVia
{
    /// <summary>
    /// Start of NettoyagePC.exe and of its copy SYNOZA.Updater.exe: the update helper when started
    /// with HelperArgument, otherwise the cleaner's window.
    /// </summary>
    internal static class Program
    {
        /// <summary>UpdateInstallSession.StartHelperAsync passes this and the session nonce.</summary>
        internal const string HelperArgument = "--install-update";

        /// <summary>Set by "--after-update", which UpdateInstaller.StartApplication passes.</summary>
        internal static bool AfterUpdateRestart { get; private set; }

        /// <summary>Set by "--update-session nonce", for the new version only.</summary>
        internal static string UpdateSessionNonce { get; private set; }

        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == HelperArgument) return UpdateInstaller.RunHelper(args[1]);
            for (int index = 0; index < args.Length; index++)
            {
                if (args[index] == "--after-update") AfterUpdateRestart = true;
                else if (args[index] == "--update-session" && index + 1 < args.Length) UpdateSessionNonce = args[++index];
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
            return 0;
        }
    }
}
