// SKELETON: to be replaced by the real implementation.
using System;
using System.Drawing;

namespace IxreVia
{
    internal sealed class CleanupOptionsDialog : FenteVik.AdaptiveDialog
    {
        internal CleanupOptionsDialog(CleanupOptions options) : base(new Size(560, 520)) { Options = options.Clone(); }
        internal CleanupOptions Options { get; private set; }
        protected override int ArrangeContent(Graphics graphics, int width, float scale) { return 0; }
    }
}
