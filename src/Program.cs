using System;
using System.Drawing;
using System.Windows.Forms;

namespace Capturaya
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Las dos ejecuciones de línea de órdenes: IMAGEN y CARPETA de salida.
            if (args.Length == 3 && args[0] == "--demo") { Demo.Run(args[1], args[2]); return; }
            if (args.Length == 3 && args[0] == "--prueba") { Demo.Perf(args[1], args[2]); return; }
            using (new Tray())
                Application.Run();
        }
    }

    /// <summary>
    /// El icono de la bandeja con su menú. La ventana nunca se muestra: solo está para recibir el
    /// atajo (WM_HOTKEY) y para que el actualizador tenga un control con el que volver al hilo de
    /// la interfaz.
    /// </summary>
    internal sealed class Tray : Form
    {
        private const int WM_HOTKEY = 0x0312;
        internal readonly NotifyIcon Icono;
        private CaptureSession session;

        public Tray()
        {
            CreateHandle();
            var menu = new ContextMenuStrip();
            menu.Items.Add(L10n.T("Capturar"), null, (s, e) => StartCapture());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(L10n.T("Ajustes…"), null, (s, e) => new Prefs(Handle).Show());
            menu.Items.Add(L10n.T("Acerca de Capturaya…"), null, (s, e) => new About().Show());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(L10n.T("Web de Capturaya"), null, (s, e) => Prefs.OpenWeb());
            menu.Items.Add(L10n.T("¿Te gusta Capturaya? Danos tu opinión…"), null, (s, e) => Prefs.Open(L10n.Opinion));
            menu.Items.Add(L10n.T("☕ Invítame a un café"), null, (s, e) => Prefs.Open(L10n.Cafe));
            menu.Items.Add(L10n.T("Buscar actualizaciones…"), null, (s, e) => Updater.Check(true, this));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(L10n.T("Salir de Capturaya"), null, (s, e) => Quit());

            Icono = new NotifyIcon { Icon = SystemIcons.Application, Text = "Capturaya", ContextMenuStrip = menu, Visible = true };
            Icono.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) StartCapture(); };

            // Si el atajo no se puede registrar (lo usa otra app) el programa arranca igual: se
            // captura desde el menú y el aviso manda a Ajustes.
            Keys atajo = Prefs.Shortcut;
            if (Prefs.Register(Handle, atajo))
                Icono.ShowBalloonTip(5000, L10n.T("Capturaya está lista"), L10n.T("Pulsa {0} para capturar. Está aquí, en la bandeja.", Prefs.KeyName(atajo)), ToolTipIcon.Info);
            else
                Icono.ShowBalloonTip(5000, "Capturaya", L10n.T("El atajo {0} lo usa otra app: cámbialo en Ajustes.", Prefs.KeyName(atajo)), ToolTipIcon.Warning);

            Updater.StartAutoChecks(this);
        }

        /// <summary>Una captura cada vez: la siguiente vale cuando la anterior avisa de que ha terminado.</summary>
        private void StartCapture()
        {
            if (session != null) return;
            session = new CaptureSession();
            session.Finished += () => session = null;
            session.Start();
        }

        private void Quit()
        {
            Icono.Visible = false;
            Icono.Dispose();
            Application.Exit();
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_HOTKEY) StartCapture();
            base.WndProc(ref m);
        }
    }
}
