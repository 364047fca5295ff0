/*
 * Starts the installer window only on Windows NT platforms; on any other platform it writes an
 * error and exits. The window shows a logo, a heading, a subtitle and a message above a single
 * button. Clicking the button runs Installer.Install on a background thread, then reports success
 * or failure in the message. After a success, the same button closes the window, and the window
 * cannot be closed while the install is running.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace MimeZo
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                Console.Error.WriteLine("Cet installateur nécessite Windows.");
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetupForm());
        }
    }

    internal sealed class SetupForm : FenteVik.AdaptiveDialog
    {
        private readonly PictureBox brand = new PictureBox();
        private readonly Label heading = new Label();
        private readonly Label subtitle = new Label();
        private readonly Label message;
        private readonly Button install;
        private bool installing;

        internal SetupForm() : base(new Size(570, 420))
        {
            Text = "Installer SYNOZA Nettoyeur";
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = true;
            // Falls back to the generic application icon if the icon cannot be read from the
            // executable.
            try { Icon = Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetExecutingAssembly().Location); }
            catch { Icon = SystemIcons.Application; }
            Image preview = null;
            using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("SYNOZA.Icon.Preview"))
            {
                // The image is copied into a new Bitmap so that it stays valid after the resource
                // stream is disposed; the icon bitmap is used when the resource is absent.
                if (stream != null) using (Image image = Image.FromStream(stream)) preview = new Bitmap(image);
            }
            if (preview == null) preview = Icon.ToBitmap();
            brand.SizeMode = PictureBoxSizeMode.Zoom;
            brand.Image = preview;
            // The form disposes the preview itself when it is disposed.
            Disposed += (o, e) => preview.Dispose();

            heading.Text = "SYNOZA Nettoyeur";
            heading.Font = new Font("Segoe UI", 19, FontStyle.Bold);
            subtitle.Text = "L’entretien Windows, simplement.";
            subtitle.ForeColor = Color.FromArgb(91, 109, 131);
            message = new Label { Text = "Le nettoyeur sera installé dans C:\\SYNOZA.\r\nUn raccourci sera créé sur le Bureau.\r\n\r\nL’assistance peut être téléchargée ensuite depuis le nettoyeur." };
            foreach (Control control in new Control[] { brand, heading, subtitle, message }) Content.Controls.Add(control);
            foreach (Label label in new[] { heading, subtitle, message })
            {
                // AutoSize is off so ArrangeContent controls the bounds, and each text change
                // triggers a new layout, which covers the message updates during installation.
                label.AutoSize = false;
                WatchText(label);
            }

            install = new Button { Text = "Installer", BackColor = Color.FromArgb(20, 110, 220), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 11, FontStyle.Bold) };
            install.FlatAppearance.BorderSize = 0;
            install.Click += async (o, e) => await InstallAsync();
            AddAction(install);
            // Pressing Enter triggers the install button.
            AcceptButton = install;

            FormClosing += (sender, e) => { if (installing) e.Cancel = true; };
        }

        protected override int ArrangeContent(Graphics g, int width, float scale)
        {
            // At a scale of 1 with a width of 570, margin = 24, gap = 12, usable = 522 and the
            // logo is 44 px square.
            int margin = Math.Max(16, (int)(24 * scale));
            int gap = Math.Max(8, (int)(12 * scale));
            int usable = Math.Max(1, width - 2 * margin);
            int logo = (int)(44 * scale);
            int y = margin;
            brand.SetBounds(margin, y, logo, logo);
            y += logo + gap;
            y = PlaceText(g, heading, margin, y, usable, gap);
            y = PlaceText(g, subtitle, margin, y, usable, gap);
            y += gap;
            y = PlaceText(g, message, margin, y, usable, gap);
            // The bottom margin is included in the returned height, which the base class uses as
            // the scroll height and the Content height.
            return y + margin;
        }

        private async System.Threading.Tasks.Task InstallAsync()
        {
            // The button text doubles as the state: after a successful install, the same button
            // closes the window.
            if (install.Text == "Fermer") { Close(); return; }
            installing = true;
            install.Enabled = false;
            message.Text = "Installation en cours…";
            try
            {
                // The install runs off the UI thread, and the code after the await updates the
                // labels back on the UI thread.
                await System.Threading.Tasks.Task.Run(() => Installer.Install());
                message.Text = "Installation terminée.\r\n\r\nOuvrez « SYNOZA Nettoyeur » depuis le Bureau.\r\nLe nettoyage ne démarre jamais automatiquement.";
                install.Text = "Fermer";
            }
            catch (Exception error)
            {
                // On failure the button text stays "Installer", so after it is re-enabled another
                // click retries the installation.
                message.Text = "L’installation n’a pas pu être terminée.\r\nLes fichiers précédents sont conservés lorsque le rétablissement est possible.";
                MessageBox.Show(this, error.Message, "Installation interrompue", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally { installing = false; install.Enabled = true; }
        }
    }
}
