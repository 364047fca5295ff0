using System;
using System.Drawing;
using System.Windows.Forms;

namespace IxreVia
{
    /// <summary>
    /// Lets the user choose Standard or Approfondi and, for Approfondi, each deep option. The
    /// labels name the engine's targets and the Windows operations they turn on.
    /// </summary>
    internal sealed class CleanupOptionsDialog : FenteVik.AdaptiveDialog
    {
        private readonly Label heading = Theme.Label("Choisir le nettoyage", 14, Theme.Ink, true);
        private readonly RadioButton standard = new RadioButton { Text = "Standard" };
        private readonly Label standardNote = Theme.Label("Temporaires de plus de 7 jours, caches des navigateurs fermés, raccourcis récents, corbeille et cache Windows Update.", 9.5F, Theme.Muted);
        private readonly RadioButton deep = new RadioButton { Text = "Approfondi" };
        private readonly Label deepNote = Theme.Label("Le nettoyage standard, plus les éléments cochés ci-dessous.", 9.5F, Theme.Muted);
        private readonly CheckBox recentTemporary = new CheckBox { Text = "Fichiers temporaires de plus de 24 heures" };
        private readonly CheckBox thumbnails = new CheckBox { Text = "Miniatures de l’Explorateur" };
        private readonly CheckBox directX = new CheckBox { Text = "Cache DirectX" };
        private readonly CheckBox errorReports = new CheckBox { Text = "Rapports d’erreur de plus de 30 jours" };
        private readonly CheckBox crashFiles = new CheckBox { Text = "Fichiers de crash de plus de 30 jours" };
        private readonly CheckBox oldUpdates = new CheckBox { Text = "Anciens téléchargements de mise à jour (plus de 7 jours)" };
        private readonly Label operationsNote = Theme.Label("Opérations Windows (gain non inclus dans l’estimation)", 9.5F, Theme.Muted, true);
        private readonly CheckBox components = new CheckBox { Text = "Nettoyage des composants Windows" };
        private readonly CheckBox delivery = new CheckBox { Text = "Cache d’optimisation de distribution" };
        private readonly CheckBox previousWindows = new CheckBox { Text = "Ancienne installation de Windows" };
        private readonly CheckBox[] files;
        private readonly CheckBox[] operations;

        internal CleanupOptionsDialog(CleanupOptions options) : base(new Size(560, 600))
        {
            Text = "Choisir le nettoyage";
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            files = new[] { recentTemporary, thumbnails, directX, errorReports, crashFiles, oldUpdates };
            operations = new[] { components, delivery, previousWindows };
            // Controls are added in reading order, which is also their tab order.
            Content.Controls.Add(heading);
            Content.Controls.Add(standard);
            Content.Controls.Add(standardNote);
            Content.Controls.Add(deep);
            Content.Controls.Add(deepNote);
            foreach (CheckBox box in files) Content.Controls.Add(box);
            Content.Controls.Add(operationsNote);
            foreach (CheckBox box in operations) Content.Controls.Add(box);

            // The caller's options only seed the controls; they are never written back.
            standard.Checked = !options.DeepCleaning;
            deep.Checked = options.DeepCleaning;
            recentTemporary.Checked = options.RecentTemporaryFiles;
            thumbnails.Checked = options.ThumbnailCache;
            directX.Checked = options.DirectXCache;
            errorReports.Checked = options.ErrorReports;
            crashFiles.Checked = options.CrashFiles;
            oldUpdates.Checked = options.OldUpdateFiles;
            components.Checked = options.WindowsComponents;
            delivery.Checked = options.DeliveryOptimization;
            previousWindows.Checked = options.PreviousWindows;
            deep.CheckedChanged += (o, e) => EnableDeepOptions();
            EnableDeepOptions();

            RoundedButton accept = new RoundedButton("Appliquer", true);
            RoundedButton cancel = new RoundedButton("Annuler", false) { DialogResult = DialogResult.Cancel };
            accept.Click += (o, e) => Accept();
            // The first action is placed rightmost, where the primary button belongs.
            AddAction(accept);
            AddAction(cancel);
            AcceptButton = accept;
            CancelButton = cancel;
        }

        /// <summary>Null unless the dialog was accepted; then a new object holding the choice.</summary>
        internal CleanupOptions Options { get; private set; }

        protected override int ArrangeContent(Graphics graphics, int width, float scale)
        {
            int margin = Math.Max(16, (int)(24 * scale));
            int gap = Math.Max(6, (int)(8 * scale));
            // The radio circle or check box takes about this much room before its text.
            int glyph = (int)(24 * scale);
            int usable = Math.Max(1, width - 2 * margin);
            int indented = Math.Max(1, usable - glyph);
            int y = margin;
            y = PlaceText(graphics, heading, margin, y, usable, 2 * gap);
            y = PlaceChoice(graphics, standard, margin, y, usable, glyph, gap / 2);
            y = PlaceText(graphics, standardNote, margin + glyph, y, indented, 2 * gap);
            y = PlaceChoice(graphics, deep, margin, y, usable, glyph, gap / 2);
            y = PlaceText(graphics, deepNote, margin + glyph, y, indented, gap);
            foreach (CheckBox box in files) y = PlaceChoice(graphics, box, margin + glyph, y, indented, glyph, gap / 2);
            y += gap;
            y = PlaceText(graphics, operationsNote, margin + glyph, y, indented, gap);
            foreach (CheckBox box in operations) y = PlaceChoice(graphics, box, margin + glyph, y, indented, glyph, gap / 2);
            return y + margin;
        }

        private static int PlaceChoice(Graphics graphics, ButtonBase choice, int x, int y, int width, int glyph, int gap)
        {
            // The text wraps in what the glyph leaves, and a line is never shorter than the glyph.
            int height = Math.Max(glyph, TextHeight(graphics, choice, Math.Max(1, width - glyph))) + gap;
            choice.SetBounds(x, y, width, height);
            return y + height;
        }

        private void EnableDeepOptions()
        {
            // The deep flags mean nothing in Standard mode, so their boxes are greyed, not cleared:
            // switching back to Approfondi restores the earlier choice while the dialog is open.
            foreach (CheckBox box in files) box.Enabled = deep.Checked;
            foreach (CheckBox box in operations) box.Enabled = deep.Checked;
            deepNote.Enabled = operationsNote.Enabled = deep.Checked;
        }

        private void Accept()
        {
            // Standard carries none of the greyed choices, which MainForm would otherwise act on.
            Options = !deep.Checked ? CleanupOptions.Standard() : new CleanupOptions
            {
                DeepCleaning = true,
                RecentTemporaryFiles = recentTemporary.Checked,
                ThumbnailCache = thumbnails.Checked,
                DirectXCache = directX.Checked,
                ErrorReports = errorReports.Checked,
                CrashFiles = crashFiles.Checked,
                OldUpdateFiles = oldUpdates.Checked,
                PreviousWindows = previousWindows.Checked,
                WindowsComponents = components.Checked,
                DeliveryOptimization = delivery.Checked
            };
            DialogResult = DialogResult.OK;
        }
    }
}
