/*
 * A disk-cleaning window that lays out its own controls and, once shown, either finishes or tries
 * a startup update; otherwise it analyses the disk and estimates reclaimable bytes from an engine
 * scan plus the recycle bin. The analysis, cleaning run, options dialog, support download and
 * update share the flags busy, updateBusy, supportBusy and updateRestartPending, and each refuses
 * to start while another is running. ApplyState turns those flags and the workflow state into
 * button text, enabled states and the status line, so it is called after every change.
 * AnalyseAsync and CleanAsync each create their own CancellationTokenSource. A close during a
 * running operation cancels that operation and waits until its finally block calls
 * CloseIfRequested. Reports are built as plain text from the latest scan, bin, cleanup and update
 * results, and can be viewed or exported.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IxreVia
{
    /// <summary>
    /// Holds all analysis and cleaning results as fields, so the report, the estimate and the
    /// button state are all read from the same shared state.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Detected once; supplies the account name, recycle bin permission, profile warning, path
        /// and SID that appear in the UI and the report.
        /// </summary>
        readonly ClientProfile profile = ClientProfile.Detect();
        /// <summary>
        /// Live selection edited by the options dialog; the engine is rebuilt from it whenever it
        /// changes.
        /// </summary>
        CleanupOptions options = CleanupOptions.Standard();
        private ICleanupEngine engine;
        /// <summary>
        /// Snapshot cloned at the start of each analysis, so the confirmations and Windows
        /// operations in CleanAsync use the selection that produced the current estimate.
        /// </summary>
        CleanupOptions scanOptions;
        /// <summary>
        /// Starts empty so Count can be read before the first analysis; its count feeds HasWork,
        /// the captions, the confirmation text and the report.
        /// </summary>
        IList<AdvancedCleanupAction> advancedPlan = new List<AdvancedCleanupAction>();
        AdvancedCleanupResult advancedResult;
        /// <summary>
        /// Set when the profile may not use the current recycle bin; it marks the estimate as
        /// partial and is written to the report.
        /// </summary>
        string binWarning;
        /// <summary>
        /// Tracks analysis and cleaning state; its State and CanClean decide what the main button
        /// does.
        /// </summary>
        readonly CleaningWorkflow workflow = new CleaningWorkflow();
        readonly string account;
        /// <summary>
        /// Starts with an ellipsis at 36 points; SetAmount later swaps the font size between 36 and
        /// 26.
        /// </summary>
        readonly Label amount = Theme.Label("…", 36, Theme.Ink, true);
        readonly Label caption = Theme.Label("Gain potentiel estimé", 11, Theme.Muted);
        readonly Label status = Theme.Label(string.Empty, 11, Theme.Muted);
        readonly RoundedButton action = new RoundedButton("Nettoyer", true);
        readonly LinkLabel modeLink = new LinkLabel();
        readonly LinkLabel menuLink = new LinkLabel();
        readonly ContextMenuStrip menu = new ContextMenuStrip();
		readonly ProgressBar progressBar = new ProgressBar();
        readonly ActivityFeed activity = new ActivityFeed();
        readonly LinkLabel supportLink = new LinkLabel();
        readonly Panel viewport = new Panel();
        readonly Panel page = new Panel();
        readonly PictureBox brandIcon = new PictureBox();
        readonly Label wordmark = Theme.Label("SYNOZA", 17, Theme.Ink, true);
        readonly Label versionLabel = Theme.Label("Nettoyeur · 1.2.0", 9, Theme.Muted);
        readonly Label profileLabel = Theme.Label(string.Empty, 9, Theme.Muted);
        readonly Label activityTitle = Theme.Label("Activité du nettoyage", 9, Theme.Muted, true);
        /// <summary>
        /// The four result fields below are cleared at the start of every analysis and filled in as
        /// the analysis and cleaning run.
        /// </summary>
        ScanResult scan;
        CleanupResult cleanup;
        RecycleBinSnapshot bin;
        RecycleBinEmptyResult emptied;
        /// <summary>
        /// Non-null only while AnalyseAsync or CleanAsync runs; MakeProgress compares against it to
        /// drop progress from an operation that has already ended.
        /// </summary>
        CancellationTokenSource cancellation;
        string failure;
        /// <summary>
        /// Snapshot built at the end of a cleaning run; ShowReport prefers it over a freshly built
        /// report.
        /// </summary>
        string lastReport;
        /// <summary>
        /// When set, it blocks cleaning and deferred closing and takes over the status line. It is
        /// only reset by an analysis started with preserveLastReport false.
        /// </summary>
        string attentionNotice;
        string operationNote;
        string completionNotice;
        /// <summary>
        /// arranging guards ArrangePage against re-entry when its own font and bounds changes raise
        /// events; closeRequested records a close deferred until the running operation ends.
        /// </summary>
        bool busy, attempted, incomplete, closeRequested, finished, arranging, supportBusy;
		private readonly UpdateChannel updates = new UpdateChannel();
		private ToolStripMenuItem updateItem;
		/// <summary>
		/// Source of the running startup update check; CancelUpdateRequest cancels it when the
		/// window closes.
		/// </summary>
		private CancellationTokenSource updateCancellation;
		private bool updateBusy;
		/// <summary>
		/// Once the update helper has started, this blocks every other operation and lets the
		/// window close without being held back.
		/// </summary>
		private bool updateRestartPending;
		private bool updateStartupCompleted;
		private bool UpdateNeedsAttention { get; set; }
		/// <summary>
		/// Result text of the update steps, added to the report.
		/// </summary>
		string updateNote;
        CancellationTokenSource supportCancellation;

        /// <summary>
        /// Builds the engine from the standard options, sets a 700×680 design size that the Shown
        /// handler later rescales for DPI, then builds and initialises the controls.
        /// </summary>
        internal MainForm()
        {
            account = profile.Name;
            this.engine = new CleanupEngine(options, profile);
            Text = "SYNOZA Nettoyeur";
            AutoScaleMode = AutoScaleMode.None;
            Font = new Font("Segoe UI", 11F);
            BackColor = Theme.Background;
            ForeColor = Theme.Ink;
            AutoScroll = false;
            ClientSize = new Size(700, 680);
            MinimumSize = new Size(460, 480);
            StartPosition = FormStartPosition.CenterScreen;
            // Extracting the icon from the running assembly's file can throw; the generic
            // application icon is used instead.
            try
            {
                Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
            }
            catch (Exception)
            {
                Icon = SystemIcons.Application;
            }
            // Layout comes before ApplyState because ApplyState writes to controls that
            // BuildLayout adds to the page.
            BuildLayout();
            ApplyState();
        }

        private void BuildLayout()
        {
            // The viewport scrolls and the page inside it is resized by ArrangePage to the content
            // height, which is what makes the scrollbar appear.
            viewport.Dock = DockStyle.Fill;
            viewport.AutoScroll = true;
            viewport.BackColor = Theme.Background;
            page.BackColor = Theme.Background;
            viewport.Controls.Add(page);
            Controls.Add(viewport);
            brandIcon.SizeMode = PictureBoxSizeMode.Zoom;
            // The embedded preview image is optional; if the resource is missing the icon box
            // stays empty.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SYNOZA.Icon.Preview"))
            {
                if (stream != null)
                {
                    using (Image image = Image.FromStream(stream))
                    {
                        // Copied into a new Bitmap because an image loaded from a stream needs
                        // that stream for its whole lifetime; the copy lets the stream and the
                        // source image be disposed here.
                        brandIcon.Image = new Bitmap(image);
                    }
                }
            }
            ConfigureLink(supportLink, "Télécharger l’assistance SYNOZA", 9F, 240);
            supportLink.TextAlign = ContentAlignment.MiddleCenter;
            // The handler awaits the download, and DownloadSupportAsync catches its own errors.
            supportLink.LinkClicked += async delegate { await DownloadSupportAsync(); };
            ConfigureLink(menuLink, "•••", 14F, 38);
            ConfigureLink(modeLink, "Standard ▾", 10F, 118);
            // Every control goes on the page with zero margin; their positions are set only by
            // ArrangePage.
            foreach (Control control in new Control[] { brandIcon, wordmark, modeLink, menuLink, supportLink, caption, amount, status, progressBar, action, activityTitle, activity, versionLabel, profileLabel })
            {
                control.Margin = Padding.Empty;
                page.Controls.Add(control);
            }
            // AutoSize is off so that the heights measured in ArrangePage are not overridden by
            // the labels themselves.
            foreach (Label label in new Label[] { wordmark, caption, amount, status, activityTitle, versionLabel, profileLabel })
            {
                label.AutoSize = false;
            }
            amount.TextAlign = caption.TextAlign = status.TextAlign = ContentAlignment.MiddleCenter;
            status.AutoEllipsis = false;
            profileLabel.Text = "Profil : " + account;
            profileLabel.AutoEllipsis = true;
            // The marquee bar stays hidden until ApplyState shows it for any running operation.
            progressBar.Style = ProgressBarStyle.Marquee; progressBar.MarqueeAnimationSpeed = 25; progressBar.Visible = false; action.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
            ToolTip profileTip = new ToolTip();
            profileTip.SetToolTip(profileLabel, "Poste : " + Environment.MachineName + "\r\nCompte traité : " + account);
            // The page is laid out again on resize and whenever a measured text changes, because
            // the row heights depend on how the text wraps at the current width.
            viewport.SizeChanged += delegate { ArrangePage(); };
            foreach (Control control in new Control[] { amount, caption, status, modeLink, supportLink })
            {
                control.TextChanged += delegate { ArrangePage(); };
            }
            // SetAmount swaps fonts, and the amount's height depends on its font, so a font change
            // also triggers a relayout.
            amount.FontChanged += delegate { ArrangePage(); };
            BuildCleaning();

            ToolStripMenuItem refreshItem = new ToolStripMenuItem("Actualiser le gain estimé");
            ToolStripMenuItem reportItem = new ToolStripMenuItem("Voir le bilan");
            refreshItem.Click += async delegate { await AnalyseAsync(true); };
            reportItem.Click += delegate { ShowReport(); };
            ToolStripMenuItem optionsItem = new ToolStripMenuItem("Choisir le nettoyage…");
            optionsItem.Click += async delegate { await ChooseOptionsAsync(); };
            menu.Items.Add(optionsItem);
            menu.Items.Add(refreshItem);
            menu.Items.Add(reportItem);
			InitializeUpdatesMenu();
            // Items are enabled when the menu opens. The report item also needs something to
            // report, such as a previous report, a scan, a bin query, a failure, a plan or a
            // warning.
            menu.Opening += delegate {
                optionsItem.Enabled = refreshItem.Enabled = !busy && !updateBusy && !supportBusy;
                reportItem.Enabled = !busy && !updateBusy && !supportBusy && (lastReport != null || scan != null || bin != null || failure != null || advancedPlan.Count > 0 || binWarning != null || !String.IsNullOrEmpty(profile.Warning));
            };
            page.ContextMenuStrip = menu;
            amount.ContextMenuStrip = menu;
            caption.ContextMenuStrip = menu;
            status.ContextMenuStrip = menu;
            menuLink.LinkClicked += delegate { menu.Show(menuLink, new Point(0, menuLink.Height)); };
            modeLink.LinkClicked += async delegate { await ChooseOptionsAsync(); };
            // The one button has four meanings, checked in order: stop the running cleaning,
            // analyse again after a finished run, clean when the workflow allows it and nothing
            // needs attention, or retry the analysis.
            action.Click += async delegate
            {
                if (updateBusy || supportBusy || updateRestartPending)
                {
                    return;
                }
                if (busy)
                {
                    // The button stays disabled after a stop request until the operation's finally
                    // block calls ApplyState.
                    if (cancellation != null) cancellation.Cancel();
                    action.Enabled = false;
                    status.Text = "Arrêt demandé…";
                }
                else if (finished)
                {
                    await AnalyseAsync(true);
                }
                else if (workflow.CanClean && attentionNotice == null)
                {
                    await CleanAsync();
                }
                else if (CanRetry)
                {
                    await AnalyseAsync(true);
                }
            };
            // An update check is cancelled first. A support download cancels and defers the close,
            // a pending update restart or an idle window closes at once, and a running analysis or
            // cleaning is cancelled while closeRequested lets CloseIfRequested finish the close
            // later.
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                CancelUpdateRequest();
                if (supportBusy)
                {
                    e.Cancel = true; closeRequested = true; if (supportCancellation != null) supportCancellation.Cancel(); status.Text = "Arrêt du téléchargement de l’assistance…"; return;
                }
                
                if (updateRestartPending) {
                    return;
                }
                if (!busy && !updateBusy && !supportBusy)
                {
                    return;
                }
                e.Cancel = true; closeRequested = true; if (cancellation != null) cancellation.Cancel(); action.Enabled = false;
                status.Text = busy ? "Arrêt en cours… Rétablissement de Windows si nécessaire." : "Arrêt du téléchargement…";
            };
            // Rescales the design size by the DPI factor and caps it to the working area; for
            // example at 144 DPI the factor is 1.5, giving 1050×1020, then limited to the screen
            // width minus 40 and height minus 80.
            Shown += async delegate
            {
                Rectangle screen = Screen.FromControl(this).WorkingArea;
                float dpi;
                using (Graphics probe = CreateGraphics())
                {
                    dpi = probe.DpiX / 96F;
                }
                ClientSize = new Size(Math.Min((int)(700F * dpi), screen.Width - 40), Math.Min((int)(680F * dpi), screen.Height - 80));
                int maximumWidth = Math.Max(1, screen.Width - 24);
                int maximumHeight = Math.Max(1, screen.Height - 24);
                // The minimum size is also capped so that it never exceeds the screen less 24
                // pixels, otherwise the resize below could not take effect.
                MinimumSize = new Size(Math.Min(MinimumSize.Width, maximumWidth), Math.Min(MinimumSize.Height, maximumHeight));
                Size = new Size(Math.Min(Width, maximumWidth), Math.Min(Height, maximumHeight));
                Location = new Point(screen.Left + (screen.Width - Width) / 2, screen.Top + (screen.Height - Height) / 2);
                ArrangePage();
                // After an update restart the new start must be confirmed, and the window closes
                // if it cannot be. Otherwise a true result from the update check means a restart
                // is under way, so no analysis is started.
                if (Program.AfterUpdateRestart)
                {
                    if (!CompleteUpdateStartup()) { Close(); return; }
                }
				else if (await UpdateAtStartupAsync()) { return; }
				// The update path may have closed or started closing the window, so the startup
				// analysis runs only if the window is still wanted.
				if (!IsDisposed && !closeRequested) await AnalyseAsync(false);
            };
        }

        /// <summary>
        /// Shared look for the three links: bold, muted colour, 32 pixels high, right-aligned,
        /// underline on hover.
        /// </summary>
        private static void ConfigureLink(LinkLabel link, string text, float size, int width)
        {
            link.Text = text;
            link.Width = width;
            link.Height = 32;
            link.TextAlign = ContentAlignment.MiddleRight;
            link.LinkColor = Theme.Muted;
            link.ActiveLinkColor = Theme.Ink;
            link.VisitedLinkColor = Theme.Muted;
            link.LinkBehavior = LinkBehavior.HoverUnderline;
            link.Font = new Font("Segoe UI", size, FontStyle.Bold);
            link.Margin = Padding.Empty;
        }

        private void BuildCleaning() { activity.Reset("Les fichiers traités apparaîtront ici."); }
		/// <summary>
		/// Empty text is measured as "Ag" so an empty label still keeps one line of height. The
		/// height is unbounded so the result is the wrapped height at the given width, which is at
		/// least 1.
		/// </summary>
		private static Size Measure(Graphics graphics, Control control, int width)
        {
            string value = string.IsNullOrEmpty(control.Text) ? "Ag" : control.Text;
            return TextRenderer.MeasureText(graphics, value, control.Font, new Size(Math.Max(1, width), int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        }
        /// <summary>
        /// Stacks the controls from top to bottom, advancing y by each measured height. The margins
        /// and gaps scale with DPI but have pixel floors. It does nothing while already arranging,
        /// while disposed or before the viewport has a width.
        /// </summary>
        private void ArrangePage()
        {
            if (arranging || IsDisposed || viewport.ClientSize.Width < 1)
            {
                return;
            }
            arranging = true;
            try
            {
                using (Graphics graphics = CreateGraphics())
                {
                    float dpi = graphics.DpiX / 96F; int margin = Math.Max(16, (int)(24F * dpi)); int gap = Math.Max(8, (int)(10F * dpi));
                    // The width subtracts a visible vertical scrollbar so content does not sit
                    // under it, with a floor of 240 pixels.
                    int width = Math.Max(240, viewport.ClientSize.Width - (viewport.VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0)); int usable = Math.Max(1, width - 2 * margin); int y = margin;
                    // The layout is compact when the working area is under 600 pixels at 96 DPI;
                    // for example 768 pixels at 1.5 scale gives 512, so it is compact.
                    bool compact = Screen.FromControl(this).WorkingArea.Height / dpi < 600F;
                    if (compact)
                    {
                        margin = Math.Max(12, (int)(16F * dpi)); gap = Math.Max(6, (int)(6F * dpi));
                        usable = Math.Max(1, width - 2 * margin); y = margin;
                    }
                    // In compact mode an amount font above 30 points is replaced with 30 points,
                    // and the old font is disposed.
                    if (compact && amount.Font.Size > 30F)
                    {
                        Font oldFont = amount.Font;
                        amount.Font = new Font("Segoe UI", 30F, FontStyle.Bold);
                        oldFont.Dispose();
                    }
                    int iconSize = (int)(36F * dpi); int toolbar = Math.Max(Measure(graphics, modeLink, usable).Height, Measure(graphics, menuLink, usable).Height) + gap;
                    int menuWidth = (int)(38F * dpi); int modeWidth = TextRenderer.MeasureText(graphics, modeLink.Text, modeLink.Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + gap; int wordWidth = TextRenderer.MeasureText(graphics, wordmark.Text, wordmark.Font).Width; int brandHeight = Math.Max(iconSize, toolbar);
                    brandIcon.SetBounds(margin, y, iconSize, iconSize);
                    // The toolbar is narrow when the mode and menu links cannot fit beside the
                    // icon on one row; it then moves to its own row under the brand. The wordmark
                    // shows either then or when everything fits on one row.
                    bool narrow = usable < iconSize + gap + modeWidth + menuWidth + gap;
                    wordmark.Visible = narrow || usable > iconSize + gap + wordWidth + modeWidth + menuWidth + gap;
                    wordmark.SetBounds(margin + iconSize + gap, y, wordWidth, brandHeight); int toolbarY = narrow ? y + brandHeight + gap : y; menuLink.SetBounds(width - margin - menuWidth, toolbarY, menuWidth, brandHeight); modeLink.SetBounds(width - margin - menuWidth - modeWidth - gap, toolbarY, modeWidth, brandHeight);
                    y = toolbarY + brandHeight + 2 * gap; int captionHeight = Measure(graphics, caption, usable).Height + gap;
                    caption.SetBounds(margin, y, usable, captionHeight); y += captionHeight; int amountHeight = Measure(graphics, amount, usable).Height + 2 * gap; amount.SetBounds(margin, y, usable, amountHeight); y += amountHeight;
                    // The progress bar is centred at half the usable width, with a height of at
                    // least 3 pixels.
                    int statusHeight = Measure(graphics, status, usable).Height + gap; status.SetBounds(margin, y, usable, statusHeight); y += statusHeight + gap; progressBar.SetBounds(margin + usable / 4, y, usable / 2, Math.Max(3, (int)(3F * dpi))); y += gap;
                    int actionHeight = Measure(graphics, action, usable).Height + 2 * gap; int actionWidth = Math.Min(usable, (int)(280F * dpi));
                    action.SetBounds((width - actionWidth) / 2, y, actionWidth, actionHeight);
                    y += actionHeight + 2 * gap;
                    int supportHeight = Measure(graphics, supportLink, usable).Height + gap;
                    supportLink.SetBounds(margin, y, usable, supportHeight);
                    y += supportHeight + gap;

                    int activityLabelHeight = Measure(graphics, activityTitle, usable).Height + gap;
                    activityTitle.SetBounds(margin, y, usable, activityLabelHeight); y += activityLabelHeight;
                    // The activity box has a fixed number of text lines, 5 in compact mode and 6
                    // otherwise, each at least 24 pixels high.
                    int activityHeight = Math.Max(24, TextRenderer.MeasureText(graphics, "Ag", activity.Font).Height + gap / 2) * (compact ? 5 : 6);
                    activity.SetBounds(margin, y, usable, activityHeight); y += activityHeight + gap;
                    int footerHeight = Math.Max(Measure(graphics, versionLabel, usable).Height, Measure(graphics, profileLabel, usable).Height) + gap;
                    int versionWidth = TextRenderer.MeasureText(graphics, versionLabel.Text, versionLabel.Font).Width + gap;
                    versionLabel.SetBounds(margin, y, versionWidth, footerHeight);
                    profileLabel.TextAlign = ContentAlignment.MiddleRight;
                    profileLabel.SetBounds(margin + versionWidth + gap, y, Math.Max(1, usable - versionWidth - gap), footerHeight);
                    y += footerHeight + margin;
                    // The final y becomes both the scroll extent and the page height, so the
                    // viewport scrolls only when the content is taller than the window.
                    viewport.AutoScrollMinSize = new Size(0, y);
                    page.Size = new Size(width, y);
                }
            }
            finally
            {
                arranging = false;
            }
        }

        /// <summary>
        /// Refused while any other operation runs. The progress callback writes the status only
        /// while the download is active and no close is pending.
        /// </summary>
        async Task DownloadSupportAsync()
        {
            if (busy || updateBusy || supportBusy || updateRestartPending) { return; }
            supportBusy = true;
            supportCancellation = new CancellationTokenSource();
            ApplyState();
            try
            {
                IProgress<string> progress = new Progress<string>(delegate (string message)
                {
                    if (supportBusy && !closeRequested) { status.Text = message; }
                });
                // On success the link text changes so that it offers a new download.
                await SupportDownload.InstallAsync(supportCancellation.Token, progress);
                supportLink.Text = "Assistance prête · télécharger à nouveau";
                status.Text = "Assistance prête · raccourci créé sur le Bureau";
            }
            catch (OperationCanceledException)
            {
                status.Text = "Téléchargement de l’assistance annulé.";
            }
            catch (Exception exception)
            {
                status.Text = "Assistance non téléchargée · réessayez avec le lien";
                if (!closeRequested) { ShowError("Assistance SYNOZA", exception.Message); }
            }
            finally
            {
                // Always clears the flag and source, restores the control states and completes a
                // close that was deferred during the download.
                supportCancellation.Dispose(); supportCancellation = null; supportBusy = false; ApplyState(); CloseIfRequested();
            }
        }

        /// <summary>
        /// Changes nothing unless the dialog returns OK. The selection is cloned from the dialog,
        /// the engine is rebuilt and a new analysis runs that keeps the last report.
        /// </summary>
        async Task ChooseOptionsAsync()
        {
            if (busy || updateBusy || supportBusy || updateRestartPending)
            {
                return;
            }
            using (CleanupOptionsDialog dialog = new CleanupOptionsDialog(options))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                options = dialog.Options.Clone();
            }
            modeLink.Text = options.DeepCleaning ? "Approfondi ▾" : "Standard ▾";
            engine = new CleanupEngine(options, profile);
            await AnalyseAsync(true);
        }
        /// <summary>
        /// There is work when the scan has candidates, a successful bin query found items, or
        /// Windows operations are planned.
        /// </summary>
        bool HasWork { get { return (scan != null && scan.Candidates.Count > 0) || (bin != null && bin.Success && bin.Items > 0) || advancedPlan.Count > 0; } }
        /// <summary>
        /// A retry is offered after an incomplete or faulted workflow, or when the workflow is
        /// Ready again after a cleaning attempt.
        /// </summary>
        bool CanRetry { get { return workflow.State == CleaningState.Incomplete || workflow.State == CleaningState.Faulted || (workflow.State == CleaningState.Ready && attempted); } }
        /// <summary>
        /// Adds the scan bytes to the bin bytes, counting the bin only if its query succeeded. The
        /// sum saturates at long.MaxValue instead of overflowing; for example MaxValue−10 plus 20
        /// gives MaxValue.
        /// </summary>
        long ProposedBytes { get { long fileBytes = scan == null ? 0 : scan.TotalBytes; long binBytes = bin != null && bin.Success ? bin.Bytes : 0; return fileBytes <= long.MaxValue - binBytes ? fileBytes + binBytes : long.MaxValue; } }
        /// <summary>
        /// Recomputes the control states from the flags. While busy, the button is enabled only
        /// during cleaning, so an analysis cannot be stopped with it.
        /// </summary>
        void ApplyState() 
        {
			modeLink.Enabled = !busy && !updateBusy && !supportBusy && !updateRestartPending;
            bool cleaning = workflow.State == CleaningState.Cleaning;
            action.Text = (finished && !busy) ? "Analyser à nouveau" : busy ? (cleaning ? "Arrêter" : "Nettoyer") : ((CanRetry && attentionNotice == null) ? "Réessayer" : "Nettoyer");
            action.Enabled = !supportBusy && !updateBusy && !updateRestartPending && (busy ? cleaning : attentionNotice == null && (finished || workflow.CanClean || CanRetry)); supportLink.Enabled = !busy && !updateBusy && !supportBusy && !updateRestartPending; progressBar.Visible = busy || updateBusy || supportBusy; AcceptButton = !busy && !updateBusy && !supportBusy && action.Enabled ? action : null;
            // An attention notice takes priority over every other status text, shown in a warning
            // colour, and stops the method here.
            if (attentionNotice != null) { status.Text = attentionNotice; status.ForeColor = Color.FromArgb(154, 76, 0); return; }
            status.ForeColor = Theme.Muted;
            if (!busy && completionNotice != null) { status.Text = completionNotice; return; }
            // The update hint replaces the status only when it is empty or reports nothing found,
            // so it never hides a more specific message.
            if (!busy && !updateBusy && !supportBusy && UpdateNeedsAttention && (String.IsNullOrEmpty(status.Text) || status.Text == "Aucun élément proposé dans les dossiers accessibles."))
            {
                status.Text = "Mise à jour suspendue · détails dans le menu •••";
            }
        }
        /// <summary>
        /// Captures the current cancellation source and ignores callbacks once that source has been
        /// replaced or an attention notice exists. During analysis it shows fixed text; otherwise
        /// it shows processed/total counts, or the message when the total is zero.
        /// </summary>
        IProgress<CleanupProgress> MakeProgress() { CancellationTokenSource operation = cancellation; return new Progress<CleanupProgress>(delegate (CleanupProgress progress) { if (!busy || !ReferenceEquals(operation, cancellation) || attentionNotice != null) return; status.Text = workflow.State == CleaningState.Analysing ? "Analyse en cours…" : progress.Total > 0 ? progress.Processed.ToString("N0") + " / " + progress.Total.ToString("N0") + " fichiers traités" : progress.Message; activity.Add(progress.RecentFiles); }); }
        /// <summary>
        /// BeginInvoke delays Close until the current handler has returned; no close happens while
        /// anything runs or needs attention.
        /// </summary>
        void CloseIfRequested() { if (closeRequested && !busy && !updateBusy && !supportBusy && attentionNotice == null) BeginInvoke(new Action(Close)); }

        /// <summary>
        /// Refused while any operation runs. It resets every result, clones the options and plans
        /// the Windows operations. Only a call with preserveLastReport false, which the startup
        /// path makes, also clears the report and notices.
        /// </summary>
        async Task AnalyseAsync(bool preserveLastReport)
        {
            if (busy || updateBusy || supportBusy || updateRestartPending)
            {
                return;
            }
            finished = false;
            activity.Reset("Recherche des éléments à nettoyer…");
            workflow.StartAnalysis();
            scan = null; cleanup = null; bin = null; emptied = null; failure = null; operationNote = null; advancedResult = null; binWarning = null;
            scanOptions = options.Clone();
            advancedPlan = AdvancedCleanup.Plan(scanOptions);
            attempted = incomplete = false;
            if (!preserveLastReport) { lastReport = null; attentionNotice = null; completionNotice = null; }
            cancellation = new CancellationTokenSource();
            busy = true; SetAmount("…", 36); caption.Text = "Gain potentiel estimé"; status.Text = "Analyse en cours…"; ApplyState();

            try
            {
                CancellationToken token = cancellation.Token;
                IProgress<CleanupProgress> progress = MakeProgress();
                // Target discovery and scanning run on the thread pool. With no targets the scan
                // is skipped and scan stays null, which still counts as complete.
                List<CleanupTarget> targets = await Task.Run(() => engine.GetAvailableTargets(true));
                token.ThrowIfCancellationRequested();
                if (targets.Count > 0) { scan = await Task.Run(() => engine.Scan(targets, token, progress)); }
                token.ThrowIfCancellationRequested();

                // The bin is queried only when the profile may use the current recycle bin;
                // otherwise the warning makes the estimate partial.
                if (profile.CanUseCurrentRecycleBin)
                {
                    bin = await Task.Run(() => SystemCleanup.QueryRecycleBin());
                }
                else { binWarning = "Corbeille du profil client conservée : l’identité administrateur est différente."; }
                // The estimate is complete only if nothing was cancelled and the scan, if any, hit
                // no limit. It is partial when items were skipped, the bin query failed or a
                // warning exists.
                bool complete = !token.IsCancellationRequested && (scan == null || (!scan.Cancelled && !scan.LimitReached));
                bool partial = (scan != null && scan.SkippedItems > 0) || (bin != null && !bin.Success) || !String.IsNullOrEmpty(profile.Warning) || binWarning != null;
                if (!complete || partial) { completionNotice = null; }
                workflow.FinishAnalysis(complete, HasWork);
                ShowEstimate(complete, partial);
                activity.Reset("Les fichiers supprimés ou conservés défileront ici pendant le nettoyage.");
                // The status is chosen in order: interrupted, partial, Windows operations to
                // evaluate, empty when there is work, or nothing found.
                status.Text = !complete ? "Estimation interrompue. Réessayez." : partial ? "Estimation partielle · détails dans le menu •••" : advancedPlan.Count > 0 ? "Les opérations Windows seront évaluées au nettoyage." : HasWork ? string.Empty : "Aucun élément proposé dans les dossiers accessibles.";
            }
            catch (OperationCanceledException)
            {
                // A cancelled analysis leaves the workflow unable to clean, with a note for the
                // report.
                completionNotice = null; workflow.FinishAnalysis(false, false); SetAmount("—", 36); operationNote = "Analyse interrompue, aucun nettoyage lancé."; status.Text = "Estimation interrompue. Réessayez.";
            }
            catch (Exception exception)
            {
                // Any other error faults the workflow and keeps the message for the report.
                completionNotice = null; workflow.Fail(); failure = exception.Message; SetAmount("—", 36); status.Text = "Estimation impossible. Réessayez.";
            }
            finally
            {
                // Always runs, so busy is cleared and a deferred close can finish whatever
                // happened above.
                cancellation.Dispose(); cancellation = null; busy = false; ApplyState(); CloseIfRequested();
            }
        }

        /// <summary>
        /// The font is replaced only when the size differs, and the old one is disposed because
        /// each Font holds a system handle. The change also raises FontChanged, which lays the page
        /// out again.
        /// </summary>
        private void SetAmount(string text, float size)
        {
            if (amount.Font.Size != size)
            {
                Font oldFont = amount.Font;
                amount.Font = new Font("Segoe UI", size, FontStyle.Bold);
                oldFont.Dispose();
            }
            amount.Text = text;
        }

        /// <summary>
        /// The amount shows a dash when the estimate is incomplete, formatted bytes at 36 points
        /// when bytes were found, and otherwise a word label at 26 points.
        /// </summary>
        private void ShowEstimate(bool complete, bool partial)
        {
            long proposed = ProposedBytes;
            if (!complete) { SetAmount("—", 36); }
            else if (proposed > 0) { SetAmount(FormatBytes(proposed), 36); }
            else { SetAmount(advancedPlan.Count > 0 ? "À évaluer" : HasWork ? "Éléments à nettoyer" : partial ? "Analyse partielle" : "Rien à nettoyer", 26); }
            // The caption checks in order: partial, planned Windows operations whose gain is not
            // counted, finished with nothing to do, or the default estimate caption.
            caption.Text = partial ? "Estimation partielle" : advancedPlan.Count > 0 ? "Gain estimé · hors opérations Windows" : complete && !HasWork ? "Analyse terminée" : "Gain potentiel estimé";
        }

        /// <summary>
        /// Refused unless the workflow can clean, there is work and nothing needs attention. Crash
        /// files and the previous Windows installation each need their own confirmation, which
        /// defaults to No.
        /// </summary>
        private async Task CleanAsync()
        {
            if (busy || updateBusy || supportBusy || updateRestartPending || !workflow.CanClean || attentionNotice != null || !HasWork) { return; }
            // Decided from the analysis snapshot, but the confirmation warns that the whole bin is
            // emptied, including items added since.
            bool emptyBin = profile.CanUseCurrentRecycleBin && bin != null && bin.Success && bin.Items > 0;
            if (scanOptions.CrashFiles && MessageBox.Show(this, "Supprimer les anciens fichiers de crash sélectionnés ? Ces fichiers servent au diagnostic des pannes et seront définitivement effacés. Conservez-les si une panne reste à analyser.", "Fichiers de crash — confirmation séparée", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) { return; }
            if (scanOptions.PreviousWindows && MessageBox.Show(this, "Supprimer l’ancienne installation Windows avec l’outil Windows ? Cette opération peut retirer la possibilité de revenir à l’ancienne version de Windows. Vérifiez d’abord les données à récupérer.", "Windows.old — confirmation séparée", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) { return; }
            string message = "Nettoyer ce poste pour le compte « " + account + " » ?\r\n\r\nLes fichiers temporaires et caches proposés seront supprimés définitivement. Les raccourcis récents seront effacés, les documents conservés.";
            if (emptyBin) { message += "\r\n\r\nToute la corbeille de ce compte sera vidée, y compris les éléments ajoutés depuis l’analyse."; }
            if (scan != null && scan.Targets.Any(delegate (CleanupTarget target) { return target.Category == CleanupCategory.WindowsUpdate; })) { message += "\r\n\r\nLe cache Windows Update sera traité si disponible. Windows pourra télécharger ces fichiers à nouveau."; }
            if (advancedPlan.Count > 0) { message += "\r\n\r\nOpérations Windows : " + String.Join(", ", advancedPlan.Select(delegate (AdvancedCleanupAction action) { return action.Name; })) + ". Certaines peuvent prendre plusieurs minutes ; leur gain n’est pas compris dans l’estimation."; }
            if (MessageBox.Show(this, message, "Confirmer le nettoyage", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) { return; }
            // State changes only after every confirmation, so a refusal leaves the estimate
            // untouched.
            activity.Reset(null); finished = false; workflow.StartCleaning(); attempted = true; completionNotice = null; cancellation = new CancellationTokenSource(); busy = true; ApplyState(); SetAmount("…", 36); status.Text = "Nettoyage en cours…";
            // The window handle is read here on the UI thread because the bin is emptied on the
            // thread pool and needs an owner window.
            IntPtr window = Handle; bool wasCancelled = false;
            try
            {
                CancellationToken token = cancellation.Token; IProgress<CleanupProgress> progress = MakeProgress();
                // The steps run in order: files, then bin, then Windows operations. Each later
                // step is skipped if cancellation was requested or the file cleaning was cancelled
                // or needs attention.
                if (scan != null && scan.Candidates.Count > 0) { cleanup = await Task.Run(() => engine.Clean(scan, token, progress)); }
                if (emptyBin && !token.IsCancellationRequested && (cleanup == null || (!cleanup.Cancelled && !cleanup.AttentionRequired)))
                {
                    status.Text = "Vidage de la corbeille…"; emptied = await Task.Run(() => { token.ThrowIfCancellationRequested(); return SystemCleanup.EmptyRecycleBin(window, token); });
                }
                if (advancedPlan.Count > 0 && !token.IsCancellationRequested && (cleanup == null || (!cleanup.Cancelled && !cleanup.AttentionRequired))) { advancedResult = await AdvancedCleanup.RunAsync(scanOptions, token, progress); }
                // Cancellation counts whether it came through the token or was reported by either
                // result.
                wasCancelled = token.IsCancellationRequested || (cleanup != null && cleanup.Cancelled) || (advancedResult != null && advancedResult.Cancelled);
                // A result needing attention sets the notice and clears closeRequested, so a
                // pending close is dropped and the window stays open for the report.
                if ((cleanup != null && cleanup.AttentionRequired) || (advancedResult != null && advancedResult.AttentionRequired))
                {
                    attentionNotice = "Contrôle requis · consultez le bilan dans le menu •••";
                    closeRequested = false;
                    MessageBox.Show(this, "Le nettoyage demande un contrôle. Consultez les points signalés dans le bilan avant de quitter le poste.", "Vérification nécessaire", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                // A failed or skipped Windows operation marks the run as partial.
                if (advancedResult != null && (advancedResult.HasFailures || advancedResult.Actions.Any(delegate (AdvancedCleanupActionResult item) { return item.Skipped; })))
                {
                    operationNote = "Certaines opérations Windows n’ont pas été réalisées. Consultez le bilan."; completionNotice = "Nettoyage partiel · bilan dans le menu •••";
                }
                // A bin failure overrides the note; otherwise skipped files give their own
                // completion notice.
                if (emptied != null && !emptied.Success) { operationNote = "La corbeille n’a pas pu être entièrement traitée. Consultez le bilan."; completionNotice = "Corbeille partiellement traitée · bilan dans le menu •••"; }
                else if (cleanup != null && cleanup.SkippedFiles > 0) { completionNotice = "Certains éléments ont été conservés · bilan dans le menu •••"; }
            }
            catch (OperationCanceledException)
            {
                wasCancelled = true; operationNote = "Nettoyage arrêté. Les suppressions déjà réalisées sont conservées.";
            }
            catch (Exception exception)
            {
                // The report says the deletions are unknown when the exception came before any
                // file result while candidates existed.
                incomplete = cleanup == null && scan != null && scan.Candidates.Count > 0; failure = exception.Message; workflow.Fail(); attentionNotice = "Bilan incomplet · consultez le menu ••• avant de quitter le poste."; closeRequested = false;
            }
            finally
            {
                // The report is built after every result is known. The workflow is finished only
                // if it is still Cleaning, because a failure has already moved it on.
                wasCancelled = wasCancelled || cancellation.IsCancellationRequested;
                if (wasCancelled && operationNote == null) { operationNote = "Nettoyage arrêté. Les suppressions déjà réalisées sont conservées."; }
                lastReport = BuildReport();
                if (workflow.State == CleaningState.Cleaning) { workflow.FinishCleaning(); }
                // A provisional amount and status are shown here and replaced below once finished
                // is set.
                cancellation.Dispose(); cancellation = null; busy = false; SetAmount(attentionNotice != null ? "À vérifier" : "—", attentionNotice != null ? 26 : 36); status.Text = operationNote ?? "Actualisation du gain estimé…"; ApplyState();
            }
            // Setting finished makes the main button offer a new analysis.
            finished = true;
            long deleted = cleanup == null ? 0 : cleanup.DeletedBytes;
            caption.Text = wasCancelled ? "Nettoyage interrompu" : attentionNotice != null ? "Nettoyage à vérifier" : "Nettoyage terminé";
            // The amount shows the deleted bytes at 36 points, or a word at 26 points when nothing
            // was deleted or attention is needed.
            SetAmount(attentionNotice != null ? "À vérifier" : deleted > 0 ? FormatBytes(deleted) : (wasCancelled ? "Arrêté" : "Terminé"), deleted > 0 && attentionNotice == null ? 36 : 26);
            status.Text = operationNote ?? completionNotice ?? ((cleanup == null ? 0 : cleanup.DeletedFiles).ToString("N0") + " fichiers supprimés · bilan dans le menu •••");
            ApplyState(); CloseIfRequested();
        }

        /// <summary>
        /// Builds a plain-text report from the current fields; each section appears only when its
        /// data exists.
        /// </summary>
        private string BuildReport()
        {
            StringBuilder report = new StringBuilder();
            report.AppendLine("SYNOZA NETTOYEUR — BILAN 1.2.0");
            report.AppendLine("Poste : " + Environment.MachineName + "\r\nCompte traité : " + account);
            report.AppendLine("Bilan créé : " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"));
            if (operationNote != null) { report.AppendLine("NOTE : " + operationNote); }
            if (updateNote != null) { report.AppendLine("MISES À JOUR : " + updateNote); }
            report.AppendLine("Mode : " + (options.DeepCleaning ? "Approfondi" : "Standard"));
            report.AppendLine("Profil : " + profile.ProfilePath + " · SID : " + profile.Sid);
            if (!String.IsNullOrEmpty(profile.Warning)) { report.AppendLine("PROFIL : " + profile.Warning); }
            if (binWarning != null) { report.AppendLine("CORBEILLE : " + binWarning); }
            report.AppendLine("Périmètre : temporaires, caches dédiés des navigateurs fermés, raccourcis récents, corbeille autorisée et cache Windows Update contrôlé.");
            report.AppendLine("\r\nTEMPORAIRES : création et modification de plus de " + (options.DeepCleaning && options.RecentTemporaryFiles ? "24 heures" : "7 jours") + ".");
            report.AppendLine("CACHES / RACCOURCIS : sans seuil d’âge ; fichiers ouverts ou modifiés après analyse conservés.");
            report.AppendLine("RÉCENTS : seuls les .lnk du dossier Recent, sans supprimer les documents ni les listes épinglées.");
            report.AppendLine("NAVIGATEURS : caches dédiés des profils standards reconnus ; navigateur ouvert => ignoré.");
            report.AppendLine("WINDOWS UPDATE : SoftwareDistribution\\Download seulement, avec contrôle de l’activité et des services.");
            if (scan != null)
            {
                report.AppendLine("\r\nANALYSE " + (scan.Cancelled ? "ARRÊTÉE" : scan.LimitReached ? "INCOMPLÈTE" : "TERMINÉE"));
                foreach (CleanupTarget target in scan.Targets) { report.AppendLine(target.Label + " : " + target.Path); }
                report.AppendLine("Proposés : " + scan.Candidates.Count.ToString("N0") + " fichiers · " + FormatBytes(scan.TotalBytes));
                report.AppendLine("Récents conservés : " + scan.PreservedFiles.ToString("N0") + " · Ignorés : " + scan.SkippedItems.ToString("N0"));
                foreach (CleanupIssue issue in scan.Issues) { report.AppendLine("IGNORÉ : " + issue.Reason + " | " + issue.Path); }
            }
            if (bin != null)
            {
                report.AppendLine("\r\nCORBEILLE À L’ANALYSE (estimation)\r\n" + (bin.Success ? bin.Items.ToString("N0") + " éléments · " + FormatBytes(bin.Bytes) : bin.Error));
            }
            if (attempted)
            {
                report.AppendLine("\r\nNETTOYAGE");
                if (incomplete)
                {
                    report.AppendLine("Bilan incomplet : nombre et volume des suppressions inconnus.");
                }
                else if (cleanup != null)
                {
                    report.AppendLine("Supprimés : " + cleanup.DeletedFiles.ToString("N0") + " fichiers · " + FormatBytes(cleanup.DeletedBytes));
                    // Untreated files are the candidates minus deleted and skipped, floored at 0;
                    // for example 100 candidates, 60 deleted and 10 skipped give 30.
                    report.AppendLine("Ignorés : " + cleanup.SkippedFiles.ToString("N0") + " · Non traités : " + Math.Max(0, scan.Candidates.Count - cleanup.DeletedFiles - cleanup.SkippedFiles).ToString("N0"));
                    report.AppendLine("État : " + (cleanup.AttentionRequired ? "à vérifier / interrompu" : cleanup.Cancelled ? "arrêté" : "terminé"));
                    if (cleanup.AttentionRequired) { report.AppendLine("CONTRÔLE REQUIS : lire les incidents et les instructions ci-dessous."); }
                    foreach (CleanupIssue issue in cleanup.Issues) { report.AppendLine("INCIDENT : " + issue.Reason + " | " + issue.Path); }
                }
                if (emptied != null)
                {
                    report.AppendLine("Corbeille : " + (emptied.Success ? "vidage demandé avec succès" : emptied.Error));
                    if (emptied.After != null && emptied.After.Success) { report.AppendLine("Après : " + emptied.After.Items.ToString("N0") + " éléments · " + FormatBytes(emptied.After.Bytes)); }
                    report.AppendLine("Les variations de la corbeille ne constituent pas un volume exact supprimé.");
                }
                else if (bin != null && bin.Success && bin.Items > 0) { report.AppendLine("Corbeille : non traitée."); }
            }
            if (advancedPlan.Count > 0)
            {
                report.AppendLine("\r\nOPÉRATIONS WINDOWS (gain non inclus dans l’estimation)");
                foreach (AdvancedCleanupAction action in advancedPlan) { report.AppendLine("SÉLECTION : " + action.Name); }
                if (advancedResult != null)
                {
                    foreach (AdvancedCleanupActionResult action in advancedResult.Actions)
                    {
                        report.AppendLine((action.Skipped ? "CONSERVÉ" : action.Success ? "TERMINÉ" : "INCIDENT") + " : " + action.Name + " · " + action.Message + (action.ExitCode.HasValue ? " (code " + action.ExitCode.Value + ")" : String.Empty));
                    }
                }
            }
            if (failure != null) { report.AppendLine("ERREUR : " + failure); }
            report.AppendLine("\r\nLes volumes sont des tailles logiques, pas une mesure de l’espace physique libéré.");
            report.AppendLine("Incidents : échantillon de 1 000 entrées maximum. Aucun bilan ni chemin de fichier transmis au canal de mise à jour.");
            return report.ToString();
        }

        /// <summary>
        /// Shows the current report when none was saved, the saved report right after a cleaning
        /// attempt, and otherwise the saved report followed by the current estimate.
        /// </summary>
        private void ShowReport()
        {
            using (Form dialog = new Form())
            {
                dialog.Text = "Bilan de l’intervention"; dialog.Size = new Size(820, 560); dialog.Font = Font; dialog.StartPosition = FormStartPosition.CenterParent; dialog.BackColor = Theme.Surface; dialog.ForeColor = Theme.Ink;
                string text = lastReport == null ? BuildReport() : (attempted ? lastReport : lastReport + "\r\n\r\nESTIMATION ACTUELLE\r\n" + BuildReport());
                TextBox box = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font("Consolas", 9F), BackColor = Theme.Surface, ForeColor = Theme.Ink, Text = text };
                RoundedButton save = new RoundedButton("Exporter le bilan", true) { Dock = DockStyle.Bottom, Height = 40 };
                save.Click += delegate
                {
                    using (SaveFileDialog dialogSave = new SaveFileDialog { Filter = "Bilan texte (*.txt)|*.txt", DefaultExt = "txt", AddExtension = true, FileName = "SYNOZA-Nettoyeur-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt" })
                    {
                        if (dialogSave.ShowDialog(dialog) != DialogResult.OK) { return; }
                        // The exported file is written as UTF-8 with a byte-order mark; write
                        // errors are shown and not thrown.
                        try { File.WriteAllText(dialogSave.FileName, text, new UTF8Encoding(true)); }
                        catch (Exception exception) { ShowError("Exporter le bilan", exception.Message); }
                    }
                };
                dialog.Controls.Add(box); dialog.Controls.Add(save); box.Select(0, 0); dialog.ShowDialog(this);
            }
        }

        private void ShowError(string title, string message)
        {
            MessageBox.Show(this, message, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Values under 1024 give an exact count with French grouping, singular for 1. Larger
        /// values are divided by 1024 until below 1024 or at the largest unit, with one decimal;
        /// for example 1536 gives "1,5 Ko".
        /// </summary>
        internal static string FormatBytes(long value)
        {
            if (value < 1024)
            {
                return value.ToString("N0", CultureInfo.GetCultureInfo("fr-FR")) + (value == 1 ? " octet" : " octets");
            }
            double number = value;
            int index = 0;
            string[] units = { "octets", "Ko", "Mo", "Go", "To" };
            while (number >= 1024 && index < units.Length - 1)
            {
                number /= 1024;
                index++;
            }
            return number.ToString(index == 0 ? "N0" : "N1", CultureInfo.GetCultureInfo("fr-FR")) + " " + units[index];
        }
		/// <summary>
		/// Adds a disabled item that only informs that updates run at startup.
		/// </summary>
		private void InitializeUpdatesMenu()
        {
            menu.Items.Add(new ToolStripSeparator());
            updateItem = new ToolStripMenuItem("Mise à jour automatique du nettoyeur au démarrage"); updateItem.Enabled = false;
            menu.Items.Add(updateItem);
        }
        /// <summary>
        /// Does nothing once the helper has started, so an update in progress is not interrupted by
        /// closing.
        /// </summary>
        private void CancelUpdateRequest() { if (updateCancellation != null && !updateRestartPending) { updateCancellation.Cancel(); } }
        /// <summary>
        /// Reads the previous update result from the common application data folder, only if it is
        /// at most 64 KiB; read and access errors leave the note unchanged.
        /// </summary>
        private void ReadPreviousUpdateResult()
        {
            try
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SYNOZA-Maintenance-Updates", "last-result.txt");
                if (File.Exists(path) && new FileInfo(path).Length <= 65536) { updateNote = File.ReadAllText(path); }
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        /// <summary>
        /// Runs only once. The confirmation text is put before any previous result; on failure it
        /// records the error, flags attention and returns false so the window closes.
        /// </summary>
        private bool CompleteUpdateStartup()
        {
            if (updateStartupCompleted) { return true; }
            try
            {
                ReadPreviousUpdateResult();
                updateNote = UpdateStartup.ConfirmHealthyStart(AppDomain.CurrentDomain.BaseDirectory, Program.UpdateSessionNonce) + (updateNote == null ? string.Empty : "\r\n" + updateNote);
                updateStartupCompleted = true;
                UpdateNeedsAttention = false;
                return true;
            }
            catch (Exception exception) { updateNote = "Le démarrage après mise à jour n’a pas été confirmé : " + exception.Message; UpdateNeedsAttention = true; return false; }
        }
        /// <summary>
        /// Returns true only when the update helper has started. Then the restart is pending and
        /// the finally block closes the window.
        /// </summary>
        private async Task<bool> UpdateAtStartupAsync()
        {
            if (updateBusy || updateRestartPending) { return false; }
            updateBusy = true; amount.Text = "…"; status.Text = "Recherche de mise à jour…"; CancellationTokenSource operation = new CancellationTokenSource(); updateCancellation = operation; ApplyState();
            UpdateAttemptLedger attempt = null;
            try
            {
                UpdateRelease release = await updates.CheckAsync(operation.Token);
                operation.Token.ThrowIfCancellationRequested();
                if (release == null) { return false; }
                using (UpdateInstallSession session = UpdateInstaller.CreateSession())
                {
                    string attemptError;
                    // A ledger entry is opened before downloading; if it cannot be, the error is
                    // recorded and cleaning stays available.
                    attempt = UpdateAttemptLedger.TryBegin(AppDomain.CurrentDomain.BaseDirectory, release, Path.GetFileName(session.DirectoryPath), out attemptError);
                    if (attempt == null)
                    {
                        updateNote = attemptError; UpdateNeedsAttention = true;
                        return false;
                    }
                    status.Text = "Téléchargement du nettoyeur…";
                    await updates.DownloadAsync(release, session.CleanerArchivePath, operation.Token);
                    operation.Token.ThrowIfCancellationRequested();
                    status.Text = "Vérification de la mise à jour…";
                    await session.PrepareAsync(release, operation.Token);
                    await session.StartHelperAsync(operation.Token);
                    updateRestartPending = true; UpdateNeedsAttention = false;
                    status.Text = "Installation et relance du nettoyeur…";
                    return true;
                }
            }
            catch (OperationCanceledException) { updateNote = "Mise à jour annulée. Le nettoyage reste disponible."; UpdateNeedsAttention = true; if (attempt != null) { TrySuspendAttempt(attempt, updateNote); } }
            catch (Exception exception) { updateNote = "Mise à jour suspendue : " + exception.Message + " Le nettoyage reste disponible."; UpdateNeedsAttention = true; if (attempt != null) { TrySuspendAttempt(attempt, updateNote); } }
            finally { if (ReferenceEquals(updateCancellation, operation)) { updateCancellation = null; } operation.Dispose(); updateBusy = false; ApplyState(); if (updateRestartPending) { BeginInvoke(new Action(Close)); } else { CloseIfRequested(); } }
            return false;
        }
        /// <summary>
        /// Marks the ledger entry as failed; if that write fails, the error is added to the note
        /// instead of being thrown.
        /// </summary>
        private void TrySuspendAttempt(UpdateAttemptLedger attempt, string reason)
        {
            try { attempt.Set("failed", reason, null); }
            catch (Exception exception) { updateNote = updateNote + " État durable conservé en attente : " + exception.Message; }
        }
	}
}
