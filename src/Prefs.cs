/*
 * Builds the settings dialog and the static helpers other code uses for the capture shortcut,
 * start with Windows and opening web pages. The shortcut is stored as an integer in a per-user
 * registry value. Shortcut reads it back. TrySet saves it only after Register has bound it to the
 * window as hotkey id 1, and binds the previous one again when that fails. Clicking the shortcut
 * box arms it, and the next non-modifier key goes through Take to TrySet. The start box mirrors a
 * value under the per-user Run key, and the About dialog reuses Open for its legal link.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Capturaya
{
    /// <summary>
    /// La ventana de ajustes: el atajo para capturar y el arranque con Windows. Todo se guarda en
    /// HKCU, en la misma clave que usa el actualizador.
    /// </summary>
    internal sealed class Prefs : Form
    {
        /// <summary>
        /// Holds the integer value Atajo: Shortcut reads it and TrySet writes it, so every instance
        /// and every static caller sees the last saved shortcut.
        /// </summary>
        private const string RegKey = @"Software\GARDADEX\Capturaya";
        /// <summary>
        /// A value named Capturaya here holds the executable path; the checkbox counts as on
        /// whenever that value exists, whatever it contains.
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Used when nothing is saved yet, and also named in the hint text so the user can see what
        /// they would go back to.
        /// </summary>
        public const Keys Default = Keys.Shift | Keys.PrintScreen;

        /// <summary>
        /// The modifier mask passed here uses the bits built in Register: 1 for Alt, 2 for Control,
        /// 4 for Shift.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint vk);
        [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        private readonly IntPtr window;
        internal readonly TextBox Atajo;
        internal readonly Label Pista;
        internal readonly CheckBox Inicio;
        /// <summary>
        /// Set only by clicking the box and cleared by Take once a real key arrives, so typing in
        /// the box without clicking first changes nothing.
        /// </summary>
        private bool waiting;

        /// <param name="window">La ventana que recibe WM_HOTKEY.</param>
        public Prefs(IntPtr window)
        {
            this.window = window;
            Text = L10n.T("Ajustes de Capturaya");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(460, 200);

            var titulo = new Label { Text = L10n.T("Atajo para capturar"), Location = new Point(16, 16), AutoSize = true };
            // Shows the saved shortcut (or the default) at the moment the dialog is built, not a
            // value kept in memory.
            Atajo = new TextBox { ReadOnly = true, Location = new Point(16, 40), Width = 428, Text = KeyName(Shortcut), Cursor = Cursors.Hand };
            Pista = new Label { Location = new Point(16, 70), Size = new Size(428, 36) };
            Inicio = new CheckBox { Text = L10n.T("Abrir Capturaya al iniciar Windows"), Location = new Point(16, 112), AutoSize = true };
            var cerrar = new Button { Text = L10n.T("Cerrar"), Location = new Point(344, 156), Size = new Size(100, 28), DialogResult = DialogResult.Cancel };
            ShowHint();

            // The checkbox is loaded before its CheckedChanged handler is attached, so opening the
            // dialog never rewrites the Run value.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey))
                Inicio.Checked = k != null && k.GetValue("Capturaya") != null;

            Atajo.Click += (s, e) => { waiting = true; Atajo.Text = L10n.T("Pulsa el atajo…"); };
            // Every KeyDown reaches Take, which drops presses that come before a click or that are
            // only modifiers.
            Atajo.KeyDown += (s, e) => { e.SuppressKeyPress = true; Take(e.KeyData); };
            // Impr Pant solo llega al soltarse.
            Atajo.KeyUp += (s, e) => { if (e.KeyCode == Keys.PrintScreen) Take(e.KeyData); };
            // Each toggle writes or removes the Run value at once; there is no separate save step.
            Inicio.CheckedChanged += (s, e) => StartWithWindows(Inicio.Checked);
            cerrar.Click += (s, e) => Close();

            Controls.AddRange(new Control[] { titulo, Atajo, Pista, Inicio, cerrar });
            // Enter and Escape both map to the close button, so neither key can be captured as a
            // shortcut by accident closing the form without handling.
            AcceptButton = CancelButton = cerrar;
        }

        /// <summary>El atajo guardado o, si no hay ninguno, el de siempre.</summary>
        public static Keys Shortcut
        {
            get
            {
                // A missing key, a missing value or a value that is not an int all fall back to
                // Default; the registry is read on every access.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegKey))
                    return k != null && k.GetValue("Atajo") is int v ? (Keys)v : Default;
            }
        }

        /// <summary>"Mayús + Impr Pant", "Ctrl + Alt + S"…</summary>
        public static string KeyName(Keys k)
        {
            var partes = new List<string>();
            if ((k & Keys.Control) != 0) partes.Add("Ctrl");
            if ((k & Keys.Alt) != 0) partes.Add("Alt");
            if ((k & Keys.Shift) != 0) partes.Add(L10n.T("Mayús"));
            // Masking with KeyCode drops the modifier bits, and the modifiers are always listed in
            // the order Ctrl, Alt, Shift, so Keys.Control | Keys.Alt | Keys.S gives "Ctrl + Alt +
            // S".
            Keys tecla = k & Keys.KeyCode;
            partes.Add(tecla == Keys.PrintScreen ? L10n.T("Impr Pant") : tecla.ToString());
            return string.Join(" + ", partes);
        }

        /// <summary>
        /// Cambia el atajo de la ventana por k. Falso si no se puede: lo usa otra app o, en Mono,
        /// RegisterHotKey no existe.
        /// </summary>
        public static bool Register(IntPtr window, Keys k)
        {
            // For Ctrl + Alt + S this gives 2 | 1 = 3 as the mask, and the virtual key is the
            // KeyCode part, S.
            uint mods = ((k & Keys.Alt) != 0 ? 1u : 0) | ((k & Keys.Control) != 0 ? 2u : 0) | ((k & Keys.Shift) != 0 ? 4u : 0);
            try
            {
                // Id 1 is always unregistered first, so the window holds at most one shortcut;
                // after a failed RegisterHotKey it holds none until the caller registers the old
                // one again.
                UnregisterHotKey(window, 1);
                return RegisterHotKey(window, 1, mods, (uint)(k & Keys.KeyCode));
            }
            catch (EntryPointNotFoundException) { return false; }
        }

        public static void OpenWeb() { Open(L10n.Web); }

        /// <summary>Abre la dirección en el navegador; fuera de Windows, con xdg-open.</summary>
        public static void Open(string url)
        {
            // Unix is where the comment above sends the address to xdg-open; any other platform
            // hands it straight to Process.Start.
            if (Environment.OSVersion.Platform == PlatformID.Unix) Process.Start("xdg-open", url);
            else Process.Start(url);
        }

        private void Take(Keys k)
        {
            Keys tecla = k & Keys.KeyCode;
            // Solo modificadores: aún falta la tecla de la combinación.
            if (!waiting || tecla == Keys.ShiftKey || tecla == Keys.ControlKey || tecla == Keys.Menu) return;
            // Cleared before TrySet so a following KeyUp of Print Screen, or a second key, cannot
            // register again without a new click.
            waiting = false;
            TrySet(k);
        }

        /// <summary>Registra k al momento y lo guarda; si no se puede, se queda el anterior.</summary>
        internal bool TrySet(Keys k)
        {
            // Read before Register, because Register unregisters id 1 first and the old shortcut
            // has to be bound again if the new one fails.
            Keys old = Shortcut;
            if (!Register(window, k))
            {
                // Puts the previous shortcut back on the window, since the failed attempt already
                // removed it.
                Register(window, old);
                Atajo.Text = KeyName(old);
                Pista.Text = L10n.T("Ese atajo lo usa otra app. Prueba otro.");
                Pista.ForeColor = Color.Firebrick;
                return false;
            }
            // The value is saved only after a successful registration, so the registry and the
            // live hotkey stay the same; CreateSubKey also creates the key on first use.
            using (RegistryKey r = Registry.CurrentUser.CreateSubKey(RegKey))
                r.SetValue("Atajo", (int)k);
            Atajo.Text = KeyName(k);
            ShowHint();
            return true;
        }

        private void ShowHint()
        {
            Pista.Text = L10n.T("Haz clic y pulsa la combinación. Por defecto {0}.", KeyName(Default));
            Pista.ForeColor = SystemColors.GrayText;
        }

        private static void StartWithWindows(bool on)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                // DeleteValue with false does nothing when the value is already absent, so turning
                // off twice does not throw.
                if (on) k.SetValue("Capturaya", Application.ExecutablePath);
                else k.DeleteValue("Capturaya", false);
            }
        }
    }

    /// <summary>La ventana "Acerca de": nombre, versión, qué es y el aviso legal.</summary>
    internal sealed class About : Form
    {
        /// <summary>
        /// Internal so code in the same assembly, and the tests, can reach the link directly.
        /// </summary>
        internal readonly LinkLabel Legal;

        public About()
        {
            Text = L10n.T("Acerca de Capturaya");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(380, 210);

            var nombre = new Label { Text = "Capturaya", Font = new Font(Font.FontFamily, 16, FontStyle.Bold), Location = new Point(16, 16), AutoSize = true };
            // The version text comes from Updater.Current, formatted into the translated label.
            var version = new Label { Text = L10n.T("versión {0}", Updater.Current), Location = new Point(18, 52), AutoSize = true };
            var texto = new Label { Text = L10n.T("Capturas de pantalla rápidas.\nTus capturas no salen de tu ordenador."), Location = new Point(18, 82), Size = new Size(344, 44) };
            Legal = new LinkLabel { Text = L10n.T("Aviso legal"), Location = new Point(18, 132), AutoSize = true };
            var cerrar = new Button { Text = L10n.T("Cerrar"), Location = new Point(264, 166), Size = new Size(100, 28), DialogResult = DialogResult.Cancel };
            // Opens the translated legal notice address through the same helper as the settings,
            // so it also uses xdg-open on Unix.
            Legal.LinkClicked += (s, e) => Prefs.Open(L10n.Legal);
            cerrar.Click += (s, e) => Close();

            Controls.AddRange(new Control[] { nombre, version, texto, Legal, cerrar });
            AcceptButton = CancelButton = cerrar;
        }
    }
}
