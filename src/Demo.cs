/*
 * Drives an overlay form without a user, in two modes. Perf stretches an image over the primary
 * screen as the backdrop, shows the form, and steps through a timed script: it starts a test,
 * measures repaint rate and timing for about three seconds, makes a test stroke, logs the detected
 * shape, captures the real screen, releases the stroke, then writes the log into dir and exits.
 * Run builds the form at the image's own size without showing it and saves four rendered frames as
 * PNG files in dir.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace Capturaya
{
    static class Demo
    {
        public static void Perf(string image, string dir)
        {
            Screen scr = Screen.PrimaryScreen;
            Bitmap src = new Bitmap(image);
            // The image is stretched to the screen size whatever its aspect ratio, so a 1280x720
            // image fills a 1920x1080 screen.
            Bitmap back = new Bitmap(scr.Bounds.Width, scr.Bounds.Height,
                                     PixelFormat.Format32bppPArgb);
            using (Graphics bg = Graphics.FromImage(back))
                bg.DrawImage(src, 0, 0, scr.Bounds.Width, scr.Bounds.Height);
            src.Dispose();
            OverlayForm f = new OverlayForm(new CaptureSession(), scr, back);
            System.Text.StringBuilder log = new System.Text.StringBuilder();
            int step = 0;
            double t0 = 0;
            int paint0 = 0;
            double ms0 = 0;
            Timer t = new Timer();
            t.Interval = 100;
            System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
            // Steps are chosen by elapsed seconds on clock, not by tick counts, so a late tick
            // only delays a step. Each tick advances at most one step.
            t.Tick += (s, e) =>
            {
                double now = clock.Elapsed.TotalSeconds;
                if (step == 0 && now > 0.5)
                {
                    f.TestBegin();
                    step = 1;
                }
                else if (step == 1 && now > 1.5)
                {
                    // These values are a baseline for the measuring window. PaintMaxMs is reset so
                    // the maximum covers only this window.
                    t0 = now;
                    paint0 = f.PaintCount;
                    ms0 = f.PaintMs;
                    f.PaintMaxMs = 0;
                    step = 2;
                }
                else if (step == 2 && now > 4.5)
                {
                    // With a window of about 3 s, 90 frames gives 30 repaints/s. Math.Max(1,
                    // frames) avoids dividing by zero when nothing was painted.
                    int frames = f.PaintCount - paint0;
                    log.AppendLine("desglose total: construir " + f.HaloStats());
                    log.AppendLine(string.Format("halo: {0:0.0} repintados/s (4 franjas por fotograma), media {1:0.00} ms, maximo {2:0.0} ms, pantalla {3}x{4} escala {5}",
                        frames / (now - t0),
                        (f.PaintMs - ms0) / Math.Max(1, frames),
                        f.PaintMaxMs,
                        scr.Bounds.Width, scr.Bounds.Height, f.UiScale));
                    f.TestStroke();
                    step = 3;
                    // t0 now marks the stroke, and step 3 fires one second later.
                    t0 = now;
                }
                else if (step == 3 && now > t0 + 1.0)
                {
                    log.AppendLine("figura tras quedarse quieto: " + (f.LastShape ?? "ninguna"));
                    // CopyFromScreen takes the screen as displayed, so the shot includes the
                    // visible overlay.
                    using (Bitmap shot = new Bitmap(scr.Bounds.Width, scr.Bounds.Height))
                    {
                        using (Graphics sg = Graphics.FromImage(shot))
                            sg.CopyFromScreen(scr.Bounds.Location, Point.Empty, scr.Bounds.Size);
                        shot.Save(System.IO.Path.Combine(dir, "prueba-pantalla.png"), ImageFormat.Png);
                    }
                    f.TestRelease();
                    step = 4;
                }
                else if (step == 4)
                {
                    // Runs on the tick after the release, about 100 ms later. Exiting the thread
                    // ends the message loop started by Application.Run.
                    System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "prueba.txt"), log.ToString());
                    t.Stop();
                    f.Close();
                    Application.ExitThread();
                }
            };
            // clock started before the form existed, so the step thresholds count from setup, not
            // from when the form was shown.
            f.Shown += (s, e) =>
            {
                t.Start();                          // reloj del banco: el que mide los 100 ms
            };
            Application.Run(f);
        }

        public static void Run(string image, string dir)
        {
            Bitmap src = new Bitmap(image);
            Bitmap back = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(back))
                g.DrawImage(src, 0, 0, src.Width, src.Height);
            OverlayForm f = new OverlayForm(new CaptureSession(), Screen.PrimaryScreen, back);
            // Sizing the form to the image keeps rendered frames pixel-for-pixel with it.
            f.Bounds = new Rectangle(0, 0, src.Width, src.Height);
            src.Dispose();
            f.UiScale = 1.5f;
            // Creates the control and its handle without showing a window.
            f.CreateControl();                   // sin mostrarla

            using (Bitmap frame = f.DemoFrame(false))
                frame.Save(System.IO.Path.Combine(dir, "demo-win-inicio.png"), ImageFormat.Png);
            using (Bitmap frame = f.DemoFrame(true))
                frame.Save(System.IO.Path.Combine(dir, "demo-win-edicion.png"), ImageFormat.Png);
            using (Bitmap frame = f.Render())
                frame.Save(System.IO.Path.Combine(dir, "demo-win-resultado.png"), ImageFormat.Png);
            using (Bitmap frame = f.DemoShapes())
                frame.Save(System.IO.Path.Combine(dir, "demo-win-halo.png"), ImageFormat.Png);
        }
    }
}
