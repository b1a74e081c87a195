/*
 * Drives the tray menu, the settings dialog, the About dialog and the text lookup end to end, with
 * the interface language set to French. Clicking Capture must show one overlay at a time, and the
 * web items must open the French pages. The settings test has a shortcut refused in an environment
 * without RegisterHotKey and has the Run value written and read back. It then restores the
 * start-with-Windows setting it found.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Capturaya;
using Microsoft.Win32;
using Xunit;

namespace Capturaya.Tests
{
    public class AppTests
    {
        static ToolStripItem Item(Tray tray, string es)
        {
            // Items are found by the translation of their Spanish key, and Single fails the test
            // if there is no match or more than one.
            return tray.Icono.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == L10n.T(es));
        }

        [Fact]
        public void TrayMenuCapturesOneAtATimeAndOpensTheWebInTheUserLanguage()
        {
            string log = Ui.Browser();
            using (var tray = new Tray())
            {
                // Empty texts are the separators; the French labels follow from L10n.Lang being
                // "fr", as the last test asserts.
                Assert.Equal(new[] { "Capturer", "", "Paramètres…", "À propos de Capturaya…", "", "Site de Capturaya",
                                     "Tu aimes Capturaya ? Donne-nous ton avis…", "☕ Offre-moi un café", "Rechercher des mises à jour…", "", "Quitter Capturaya" },
                             tray.Icono.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text));

                Item(tray, "Capturar").PerformClick();
                OverlayForm first = Application.OpenForms.OfType<OverlayForm>().Single();
                // A second click while an overlay is open must reuse it, which the Assert.Same
                // below checks.
                Item(tray, "Capturar").PerformClick();
                Assert.Same(first, Application.OpenForms.OfType<OverlayForm>().Single());
                // Escape closes the overlay, so the next click must build a different one.
                Ui.Key(first, Keys.Escape);
                Item(tray, "Capturar").PerformClick();
                OverlayForm second = Application.OpenForms.OfType<OverlayForm>().Single();
                Assert.NotSame(first, second);
                Ui.Key(second, Keys.Escape);

                Item(tray, "Web de Capturaya").PerformClick();
                Item(tray, "¿Te gusta Capturaya? Danos tu opinión…").PerformClick();
                Item(tray, "☕ Invítame a un café").PerformClick();
                // Waits for the three addresses the web items sent to the browser log, then checks
                // each one with its trailing newline.
                string opened = Ui.Opened(log, 3);
                Assert.Contains("https://screenshots.example/fr/\n", opened);
                Assert.Contains("https://screenshots.example/fr/#opinion\n", opened);
                Assert.Contains("https://screenshots.example/cafe\n", opened);
            }
        }

        [Fact]
        public void SettingsRefuseABusyShortcutAndKeepStartWithWindows()
        {
            // Shift is shown as "Maj" and Print Screen as "Impr écran" in French; Ctrl, Alt and
            // letter names are not translated.
            Assert.Equal("Maj + Impr écran", Prefs.KeyName(Prefs.Default));
            Assert.Equal("Ctrl + Alt + S", Prefs.KeyName(Keys.Control | Keys.Alt | Keys.S));

            using (var owner = new Form())
            {
                bool wasOn;
                using (var prefs = new Prefs(owner.Handle))
                {
                    wasOn = prefs.Inicio.Checked;
                    string old = prefs.Atajo.Text;
                    // Aquí RegisterHotKey no existe: cualquier atajo cuenta como ocupado.
                    Assert.False(prefs.TrySet(Keys.Control | Keys.Alt | Keys.S));
                    // The failure path shows the warning in the hint and puts the old name back in
                    // the shortcut box.
                    Assert.Equal("Une autre app utilise déjà ce raccourci. Essaie-en un autre.", prefs.Pista.Text);
                    Assert.Equal(old, prefs.Atajo.Text);
                    // Going off and then on makes CheckedChanged fire even if the box started
                    // checked, so the Run value is surely written.
                    prefs.Inicio.Checked = false;
                    prefs.Inicio.Checked = true;
                }
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                    Assert.Equal(Application.ExecutablePath, k.GetValue("Capturaya"));
                // A new dialog reads the Run key in its constructor, which proves the value
                // survives closing the first one.
                using (var prefs = new Prefs(owner.Handle))
                {
                    Assert.True(prefs.Inicio.Checked);
                    prefs.Inicio.Checked = false;
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                        Assert.Null(k.GetValue("Capturaya"));
                    // Puts the setting back to what the machine had before the test.
                    prefs.Inicio.Checked = wasOn;
                }
            }
        }

        [Fact]
        public void AboutShowsTheVersionAndOpensTheLegalNotice()
        {
            string log = Ui.Browser();
            using (var about = new About())
            {
                Assert.Equal("À propos de Capturaya", about.Text);
                Assert.Contains(about.Controls.Cast<Control>(), c => c.Text == "version " + Updater.Current);
                Assert.Matches(@"^\d+\.\d+(\.\d+)?$", Updater.Current);
                Assert.Equal("Mentions légales", about.Legal.Text);
                // Ui.Call invokes the protected OnLinkClicked with the first link, the same path
                // as a real click on it.
                Ui.Call(about.Legal, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(about.Legal.Links[0]));
                Assert.Equal("https://screenshots.example/fr/aviso-legal\n", Ui.Opened(log, 1));
            }
        }

        [Fact]
        public void TextsFollowTheChosenLanguageAndFallBack()
        {
            Assert.Equal("fr", L10n.Lang);
            Assert.Equal("Pixelliser", L10n.T("Pixelar"));
            Assert.Equal("Astuce : garde la souris immobile une demi-seconde pour une forme parfaite", L10n.T("Truco: deja el ratón quieto medio segundo y se hace figura perfecta"));
            Assert.Equal("Enregistré : a.png", L10n.T("Guardado: {0}", "a.png"));
            // Una clave que no está en ningún diccionario vuelve tal cual.
            Assert.Equal("Sin traducir", L10n.T("Sin traducir"));
            // The legal address is also chosen per language.
            Assert.Equal("https://screenshots.example/fr/aviso-legal", L10n.Legal);
        }
    }
}
