/*
 * Lays out a window as a scrollable content area above a footer of action buttons, and redoes the
 * layout whenever the window size or a watched text changes. Subclasses add controls to Content
 * and implement ArrangeContent, which positions them for a given width and returns the height they
 * need. ArrangeDialog first wraps the footer buttons into rows from the right, sizes the footer,
 * then runs ArrangeContent twice. When the window is first shown, FitToScreen scales the preferred
 * size by DPI, clamps it to the screen's working area, shrinks it to fit the content and centres
 * it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace FenteVik
{
    internal abstract class AdaptiveDialog : Form
    {
        private readonly Size preferred;
        /// <summary>
        /// Blocks re-entry, because setting bounds and sizes during a layout can raise SizeChanged,
        /// which calls ArrangeDialog again.
        /// </summary>
        private bool arranging;
        protected readonly Panel Content = new Panel();
        private readonly Panel scroll = new Panel();
        private readonly Panel footer = new Panel();
        private readonly List<Button> actions = new List<Button>();

        protected AdaptiveDialog(Size size)
        {
            preferred = size;
            // Automatic scaling is off because sizes are scaled by hand from DpiX in ArrangeDialog
            // and FitToScreen.
            AutoScaleMode = AutoScaleMode.None;
            Font = new Font("Segoe UI", 10.5f);
            BackColor = Color.FromArgb(246, 248, 252);
            ForeColor = Color.FromArgb(23, 39, 61);
            DoubleBuffered = true;
            ClientSize = size;
            MinimumSize = new Size(360, 300);
            scroll.Dock = DockStyle.Fill;
            scroll.AutoScroll = true;
            footer.Dock = DockStyle.Bottom;
            footer.BackColor = Color.White;
            Content.BackColor = BackColor;
            scroll.Controls.Add(Content);
            Controls.Add(scroll);
            Controls.Add(footer);
            SizeChanged += (o, e) => ArrangeDialog();
            Shown += (o, e) => FitToScreen();
        }

        /// <summary>
        /// Buttons are placed in the order they are added, so the first one added sits rightmost in
        /// the footer.
        /// </summary>
        protected void AddAction(Button action)
        {
            actions.Add(action);
            footer.Controls.Add(action);
            action.TextChanged += (o, e) => ArrangeDialog();
        }

        protected void WatchText(Control control) { control.TextChanged += (o, e) => ArrangeDialog(); }

        protected static int TextHeight(Graphics g, Control control, int width)
        {
            // Empty text is measured as "Ag" so an empty control still takes one line of height;
            // the width is kept at least 1 so the word-wrap measurement always has a positive
            // width.
            return TextRenderer.MeasureText(g, string.IsNullOrEmpty(control.Text) ? "Ag" : control.Text, control.Font, new Size(Math.Max(1, width), 32767), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Height;
        }

        /// <summary>
        /// The gap is counted in the control's own height, and the returned value is the y where
        /// the next control starts.
        /// </summary>
        protected static int PlaceText(Graphics g, Control control, int x, int y, int width, int gap)
        {
            int height = TextHeight(g, control, width) + gap;
            control.SetBounds(x, y, width, height);
            return y + height;
        }

        protected void ArrangeDialog()
        {
            if (arranging || IsDisposed || !IsHandleCreated) return;
            arranging = true;
            try
            {
                using (Graphics g = CreateGraphics())
                {
                    // At 144 DPI the scale is 1.5, so margin = max(8, 15) = 15 and pad = max(12,
                    // 30) = 30.
                    float scale = g.DpiX / 96f;
                    int margin = Math.Max(8, (int)(10 * scale)), pad = Math.Max(12, (int)(20 * scale));
                    int right = ClientSize.Width - pad, rowTop = margin, rowHeight = 0;
                    foreach (Button action in actions)
                    {
                        // Width is the text width plus four margins, capped at the client width
                        // less both pads; for example, 60 px of text at 96 DPI gives 60 + 40 =
                        // 100.
                        int width = Math.Min(Math.Max(1, ClientSize.Width - 2 * pad), TextRenderer.MeasureText(g, action.Text, action.Font).Width + 4 * margin);
                        int height = TextHeight(g, action, width) + 2 * margin;
                        // A new row starts only when the row already holds a button, so a button
                        // wider than the space still gets a row of its own.
                        if (right - width < pad && rowHeight > 0) { rowTop += rowHeight + margin; right = ClientSize.Width - pad; rowHeight = 0; }
                        action.SetBounds(right - width, rowTop, width, height);
                        right -= width + margin;
                        rowHeight = Math.Max(rowHeight, height);
                    }
                    footer.Height = rowTop + rowHeight + margin;
                    // Alternance sans récursion: la première passe rend la barre visible,
                    // la seconde recalcule proprement le texte des lignes admises.
                    for (int pass = 0; pass < 2; pass++)
                    {
                        int width = Math.Max(1, scroll.ClientSize.Width), height = ArrangeContent(g, width, scale);
                        // The minimum width is 0, so only vertical scrolling can appear.
                        scroll.AutoScrollMinSize = new Size(0, height); Content.Size = new Size(width, height);
                    }
                }
            }
            finally { arranging = false; }
        }
        /// <summary>
        /// Must position the controls within the given width and return the total height in pixels;
        /// it is called twice per layout, so repeated calls must give the same result.
        /// </summary>
        protected abstract int ArrangeContent(Graphics graphics, int width, float scale);
        private void FitToScreen()
        {
            Rectangle work = Screen.FromControl(this).WorkingArea;
            float scale;
            using (Graphics g = CreateGraphics()) scale = g.DpiX / 96f;
            // The minimum size is lowered first so that it cannot keep the window larger than the
            // working area less 24 px.
            MinimumSize = new Size(Math.Min(MinimumSize.Width, Math.Max(1, work.Width - 24)), Math.Min(MinimumSize.Height, Math.Max(1, work.Height - 24)));
            // A preferred size of 570×420 at a scale of 1.5 becomes 855×630, unless the working
            // area is smaller.
            ClientSize = new Size(Math.Max(1, Math.Min((int)(preferred.Width * scale), work.Width - 40)), Math.Max(1, Math.Min((int)(preferred.Height * scale), work.Height - 80)));
            if (Width > work.Width - 24 || Height > work.Height - 24) Size = new Size(Math.Min(Width, work.Width - 24), Math.Min(Height, work.Height - 24));
            ArrangeDialog();
            int needed = Content.Height + footer.Height;
            // The window only shrinks to the content plus footer height; it never grows here.
            if (needed < ClientSize.Height) ClientSize = new Size(ClientSize.Width, needed);
            Location = new Point(work.Left + (work.Width - Width) / 2, work.Top + (work.Height - Height) / 2);
            // Lays out again for the final size and position.
            ArrangeDialog();
        }
    }
}
