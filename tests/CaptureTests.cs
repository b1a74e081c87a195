/*
 * Exercises the capture overlay on a fixed 400 x 300 fake screen, and covers selecting, drawing
 * tools, undo, shape snapping, copy, save and print. It also covers the Demo outputs. Overlays are
 * built directly by Overlay and are not started through a session. The test that needs several
 * overlays in one session adds them to the session's private list by reflection. Each test checks
 * exact pixels, so the stripe layout of the fake screen and the drag coordinates decide the
 * expected colours. The test for one overlay per screen depends on how many screens the machine
 * has.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Capturaya;
using Xunit;

namespace Capturaya.Tests
{
    public class CaptureTests
    {
        static readonly Color Blue = Color.FromArgb(0, 0, 255);

        // Una "pantalla" de 400 x 300: la mitad izquierda azul, la derecha a rayas blancas y negras de un píxel.
        static OverlayForm Overlay(CaptureSession session = null)
        {
            // Even columns from 200 to 398 are black and odd ones stay white, so any pixel on the
            // right half can be predicted from its x.
            var img = new Bitmap(400, 300, PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(img))
            {
                g.Clear(Color.White);
                g.FillRectangle(new SolidBrush(Blue), 0, 0, 200, 300);
                for (int x = 200; x < 400; x += 2) g.FillRectangle(Brushes.Black, x, 0, 1, 300);
            }
            // Bounds match the image size, so the drag points used below fall on the same image
            // pixels.
            var f = new OverlayForm(session ?? new CaptureSession(), Screen.PrimaryScreen, img) { Bounds = new Rectangle(0, 0, 400, 300) };
            f.CreateControl();
            return f;
        }

        /// <summary>
        /// Loose thresholds accept anti-aliased red edges rather than one exact colour.
        /// </summary>
        static bool IsRed(Color c) { return c.R > 200 && c.G < 80 && c.B < 80; }

        [Fact]
        public void CaptureShowsOneOverlayPerScreenUntilFinished()
        {
            var session = new CaptureSession();
            bool finished = false;
            session.Finished += () => finished = true;
            session.Start();
            List<OverlayForm> open = Application.OpenForms.OfType<OverlayForm>().ToList();
            // Start opens one overlay per screen, all visible.
            Assert.Equal(Screen.AllScreens.Length, open.Count);
            Assert.All(open, f => Assert.True(f.Visible));

            // Escape on any one overlay ends the session: Finished fires and every overlay closes.
            Ui.Key(open[0], Keys.Escape);
            Assert.True(finished);
            Assert.Empty(Application.OpenForms.OfType<OverlayForm>());
        }

        [Fact]
        public void DragSelectsAndRenderGivesTheSelectionAtImagePixels()
        {
            using (OverlayForm f = Overlay())
            {
                using (Bitmap whole = f.Render()) Assert.Equal(new Size(400, 300), whole.Size);
                Ui.Drag(f, new Point(150, 40), new Point(350, 190));
                using (Bitmap r = f.Render())
                {
                    // Dragging from (150, 40) to (350, 190) selects 200 x 150 pixels starting at
                    // image x 150.
                    Assert.Equal(new Size(200, 150), r.Size);
                    Assert.Equal(Blue.ToArgb(), r.GetPixel(10, 10).ToArgb());
                    // Selection x 50 is image x 200, an even column and so black; x 51 is image x
                    // 201, white.
                    Assert.Equal(Color.Black.ToArgb(), r.GetPixel(50, 10).ToArgb());
                    Assert.Equal(Color.White.ToArgb(), r.GetPixel(51, 10).ToArgb());
                }
                // Un clic suelto fuera de la selección la quita: vuelve la imagen entera.
                Ui.Drag(f, new Point(5, 5), new Point(6, 6));
                // The click at (5, 5) lies outside the 150..350 selection.
                using (Bitmap r = f.Render()) Assert.Equal(new Size(400, 300), r.Size);
            }
        }

        [Fact]
        public void SelectionOnOneScreenClearsTheOthers()
        {
            var session = new CaptureSession();
            using (OverlayForm a = Overlay(session))
            using (OverlayForm b = Overlay(session))
            {
                // The overlays here were not made by Start, so they are put into the session's
                // list by hand for the session to clear one when the other selects.
                var forms = (List<OverlayForm>)typeof(CaptureSession).GetField("forms", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(session);
                forms.AddRange(new[] { a, b });
                Ui.Drag(a, new Point(10, 10), new Point(110, 110));
                Ui.Drag(b, new Point(20, 20), new Point(220, 120));
                // Selecting on b cleared a, so a renders the whole image again while b renders its
                // 200 x 100 box.
                using (Bitmap ra = a.Render()) Assert.Equal(new Size(400, 300), ra.Size);
                using (Bitmap rb = b.Render()) Assert.Equal(new Size(200, 100), rb.Size);
            }
        }

        [Fact]
        public void ToolsDrawOnTheSelectionAndUndoRemovesTheLast()
        {
            using (OverlayForm f = Overlay())
            {
                // Selects the whole image so every following stroke lands inside the rendered
                // area.
                Ui.Drag(f, new Point(0, 0), new Point(400, 300));
                // Lápiz (el de partida) en rojo.
                Ui.Drag(f, new Point(20, 50), new Point(180, 50));
                using (Bitmap r = f.Render()) Assert.True(IsRed(r.GetPixel(100, 50)));
                Ui.Key(f, Keys.Control | Keys.Z);
                // Ctrl+Z removes only the pencil stroke, leaving the blue underneath.
                using (Bitmap r = f.Render()) Assert.Equal(Blue.ToArgb(), r.GetPixel(100, 50).ToArgb());

                // Rectángulo con su tecla: solo el borde.
                Ui.Key(f, Keys.R);
                Ui.Drag(f, new Point(20, 100), new Point(120, 200));
                using (Bitmap r = f.Render())
                {
                    // From (20, 100) to (120, 200): x 20 is the left edge, drawn red, and x 70 is
                    // the middle, left blue.
                    Assert.True(IsRed(r.GetPixel(20, 150)));
                    Assert.Equal(Blue.ToArgb(), r.GetPixel(70, 150).ToArgb());
                }

                // Marcador (M): un trazo ancho y translúcido, el azul se ve debajo.
                Ui.Key(f, Keys.M);
                Ui.Drag(f, new Point(20, 30), new Point(180, 30));
                using (Bitmap r = f.Render())
                {
                    // y 35 is five pixels below the stroke at y 30, so only a wide stroke reaches
                    // it; red over blue gives a mixed colour.
                    Color c = r.GetPixel(100, 35);
                    Assert.True(c.R > 60 && c.R < 200 && c.B > 60, c.ToString());
                }

                // Pixelar: las rayas de un píxel se promedian en gris.
                Ui.Key(f, Keys.X);
                Ui.Drag(f, new Point(240, 100), new Point(360, 220));
                using (Bitmap r = f.Render())
                {
                    Color c = r.GetPixel(300, 160);
                    // Pixelating 240..360 over 1-pixel stripes averages black and white into a
                    // grey between 100 and 155, and neighbouring pixels in one block share that
                    // colour.
                    Assert.InRange(c.R, 100, 155);
                    Assert.Equal(c, r.GetPixel(301, 160));
                    // x 230 is outside the pixelated area and even, so it must still be black.
                    Assert.Equal(Color.Black.ToArgb(), r.GetPixel(230, 160).ToArgb());
                }

                // Cuentagotas (I): el color del píxel pulsado pasa al siguiente trazo, con la línea.
                Ui.Key(f, Keys.I);
                // A drag that does not move is a click, here on blue at (50, 150).
                Ui.Drag(f, new Point(50, 150), new Point(50, 150));
                Ui.Key(f, Keys.L);
                Ui.Drag(f, new Point(250, 20), new Point(350, 20));
                using (Bitmap r = f.Render())
                {
                    Color c = r.GetPixel(300, 20);
                    Assert.True(c.B > 200 && c.R < 60, c.ToString());
                }

                // Texto: clic, teclear e Intro.
                Ui.Key(f, Keys.T);
                int before;
                // Counts blue-ish pixels in the text area before typing, so the check below
                // measures only what the text adds.
                using (Bitmap r = f.Render()) before = Differences(r, 250, 150);
                Ui.Drag(f, new Point(250, 150), new Point(250, 150));
                // Characters go through OnKeyPress, and Enter then commits the text.
                foreach (char ch in "Hola") Ui.Call(f, "OnKeyPress", new KeyPressEventArgs(ch));
                Ui.Key(f, Keys.Enter);
                using (Bitmap r = f.Render()) Assert.True(Differences(r, 250, 150) > before + 20);
            }
        }

        // Píxeles azules en el recuadro de 120 x 50 que empieza en (x, y), donde antes solo había rayas.
        static int Differences(Bitmap r, int x, int y)
        {
            // Scans 120 x 50 = 6000 pixels and counts those with B above 150 and R below 100.
            int n = 0;
            for (int i = x; i < x + 120; i++)
                for (int j = y; j < y + 50; j++)
                    if (r.GetPixel(i, j).B > 150 && r.GetPixel(i, j).R < 100) n++;
            return n;
        }

        [Fact]
        public void PencilHeldStillHalfASecondBecomesAPerfectShape()
        {
            using (OverlayForm f = Overlay())
            {
                // TestBegin, TestStroke and TestRelease drive a pencil stroke without real mouse
                // events.
                f.TestBegin();
                f.TestStroke();
                Assert.Null(f.LastShape);
                // Ui.Pump gives up to 3000 ms for the shape to be recognised after the pencil
                // stays still.
                Assert.True(Ui.Pump(() => f.LastShape != null, 3000));
                Assert.Equal("circulo", f.LastShape);
                f.TestRelease();
            }
            // Soltado antes del medio segundo, el trazo se queda como está.
            using (OverlayForm f = Overlay())
            {
                f.TestBegin();
                f.TestStroke();
                f.TestRelease();
                // Waits 800 ms, longer than the half second, so a shape would have appeared if
                // release had not cancelled it.
                Ui.Pump(() => false, 800);
                Assert.Null(f.LastShape);
            }
        }

        [Fact]
        public void CopyPutsTheImageOnTheClipboardAndEndsTheCapture()
        {
            var session = new CaptureSession();
            bool finished = false;
            session.Finished += () => finished = true;
            using (OverlayForm f = Overlay(session))
            {
                Ui.Drag(f, new Point(10, 10), new Point(110, 60));
                // Emptying the clipboard first means ContainsImage can only be true because of the
                // copy.
                Clipboard.Clear();
                Ui.Key(f, Keys.Enter);
                Assert.Equal("Copié ✓", f.Toast);
                Assert.True(Clipboard.ContainsImage());
                // Finished may come after the key handler returns, so the test pumps messages
                // until it fires.
                Assert.True(Ui.Pump(() => finished));
            }
        }

        [Fact]
        public void SaveWritesThePngOrSaysWhyNot()
        {
            var session = new CaptureSession();
            bool finished = false;
            session.Finished += () => finished = true;
            using (OverlayForm f = Overlay(session))
            {
                Ui.Drag(f, new Point(10, 10), new Point(110, 60));
                // The folder has a fresh random name and is never created, so saving must fail.
                f.SaveTo(Path.Combine(Path.GetTempPath(), "no-existe-" + Guid.NewGuid().ToString("N"), "x.png"));
                Assert.StartsWith("Impossible d'enregistrer\n", f.Toast);
                // A failed save keeps the capture open: Finished does not fire within 1000 ms.
                Assert.False(Ui.Pump(() => finished, 1000));

                string path = Path.Combine(Path.GetTempPath(), "capturaya-" + Guid.NewGuid().ToString("N") + ".png");
                f.SaveTo(path);
                Assert.Equal("Enregistré : " + path, f.Toast);
                // The selection from (10, 10) to (110, 60) saves as a 100 x 50 PNG.
                using (var png = new Bitmap(path)) Assert.Equal(new Size(100, 50), png.Size);
                Assert.True(Ui.Pump(() => finished));
                File.Delete(path);
            }
        }

        [Fact]
        public void PrintFitsTheImageToTheMargins()
        {
            using (OverlayForm f = Overlay())
            using (var page = new Bitmap(850, 1100))
            using (Graphics g = Graphics.FromImage(page))
            {
                g.Clear(Color.White);
                Ui.Drag(f, new Point(0, 0), new Point(200, 100));   // azul, 2:1
                // Margin bounds are 650 x 900 starting at (100, 100) on an 850 x 1100 page.
                f.PrintPage(null, new PrintPageEventArgs(g, new Rectangle(100, 100, 650, 900), new Rectangle(0, 0, 850, 1100), new PageSettings()));
                // A 2:1 image fitted to width 650 is 325 high, covering x 100..750 and y 100..425,
                // so (105, 105) and (745, 420) are blue.
                Assert.Equal(Blue.ToArgb(), page.GetPixel(105, 105).ToArgb());
                Assert.Equal(Blue.ToArgb(), page.GetPixel(745, 420).ToArgb());
                // (425, 440) is below the image and (95, 200) is in the left margin, so both stay
                // white.
                Assert.Equal(Color.White.ToArgb(), page.GetPixel(425, 440).ToArgb());
                Assert.Equal(Color.White.ToArgb(), page.GetPixel(95, 200).ToArgb());
            }
        }

        // Una carpeta nueva con una imagen lisa de w x h, in.png, para las ejecuciones de Demo.
        static string Folder(int w, int h)
        {
            // A random folder name keeps runs apart; each test deletes its folder at the end.
            string dir = Path.Combine(Path.GetTempPath(), "capturaya-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            using (var b = new Bitmap(w, h))
            {
                using (Graphics g = Graphics.FromImage(b)) g.Clear(Color.SteelBlue);
                b.Save(Path.Combine(dir, "in.png"), ImageFormat.Png);
            }
            return dir;
        }

        [Fact]
        public void DemoWritesItsFourFrames()
        {
            string dir = Folder(640, 400);
            Demo.Run(Path.Combine(dir, "in.png"), dir);
            foreach (string name in new[] { "demo-win-inicio", "demo-win-edicion", "demo-win-halo" })
                using (var b = new Bitmap(Path.Combine(dir, name + ".png"))) Assert.Equal(new Size(640, 400), b.Size);
            // The result frame is smaller than the 640 x 400 source, while the other three keep
            // its size.
            using (var b = new Bitmap(Path.Combine(dir, "demo-win-resultado.png"))) Assert.True(b.Width < 640 && b.Height < 400);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void BenchWritesTheHaloRateAndTheSnappedShape()
        {
            string dir = Folder(320, 200);
            Demo.Perf(Path.Combine(dir, "in.png"), dir);
            string log = File.ReadAllText(Path.Combine(dir, "prueba.txt"));
            // The rate must start with a non-zero digit, so a zero redraw rate fails.
            Assert.Matches(@"halo: [1-9][0-9.,]* repintados/s", log);
            Assert.Contains("figura tras quedarse quieto: circulo", log);
            Assert.True(File.Exists(Path.Combine(dir, "prueba-pantalla.png")));
            Directory.Delete(dir, true);
        }
    }
}
