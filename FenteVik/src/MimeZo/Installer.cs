using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using IxreVia;

namespace MimeZo
{
    internal static class Installer
    {
        private const string InstallDirectory = @"C:\SYNOZA";
        // The manifest resource names given in SYNOZA.Installer.csproj, which are also the file
        // names UpdateTransaction.Apply accepts.
        private static readonly string[] PackageFiles = { "NettoyagePC.exe", "NettoyagePC.exe.config", "LISEZ-MOI.txt" };

        internal static void Install()
        {
            // The whole package is read before the disk is touched, so a damaged installer
            // changes nothing.
            List<UpdatePayload> package = ReadPackage();
            string directory = UpdateInstaller.CanonicalDirectory(InstallDirectory);
            UpdateInstaller.RequireNtfs(directory);
            try { Directory.CreateDirectory(directory); }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                throw new IOException("Le dossier " + directory + " n’a pas pu être créé : " + error.Message, error);
            }
            // The same lock as the update helper, so an update of an installed copy and this
            // install never replace the files at the same time.
            using (UpdateInstallationLock installationLock = UpdateInstallationLock.TryAcquire(directory))
            {
                if (installationLock == null) throw new IOException("Une installation ou mise à jour est déjà en cours.");
                using (NativeUpdateTransactionStore store = new NativeUpdateTransactionStore(directory))
                {
                    // Apply backs up any previous files and restores them if a step fails.
                    UpdateTransaction.Apply(package, store);
                    store.CloseFilesForLaunch();
                }
            }
            DesktopShortcut.Create("SYNOZA Nettoyeur", Path.Combine(directory, "NettoyagePC.exe"), directory);
        }

        internal static List<UpdatePayload> ReadPackage()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            List<UpdatePayload> package = new List<UpdatePayload>();
            foreach (string name in PackageFiles)
            {
                using (Stream stream = assembly.GetManifestResourceStream(name))
                {
                    if (stream == null) throw new InvalidDataException("L’installateur ne contient pas le fichier " + name + ".");
                    using (MemoryStream memory = new MemoryStream())
                    {
                        stream.CopyTo(memory);
                        package.Add(new UpdatePayload(name, memory.ToArray()));
                    }
                }
            }
            return package;
        }
    }
}
