/*
 * Drives the cleanup options dialog and the activity feed on the shared window thread, finding
 * controls by type and visible text. The dialog tests act from the Shown event, then post a button
 * click so it runs after the handler returns, inside the modal loop. They check which deep-only
 * boxes are enabled in each mode, that accepting builds a new options object, and that cancelling
 * returns none. The feed test checks the placeholder, empty inputs, and trimming to the newest
 * MaximumLines lines.
 */
using System;
using System.Windows.Forms;
using Xunit;

namespace IxreVia.Tests
{
    /// <summary>Needs a display: run under xvfb-run.</summary>
    public class WindowPiecesTests
    {
        [Fact]
        public void AcceptingTurnsTheControlsIntoNewOptions()
        {
            // Kept to check afterwards that the dialog did not change the options it was given.
            CleanupOptions start = CleanupOptions.Standard();
            WindowThread.Run(() =>
            {
                // Start at the opposite of the expected values, so a Shown handler that never ran
                // fails the asserts.
                bool greyedInStandard = true, enabledInDeep = false;
                using (CleanupOptionsDialog dialog = new CleanupOptionsDialog(start))
                {
                    dialog.Shown += delegate
                    {
                        // Deep-only boxes start greyed, because the standard options are not in
                        // deep mode.
                        greyedInStandard = !Find<CheckBox>(dialog, "Cache DirectX").Enabled && !Find<CheckBox>(dialog, "Ancienne installation de Windows").Enabled;
                        Find<RadioButton>(dialog, "Approfondi").Checked = true;
                        // Checking the Approfondi radio button enables them at once, while the
                        // dialog stays open.
                        enabledInDeep = Find<CheckBox>(dialog, "Cache DirectX").Enabled;
                        Find<CheckBox>(dialog, "Cache DirectX").Checked = true;
                        Find<CheckBox>(dialog, "Fichiers temporaires de plus de 24 heures").Checked = true;
                        Find<CheckBox>(dialog, "Cache d’optimisation de distribution").Checked = true;
                        Find<CheckBox>(dialog, "Ancienne installation de Windows").Checked = true;
                        // Posted rather than called, so the click runs after this handler returns,
                        // within ShowDialog's loop.
                        dialog.BeginInvoke(new Action(() => Find<Button>(dialog, "Appliquer").PerformClick()));
                    };
                    // ShowDialog blocks until the posted click, and Appliquer closes it with OK.
                    Assert.Equal(DialogResult.OK, dialog.ShowDialog());
                    Assert.True(greyedInStandard);
                    Assert.True(enabledInDeep);
                    CleanupOptions chosen = dialog.Options;
                    // Accepting gives a new options object and leaves the one passed in unchanged.
                    Assert.NotSame(start, chosen);
                    Assert.False(start.DeepCleaning);
                    Assert.True(chosen.DeepCleaning && chosen.DirectXCache && chosen.RecentTemporaryFiles && chosen.DeliveryOptimization && chosen.PreviousWindows);
                    // Boxes left alone stay off, so only the choices made here carry over.
                    Assert.False(chosen.ThumbnailCache || chosen.ErrorReports || chosen.CrashFiles || chosen.OldUpdateFiles);
                }
            });
        }

        // A seeded Approfondi choice is shown; Standard then gives none of its flags, and
        // cancelling gives nothing.
        [Theory]
        [InlineData("Appliquer")]
        [InlineData("Annuler")]
        public void StandardDropsTheDeepFlagsAndCancellingReturnsNone(string button)
        {
            // Seeds deep mode with two deep-only flags, to see them shown and then dropped.
            CleanupOptions start = new CleanupOptions { DeepCleaning = true, CrashFiles = true, PreviousWindows = true };
            WindowThread.Run(() =>
            {
                bool seeded = false;
                using (CleanupOptionsDialog dialog = new CleanupOptionsDialog(start))
                {
                    dialog.Shown += delegate
                    {
                        // The crash box shows the seeded flag when the dialog opens.
                        seeded = Find<CheckBox>(dialog, "Fichiers de crash de plus de 30 jours").Checked;
                        // Switching to Standard must keep every deep flag out of the result.
                        Find<RadioButton>(dialog, "Standard").Checked = true;
                        dialog.BeginInvoke(new Action(() => Find<Button>(dialog, button).PerformClick()));
                    };
                    // Appliquer closes with OK and Annuler with Cancel.
                    Assert.Equal(button == "Appliquer" ? DialogResult.OK : DialogResult.Cancel, dialog.ShowDialog());
                    Assert.True(seeded);
                    if (button == "Annuler") Assert.Null(dialog.Options);
                    else Assert.False(dialog.Options.DeepCleaning || dialog.Options.CrashFiles || dialog.Options.PreviousWindows);
                    // Neither button changes the options passed in.
                    Assert.True(start.DeepCleaning && start.CrashFiles && start.PreviousWindows);
                }
            });
        }

        [Fact]
        public void ActivityFeedDropsThePlaceholderAndKeepsTheNewestLines()
        {
            WindowThread.Run(() =>
            {
                using (ActivityFeed feed = new ActivityFeed())
                {
                    // A null text matches the first ListBox found inside the feed.
                    ListBox list = Find<ListBox>(feed, null);
                    feed.Reset("Les fichiers traités apparaîtront ici.");
                    // Null and empty batches add nothing and leave the placeholder in place.
                    feed.Add(null);
                    feed.Add(new string[0]);
                    Assert.Equal(new object[] { "Les fichiers traités apparaîtront ici." }, Items(list));
                    // Fifty lines over the limit, numbered so the first line kept shows how many
                    // were dropped.
                    string[] lines = new string[ActivityFeed.MaximumLines + 50];
                    for (int i = 0; i < lines.Length; i++) lines[i] = "Supprimé  ·  C:\\Temp\\" + i;
                    feed.Add(lines);
                    Assert.Equal(ActivityFeed.MaximumLines, list.Items.Count);
                    Assert.Equal("Supprimé  ·  C:\\Temp\\50", list.Items[0]);
                    Assert.Equal(lines[lines.Length - 1], list.Items[list.Items.Count - 1]);
                    // Reset with null empties the list without adding a placeholder.
                    feed.Reset(null);
                    Assert.Empty(list.Items);
                }
            });
        }

        /// <summary>
        /// Depth-first: each child is tested before its own children. Returns the first control of
        /// type T whose text matches, any T when text is null, or null when nothing matches.
        /// </summary>
        private static T Find<T>(Control parent, string text) where T : Control
        {
            foreach (Control child in parent.Controls)
            {
                T match = child as T;
                if (match != null && (text == null || match.Text == text)) return match;
                T inner = Find<T>(child, text);
                if (inner != null) return inner;
            }
            return null;
        }

        private static object[] Items(ListBox list)
        {
            // Copies the items into an array so they can be compared as a whole.
            object[] items = new object[list.Items.Count];
            list.Items.CopyTo(items, 0);
            return items;
        }
    }
}
