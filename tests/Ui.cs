/*
 * Drives WinForms controls in tests by calling their protected handlers through reflection, so a
 * drag or key press reaches the form without real input. Pump keeps the message loop turning until
 * a condition holds or time runs out. Browser and Opened send every opened URL to a stub script
 * found on PATH and then read its log back.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Capturaya.Tests
{
    // El ratón y el teclado tal como los reciben los formularios, y el bucle de mensajes mientras se espera.
    static class Ui
    {
        public static object Call(object o, string method, params object[] args)
        {
            // Walks up from the runtime type through its bases, so a handler declared on any
            // ancestor is found; the overload is picked by the exact runtime types of args, so
            // none may be null.
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Array.ConvertAll(args, a => a.GetType()), null);
                // Static matches are invoked with a null target.
                if (m != null) return m.Invoke(m.IsStatic ? null : o, args);
            }
            throw new MissingMethodException(o.GetType().Name, method);
        }

        public static void Drag(Control c, Point a, Point b)
        {
            Call(c, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, a.X, a.Y, 0));
            // Un ratón de verdad deja pintar entre la pulsación y el primer movimiento.
            using (var bmp = new Bitmap(c.Width, c.Height))
            using (Graphics g = Graphics.FromImage(bmp))
                Call(c, "OnPaint", new PaintEventArgs(g, c.ClientRectangle));
            // One midpoint move comes before the final one, so handlers see motion rather than a
            // jump; for example a=(10,20) and b=(30,60) give (20,40).
            Call(c, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, (a.X + b.X) / 2, (a.Y + b.Y) / 2, 0));
            Call(c, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, b.X, b.Y, 0));
            Call(c, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, b.X, b.Y, 0));
        }

        public static void Key(Control c, Keys k)
        {
            Call(c, "OnKeyDown", new KeyEventArgs(k));
        }

        public static bool Pump(Func<bool> until, int ms = 5000)
        {
            var t = Stopwatch.StartNew();
            while (!until() && t.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            // Checks once more after the loop, so the result says whether the condition came true
            // rather than whether time ran out.
            return until();
        }

        // stubs/xdg-open apunta aquí las direcciones que abre el programa.
        public static string Browser()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "xdg-open"))) dir = Path.GetDirectoryName(dir);
            string log = Path.Combine(Path.GetTempPath(), "capturaya-xdg-" + Guid.NewGuid().ToString("N"));
            // Prepending with ':' as the separator makes the stub win over any other xdg-open for
            // the rest of this process.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(dir, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("XDG_OPEN_LOG", log);
            return log;
        }

        public static string Opened(string log, int lines)
        {
            // Waits up to Pump's default timeout; ReadAllText throws if the log never appeared.
            Pump(() => File.Exists(log) && File.ReadAllLines(log).Length >= lines);
            return File.ReadAllText(log);
        }
    }
}
