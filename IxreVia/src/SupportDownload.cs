using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace IxreVia
{
    internal static class SupportDownload
    {
        // Published beside the update files on the channel's own host (see UpdateChannel.ManifestUrl).
        private const string SupportUrl = "https://updates.example/maintenance/stable/SYNOZA-Assistance.exe";
        internal const string ProgramName = "SYNOZA-Assistance.exe";
        private const long MaximumBytes = 67108864L;

        internal static async Task InstallAsync(CancellationToken cancellation, IProgress<string> progress)
        {
            Uri address = new Uri(SupportUrl);
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string destination = Path.Combine(folder, ProgramName);
            progress.Report("Téléchargement de l’assistance…");
            // A random suffix gives each download its own partial file, so a program already in
            // place is only replaced by a complete download.
            string partial = destination + "." + Guid.NewGuid().ToString("N") + ".part";
            bool created = false;
            try
            {
                using (FileStream output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous))
                {
                    // Set only once this call has created the file, so the finally block deletes
                    // nothing it did not create.
                    created = true;
                    using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                    {
                        // The same limits as the update download: 120 s for the whole transfer
                        // and 15 s for each blocking operation.
                        deadline.CancelAfter(120000);
                        HttpWebRequest request = UpdateChannel.CreateRequest(address, 15000);
                        using (deadline.Token.Register(request.Abort))
                        {
                            try
                            {
                                using (HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false))
                                {
                                    UpdateChannel.ValidateResponse(response, address);
                                    if (response.ContentLength > MaximumBytes) throw new InvalidDataException("L’assistance annoncée par le serveur est trop volumineuse.");
                                    using (Stream source = response.GetResponseStream())
                                    {
                                        byte[] buffer = new byte[65536];
                                        long total = 0;
                                        int read;
                                        while ((read = await source.ReadAsync(buffer, 0, buffer.Length, deadline.Token).ConfigureAwait(false)) != 0)
                                        {
                                            total += read;
                                            if (total > MaximumBytes) throw new InvalidDataException("L’assistance téléchargée est trop volumineuse.");
                                            await output.WriteAsync(buffer, 0, read, deadline.Token).ConfigureAwait(false);
                                        }
                                        // ContentLength is -1 when the server did not announce it.
                                        if (total == 0 || (response.ContentLength >= 0 && total != response.ContentLength)) throw new InvalidDataException("Le téléchargement de l’assistance est incomplet.");
                                    }
                                }
                            }
                            catch (Exception error)
                            {
                                UpdateChannel.ThrowCancellationOrTimeout(cancellation, deadline.Token);
                                // The transport's own message is not French, so it follows a French
                                // explanation.
                                if (error is WebException) throw new IOException("Le serveur de l’assistance est injoignable : " + error.Message, error);
                                throw;
                            }
                        }
                    }
                    await output.FlushAsync(cancellation).ConfigureAwait(false);
                }
                cancellation.ThrowIfCancellationRequested();
                if (File.Exists(destination)) File.Replace(partial, destination, null); else File.Move(partial, destination);
                // After the move, the partial file no longer exists, so the cleanup is skipped.
                created = false;
            }
            finally
            {
                if (created) { try { File.Delete(partial); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
            }
            progress.Report("Création du raccourci sur le Bureau…");
            DesktopShortcut.Create("Assistance SYNOZA", destination, folder);
        }
    }
}
