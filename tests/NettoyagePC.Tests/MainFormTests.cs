using System;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// Mono's Windows Forms serves one window thread at a time, so the window tests never overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxreVia.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// The cleaner's start as a user sees it here: the update check gives up without a server,
        /// and the first analysis ends with the engine's own Windows-only reason in the bilan.
        /// </summary>
        [Fact]
        public void FirstAnalysisEndsWithTheEngineReason()
        {
            string status = null, report = null;
            WindowThread.Run(() =>
            {
                using (MainForm form = new MainForm())
                {
                    Label label = (Label)Field(form, "status");
                    DateTime deadline = DateTime.UtcNow.AddSeconds(60);
                    System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
                    timer.Tick += delegate
                    {
                        if (label.Text != "Estimation impossible. Réessayez." && DateTime.UtcNow < deadline) return;
                        timer.Stop();
                        status = label.Text;
                        report = (string)typeof(MainForm).GetMethod("BuildReport", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
                        form.Close();
                    };
                    timer.Start();
                    Application.Run(form);
                }
            });
            Assert.Equal("Estimation impossible. Réessayez.", status);
            Assert.Contains("ERREUR : Le nettoyage est disponible uniquement sous Windows.", report);
            Assert.Contains("MISES À JOUR : Mise à jour suspendue", report);
            Assert.Contains("PROFIL : ", report);
        }

        static object Field(object owner, string name)
        {
            return owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }
    }
}
